using System;
using Torritix.Asimov.Logger;
using Torritix.Client.Framework.Helper;
using Torritix.Enterprise.Client.Framework.Contract.ProximitySensor;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.ServiceManager;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Settings;
using IUAS = Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Library.IUASLibrary;
using ICSS = Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Library.ICSSLibrary;
using ICST = Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Library.ICSTLibrary;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Container
{
    /// <summary>
    /// Binds the client library of the stored service type: its link to the sensing service, its
    /// callback listener and its option reader, the feature settings over them, and the manager of
    /// the service's Windows service.
    /// </summary>
    public static class ProximitySensorConfiguration
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(ProximitySensorConfiguration));

        private static readonly object _Lock = new object();

        /// <summary>
        /// Windows service names of the three service types.
        /// </summary>
        private const string IUAS_ServiceName = "InstantgoService";
        private const string ICSS_ServiceName = "SensingService";
        private const string ICST_ServiceName = "IntelCstService";

        /// <summary>
        /// The manager of the sensing service's Windows service. It is kept when the container is
        /// disposed, because turning the feature on again starts the service before configuring.
        /// </summary>
        public static WindowsServiceManager WindowsServiceManager { get; private set; }

        /// <summary>
        /// The feature settings over the bound client library; null until configured. They stay
        /// after the container is disposed, where they answer as for a stopped service (reads
        /// disabled, changes refused while State is off).
        /// </summary>
        public static HumanPresenceClient HumanPresenceClient { get; private set; }

        /// <summary>
        /// Opens a new link of the client library of the stored service type, replacing the one
        /// open before.
        /// </summary>
        public static void Configure()
        {
            lock (_Lock)
            {
                DisposeLink();

                ServiceType serviceType = PersistentSettings.ServiceType;
                object featureEvents;
                object featureListener;
                object clientCallBack;
                string serviceName;

                switch (serviceType)
                {
                    case ServiceType.SensingService:
                        {
                            var listener = new ICSS.FeatureListener();
                            featureListener = listener;
                            clientCallBack = new ICSS.ClientBackendLinkManager(listener);
                            featureEvents = new ICSS.FeatureEvents();
                            serviceName = ICSS_ServiceName;
                            break;
                        }
                    case ServiceType.HumanPresenceAgent:
                        {
                            var listener = new ICST.FeatureListener();
                            featureListener = listener;
                            clientCallBack = new ICST.ClientBackendLinkManager(listener);
                            featureEvents = new ICST.FeatureEvents();
                            serviceName = ICST_ServiceName;
                            break;
                        }
                    default:
                        {
                            var listener = new IUAS.FeatureListener();
                            featureListener = listener;
                            clientCallBack = new IUAS.ClientBackendLinkManager(listener);
                            featureEvents = new IUAS.FeatureEvents();
                            serviceName = IUAS_ServiceName;
                            break;
                        }
                }

                WindowsServiceManager = new WindowsServiceManager(new WindowsServiceHelper(serviceName));
                HumanPresenceClient = new HumanPresenceClient(featureEvents, featureListener, clientCallBack);
                _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Container configured for {serviceType} ({serviceName}).");
            }
        }

        /// <summary>
        /// Closes the link to the sensing service, so that its listener gets no more callbacks.
        /// </summary>
        public static void DisposeContainer()
        {
            lock (_Lock)
            {
                DisposeLink();
                _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Container disposed.");
            }
        }

        private static void DisposeLink()
        {
            if (HumanPresenceClient == null)
            {
                return;
            }

            try
            {
                (HumanPresenceClient.ClientCallBack as IDisposable)?.Dispose();
            }
            catch (Exception ex)
            {
                _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Exception occurred while closing the sensing service link.", ex);
            }
        }
    }
}
