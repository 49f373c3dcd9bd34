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
    public class ApplicationSettings : FeatureEnabledSettings
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(ApplicationSettings));

        /// <summary>
        /// The BIOS attribute that mirrors camera based detection on vision sensor machines.
        /// </summary>
        private const string CameraVisionSensingSetting = "IBiosAttributes.Settings.CameraVisionSensing";

        /// <summary>
        /// Initializes ApplicationSettings class object
        /// </summary>
        /// <param name="featureCallback">FeatureListener callback object to subscribe for and get callbacks informations</param>
        /// <param name="clientBackendLinkManager">ClientBackendLinkManager object reference to get and set values</param>
        public ApplicationSettings(Object featureCallback, Object clientBackendLinkManager)
            : base(featureCallback, clientBackendLinkManager, SettingsWrapper.IntelFeatureType.APPLICATION,
                  SettingsWrapper.IntelFeatureProperty.PrivacyEnabled, "Camera Based Detection")
        {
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

            if (result.IsSucceeded() && PersistentSettings.InternalSensorType == SensorType.VisionSensor)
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
        public Result SetCameraBasedDetectionWithoutBiosAttr(bool value, string action) => SetEnabled(value, action);

        /// <summary>
        /// Gets current status of privacy (camera based detection)
        /// </summary>
        /// <returns>Boolean value of the PrivacyEnabled option</returns>
        public bool GetPrivacyEnabled() => GetEnabled();

        protected override bool? ReadEnabled(object options)
        {
            if (options is HumanPresenceServiceClient.ApplicationFeatures
                || options is ContextSensingClient.ApplicationFeatures
                || options is Intel.Cst.Client.ApplicationFeatures)
            {
                return ((dynamic)options).PrivacyEnabled;
            }

            return null;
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
    }
}
