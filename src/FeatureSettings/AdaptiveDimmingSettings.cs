using System;
using Torritix.Enterprise.Client.Framework.Contract;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Library;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.FeatureSettings
{
    /// <summary>
    /// Represents functionality to get/set Adaptive Dimming
    /// </summary>
    public class AdaptiveDimmingSettings : FeatureEnabledSettings
    {
        /// <summary>
        /// Initializes AdaptiveDimmingSettings class object
        /// </summary>
        /// <param name="featureCallback">FeatureListener callback object to subscribe for and get callbacks informations</param>
        /// <param name="clientBackendLinkManager">ClientBackendLinkManager object reference to get and set values</param>
        public AdaptiveDimmingSettings(Object featureCallback, Object clientBackendLinkManager)
            : base(featureCallback, clientBackendLinkManager, SettingsWrapper.IntelFeatureType.ADAPTIVEDIMMING,
                  SettingsWrapper.IntelFeatureProperty.FeatureEnabled, "Adaptive Dimming")
        {
        }

        /// <summary>
        /// Enables or disables Adaptive Dimming
        /// </summary>
        /// <param name="value">Boolean value to enable or disable settings</param>
        public Result SetIsEnabled(bool value) => SetEnabled(value, value ? "Enabling" : "Disabling");

        /// <summary>
        /// Gets current status of Adaptive Dimming
        /// </summary>
        public bool GetIsEnabled() => GetEnabled();

        protected override bool? ReadEnabled(object options)
        {
            if (options is ContextSensingClient.AdaptiveDimmingFeatures
                || options is Intel.Cst.Client.AdaptiveDimmingFeatures)
            {
                return ((dynamic)options).AdaptiveDimmingEnabled;
            }

            return null;
        }
    }
}
