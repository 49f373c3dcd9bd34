/*
 * Reads the global and the user (local) application option sets from the human presence client and
 * compares each set's AppName with ClientApplicationName, ignoring case. The result decides
 * whether default user settings are assigned or the global settings are rebuilt from the user
 * settings for the current service type. A one-time step guarded by a persistent flag then
 * follows. Every client call is waited on synchronously, and any exception ends the method with a
 * log entry only.
 */
using System;
using Torritix.Asimov.Logger;
using Torritix.Enterprise.Client.Framework.Contract;
using Torritix.Enterprise.Client.Framework.Contract.ProximitySensor;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Container;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Library;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Settings;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor
{
    public sealed partial class ProximitySensor : Plugin<ProximitySensor>, IProximitySensor
    {
        #region public methods

        /// <summary>
        /// Applies the default user settings when neither the global nor the user settings belong to this
        /// application, and updates the global settings from the user settings where required.
        /// </summary>
        public void RetainUserOrDefaultSettings()
        {
            try
            {
                var configRefresh = false;
                _Logger.Info($"{PluginIdentity} -  Retrieving the application settings for both user level and global level");
                _Logger.Debug($"{PluginIdentity} - ClientAppName -- {ClientApplicationName}");

                // Both reads block on .Result, so a faulted task throws an AggregateException
                // here, which skips every later step and goes straight to the catch block.
                var getOptionsTaskGlobal = ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.GetOptions(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.APPLICATION), SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL));
                var globalSettings = getOptionsTaskGlobal.Result;
                var getOptionsTaskLocal = ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.GetOptions(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.APPLICATION), SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.LOCAL));
                var localSettings = getOptionsTaskLocal.Result;
                // A null AppName in either set throws at this line, and the remaining steps are
                // skipped.
                _Logger.Info($"{PluginIdentity} -Local App Name :{localSettings.AppName.ToUpperInvariant()} and Global App Name : {globalSettings.AppName.ToUpper()}");
                // Defaults apply only when neither name matches, compared in upper invariant case;
                // for example, global "X", local "Y" and client name "app" give a refresh, while
                // local "APP" does not.
                if ((globalSettings.AppName.ToUpperInvariant() != ClientApplicationName.ToUpperInvariant()) && (localSettings.AppName.ToUpperInvariant() != ClientApplicationName.ToUpperInvariant()))
                {
                    configRefresh = true;
                }
                if (configRefresh)
                {
                    _Logger.Info($"{PluginIdentity} - Applying Torritix default settings as both Global and User settings are having INTEL Defaults");
                    AssignDefaultUserSettings(PersistentSettings.InternalSensorType, PersistentSettings.ServiceType);
                }
                // For HumanPresenceAgent and InstantgoService, the global set is refreshed only
                // when the user set already names this application and the global set does not.
                // The reverse case is left unchanged.
                if (PersistentSettings.ServiceType == ServiceType.HumanPresenceAgent)
                {
                    if ((globalSettings.AppName.ToUpperInvariant() != ClientApplicationName.ToUpperInvariant()) && (localSettings.AppName.ToUpperInvariant() == ClientApplicationName.ToUpperInvariant()))
                    {
                        _Logger.Info($"{PluginIdentity} - Applying user settings to Global file using User settings data - ICST");
                        UpdateGlobalSettingsForADL();
                    }
                }

                if (PersistentSettings.ServiceType == ServiceType.InstantgoService)
                {
                    if ((globalSettings.AppName.ToUpperInvariant() != ClientApplicationName.ToUpperInvariant()) && (localSettings.AppName.ToUpperInvariant() == ClientApplicationName.ToUpperInvariant()))
                    {
                        _Logger.Info($"{PluginIdentity} - Applying user settings to Global file using User settings data");
                        UpdateGlobalSettingsForCML();
                    }
                }

                // The flag is set only after this block runs, so later calls skip it. If
                // SetOptionByFeature fails, Wait throws before the assignment, the flag stays
                // false, and the step runs again on the next call.
                if (!PersistentSettings.IsApplicationUpgradedToVersion4_1)
                {
                    if (PersistentSettings.PlatformType == PlatformType.CometLake)
                    {
                        // Sets EnableAudioMode of the LOCK feature to false at global access, and
                        // only on CometLake platforms.
                        var setOptionTask = ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.LOCK), SettingsWrapper.GetIntelFeatureProperty(SettingsWrapper.IntelFeatureProperty.EnableAudioMode), false, SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL));
                        setOptionTask.Wait();
                    }
                    PersistentSettings.IsApplicationUpgradedToVersion4_1 = true;
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so callers cannot tell whether any of
                // the steps above completed.
                _Logger.Error($"{PluginIdentity} - Some error occurred when retaining default values", ex);
            }

        }
        #endregion
    }
}
