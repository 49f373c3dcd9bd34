using Microsoft.Win32;
using Torritix.Asimov.Logger;
using System;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Extensions
{
    /// <summary>
    /// The DPeM application, read from the values its installer writes to the registry.
    /// </summary>
    internal static class DPeMExtensions
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(DPeMExtensions));

        private const string DPeMRegistryKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Torritix\DPeM";

        private const string InstallPathValueName = "InstallPath";

        /// <summary>
        /// Gets a value of the DPeM registry key; an empty string when the key or the value is
        /// missing or cannot be read.
        /// </summary>
        /// <param name="valueName">Name of the registry value, e.g. InstallPath.</param>
        internal static object GetDPeMValues(string valueName)
        {
            try
            {
                // GetValue gives null for a missing key and the default for a missing value.
                return Registry.GetValue(DPeMRegistryKey, valueName, string.Empty) ?? string.Empty;
            }
            catch (Exception ex)
            {
                _Logger.Error($"GetDPeMValues() Exception occurred while reading {valueName}.", ex);
            }
            return string.Empty;
        }

        /// <summary>
        /// DPeM counts as installed when its install path is in the registry.
        /// </summary>
        internal static bool IsDPeMInstalled()
        {
            bool installed = !string.IsNullOrEmpty(Convert.ToString(GetDPeMValues(InstallPathValueName)));
            _Logger.Info($"IsDPeMInstalled() DPeM installed: {installed}");
            return installed;
        }
    }
}
