using System;
using System.Threading.Tasks;
using Torritix.Asimov.Logger;
using Torritix.Enterprise.Client.Framework.Contract;
using Torritix.Enterprise.Client.Framework.Contract.Settings;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Library;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.FeatureSettings
{
    /// <summary>
    /// Represents functionality to get/set Wake On Approach
    /// </summary>
    public class WakeSettings
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(WakeSettings));

        /// <summary>
        /// Members on these fields are bound at runtime, as in LockSettings.
        /// </summary>
        private readonly dynamic _FeatureListener;
        private readonly dynamic _ClientCallBackLinkManager;
        private readonly dynamic _FeatureEvents;

        /// <summary>
        /// Initializes WakeSettings class object
        /// </summary>
        /// <param name="featureEvents">FeatureEvents object reference of the bound client library to get values</param>
        /// <param name="featureCallback">FeatureListener callback object to subscribe for and get callbacks informations</param>
        /// <param name="clientBackendLinkManager">ClientBackendLinkManager object reference to get and set values</param>
        public WakeSettings(Object featureEvents, Object featureCallback, Object clientBackendLinkManager)
        {
            _FeatureEvents = featureEvents;
            _FeatureListener = featureCallback;
            _ClientCallBackLinkManager = clientBackendLinkManager;
        }

        /// <summary>
        /// Enables or disables Wake On Approach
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
                        SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.WAKE),
                        SettingsWrapper.GetIntelFeatureProperty(SettingsWrapper.IntelFeatureProperty.FeatureEnabled),
                        value, SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL));

                    if (task.Status == TaskStatus.Faulted || task.Status == TaskStatus.Canceled)
                    {
                        return SettingsChangeResult.Fail(FailCode.Exception, new DisplayableValue<string>("Failed to set the value for Wake On Approach."));
                    }

                    task.Wait();

                    if (task.Status == TaskStatus.RanToCompletion)
                    {
                        _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - {action} Wake On Approach succeeded.");
                    }
                    else
                    {
                        _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - {action} Wake On Approach failed.");
                        return SettingsChangeResult.Fail(FailCode.Exception, new DisplayableValue<string>("Failed to set the value for Wake On Approach."));
                    }
                }
            }
            catch (Exception e)
            {
                _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - {action} Wake On Approach failed due to {Plugin<ProximitySensor>.Instance.ServiceFullName} exception", e);
                return SettingsChangeResult.Fail(FailCode.ServiceNotResponding, new DisplayableValue<string>("Failed to set the value for Wake On Approach."));
            }

            return SettingsChangeResult.Success();
        }

        /// <summary>
        /// Gets current status of Wake On Approach
        /// </summary>
        /// <returns>Boolean value of Wake On Approach option</returns>
        public bool GetIsEnabled()
        {
            _FeatureListener.Reset();

            var wakeResponse = _FeatureEvents.GetOptions(_ClientCallBackLinkManager, SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.WAKE));

            // Anything other than the wake options of one of the three libraries, null included,
            // is treated as disabled.
            if (!(wakeResponse is HumanPresenceServiceClient.WakeFeatures) && !(wakeResponse is ContextSensingClient.WakeFeatures)
                && !(wakeResponse is Intel.Cst.Client.WakeFeatures))
            {
                return false;
            }

            dynamic status = wakeResponse;
            _Logger.Info(string.Format("{0} - WOA Enabled: {1}", Plugin<ProximitySensor>.Instance.PluginIdentity, (object)status.WOAEnabled));
            return status.WOAEnabled;
        }
    }
}
