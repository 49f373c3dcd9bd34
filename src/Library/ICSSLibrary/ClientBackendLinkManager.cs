using System.Threading.Tasks;
using ContextSensingClient;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Library.ICSSLibrary
{
    /// <summary>
    /// Adapter over the context sensing ClientBackendLink, the same shape as the other two
    /// libraries' managers: its operations as public virtual methods, so callers can reach them
    /// and tests can override them.
    /// </summary>
    public class ClientBackendLinkManager : ClientBackendLink
    {
        public ClientBackendLinkManager(IFeatureCallback applicationCallback) : base(applicationCallback)
        {
        }

        /// <summary>
        /// Returns the base task unchanged; callers must wait on it or check its status themselves.
        /// </summary>
        public virtual Task<FeatureSetting> GetOptionsByFeature(FeatureType featureType, SettingsAccessType settingsAccessType)
        {
            return GetOptions(featureType, settingsAccessType);
        }

        public virtual Task SetOptionByFeature(FeatureType featureType, FeatureProperty property, object propertyValue, SettingsAccessType settingsAccessType)
        {
            return SetOption(featureType, property, propertyValue, settingsAccessType);
        }

        public virtual void DisableFeature(FeatureType featureType)
        {
            Disable(featureType);
        }

        public virtual void EnableFeature(FeatureType featureType)
        {
            Enable(featureType);
        }

    }
}
