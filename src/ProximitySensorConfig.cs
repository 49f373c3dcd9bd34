using System.Diagnostics.CodeAnalysis;
using Torritix.Asimov.Configuration;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor
{
    /// <summary>
    /// The plugin's configuration as the framework's configuration handler manages it
    /// (CreateConfigurationHandler). Everything the plugin lets others configure is a setting
    /// (Settings, ProxySettings) and everything it keeps is in PersistentSettings, so this
    /// configuration declares no item of its own.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal sealed class ProximitySensorConfig : Config<ProximitySensorConfig>
    {
        public ProximitySensorConfig() { }
    }
}
