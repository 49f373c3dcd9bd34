using System;
using Torritix.Enterprise.Client.Framework.Contract;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Library;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.FeatureSettings
{
    /// <summary>
    /// Represents functionality to get/set Onlooker Detection
    /// </summary>
    public class OnLookerDetectionSettings : FeatureEnabledSettings
    {
        /// <summary>
        /// Initializes OnLookerDetectionSettings class object
        /// </summary>
        /// <param name="featureCallback">FeatureListener callback object to subscribe for and get callbacks informations</param>
        /// <param name="clientBackendLinkManager">ClientBackendLinkManager object reference to get and set values</param>
        public OnLookerDetectionSettings(Object featureCallback, Object clientBackendLinkManager)
            : base(featureCallback, clientBackendLinkManager, SettingsWrapper.IntelFeatureType.ONLOOKERDETECTION,
                  SettingsWrapper.IntelFeatureProperty.FeatureEnabled, "Onlooker Detection")
        {
        }

        /// <summary>
        /// Enables or disables Onlooker Detection
        /// </summary>
        /// <param name="value">Boolean value to enable or disable settings</param>
        public Result SetIsEnabled(bool value) => SetEnabled(value, value ? "Enabling" : "Disabling");

        /// <summary>
        /// Gets current status of Onlooker Detection
        /// </summary>
        public bool GetIsEnabled() => GetEnabled();

        protected override bool? ReadEnabled(object options)
        {
            if (options is Intel.Cst.Client.OnlookerDetectionFeatures)
            {
                return ((dynamic)options).OnlookerDetectionEnabled;
            }

            return null;
        }
    }
}
