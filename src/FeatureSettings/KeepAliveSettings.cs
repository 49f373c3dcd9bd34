using System;
using System.Threading.Tasks;
using Torritix.Asimov.Logger;
using Torritix.Enterprise.Client.Framework.Contract;
using Torritix.Enterprise.Client.Framework.Contract.Settings;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Container;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Library;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.FeatureSettings
{
    /// <summary>
    /// Represents functionality to get/set Keep Alive
    /// </summary>
    public class KeepAliveSettings
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(KeepAliveSettings));

        /// <summary>
        /// Members on these fields are bound at runtime, as in LockSettings.
        /// </summary>
        private readonly dynamic _FeatureListener;
        private readonly dynamic _ClientCallBackLinkManager;

        /// <summary>
        /// Initializes KeepAliveSettings class object
        /// </summary>
        /// <param name="featureCallback">FeatureListener callback object to subscribe for and get callbacks informations</param>
        /// <param name="clientBackendLinkManager">ClientBackendLinkManager object reference to get and set values</param>
        public KeepAliveSettings(Object featureCallback, Object clientBackendLinkManager)
        {
            _FeatureListener = featureCallback;
            _ClientCallBackLinkManager = clientBackendLinkManager;
        }

        /// <summary>
        /// Enables or disables Keep Alive
        /// </summary>
        /// <param name="value">Boolean value to enable or disable settings</param>
        public Result SetIsEnabled(bool value)
        {
            string action = value ? "Enabling" : "Disabling";

            try
            {
                if (!(bool)Settings.Settings.State.Value)
                {
                    return SettingsChangeResult.Fail(FailCode.ServiceUnavailable);
                }

                // Nothing is sent when the option already has the requested value.
                if (GetIsEnabled() != value)
                {
                    Task task = _ClientCallBackLinkManager.SetOptionByFeature(
                        SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.NOLOCKONPRESENCE),
                        SettingsWrapper.GetIntelFeatureProperty(SettingsWrapper.IntelFeatureProperty.FeatureEnabled),
                        value, SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL));

                    if (task.Status == TaskStatus.Faulted || task.Status == TaskStatus.Canceled)
                    {
                        return SettingsChangeResult.Fail(FailCode.Exception, new DisplayableValue<string>("Failed to set the value for Keep Alive."));
                    }

                    task.Wait();

                    if (task.Status == TaskStatus.RanToCompletion)
                    {
                        _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - {action} Keep Alive succeeded.");
                    }
                    else
                    {
                        _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - {action} Keep Alive failed.");
                        return SettingsChangeResult.Fail(FailCode.Exception, new DisplayableValue<string>("Failed to set the value for Keep Alive."));
                    }
                }
            }
            catch (Exception e)
            {
                _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - {action} Keep Alive failed due to {Plugin<ProximitySensor>.Instance.ServiceFullName} exception", e);
                return SettingsChangeResult.Fail(FailCode.ServiceNotResponding, new DisplayableValue<string>("Failed to set the value for Keep Alive."));
            }

            return SettingsChangeResult.Success();
        }

        /// <summary>
        /// Gets current status of Keep Alive
        /// </summary>
        /// <returns>Boolean value of Keep Alive option</returns>
        public bool GetIsEnabled()
        {
            var options = GetOptions();

            // Anything other than the Keep Alive options of a library that has the feature, null
            // included, is treated as disabled.
            if (!(options is HumanPresenceServiceClient.NoLockOnPresenceFeatures)
                && !(options is ContextSensingClient.NoLockOnPresenceFeatures) && !(options is Intel.Cst.Client.NoLockOnPresenceFeatures))
            {
                return false;
            }

            dynamic status = options;
            _Logger.Info(string.Format("{0} - NLoP Enabled: {1}", Plugin<ProximitySensor>.Instance.PluginIdentity, (object)status.NLoPEnabled));
            return status.NLoPEnabled;
        }

        /// <summary>
        /// Reads the global Keep Alive options straight from the link; the third library's
        /// FeatureEvents reads only the lock and wake generation of features. Returns null when
        /// the service is stopped, the bound library lacks the feature or the read fails.
        /// </summary>
        private object GetOptions()
        {
            _FeatureListener.Reset();
            try
            {
                if (!ProximitySensorConfiguration.WindowsServiceManager.IsServiceRunning())
                {
                    return null;
                }

                var task = _ClientCallBackLinkManager.GetOptionsByFeature(
                    SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.NOLOCKONPRESENCE),
                    SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL));
                if (task.Status == TaskStatus.Faulted || task.Status == TaskStatus.Canceled)
                {
                    return null;
                }

                task.Wait();
                return task.Result;
            }
            catch (Exception e)
            {
                _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Reading Keep Alive options failed.", e);
                return null;
            }
        }
    }
}
