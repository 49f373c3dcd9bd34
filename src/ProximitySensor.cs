/*
 * Runs a presence-sensor plugin inside the agent's plugin framework. OnStart checks the platform
 * and sensor type, loads persistent settings, subscribes to power and session events, and turns on
 * the framework notifications listed in notifyingList. The ProximityPluginState setter edits that
 * same list whenever the state changes and re-applies it. OnActivate runs activation, turns an
 * Intel command failure into a service fail code instead of an exception, and then notifies
 * OnActivated subscribers on a pool thread. Two per-network flag dictionaries are read lazily from
 * XML persistent settings, cached, and written back as XML when assigned.
 */
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Enterprise.Client.Framework.Contract;
using Torritix.Enterprise.Client.Framework.Contract.BiosAlert;
using Torritix.Enterprise.Client.Framework.Contract.ClientAnnunciator;
using Torritix.Enterprise.Client.Framework.Contract.Common;
using Torritix.Enterprise.Client.Framework.Contract.Network;
using Torritix.Enterprise.Client.Framework.Contract.ProximitySensor;
using Torritix.Enterprise.Client.Framework.Contract.Settings;
using Torritix.Enterprise.Client.Framework.Notification;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Container;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Constants;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Extensions;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Library;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Mapper;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Notifications.LookAwayDetection;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.SensorHelper;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Settings;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.WalkAwayMute;
using Torritix.Enterprise.Client.Framework.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor
{
    [PluginInfo("67AFC606-73E5-4178-B0D4-6AF115230BA1", "ProximitySensor", Version = "1.0", Description = "Torritix ExpressSign-in plugin that integrate with Torritix Optimizer.")]
    public sealed partial class ProximitySensor : Plugin<ProximitySensor>, IProximitySensor
    {
        private const int _FidaOnBoardingToastDelay = 1;
        private const int _FidaOnBoardingToastMaxRetryCount = 30;
        private const int snoozeCallbackDelay = 1000;
        private object settingChangeHandlerLock = new object();
        /// <summary>
        /// This class is list of notification GUIDs which are wanted to receive notifications from framework
        /// </summary>
        /// <remark>
        /// This is a HashSet class as it has a O(1) addition and removal of elements.
        /// A plugin can only add itself once
        /// </remark>
        private HashSet<System.Guid> notifyingList = new HashSet<System.Guid>();

        internal IClientAnnunciator clientAnnunciator;
        internal INetwork networkPlugin;
        private string currentNetworkID;
        /// <summary>
        /// Cleared when the plugin is disabled or uninstalled.
        /// </summary>
        private bool isNBCPInitiated = false;
        private System.Threading.Timer walSnoozeCallbackTimer;
        private System.Threading.Timer odSnoozeCallbackTimer;
        private DebugLogProvider _DebugLogProvider;
        private ManagementEventWatcher _registryWatcher;
        /// <summary>
        /// WQL event query for RegistryTreeChangeEvent, which reports changes anywhere in the key
        /// and its subkeys. WQL string literals need escaped backslashes, so the path keeps its
        /// doubled backslashes even inside a verbatim C# string, unlike _WatcherKey below.
        /// </summary>
        private const string Query = @"SELECT * FROM RegistryTreeChangeEvent 
           WHERE Hive='HKEY_LOCAL_MACHINE' 
           AND RootPath='SOFTWARE\\TorritixOptimizer\\Logs'";
        private const string _WatcherKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\TorritixOptimizer\Logs";
        /// <summary>
        /// Stays null until the matching dictionary property is first read; the property then fills
        /// it from the persisted XML.
        /// </summary>
        private Dictionary<string, bool> onlookerNBCPActiveCache;
        private Dictionary<string, bool> adaptiveDimmingNBCPActiveCache;
        /// <summary>
        /// Set once by the internal constructor, which lets a different IWalkAwayMute replace the
        /// shared instance.
        /// </summary>
        private readonly IWalkAwayMute _WalkAwayMuteHandler;

        /// <summary>
        /// Changing the state also changes which framework notifications the plugin receives.
        /// </summary>
        public PluginStateInfo ProximityPluginState
        {
            get
            {
                return base.PluginStateInfo;
            }
            set
            {
                // Disabled and Uninstalled remove the settings, network and BIOS alert
                // subscriptions. Activated adds back only the BIOS alert. Any other state leaves
                // the list as it is.
                switch (value.State)
                {
                    case PluginState.Disabled:
                    case PluginState.Uninstalled:
                        {
                            isNBCPInitiated = false;
                            UnRegisterNotifyingEvent(SettingsNotification.ValueChanged);
                            UnRegisterNotifyingEvent(NetworkContextEvent.NetworkChanged);
                            UnRegisterNotifyingEvent(BiosAlertEvent.OnEvent);
                            break;
                        }
                    case PluginState.Activated:
                        {
                            RegisterNotifyingEvent(BiosAlertEvent.OnEvent);
                            break;
                        }
                }
                // Runs on every assignment, including states the switch ignores, so the framework
                // always gets the current list. This happens before the new state is stored in the
                // base class.
                base.EnableNotifying(NotifyingActivationMode.Activate, new NotifyIncluding(notifyingList));
                base.PluginStateInfo = value;
            }
        }
        internal string PluginIdentity { get { return "Presence Detection"; } }
        /// <summary>
        /// OnStart compares ClientApplicationName with this value, so a compatible platform with no
        /// sensor can still start when this app is the host.
        /// </summary>
        internal string TorritixOptimizerAppName { get { return "TorritixInc.TorritixOptimizer";  } }
        internal string MyTorritixAppName { get { return "TorritixInc.MyTorritix"; } }
        internal bool IsServiceStoppedByUser { get; set; }
        internal static PlatformType Platform { get { return _Platform.Value; } }
        internal SensorType SensorType { get { return _SensorType.Value; } }
        internal string ServiceFullName { get; set; }
        internal ServiceType Service { get; set; }
        private static string ClientServiceName { get; set; }
        internal static string ClientApplicationName { get; set; }
        public bool IsNBCPAvailable { get; private set; }
        /// <summary>
        /// A null setting reads as false. A non-boolean text value makes Convert.ToBoolean throw
        /// FormatException.
        /// </summary>
        private bool IsNetworkPluginEnabled { get { return Convert.ToBoolean(Extensions.SettingsExtensions.GetSetting("INetwork.State")); } }

        /// <summary>
        /// Maps a network id to an on/off flag. The getter returns the cached instance itself, so
        /// edits to it are not persisted until a dictionary is assigned through the setter.
        /// </summary>
        public Dictionary<string, bool> OnlookerNBCPActiveDictionary 
        {
            get
            {
                if (onlookerNBCPActiveCache == null)
                {
                    // Every descendant element must carry an "id" attribute, or reading the
                    // attribute throws. A repeated id makes ToDictionary throw ArgumentException.
                    // For example, <settings><net id="N1">true</net></settings> gives {N1: true}.
                    onlookerNBCPActiveCache = ParseXML(Settings.PersistentSettings.OnlookerNBCPActiveSettings).Descendants()
                                                                                   .ToDictionary(x => x.Attribute("id").Value, x => Convert.ToBoolean(x.Value));
                }
                return onlookerNBCPActiveCache;
            }
            set
            {
                // Assigning null is ignored, so the cache and the stored XML stay as they were.
                if (value == null)
                {
                    return;
                }
                onlookerNBCPActiveCache = value;
                // For example, {N1: true, N2: false} is saved as <settings><net
                // id="N1">true</net><net id="N2">false</net></settings>. XElement writes booleans
                // in lowercase, which Convert.ToBoolean reads back in the getter.
                Settings.PersistentSettings.OnlookerNBCPActiveSettings = new XElement("settings", value.Select(x => new XElement("net",
                    new XAttribute("id", x.Key), x.Value))).ToString(SaveOptions.DisableFormatting);
            }           
        }

        /// <summary>
        /// Works exactly like OnlookerNBCPActiveDictionary but uses the adaptive dimming setting
        /// and its own cache.
        /// </summary>
        public Dictionary<string, bool> AdaptiveDimmingNBCPActiveDictionary
        {
            get
            {
                if (adaptiveDimmingNBCPActiveCache == null)
                {
                    adaptiveDimmingNBCPActiveCache = ParseXML(Settings.PersistentSettings.AdaptiveDimmingNBCPActiveSettings).Descendants()
                                                                                   .ToDictionary(x => x.Attribute("id").Value, x => Convert.ToBoolean(x.Value));
                }
                return adaptiveDimmingNBCPActiveCache;
            }
            set
            {
                if (value == null)
                {
                    return;
                }
                adaptiveDimmingNBCPActiveCache = value;
                
                Settings.PersistentSettings.AdaptiveDimmingNBCPActiveSettings = new XElement("settings", value.Select(x => new XElement("net",
                    new XAttribute("id", x.Key), x.Value))).ToString(SaveOptions.DisableFormatting);
            }
        }

        public event OnActivatedHandler OnActivated;

        /// <summary>
        /// Uses the shared WalkAwayMuteHandler instance. The internal overload accepts any
        /// IWalkAwayMute.
        /// </summary>
        public ProximitySensor(Torritix.Client.Framework.Interfaces.IAgent agent) : this(agent, WalkAwayMuteHandler.Instance)
        {       
        }

        internal ProximitySensor(Torritix.Client.Framework.Interfaces.IAgent agent, IWalkAwayMute walkAwayMute) : base(agent)
        {
            // ClientServiceName is static, so the service name from the most recently constructed
            // instance is the one all instances see.
            ClientServiceName = agent.ServiceName;
            _WalkAwayMuteHandler = walkAwayMute;
        }

        protected override SettingsRequestHandler[] CreateSettingsHandler()
        {
            return new SettingsRequestHandler[]
            {
                new ProxySettingsHandler(Settings.ProxySettings.CreateProxySettings(), null),
                new StaticSettingsHandler<Settings.Settings>(true)
            };
        }

        protected override void OnStart()
        {
            // Applies to the whole AppDomain and only logs. The runtime still ends the process
            // after an unhandled exception.
            System.AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            SetEssentials();

            // An unknown platform marks the plugin as failed but does not return here. The sensor
            // check below still loads the persistent settings, and then ends startup.
            if (Platform == PlatformType.NoSensor)
            {
                ProximityPluginState = PluginStateInfo.HardDependencyFailure(DependencyFailCode.SensorUnavailable);
                _Logger.Info($"{PluginIdentity} - Platform type is {Platform}. This is an unsupported platform.");
            }
            // Continues when any sensor type is reported. It also continues when the sensor type
            // is None but the host is the Optimizer app on a Compatible platform. For example, no
            // sensor under any other host app goes to the else branch and fails the plugin.
            if (SensorType != SensorType.None || //Compatible or Not Sensor but compatible for Torritix Optimizer
            (ClientApplicationName == TorritixOptimizerAppName && SensorType == SensorType.None && Platform == PlatformType.Compatible))
            {
                SavePersistentSettingsFile();
                SetPersistentSettings();
                // No event is registered for a plugin that failed on an unknown platform, as the
                // agent will not activate it.
                if (Platform == PlatformType.NoSensor)
                {
                    return;
                }
                // The handlers cast their arguments to PowerBroadcastEventArgs and
                // SessionChangeEventArgs. Each id must therefore raise that argument type, or the
                // cast throws InvalidCastException.
                Storage.RegisterForEvent("{0C8444C4-22DF-4C24-86DE-0198B828DEEF}", OnPowerEvent);
                Storage.RegisterForEvent("{B1F1608F-D309-4190-BDC0-80EBF85FD4BD}", OnSessionChangeEvent);
                RegisterNotifyingEvent(BiosAlertEvent.OnEvent);
                // Adding to notifyingList does nothing until EnableNotifying passes the list to
                // the framework.
                base.EnableNotifying(NotifyingActivationMode.Activate, new NotifyIncluding(notifyingList));
                // The monitor subscription is made whatever the feature state is. Only the event
                // listener start below depends on Settings.State.
                MonitorListener.EventOccurred += MonitorListener_EventOccurred;

                if (Settings.Settings.State.Value)
                {
                    MonitorEventsListener.StartEventListener();
                }
            }
            else
            {
                ProximityPluginState = PluginStateInfo.HardDependencyFailure(DependencyFailCode.SensorUnavailable);
                _Logger.Info($"{PluginIdentity} - Sensor is unavailable. Plugin state is updated to {ProximityPluginState.State}.");
            }
        }

        private void MonitorListener_EventOccurred(object sender, System.EventArgs e)
        {
            ExternalSensors.HandleEnableWithExternalMonitor();
        }

        /// <summary>
        /// HashSet ignores duplicates, so adding twice is harmless. A change takes effect only at
        /// the next EnableNotifying call.
        /// </summary>
        private void RegisterNotifyingEvent(System.Guid notifyingEvent)
        {
            notifyingList.Add(notifyingEvent);
        }

        /// <summary>
        /// Removing an id that is not in the set is a no-op.
        /// </summary>
        private void UnRegisterNotifyingEvent(System.Guid notifyingEvent)
        {
            notifyingList.Remove(notifyingEvent);
        }

        /// <summary>
        /// On lock or logoff, LAD dimming recording stops, but only for OIF and NonOIF internal
        /// sensors. Other session reasons are just logged.
        /// </summary>
        private void OnSessionChangeEvent(object sender, Torritix.Client.Framework.Common.EventManagerArgs e)
        {
            var eArgs =  (SessionChangeEventArgs) e;
            _Logger.Info($"{PluginName} -  session state value {e.EventName}.");
            switch (eArgs.Description.Reason)
            {
                case SessionChangeEventType.Lock:
                case SessionChangeEventType.Logoff:
                    {                                                                       
                        if(Settings.PersistentSettings.InternalSensorType == SensorType.OIF ||
                          Settings.PersistentSettings.InternalSensorType == SensorType.NonOIF)
                        {
                            LADDimmedRecorder.StopRecording();
                        }
                        break;
                    }
                default:
                    {
                        _Logger.Info($"{PluginName} -  Session state value {eArgs.Description.Reason}.");
                        break;
                    }
            }
        }

        /// <summary>
        /// Only logs the exception object. It cannot recover from the exception.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, System.UnhandledExceptionEventArgs e)
        {
            _Logger.Error($"{PluginIdentity} -  Unhandled exception occurred {e.ExceptionObject}");
        }

        /// <summary>
        /// On resume and on suspend with the feature on, the external ToF sensor is enabled or
        /// disabled to match the wake setting. With the feature off, suspend disables it and resume
        /// leaves it untouched. Other power statuses are only logged.
        /// </summary>
        private void OnPowerEvent(object sender, Torritix.Client.Framework.Common.EventManagerArgs e)
        {
            PowerBroadcastEventArgs eArgs = (PowerBroadcastEventArgs)e;
            switch (eArgs.Status)
            {
                case PowerBroadcastStatusChange.ResumeSuspend:
                    {
                        _Logger.Info($"{PluginIdentity} -  power state value {eArgs.Status}.");
                        //Trigger Enable external when resume suspend.
                        if (Settings.Settings.State.Value)
                        {
                            if (Container.ProximitySensorConfiguration.HumanPresenceClient.WakeSettings.GetIsEnabled())
                            {
                                ExternalSensors.EnableExternalToFSensor();
                            }
                            else
                            {
                                ExternalSensors.DisableExternalToFSensor();
                            }
                        }
                        break;
                    }
                case PowerBroadcastStatusChange.Suspend:
                    {
                        _Logger.Info($"{PluginIdentity} -  power state value {eArgs.Status}.");
                        if (Settings.Settings.State.Value)
                        {
                            if (Container.ProximitySensorConfiguration.HumanPresenceClient.WakeSettings.GetIsEnabled())
                            {
                                ExternalSensors.EnableExternalToFSensor();
                            }
                            else
                            {
                                ExternalSensors.DisableExternalToFSensor();
                            }
                        }
                        else
                        {
                            // With the feature off, the external sensor is always disabled before
                            // sleep, whatever the wake setting says.
                            ExternalSensors.DisableExternalToFSensor();
                        }
                        break;
                    }
                default:
                    {
                        _Logger.Info($"{PluginIdentity} -  power state value {eArgs.Status}.");
                        break;
                    }
            }
        }

        protected override void OnActivate()
        {
            try
            {
                OnActivating();
            }
            catch (System.AggregateException ae) when (ae.InnerExceptions.Any(x => IsIntelErrorException(x)))
            {
                // A failed Intel command, seen as any matching inner exception of an
                // AggregateException, is logged and mapped to a ServiceUnavailable fail code for
                // the stored service type. Activation then returns normally, so the OnActivated
                // notification below does not run. An AggregateException with no matching inner
                // exception goes to the general catch.
                _Logger.Warn("OnActivate() Failed to excute Intel command and change plugin to SoftDependencyFailure!!", ae);
                FailCodeMapper.ServiceFailCode(Settings.PersistentSettings.ServiceType, Constants.FailReason.ServiceUnavailable);
                return;
            }
            catch (System.Exception e)
            {
                // Every other exception is logged and then rethrown with throw;, which keeps the
                // original stack trace for the caller.
                _Logger.Error($"OnActivate() Failed to activate due to {e.GetType()}!!", e);
                throw;
            }
            //onActivating Notification
            Task.Run(() =>
            {
                // Handlers run on a pool thread, so OnActivate returns without waiting for them.
                // They run only when there are subscribers and the base state equals
                // PluginStateInfo.Busy.
                if (OnActivated != null && base.PluginStateInfo == PluginStateInfo.Busy)
                {
                    // Each delegate is called separately, so an exception from one handler is
                    // logged as a warning and the remaining handlers still run.
                    foreach (OnActivatedHandler handler in OnActivated.GetInvocationList())
                    {
                        try
                        {
                            handler();
                        }
                        catch (System.Exception ex)
                        {
                            _Logger.Warn("OnActivated() Exception occurred!!", ex);
                        }
                    }
                }
            });
        }
    }
}
