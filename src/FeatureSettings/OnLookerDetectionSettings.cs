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
    /// Represents functionality to get/set Onlooker Detection
    /// </summary>
    public class OnLookerDetectionSettings
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(OnLookerDetectionSettings));

        /// <summary>
        /// Members on these fields are bound at runtime, as in LockSettings.
        /// </summary>
        private readonly dynamic _FeatureListener;
        private readonly dynamic _ClientCallBackLinkManager;

        /// <summary>
        /// Initializes OnLookerDetectionSettings class object
        /// </summary>
        /// <param name="featureCallback">FeatureListener callback object to subscribe for and get callbacks informations</param>
        /// <param name="clientBackendLinkManager">ClientBackendLinkManager object reference to get and set values</param>
        public OnLookerDetectionSettings(Object featureCallback, Object clientBackendLinkManager)
        {
            _FeatureListener = featureCallback;
            _ClientCallBackLinkManager = clientBackendLinkManager;
        }

        /// <summary>
        /// Enables or disables Onlooker Detection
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
                        SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.ONLOOKERDETECTION),
                        SettingsWrapper.GetIntelFeatureProperty(SettingsWrapper.IntelFeatureProperty.FeatureEnabled),
                        value, SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL));

                    if (task.Status == TaskStatus.Faulted || task.Status == TaskStatus.Canceled)
                    {
                        return SettingsChangeResult.Fail(FailCode.Exception, new DisplayableValue<string>("Failed to set the value for Onlooker Detection."));
                    }

                    task.Wait();

                    if (task.Status == TaskStatus.RanToCompletion)
                    {
                        _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - {action} Onlooker Detection succeeded.");
                    }
                    else
                    {
                        _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - {action} Onlooker Detection failed.");
                        return SettingsChangeResult.Fail(FailCode.Exception, new DisplayableValue<string>("Failed to set the value for Onlooker Detection."));
                    }
                }
            }
            catch (Exception e)
            {
                _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - {action} Onlooker Detection failed due to {Plugin<ProximitySensor>.Instance.ServiceFullName} exception", e);
                return SettingsChangeResult.Fail(FailCode.ServiceNotResponding, new DisplayableValue<string>("Failed to set the value for Onlooker Detection."));
            }

            return SettingsChangeResult.Success();
        }

        /// <summary>
        /// Gets current status of Onlooker Detection
        /// </summary>
        /// <returns>Boolean value of Onlooker Detection option</returns>
        public bool GetIsEnabled()
        {
            var options = GetOptions();

            // Anything other than the Onlooker Detection options of a library that has the feature, null
            // included, is treated as disabled.
            if (!(options is Intel.Cst.Client.OnlookerDetectionFeatures))
            {
                return false;
            }

            dynamic status = options;
            _Logger.Info(string.Format("{0} - Onlooker Detection Enabled: {1}", Plugin<ProximitySensor>.Instance.PluginIdentity, (object)status.OnlookerDetectionEnabled));
            return status.OnlookerDetectionEnabled;
        }

        /// <summary>
        /// Reads the global Onlooker Detection options straight from the link; the third library's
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
                    SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.ONLOOKERDETECTION),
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
                _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Reading Onlooker Detection options failed.", e);
                return null;
            }
        }
    }
}
