// Stand-in for the agent (the client framework process that loads plugins): what a host program and
// tests use to drive a plugin the way the agent does.
//
// Agent-side entry points (all on Stubs.Agent; create the agent, then the plugin with the agent):
//   var agent = new Agent("TorritixOptimizer");         // or "FusionService"
//   var plugin = new ProximitySensor(agent);             // the plugin attaches itself to the agent
//   agent.Start(); agent.Activate(); agent.Deactivate(); agent.Stop();   // OnStart/OnActivate/...
//   PluginStateInfo agent.State                           // plugin state
//   object agent.GetSetting(name)                         // value of the plugin's setting, null if none
//   Result agent.SetSetting(name, value)                  // settings request (external, client "Host")
//   Result agent.SetMetadata(name, "locked"|"unlocked"|"readonly"|"writable")
//   IList<SettingsItem> agent.ListSettings()              // value + metadata of every setting
//   object agent.Call(method, params string[] args)       // a contract method (IProximitySensor), args converted
//   void agent.UserAction(friendlyName, action, userInput) // toast/overlay button or toggle pressed
//   bool agent.NetworkChanged(networkId or null)          // network plugin's NetworkChanged (also sets Machine.Networks)
//   bool agent.SettingChanged(name, value)                // another plugin's setting changed (also sets Machine.Settings)
//   bool agent.BiosAlert(eventType)                       // BIOS alert, e.g. "Privacy_SafeScreenOn"
//     (the three notifications return false when the plugin's notifying list does not have them)
//   bool agent.ExpireSchedulerEvent(id)                   // the scheduler's event expires now
//   void agent.Power("suspend"|"resume")                  // power event
//   void agent.Session("lock"|"logoff"|"logon", user)     // session event; logon sets Machine.LoggedOnUser, logoff clears it
// What other plugins receive is printed by their stand-ins (Stubs.OtherPlugins).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Torritix.Asimov.Logger;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Enterprise.Client.Framework.Contract;
using Torritix.Enterprise.Client.Framework.Contract.BiosAlert;
using Torritix.Enterprise.Client.Framework.Contract.Common;
using Torritix.Enterprise.Client.Framework.Contract.Network;
using Torritix.Enterprise.Client.Framework.Contract.Notification;
using Torritix.Enterprise.Client.Framework.Contract.Settings;
using Torritix.Enterprise.Client.Framework.Contract.Toast;
using Torritix.Enterprise.Client.Framework.Plugin;
using Torritix.Enterprise.Client.Framework.Request;
using Torritix.Enterprise.Client.Framework.Request.Contract;

