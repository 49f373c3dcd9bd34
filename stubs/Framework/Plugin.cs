// Stand-in for the framework's plugin base (Torritix.Enterprise.Client.Framework.Plugin): Plugin<T> with its
// static Instance, the lifecycle the agent drives (start, activate, deactivate, stop), the plugin state
// and its change event, the notifying list, user actions and notifications, the event storage and the
// command router to other plugins. Also the request context (Framework.Request), the contract lookup
// (Framework.Request.Contract) and the notifying modes (Framework.Notification).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Torritix.Asimov.Logger;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Enterprise.Client.Framework.Configuration;
using Torritix.Enterprise.Client.Framework.Contract;
using Torritix.Enterprise.Client.Framework.Contract.Common;
using Torritix.Enterprise.Client.Framework.Contract.Notification;
using Torritix.Enterprise.Client.Framework.Contract.Toast;
using Torritix.Enterprise.Client.Framework.Notification;
using Torritix.Enterprise.Client.Framework.Request.Contract;
using Torritix.Enterprise.Client.Framework.Scheduler;
using Torritix.Enterprise.Client.Framework.Settings;

namespace Torritix.Enterprise.Client.Framework.Plugin
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginInfoAttribute : Attribute
    {
        public PluginInfoAttribute(string id, string name)
        {
            Name = name;
        }

        public string Name { get; }
        public string Version { get; set; }
        public string Description { get; set; }
    }

    /// <summary>A plugin as the agent sees it, whatever its own type.</summary>
    public abstract class PluginBase
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(PluginBase));

        private readonly object _StateLock = new object();
        private readonly Lazy<PluginSettings> _PluginSettings;
        private PluginStateInfo _PluginStateInfo = new PluginStateInfo(PluginState.NotInitialized);
        private HashSet<Guid> _NotifyingList = new HashSet<Guid>();

        protected PluginBase(IAgent agent)
        {
            Storage = new PluginStorage(agent);
            CommandRouter = new CommandRouter();
            Scheduler = new PluginScheduler();
            _PluginSettings = new Lazy<PluginSettings>(() => new PluginSettings(CreateSettingsHandler()));
            (agent as Stubs.Agent)?.Attach(this);
        }

        public string PluginName => GetType().GetCustomAttribute<PluginInfoAttribute>()?.Name ?? GetType().Name;

        /// <summary>The agent's events (power, session) by id, and re-activation.</summary>
        public PluginStorage Storage { get; }

        /// <summary>The way to other plugins.</summary>
        public CommandRouter CommandRouter { get; }

        public PluginScheduler Scheduler { get; }

        /// <summary>The plugin's settings, from the handlers it creates.</summary>
        public PluginSettings PluginSettings => _PluginSettings.Value;

        public PluginStateInfo PluginStateInfo
        {
            get
            {
                lock (_StateLock)
                {
                    return _PluginStateInfo;
                }
            }
            protected set
            {
                PluginStateInfo from;
                lock (_StateLock)
                {
                    from = _PluginStateInfo;
                    _PluginStateInfo = value;
                }
                if (from != value)
                {
                    OnPluginStateChanged(new PluginStateChangedEventArgs(from, value));
                }
            }
        }

        /// <summary>The notification ids the plugin wants to receive.</summary>
        public IReadOnlyCollection<Guid> NotifyingList
        {
            get
            {
                lock (_StateLock)
                {
                    return _NotifyingList.ToList();
                }
            }
        }

        protected virtual void OnPluginStateChanged(PluginStateChangedEventArgs e)
        {
            Stubs.Output.Print("state", $"{PluginName}: {e.ValueFrom} -> {e.ValueTo}");
        }

        /// <summary>Sets which notifications the plugin receives; the stand-in delivers them in any mode.</summary>
        protected void EnableNotifying(NotifyingActivationMode mode, NotifyIncluding including)
        {
            lock (_StateLock)
            {
                _NotifyingList = new HashSet<Guid>(including.Events);
            }
        }

        protected virtual SettingsRequestHandler[] CreateSettingsHandler()
        {
            return new SettingsRequestHandler[0];
        }

        protected virtual IConfigurationHandler CreateConfigurationHandler()
        {
            return null;
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnActivate()
        {
        }

        protected virtual void OnDeactivate()
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnUserAction(ActionInfo actionInfo)
        {
        }

        protected virtual void OnNotification(Guid eventId, string source, string eventType, IReadOnlyList<NotificationArgument> args)
        {
        }

        // ---- driven by the agent ----

        internal void Start()
        {
            CreateConfigurationHandler()?.Configure();
            _ = PluginSettings;
            OnStart();
            if (PluginStateInfo.State == PluginState.NotInitialized)
            {
                PluginStateInfo = new PluginStateInfo(PluginState.Enabled);
            }
        }

        internal void Activate()
        {
            // The agent does not activate a plugin whose hard dependency is missing.
            if (PluginStateInfo.State == PluginState.HardDependencyFailure)
            {
                _Logger.Info($"{PluginName} is in {PluginStateInfo}; not activated.");
                return;
            }
            PluginStateInfo = new PluginStateInfo(PluginState.Activating);
            try
            {
                OnActivate();
            }
            catch (Exception ex)
            {
                _Logger.Error($"{PluginName} failed to activate.", ex);
                PluginStateInfo = new PluginStateInfo(PluginState.Disabled);
                return;
            }
            if (PluginStateInfo.State == PluginState.Activating)
            {
                PluginStateInfo = new PluginStateInfo(PluginState.Activated);
            }
        }

        internal void Deactivate()
        {
            OnDeactivate();
            PluginStateInfo = new PluginStateInfo(PluginState.Deactivated);
        }

        internal void Stop()
        {
            OnStop();
            PluginStateInfo = new PluginStateInfo(PluginState.NotInitialized);
        }

        internal void UserAction(ActionInfo actionInfo)
        {
            OnUserAction(actionInfo);
        }

        /// <summary>Delivers a notification when the plugin's notifying list has its id.</summary>
        internal bool Notify(Guid eventId, string source, string eventType, IReadOnlyList<NotificationArgument> args)
        {
            lock (_StateLock)
            {
                if (!_NotifyingList.Contains(eventId))
                {
                    return false;
                }
            }
            OnNotification(eventId, source, eventType, args);
            return true;
        }
    }

    /// <summary>Base of a plugin of type <typeparamref name="T"/>; the last one created is <see cref="Instance"/>.</summary>
    public abstract class Plugin<T> : PluginBase where T : Plugin<T>
    {
        protected Plugin(IAgent agent) : base(agent)
        {
            Instance = (T)this;
        }

        public static T Instance { get; private set; }
    }

    /// <summary>The agent's events by id, and the activation of a plugin by contract.</summary>
    public sealed class PluginStorage
    {
        private readonly IAgent _Agent;
        private readonly Dictionary<Guid, EventHandler<EventManagerArgs>> _Handlers = new Dictionary<Guid, EventHandler<EventManagerArgs>>();

        internal PluginStorage(IAgent agent)
        {
            _Agent = agent;
            if (agent != null)
            {
                agent.AgentEvent += OnAgentEvent;
            }
        }

        /// <summary>Calls <paramref name="handler"/> whenever the agent raises the event <paramref name="eventId"/> (a GUID string).</summary>
        public void RegisterForEvent(string eventId, EventHandler<EventManagerArgs> handler)
        {
            Guid id = Guid.Parse(eventId);
            lock (_Handlers)
            {
                _Handlers.TryGetValue(id, out EventHandler<EventManagerArgs> existing);
                _Handlers[id] = existing + handler;
            }
        }

        /// <summary>Asks the agent to activate the plugin implementing <paramref name="contract"/>.</summary>
        public void ActivatePlugin(Type contract)
        {
            if (!(_Agent is Stubs.Agent agent))
            {
                throw new NotSupportedException("The agent cannot activate plugins.");
            }
            agent.ActivatePlugin(contract);
        }

        private void OnAgentEvent(object sender, EventManagerArgs e)
        {
            EventHandler<EventManagerArgs> handler;
            lock (_Handlers)
            {
                _Handlers.TryGetValue(e.EventId, out handler);
            }
            handler?.Invoke(sender, e);
        }
    }

    /// <summary>Hands out the other plugins by contract and sends them notifications.</summary>
    public sealed class CommandRouter
    {
        internal CommandRouter()
        {
        }

        /// <summary>The plugin implementing the contract <typeparamref name="T"/>.</summary>
        public T Get<T>() where T : class
        {
            return Stubs.OtherPlugins.Get(typeof(T)) as T
                ?? throw new InvalidOperationException($"No plugin implements {typeof(T).Name}.");
        }

        /// <summary>Sends a notification to the plugin implementing <typeparamref name="T"/>.</summary>
        public void Notify<T>(Guid eventId, string eventType, List<NotificationArgument> args) where T : class
        {
            Stubs.OtherPlugins.Notify(typeof(T), eventId, eventType, args);
        }

        /// <summary>Sends a notification to every plugin that listens to it.</summary>
        public void NotifyAll(Guid eventId, string eventType, List<NotificationArgument> args)
        {
            Stubs.OtherPlugins.NotifyAll(eventId, eventType, args);
        }
    }
}

