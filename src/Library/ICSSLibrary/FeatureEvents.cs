using System;
using System.Threading.Tasks;
using Torritix.Asimov.Logger;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Container;
using ContextSensingClient;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Library.ICSSLibrary
{
    /// <summary>
    /// Synchronous reads of the global options of one feature through the context sensing service
    /// link.
    /// </summary>
    public class FeatureEvents : IFeatureEvents
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(FeatureEvents));

        /// <summary>
        /// Returns the feature's global options, or null when the service is not running or the
        /// read fails.
        /// </summary>
        public FeatureSetting GetOptions(ClientBackendLinkManager clientCallBack, FeatureType featureType)
        {
            try
            {
                // No request is sent to a stopped service; a stopped service reads as null.
                if (!ProximitySensorConfiguration.WindowsServiceManager.IsServiceRunning())
                {
                    return null;
                }

                Task<FeatureSetting> task = clientCallBack.GetOptionsByFeature(featureType, SettingsAccessType.Global);
                if (task.Status == TaskStatus.Faulted || task.Status == TaskStatus.Canceled)
                {
                    return null;
                }

                task.Wait();
                return task.Result;
            }
            catch (Exception ex)
            {
                _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Exception occurred while accessing {featureType} in GetOptions() method.", ex);
                return null;
            }
        }
    }
}
