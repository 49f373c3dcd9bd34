using Torritix.Enterprise.Client.Framework.Scheduler;
using Torritix.Enterprise.Client.Framework.Settings;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Principle
{
    /// <summary>
    /// What the plugin's helpers use of the plugin as a framework plugin: the way to other
    /// plugins, its scheduler and its settings. ProximitySensor is one through what its
    /// framework base already gives.
    /// </summary>
    internal interface PluginPrinciple
    {
        CommandRouter CommandRouter { get; }

        PluginScheduler Scheduler { get; }

        PluginSettings PluginSettings { get; }
    }
}
