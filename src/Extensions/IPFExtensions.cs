using Microsoft.Win32;
using Torritix.Asimov.Logger;
using System;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Extensions
{
    /// <summary>
    /// The IPF (platform framework) install, read from the registry values its installer writes.
    /// </summary>
    internal static class IPFExtensions
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(IPFExtensions));

        private const string IPFRegistryKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Intel\IPF";

        private const string SdkVersionValueName = "SdkVersion";

        /// <summary>
        /// Version reported when IPF is not installed or its version cannot be read.
        /// </summary>
        private const string DefaultVersion = "0.0.0.0";

        /// <summary>
        /// IPF counts as installed when its SDK version is in the registry.
        /// </summary>
        internal static bool IsIPFInstalled()
        {
            bool installed = !string.IsNullOrEmpty(GetIpfSdkVersion());
            _Logger.Info($"IsIPFInstalled() IPF installed: {installed}");
            return installed;
        }

        /// <summary>
        /// Gets the IPF SDK version, or <see cref="DefaultVersion"/> when there is none.
        /// </summary>
        internal static string GetIpfSdkVersionOrDefault()
        {
            string version = GetIpfSdkVersion();
            return string.IsNullOrEmpty(version) ? DefaultVersion : version;
        }

        private static string GetIpfSdkVersion()
        {
            try
            {
                return Convert.ToString(Registry.GetValue(IPFRegistryKey, SdkVersionValueName, null));
            }
            catch (Exception ex)
            {
                _Logger.Error("GetIpfSdkVersion() Exception occurred while reading the IPF SDK version.", ex);
            }
            return null;
        }
    }
}
