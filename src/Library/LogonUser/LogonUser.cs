using System;
using System.Management;
using Torritix.Asimov.Logger;
using Torritix.Client.Framework.Interfaces.AgentEvents;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Library.LogonUser
{
    /// <summary>
    /// Kinds of logon events the plugin waits for.
    /// </summary>
    internal enum LogonEventType
    {
        /// <summary>A user logged on and the shell started: the session is ready for the plugin.</summary>
        PostShell
    }

    /// <summary>
    /// A logon event.
    /// </summary>
    internal sealed class LogonEventArgs : EventArgs
    {
        public LogonEventArgs(LogonEventType type)
        {
            Type = type;
        }

        public LogonEventType Type { get; }
    }

    /// <summary>
    /// Whether a user works at the console, and an event when one logs on. The plugin runs in
    /// the agent's service, so the console user is asked from WMI (Win32_ComputerSystem), and the
    /// logon comes from the agent's session events.
    /// </summary>
    internal static class LogonUser
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(LogonUser));

        /// <summary>
        /// The agent's session change event (lock, logoff, logon).
        /// </summary>
        private const string SessionChangeEventId = "{B1F1608F-D309-4190-BDC0-80EBF85FD4BD}";

        private static readonly object _Lock = new object();

        private static EventHandler<LogonEventArgs> _EventOccurred;

        private static bool _IsRegistered;

        /// <summary>
        /// Raised when a user logged on and the shell started. The agent's session events are
        /// listened to from the first subscription on.
        /// </summary>
        internal static event EventHandler<LogonEventArgs> EventOccurred
        {
            add
            {
                lock (_Lock)
                {
                    _EventOccurred += value;
                    if (!_IsRegistered)
                    {
                        Plugin<ProximitySensor>.Instance.Storage.RegisterForEvent(SessionChangeEventId, OnSessionChangeEvent);
                        _IsRegistered = true;
                    }
                }
            }
            remove
            {
                lock (_Lock)
                {
                    _EventOccurred -= value;
                }
            }
        }

        /// <summary>
        /// True when a user is logged on at the console.
        /// </summary>
        internal static bool HasActiveUserConsole()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT UserName FROM Win32_ComputerSystem"))
                {
                    foreach (ManagementObject system in searcher.Get())
                    {
                        string userName = system["UserName"] as string;
                        if (!string.IsNullOrEmpty(userName))
                        {
                            _Logger.Info($"Active console user found: {userName}.");
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _Logger.Error("Exception occurred in HasActiveUserConsole() method.", ex);
            }

            _Logger.Info("No active console user.");
            return false;
        }

        private static void OnSessionChangeEvent(object sender, Torritix.Client.Framework.Common.EventManagerArgs e)
        {
            if (!(e is SessionChangeEventArgs args) || args.Description.Reason != SessionChangeEventType.Logon)
            {
                return;
            }

            _Logger.Info("User logged on; the shell is ready.");
            EventHandler<LogonEventArgs> handlers;
            lock (_Lock)
            {
                handlers = _EventOccurred;
            }
            handlers?.Invoke(null, new LogonEventArgs(LogonEventType.PostShell));
        }
    }
}
