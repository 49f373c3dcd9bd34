using Torritix.Asimov.Logger;
using System;
using System.Management;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.SensorHelper
{
    /// <summary>
    /// Subscribes, through WMI, to the device changes of the machine (monitors connected or
    /// disconnected among them) and hands each one to <see cref="MonitorListener"/>, which tells
    /// the plugin when the number of monitors has changed.
    /// </summary>
    internal static class MonitorEventsListener
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(MonitorEventsListener));

        private const string DeviceChangeQuery = "SELECT * FROM Win32_DeviceChangeEvent";

        private static readonly object _ListenerLock = new object();

        private static ManagementEventWatcher _DeviceChangeWatcher;

        /// <summary>
        /// Starts listening. A listener already running is kept, so repeated calls keep one
        /// subscription.
        /// </summary>
        internal static void StartEventListener()
        {
            lock (_ListenerLock)
            {
                if (_DeviceChangeWatcher != null)
                {
                    _Logger.Debug("StartEventListener() Monitor event listener is already running.");
                    return;
                }

                ManagementEventWatcher watcher = null;
                try
                {
                    // The count is taken before the subscription, so the first event compares
                    // against the monitors present now.
                    MonitorListener.ResetMonitorCount();

                    watcher = new ManagementEventWatcher(DeviceChangeQuery);
                    watcher.EventArrived += MonitorListener.DeviceChanged;
                    watcher.Start();
                    _DeviceChangeWatcher = watcher;
                    _Logger.Info("StartEventListener() Monitor event listener started.");
                }
                catch (Exception ex)
                {
                    _Logger.Error("StartEventListener() Exception occurred while starting the monitor event listener.", ex);
                    if (watcher != null)
                    {
                        watcher.EventArrived -= MonitorListener.DeviceChanged;
                        watcher.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Stops listening; nothing is done when no listener is running.
        /// </summary>
        internal static void CloseEventListener()
        {
            lock (_ListenerLock)
            {
                if (_DeviceChangeWatcher == null)
                {
                    return;
                }

                try
                {
                    _DeviceChangeWatcher.Stop();
                    _DeviceChangeWatcher.EventArrived -= MonitorListener.DeviceChanged;
                    _DeviceChangeWatcher.Dispose();
                    _Logger.Info("CloseEventListener() Monitor event listener closed.");
                }
                catch (Exception ex)
                {
                    _Logger.Error("CloseEventListener() Exception occurred while closing the monitor event listener.", ex);
                }
                finally
                {
                    _DeviceChangeWatcher = null;
                }
            }
        }
    }
}
