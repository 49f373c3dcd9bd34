using Torritix.Asimov.Logger;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Extensions;
using System;
using System.Management;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.SensorHelper
{
    /// <summary>
    /// Receives the device changes that <see cref="MonitorEventsListener"/> subscribes to and
    /// raises <see cref="EventOccurred"/> when the number of monitors is not the one seen before.
    /// Other device changes (sensors, docks) are recounted and dropped.
    /// </summary>
    internal static class MonitorListener
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(MonitorListener));

        private static readonly object _CountLock = new object();

        private static int _MonitorCount;

        /// <summary>
        /// Raised when the number of connected monitors has changed.
        /// </summary>
        internal static event EventHandler EventOccurred;

        /// <summary>
        /// Takes the current number of monitors as the one later changes compare against.
        /// </summary>
        internal static void ResetMonitorCount()
        {
            lock (_CountLock)
            {
                _MonitorCount = PnPEntityExtensions.GetWmiMonitorCount();
                _Logger.Debug($"ResetMonitorCount() Monitor count: {_MonitorCount}");
            }
        }

        /// <summary>
        /// Handles one device change event from WMI.
        /// </summary>
        internal static void DeviceChanged(object sender, EventArrivedEventArgs e)
        {
            try
            {
                int before;
                int after;
                // Counting under the lock keeps two events from comparing against the same
                // previous count.
                lock (_CountLock)
                {
                    after = PnPEntityExtensions.GetWmiMonitorCount();
                    before = _MonitorCount;
                    _MonitorCount = after;
                }

                if (before == after)
                {
                    _Logger.Debug($"DeviceChanged() Device change without a change of the monitor count ({after}).");
                    return;
                }

                _Logger.Info($"DeviceChanged() Monitor count changed from {before} to {after}.");
                EventOccurred?.Invoke(null, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                _Logger.Error("DeviceChanged() Exception occurred while handling a device change.", ex);
            }
        }
    }
}
