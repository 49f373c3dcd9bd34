using Torritix.Asimov.Logger;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Extensions;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Library;
using System;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor
{
    /// <summary>
    /// Logs what the device runs on, for support: operating system, runtime, processors,
    /// monitors and the installed frameworks the plugin depends on.
    /// </summary>
    internal static class SystemConfiguration
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(SystemConfiguration));

        /// <summary>
        /// Writes the system information to the log. Failures are logged and not passed on.
        /// </summary>
        internal static void SystemInformation()
        {
            try
            {
                _Logger.Info($"System Information - OS: {Environment.OSVersion}, 64-bit OS: {Environment.Is64BitOperatingSystem}, "
                    + $"64-bit process: {Environment.Is64BitProcess}, CLR: {Environment.Version}, Processors: {Environment.ProcessorCount}");
                _Logger.Info($"System Information - Monitors: {PnPEntityExtensions.GetWmiMonitorCount()}, "
                    + $"IPF installed: {IPFExtensions.IsIPFInstalled()}, IPF SDK version: {IPFExtensions.GetIpfSdkVersionOrDefault()}, "
                    + $"ICST version: {IntelServiceInfoCollector.GetICSTVersionOrDefault()}");
            }
            catch (Exception ex)
            {
                _Logger.Error("Exception occurred in SystemInformation() method.", ex);
            }
        }
    }
}
