/*
 * Helpers for the proximity sensor plugin. They report whether onlooker detection and adaptive
 * dimming should appear enabled, parse XML text, tell internal requests from external ones, and
 * recognise error exceptions from three client libraries. The platform and sensor type are each
 * detected lazily and cached for the life of the process.
 */
using Torritix.Asimov.Logger;
using Torritix.Enterprise.Client.Framework.Contract;
using Torritix.Enterprise.Client.Framework.Contract.ProximitySensor;
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using Torritix.Enterprise.Client.Framework.Request;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Container;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor
{
    public sealed partial class ProximitySensor : Plugin<ProximitySensor>, IProximitySensor
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(ProximitySensor));
        /// <summary>
        /// Each detection delegate runs at most once, on the first read of Value, and Lazy's
        /// default mode makes that first read thread-safe.
        /// </summary>
        private static readonly Lazy<PlatformType> _Platform = new Lazy<PlatformType>(() => DetectPlatform());
        private static readonly Lazy<SensorType> _SensorType = new Lazy<SensorType>(() => DetectSensor());

        /// <summary>
        /// A paused feature counts as enabled, so this returns false only when the setting is off
        /// and onlooker detection is not paused. Each outcome logs its reason.
        /// </summary>
        public bool OnlookerLooksEnabled()
        {
            if (ProximitySensorConfiguration.HumanPresenceClient.OnLookerDetectionSettings.GetIsEnabled())
            {
                _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - onlooker looks enabled since it is actually enabled");
                return true;
            }

            // The pause check is reached only when the configured setting is off.
            if (IsOnlookerPaused())
            {
                _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - onlooker looks enabled since it is paused");
                return true;
            }

            _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - onlooker looks disabled since it is actually disabled");
            return false;
        }

        /// <summary>
        /// Same rule as onlooker detection: true if the setting is on or dimming is paused, false
        /// only when neither holds.
        /// </summary>
        public bool AdaptiveDimmingLooksEnabled()
        {
            if (ProximitySensorConfiguration.HumanPresenceClient.AdaptiveDimmingSettings.GetIsEnabled())
            {
                _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - adaptive dimming looks enabled since it is actually enabled");
                return true;
            }

            if (IsAdaptiveDimmingPaused())
            {
                _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - adaptive dimming looks enabled since it is paused");
                return true;
            }

            _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - adaptive dimming looks disabled since it is actually disabled");
            return false;
        }
        static XElement ParseXML(string text)
        {
            // A null XmlResolver keeps the reader from fetching external DTDs or entities.
            // Malformed text makes Load throw rather than return null.
            return XDocument.Load(XmlReader.Create(new StringReader(text), new XmlReaderSettings() { XmlResolver = null })).Root;
        }

        bool IsInternalRequest()
        {
            // The out value from IsExternal is discarded; only its boolean result is used.
            return !RequestContext.IsExternal(out _);
        }

        /// <summary>
        /// Returns true and logs the error type at debug level when ex is one of three
        /// ErrorException types. Any other exception, or null, returns false. Each check sits in
        /// its own block so its variable stays local.
        /// </summary>
        bool IsIntelErrorException(Exception ex)
        {
            {
                var cstErrorException = ex as Intel.Cst.Client.ErrorException;
                if (cstErrorException != null)
                {
                    _Logger.Debug(string.Format("IsIntelErrorException() ErrorType {0}", cstErrorException.ErrorType));
                    return true;
                }
            }

            {
                var contextSensingErrorException = ex as ContextSensingClient.ErrorException;
                if (contextSensingErrorException != null)
                {
                    _Logger.Debug(string.Format("IsIntelErrorException() ErrorType {0}", contextSensingErrorException.errorType));
                    return true;
                }
            }

            {
                var humanPresenceErrorException = ex as HumanPresenceServiceClient.ErrorException;
                if (humanPresenceErrorException != null)
                {
                    _Logger.Debug(string.Format("IsIntelErrorException() ErrorType {0}", humanPresenceErrorException.errorType));
                    return true;
                }
            }

            return false;
        }
    }
}
