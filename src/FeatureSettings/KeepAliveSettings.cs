using System;
using Torritix.Enterprise.Client.Framework.Contract;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Library;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.FeatureSettings
{
    /// <summary>
    /// Represents functionality to get/set Keep Alive
    /// </summary>
    public class KeepAliveSettings : FeatureEnabledSettings
    {
        /// <summary>
        /// Initializes KeepAliveSettings class object
        /// </summary>
        /// <param name="featureCallback">FeatureListener callback object to subscribe for and get callbacks informations</param>
        /// <param name="clientBackendLinkManager">ClientBackendLinkManager object reference to get and set values</param>
        public KeepAliveSettings(Object featureCallback, Object clientBackendLinkManager)
            : base(featureCallback, clientBackendLinkManager, SettingsWrapper.IntelFeatureType.NOLOCKONPRESENCE,
                  SettingsWrapper.IntelFeatureProperty.FeatureEnabled, "Keep Alive")
        {
        }

        /// <summary>
        /// Enables or disables Keep Alive
        /// </summary>
        /// <param name="value">Boolean value to enable or disable settings</param>
        public Result SetIsEnabled(bool value) => SetEnabled(value, value ? "Enabling" : "Disabling");

        /// <summary>
        /// Gets current status of Keep Alive
        /// </summary>
        public bool GetIsEnabled() => GetEnabled();

        protected override bool? ReadEnabled(object options)
        {
            if (options is HumanPresenceServiceClient.NoLockOnPresenceFeatures
                || options is ContextSensingClient.NoLockOnPresenceFeatures
                || options is Intel.Cst.Client.NoLockOnPresenceFeatures)
            {
                return ((dynamic)options).NLoPEnabled;
            }

            return null;
        }
    }
}