namespace Stubs
{
    /// <summary>The agent: loads one plugin and drives it (see the entry points above).</summary>
    public sealed class Agent : IAgent
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(Agent));
        private static readonly List<PluginBase> _Loaded = new List<PluginBase>();

        /// <summary>Who the host's requests come from.</summary>
        public static readonly ClientInfo HostClient = new ClientInfo("Host", "1.0");

        public Agent(string serviceName)
        {
            ServiceName = serviceName;
        }

        public string ServiceName { get; }

        public event EventHandler<EventManagerArgs> AgentEvent;

        /// <summary>The plugin created with this agent.</summary>
        public PluginBase Plugin { get; private set; }

        /// <summary>The plugins loaded in this process.</summary>
        public static IReadOnlyList<PluginBase> Loaded
        {
            get { lock (_Loaded) { return _Loaded.ToList(); } }
        }

        internal void Attach(PluginBase plugin)
        {
            Plugin = plugin;
            lock (_Loaded)
            {
                _Loaded.RemoveAll(p => p.GetType() == plugin.GetType());
                _Loaded.Add(plugin);
            }
        }

        private PluginBase Loaded1 => Plugin ?? throw new InvalidOperationException("No plugin was created with this agent.");

        // ---- lifecycle ----

        public void Start() => Loaded1.Start();

        public void Activate() => Loaded1.Activate();

        public void Deactivate() => Loaded1.Deactivate();

        public void Stop() => Loaded1.Stop();

        public PluginStateInfo State => Loaded1.PluginStateInfo;

        /// <summary>Activates the loaded plugin that implements <paramref name="contract"/> (the plugin's re-activation request).</summary>
        internal void ActivatePlugin(Type contract)
        {
            PluginBase plugin = Loaded.FirstOrDefault(p => contract != null && contract.IsInstanceOfType(p))
                ?? throw new InvalidOperationException($"No plugin implements {contract?.Name}.");
            _Logger.Info($"Activating {plugin.PluginName} on its request.");
            plugin.Activate();
        }

        // ---- settings ----

        public object GetSetting(string name)
        {
            return RequestContext.RunExternal(HostClient, () => Loaded1.PluginSettings.GetValue(name));
        }

        public Result SetSetting(string name, string value)
        {
            return RequestContext.RunExternal(HostClient, () => Loaded1.PluginSettings.SetValue(name, value));
        }

        /// <summary>Changes the setting's metadata: "locked", "unlocked", "readonly" or "writable".</summary>
        public Result SetMetadata(string name, string change)
        {
            SettingsBaseItemMetadata metadata;
            switch (change?.ToLowerInvariant())
            {
                case "locked": metadata = new SettingsBaseItemMetadata(isLocked: true); break;
                case "unlocked": metadata = new SettingsBaseItemMetadata(isLocked: false); break;
                case "readonly": metadata = new SettingsBaseItemMetadata(isReadOnly: true); break;
                case "writable": metadata = new SettingsBaseItemMetadata(isReadOnly: false); break;
                default: throw new ArgumentException($"Unknown metadata change '{change}' (locked, unlocked, readonly, writable).");
            }
            return RequestContext.RunExternal(HostClient, () => Loaded1.PluginSettings.SetMetadata(name, metadata));
        }

        public IList<SettingsItem> ListSettings()
        {
            return Loaded1.PluginSettings.GetItems();
        }

        // ---- calls from other plugins or the GUI ----

        /// <summary>
        /// Calls the method <paramref name="method"/> of the plugin's contract with the arguments
        /// converted to the parameter types; a returned task is waited for.
        /// </summary>
        public object Call(string method, params string[] args)
        {
            Type contract = ContractManager.GetImplementedContract(Loaded1)
                ?? throw new InvalidOperationException("The plugin implements no contract.");
            MethodInfo info = new[] { contract }.Concat(contract.GetInterfaces())
                .SelectMany(i => i.GetMethods())
                .FirstOrDefault(m => string.Equals(m.Name, method, StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == args.Length)
                ?? throw new ArgumentException($"{contract.Name} has no method {method} with {args.Length} argument(s).");
            object[] values = info.GetParameters().Select((p, i) => ConvertArgument(args[i], p.ParameterType)).ToArray();
            object result = RequestContext.RunExternal(HostClient, () =>
            {
                try
                {
                    return info.Invoke(Loaded1, values);
                }
                catch (TargetInvocationException ex)
                {
                    throw ex.InnerException;
                }
            });
            if (result is Task task)
            {
                task.Wait();
                PropertyInfo resultProperty = task.GetType().GetProperty("Result");
                return resultProperty != null && resultProperty.PropertyType.Name != "VoidTaskResult" ? resultProperty.GetValue(task) : null;
            }
            return result;
        }

        private static object ConvertArgument(string text, Type type)
        {
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        // ---- user actions ----

        /// <summary>The user pressed <paramref name="action"/> on the toast or overlay <paramref name="friendlyName"/>.</summary>
        public void UserAction(string friendlyName, string action, IDictionary<string, string> userInput)
        {
            OtherPlugins.Toast.Pressed(friendlyName, action);
            Loaded1.UserAction(new ActionInfo(friendlyName, action, new Dictionary<string, string>(userInput ?? new Dictionary<string, string>())));
        }

        // ---- notifications ----

        /// <summary>The network plugin reports that <paramref name="networkId"/> (null: none) is now connected.</summary>
        public bool NetworkChanged(string networkId)
        {
            lock (Machine.Sync)
            {
                Machine.Networks.Clear();
                if (networkId != null)
                {
                    Machine.Networks.Add(networkId);
                }
            }
            var args = new List<NotificationArgument>
            {
                new NotificationArgument("NetworkContext", new NetworkContextEventArgs(networkId == null ? null : new NetworkContext(networkId))),
            };
            return Loaded1.Notify(NetworkContextEvent.NetworkChanged, "INetwork", "NetworkChanged", args);
        }

        /// <summary>The settings service reports that another plugin's setting changed.</summary>
        public bool SettingChanged(string name, string value)
        {
            Machine.SetSetting(name, value);
            var args = new List<NotificationArgument> { new NotificationArgument(name, value) };
            return Loaded1.Notify(SettingsNotification.ValueChanged, "ISettings", "ValueChanged", args);
        }

        public bool BiosAlert(string eventType)
        {
            return Loaded1.Notify(BiosAlertEvent.OnEvent, "IBiosAlert", eventType, new List<NotificationArgument>());
        }

        // ---- scheduler ----

        public bool ExpireSchedulerEvent(int id)
        {
            return Loaded1.Scheduler.Expire(id);
        }

        // ---- power and session ----

        public void Power(string change)
        {
            switch (change?.ToLowerInvariant())
            {
                case "suspend": Raise(new PowerBroadcastEventArgs(PowerBroadcastStatusChange.Suspend)); break;
                case "resume": Raise(new PowerBroadcastEventArgs(PowerBroadcastStatusChange.ResumeSuspend)); break;
                default: throw new ArgumentException($"Unknown power change '{change}' (suspend, resume).");
            }
        }

        public void Session(string change, string user)
        {
            SessionChangeEventType reason;
            switch (change?.ToLowerInvariant())
            {
                case "lock": reason = SessionChangeEventType.Lock; break;
                case "logoff": reason = SessionChangeEventType.Logoff; Machine.LoggedOnUser = null; break;
                case "logon": reason = SessionChangeEventType.Logon; Machine.LoggedOnUser = user; break;
                default: throw new ArgumentException($"Unknown session change '{change}' (lock, logoff, logon).");
            }
            Raise(new SessionChangeEventArgs(reason));
        }

        private void Raise(EventManagerArgs e)
        {
            _Logger.Info($"Agent event {e.EventName}.");
            AgentEvent?.Invoke(this, e);
        }
    }
}
