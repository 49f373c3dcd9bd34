using Torritix.Asimov.Logger;
using System;
using System.Linq;
using System.Management;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Extensions
{
    /// <summary>
    /// WMI look-ups of the devices of the machine: connected monitors and the DTT driver.
    /// </summary>
    internal static class PnPEntityExtensions
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(PnPEntityExtensions));

        private const string MonitorScope = "root\\WMI";
        private const string MonitorQuery = "SELECT * FROM WmiMonitorID";

        private const string PnPEntityScope = "root\\CIMV2";
        private const string PnPEntityQuery = "SELECT DeviceID FROM Win32_PnPEntity";

        /// <summary>
        /// Device id of the Dynamic Tuning Technology (DTT) participant that its driver installs.
        /// </summary>
        private const string DTTDeviceId = "ACPI\\INTC1040";

        /// <summary>
        /// Gets the number of monitors connected to the device, the built-in panel included.
        /// A failed query gives 0.
        /// </summary>
        internal static int GetWmiMonitorCount()
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(MonitorScope, MonitorQuery))
                using (ManagementObjectCollection monitors = searcher.Get())
                {
                    return monitors.Count;
                }
            }
            catch (Exception ex)
            {
                _Logger.Error("GetWmiMonitorCount() Exception occurred while counting the monitors.", ex);
            }
            return 0;
        }

        /// <summary>
        /// Checks whether the DTT driver is installed, from the PnP devices of the machine.
        /// A failed query gives false.
        /// </summary>
        internal static bool IsDTTDriverInstalled()
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(PnPEntityScope, PnPEntityQuery))
                using (ManagementObjectCollection devices = searcher.Get())
                {
                    bool installed = devices.Cast<ManagementObject>()
                        .Select(device => Convert.ToString(device["DeviceID"]))
                        .Any(deviceId => deviceId != null
                            && deviceId.StartsWith(DTTDeviceId, StringComparison.OrdinalIgnoreCase));
                    _Logger.Info($"IsDTTDriverInstalled() DTT driver installed: {installed}");
                    return installed;
                }
            }
            catch (Exception ex)
            {
                _Logger.Error("IsDTTDriverInstalled() Exception occurred while looking for the DTT driver.", ex);
            }
            return false;
        }
    }
}
