using Microsoft.Win32;
using Torritix.Asimov.Logger;
using System;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Library
{
    /// <summary>
    /// Information about the ICST service (the human presence agent, service IntelCstService),
    /// read from the registry values its installer writes.
    /// </summary>
    internal static class IntelServiceInfoCollector
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(IntelServiceInfoCollector));

        private const string ICSTRegistryKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Intel\ICST";

        private const string VersionValueName = "Version";

        /// <summary>
        /// Version reported when ICST is not installed or its version cannot be read.
        /// </summary>
        private const string DefaultVersion = "0.0.0.0";

        /// <summary>
        /// Gets the installed ICST version, or <see cref="DefaultVersion"/> when there is none.
        /// </summary>
        internal static string GetICSTVersionOrDefault()
        {
            try
            {
                string version = Convert.ToString(Registry.GetValue(ICSTRegistryKey, VersionValueName, null));
                if (!string.IsNullOrEmpty(version))
                {
                    return version;
                }
                _Logger.Info("GetICSTVersionOrDefault() ICST version is not available.");
            }
            catch (Exception ex)
            {
                _Logger.Error("GetICSTVersionOrDefault() Exception occurred while reading the ICST version.", ex);
            }
            return DefaultVersion;
        }
    }
}
