// Stand-in for the agent's interfaces (Torritix.Client.Framework.Interfaces, .Interfaces.AgentEvents,
// .Common, .Helper): the agent with its power and session events, and the Windows service helper
// over the Service Control Manager stand-in (System.ServiceProcess in stubs/Windows).
using System;
using System.ServiceProcess;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;

namespace Torritix.Client.Framework.Common
{
    /// <summary>An event the agent raises to plugins, by id.</summary>
    public class EventManagerArgs : EventArgs
    {
        public EventManagerArgs(Guid eventId, string eventName)
        {
            EventId = eventId;
            EventName = eventName;
        }

        public Guid EventId { get; }
        public string EventName { get; }
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>The agent process that hosts the plugins.</summary>
    public interface IAgent
    {
        /// <summary>The agent's Windows service name; it tells which client application runs.</summary>
        string ServiceName { get; }

        /// <summary>Power and session events (see AgentEventIds).</summary>
        event EventHandler<EventManagerArgs> AgentEvent;
    }
}

namespace Torritix.Client.Framework.Interfaces.AgentEvents
{
    /// <summary>Ids of the agent's events, as plugins register for them.</summary>
    public static class AgentEventIds
    {
        public static readonly Guid PowerBroadcast = new Guid("0C8444C4-22DF-4C24-86DE-0198B828DEEF");
        public static readonly Guid SessionChange = new Guid("B1F1608F-D309-4190-BDC0-80EBF85FD4BD");
    }

    public enum PowerBroadcastStatusChange
    {
        Suspend,
        ResumeSuspend,
    }

    public class PowerBroadcastEventArgs : EventManagerArgs
    {
        public PowerBroadcastEventArgs(PowerBroadcastStatusChange status)
            : base(AgentEventIds.PowerBroadcast, "PowerBroadcast")
        {
            Status = status;
        }

        public PowerBroadcastStatusChange Status { get; }
    }

    public enum SessionChangeEventType
    {
        Lock,
        Logoff,
        Logon,
    }

    public sealed class SessionChangeDescription
    {
        public SessionChangeDescription(SessionChangeEventType reason)
        {
            Reason = reason;
        }

        public SessionChangeEventType Reason { get; }
    }

    public class SessionChangeEventArgs : EventManagerArgs
    {
        public SessionChangeEventArgs(SessionChangeEventType reason)
            : base(AgentEventIds.SessionChange, "SessionChange")
        {
            Description = new SessionChangeDescription(reason);
        }

        public SessionChangeDescription Description { get; }
    }
}

namespace Torritix.Client.Framework.Helper
{
    /// <summary>Manages Windows services by name; <see cref="Service"/> is the service it was made for.</summary>
    public interface IWindowsServiceManager
    {
        ServiceController Service { get; }
        bool Exists(string serviceName);
        bool EnableService(string serviceName);
        bool DisableService(string serviceName);
        bool StartService(string serviceName, int timeoutSeconds);
        Task<bool> StartServiceAsync(string serviceName, int timeoutSeconds);
        bool StopService(string serviceName, int timeoutSeconds);
        Task<bool> StopServiceAsync(string serviceName, int timeoutSeconds);
        bool IsServiceDisabled(string serviceName);
        bool IsServiceRunning(string serviceName);
        bool SetServiceStartMode(string serviceName, ServiceStartMode startMode);
        ServiceStartMode GetServiceStartMode(string serviceName);
    }

    /// <summary>The agent's Windows service helper, over the machine's services.</summary>
    public class WindowsServiceHelper : IWindowsServiceManager
    {
        public WindowsServiceHelper(string serviceName)
        {
            Service = new ServiceController(serviceName);
        }

        public ServiceController Service { get; }

        public bool Exists(string serviceName)
        {
            return serviceName != null && Stubs.Machine.FindService(serviceName) != null;
        }

        /// <summary>A disabled service is set to start manually.</summary>
        public bool EnableService(string serviceName)
        {
            if (IsServiceDisabled(serviceName))
            {
                ServiceController.SetStartMode(serviceName, ServiceStartMode.Manual);
            }
            return true;
        }

        public bool DisableService(string serviceName)
        {
            return SetServiceStartMode(serviceName, ServiceStartMode.Disabled);
        }

        public bool StartService(string serviceName, int timeoutSeconds)
        {
            return Bring(serviceName, ServiceControllerStatus.Running, c => c.Start(), timeoutSeconds);
        }

        public Task<bool> StartServiceAsync(string serviceName, int timeoutSeconds)
        {
            return Task.Run(() => StartService(serviceName, timeoutSeconds));
        }

        public bool StopService(string serviceName, int timeoutSeconds)
        {
            return Bring(serviceName, ServiceControllerStatus.Stopped, c => c.Stop(), timeoutSeconds);
        }

        /// <summary>Unless the service already has the status <paramref name="target"/>, runs <paramref name="change"/> and waits for it.</summary>
        private static bool Bring(string serviceName, ServiceControllerStatus target, Action<ServiceController> change, int timeoutSeconds)
        {
            using (var controller = new ServiceController(serviceName))
            {
                if (controller.Status != target)
                {
                    change(controller);
                    controller.WaitForStatus(target, TimeSpan.FromSeconds(timeoutSeconds));
                }
                return true;
            }
        }

        public Task<bool> StopServiceAsync(string serviceName, int timeoutSeconds)
        {
            return Task.Run(() => StopService(serviceName, timeoutSeconds));
        }

        public bool IsServiceDisabled(string serviceName)
        {
            return GetServiceStartMode(serviceName) == ServiceStartMode.Disabled;
        }

        public bool IsServiceRunning(string serviceName)
        {
            using (var controller = new ServiceController(serviceName))
            {
                return controller.Status == ServiceControllerStatus.Running;
            }
        }

        public bool SetServiceStartMode(string serviceName, ServiceStartMode startMode)
        {
            ServiceController.SetStartMode(serviceName, startMode);
            return true;
        }

        public ServiceStartMode GetServiceStartMode(string serviceName)
        {
            using (var controller = new ServiceController(serviceName))
            {
                return controller.StartType;
            }
        }
    }
}

namespace Torritix.Asimov.FrameworkCore.Storage
{
    using Microsoft.Win32;

    /// <summary>Registry access by full key path ("HKEY_LOCAL_MACHINE\SOFTWARE\...").</summary>
    public static class Registry
    {
        private static RegistryKey Open(string fullKey, out string subKey)
        {
            int slash = fullKey.IndexOf('\\');
            string hive = slash < 0 ? fullKey : fullKey.Substring(0, slash);
            subKey = slash < 0 ? string.Empty : fullKey.Substring(slash + 1);
            if (!string.Equals(hive, "HKEY_LOCAL_MACHINE", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException($"Unknown registry hive in {fullKey}.");
            }
            return Microsoft.Win32.Registry.LocalMachine;
        }

        public static bool KeyExists(string fullKey)
        {
            using (RegistryKey key = Open(fullKey, out string subKey).OpenSubKey(subKey))
            {
                return key != null;
            }
        }

        public static void CreateKey(string fullKey)
        {
            Open(fullKey, out string subKey).CreateSubKey(subKey)?.Dispose();
        }

        /// <summary>The value at "key\valueName", or <paramref name="defaultValue"/> when there is none.</summary>
        public static object GetValue(string fullValuePath, object defaultValue)
        {
            int slash = fullValuePath.LastIndexOf('\\');
            return Microsoft.Win32.Registry.GetValue(fullValuePath.Substring(0, slash), fullValuePath.Substring(slash + 1), defaultValue) ?? defaultValue;
        }
    }
}