namespace Torritix.Enterprise.Client.Framework.Notification
{
    public enum NotifyingActivationMode
    {
        Loaded,
        Activate,
    }

    /// <summary>The notification ids a plugin wants.</summary>
    public sealed class NotifyIncluding
    {
        public NotifyIncluding(IEnumerable<Guid> events)
        {
            Events = events.ToList();
        }

        public IReadOnlyList<Guid> Events { get; }
    }
}

namespace Torritix.Enterprise.Client.Framework.Request
{
    public sealed class ClientInfo
    {
        public ClientInfo(string name, string version)
        {
            Name = name;
            Version = version;
        }

        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>Who made an external request.</summary>
    public sealed class ExternalRequestContext
    {
        public ExternalRequestContext(ClientInfo clientInfo)
        {
            ClientInfo = clientInfo;
        }

        public ClientInfo ClientInfo { get; }
    }

    /// <summary>Whether the request being served on this thread came from outside the plugin.</summary>
    public static class RequestContext
    {
        [ThreadStatic]
        private static ExternalRequestContext _Current;

        public static bool IsExternal(out ExternalRequestContext context)
        {
            context = _Current;
            return context != null;
        }

        /// <summary>Runs <paramref name="request"/> as an external request of <paramref name="client"/>.</summary>
        internal static TResult RunExternal<TResult>(ClientInfo client, Func<TResult> request)
        {
            ExternalRequestContext previous = _Current;
            _Current = new ExternalRequestContext(client);
            try
            {
                return request();
            }
            finally
            {
                _Current = previous;
            }
        }
    }
}

namespace Torritix.Enterprise.Client.Framework.Request.Contract
{
    using Torritix.Enterprise.Client.Framework.Contract;

    public static class ContractManager
    {
        /// <summary>The contract interface the plugin implements (the most derived one).</summary>
        public static Type GetImplementedContract(object plugin)
        {
            Type[] contracts = plugin.GetType().GetInterfaces()
                .Where(i => i != typeof(IContract) && typeof(IContract).IsAssignableFrom(i)).ToArray();
            return contracts.FirstOrDefault(c => !contracts.Any(o => o != c && c.IsAssignableFrom(o)));
        }
    }
}
