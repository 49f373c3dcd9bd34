using System;
using System.Threading.Tasks;
using Torritix.Asimov.Logger;
using Torritix.Enterprise.Client.Framework.Contract;
using Torritix.Enterprise.Client.Framework.Contract.ProximitySensor;
using Torritix.Enterprise.Client.Framework.Contract.Settings;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Container;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Extensions;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Library;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Settings;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.FeatureSettings
{
    /// <summary>
    /// Represents functionality to get/set the application options of the sensing service:
    /// privacy, i.e. camera based detection.
    /// </summary>
    public class ApplicationSettings
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(ApplicationSettings));

        /// <summary>
        /// The BIOS attribute that mirrors camera based detection on vision sensor machines.
        /// </summary>
        private const string CameraVisionSensingSetting = "IBiosAttributes.Settings.CameraVisionSensing";

        /// <summary>
        /// Members on these fields are bound at runtime, as in LockSettings.
        /// </summary>
        private readonly dynamic _FeatureListener;
        private readonly dynamic _ClientCallBackLinkManager;

        /// <summary>
        /// Initializes ApplicationSettings class object
        /// </summary>
        /// <param name="featureCallback">FeatureListener callback object to subscribe for and get callbacks informations</param>
        /// <param name="clientBackendLinkManager">ClientBackendLinkManager object reference to get and set values</param>
        public ApplicationSettings(Object featureCallback, Object clientBackendLinkManager)
        {
            _FeatureListener = featureCallback;
            _ClientCallBackLinkManager = clientBackendLinkManager;
        }

        /// <summary>
        /// Enables or disables privacy (camera based detection) on the service and, on a vision
        /// sensor machine, brings the BIOS attribute CameraVisionSensing in line with it.
        /// </summary>
        /// <param name="value">Boolean value to enable or disable privacy</param>
        public Result SetPrivacyEnabled(bool value)
        {
            string action = value ? "Enabling" : "Disabling";
            Result result = SetCameraBasedDetectionWithoutBiosAttr(value, action);

            if (result.IsSucceeded() && (SensorType)PersistentSettings.InternalSensorType == SensorType.VisionSensor)
            {
                SetCameraVisionSensing(value);
            }

            return result;
        }

        /// <summary>
        /// Enables or disables privacy (camera based detection) on the service only, leaving the
        /// BIOS attribute as it is: used when the BIOS attribute cannot be written and the feature
        /// has to follow it instead.
        /// </summary>
        /// <param name="value">Boolean value to enable or disable privacy</param>
        /// <param name="action">The word for the change in the log, e.g. "Enabling"</param>
        public Result SetCameraBasedDetectionWithoutBiosAttr(bool value, string action)
        {
            try
            {
                if (!(bool)Settings.Settings.State.Value)
                {
                    return SettingsChangeResult.Fail(FailCode.ServiceUnavailable);
                }

                // Nothing is sent when the option already has the requested value.
                if (GetPrivacyEnabled() != value)
                {
                    Task task = _ClientCallBackLinkManager.SetOptionByFeature(
                        SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.APPLICATION),
                        SettingsWrapper.GetIntelFeatureProperty(SettingsWrapper.IntelFeatureProperty.PrivacyEnabled),
                        value, SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL));

                    if (task.Status == TaskStatus.Faulted || task.Status == TaskStatus.Canceled)
                    {
                        return SettingsChangeResult.Fail(FailCode.Exception, new DisplayableValue<string>("Failed to set the value for Camera Based Detection."));
                    }

                    task.Wait();

                    if (task.Status == TaskStatus.RanToCompletion)
                    {
                        _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - {action} Camera Based Detection succeeded.");
                    }
                    else
                    {
                        _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - {action} Camera Based Detection failed.");
                        return SettingsChangeResult.Fail(FailCode.Exception, new DisplayableValue<string>("Failed to set the value for Camera Based Detection."));
                    }
                }
            }
            catch (Exception e)
            {
                _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - {action} Camera Based Detection failed due to {Plugin<ProximitySensor>.Instance.ServiceFullName} exception", e);
                return SettingsChangeResult.Fail(FailCode.ServiceNotResponding, new DisplayableValue<string>("Failed to set the value for Camera Based Detection."));
            }

            return SettingsChangeResult.Success();
        }

        /// <summary>
        /// Gets current status of privacy (camera based detection)
        /// </summary>
        /// <returns>Boolean value of the PrivacyEnabled option</returns>
        public bool GetPrivacyEnabled()
        {
            var options = GetOptions();

            // Anything other than the application options of one of the three libraries, null
            // included, is treated as disabled.
            if (!(options is HumanPresenceServiceClient.ApplicationFeatures) && !(options is ContextSensingClient.ApplicationFeatures)
                && !(options is Intel.Cst.Client.ApplicationFeatures))
            {
                return false;
            }

            dynamic status = options;
            _Logger.Info(string.Format("{0} - Privacy Enabled: {1}", Plugin<ProximitySensor>.Instance.PluginIdentity, (object)status.PrivacyEnabled));
            return status.PrivacyEnabled;
        }

        /// <summary>
        /// Writes the BIOS attribute when it is present and differs; a failure is only logged,
        /// the service keeps the new value.
        /// </summary>
        private static void SetCameraVisionSensing(bool value)
        {
            try
            {
                string current = SettingsExtensions.GetSetting(CameraVisionSensingSetting);
                if (string.IsNullOrEmpty(current))
                {
                    return;
                }

                if (current.ToLower().Equals("enabled") == value)
                {
                    return;
                }

                Result result = SettingsExtensions.SetSetting(CameraVisionSensingSetting, value ? "Enabled" : "Disabled");
                if (result.IsSucceeded())
                {
                    _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - CameraVisionSensing in BIOSAttributes plugin is set to {value}.");
                }
                else
                {
                    _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Failed to set CameraVisionSensing in BIOSAttributes plugin to {value}: {result}");
                }
            }
            catch (Exception e)
            {
                _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Exception occurred while setting CameraVisionSensing in BIOSAttributes plugin.", e);
            }
        }

        /// <summary>
        /// Reads the global application options straight from the link. Returns null when the
        /// service is stopped or the read fails.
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
                    SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.APPLICATION),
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
                _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Reading application options failed.", e);
                return null;
            }
        }
    }
}
