using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.FeatureSettings;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Container
{
    /// <summary>
    /// The feature settings of one bound client library, over its link manager (ClientCallBack),
    /// its callback listener and its option reader.
    /// </summary>
    public class HumanPresenceClient
    {
        /// <summary>
        /// Builds the feature settings over the objects of one client library.
        /// </summary>
        /// <param name="featureEvents">The library's FeatureEvents</param>
        /// <param name="featureListener">The library's FeatureListener</param>
        /// <param name="clientCallBack">The library's ClientBackendLinkManager</param>
        public HumanPresenceClient(object featureEvents, object featureListener, object clientCallBack)
        {
            ClientCallBack = clientCallBack;
            LockSettings = new LockSettings(featureEvents, featureListener, clientCallBack);
            WakeSettings = new WakeSettings(featureEvents, featureListener, clientCallBack);
            KeepAliveSettings = new KeepAliveSettings(featureListener, clientCallBack);
            ApplicationSettings = new ApplicationSettings(featureListener, clientCallBack);
            OnLookerDetectionSettings = new OnLookerDetectionSettings(featureListener, clientCallBack);
            AdaptiveDimmingSettings = new AdaptiveDimmingSettings(featureListener, clientCallBack);
        }

        /// <summary>
        /// The library's link manager; its types differ per library, so it is bound at runtime.
        /// </summary>
        public dynamic ClientCallBack { get; }

        public LockSettings LockSettings { get; }

        public WakeSettings WakeSettings { get; }

        public KeepAliveSettings KeepAliveSettings { get; }

        public ApplicationSettings ApplicationSettings { get; }

        public OnLookerDetectionSettings OnLookerDetectionSettings { get; }

        public AdaptiveDimmingSettings AdaptiveDimmingSettings { get; }
    }
}
