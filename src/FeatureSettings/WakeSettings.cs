using System;
using Torritix.Enterprise.Client.Framework.Contract;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Library;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.FeatureSettings
{
    /// <summary>
    /// Represents functionality to get/set Wake On Approach
    /// </summary>
    public class WakeSettings : FeatureEnabledSettings
    {
        /// <summary>
        /// Members on these fields are bound at runtime, as in LockSettings.
        /// </summary>
        private readonly dynamic _ClientCallBackLinkManager;
        private readonly dynamic _FeatureEvents;

        /// <summary>
        /// Initializes WakeSettings class object
        /// </summary>
        /// <param name="featureEvents">FeatureEvents object reference of the bound client library to get values</param>
        /// <param name="featureCallback">FeatureListener callback object to subscribe for and get callbacks informations</param>
        /// <param name="clientBackendLinkManager">ClientBackendLinkManager object reference to get and set values</param>
        public WakeSettings(Object featureEvents, Object featureCallback, Object clientBackendLinkManager)
            : base(featureCallback, clientBackendLinkManager, SettingsWrapper.IntelFeatureType.WAKE,
                  SettingsWrapper.IntelFeatureProperty.FeatureEnabled, "Wake On Approach")
        {
            _FeatureEvents = featureEvents;
            _ClientCallBackLinkManager = clientBackendLinkManager;
        }

        /// <summary>
        /// Enables or disables Wake On Approach
        /// </summary>
        /// <param name="value">Boolean value to enable or disable settings</param>
        public Result SetIsEnabled(bool value) => SetEnabled(value, value ? "Enabling" : "Disabling");

        /// <summary>
        /// Gets current status of Wake On Approach
        /// </summary>
        /// <returns>Boolean value of Wake On Approach option</returns>
        public bool GetIsEnabled() => GetEnabled();

        /// <summary>
        /// Reads the wake options through the library's FeatureEvents, as LockSettings reads the
        /// lock options.
        /// </summary>
        protected override object GetOptions()
        {
            return _FeatureEvents.GetOptions(_ClientCallBackLinkManager, SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.WAKE));
        }

        protected override bool? ReadEnabled(object options)
        {
            // Anything other than the wake options of one of the three libraries, null included,
            // is treated as disabled.
            if (options is HumanPresenceServiceClient.WakeFeatures
                || options is ContextSensingClient.WakeFeatures
                || options is Intel.Cst.Client.WakeFeatures)
            {
                return ((dynamic)options).WOAEnabled;
            }

            return null;
        }
    }
}
