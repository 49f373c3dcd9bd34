using System.Security.Principal;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor
{
    /// <summary>
    /// Implementations of methods for Torritix SDP Proximity detection plugin.
    /// </summary>
    /// <remarks>This class is the main plugin object for TorritixPresence.</remarks>
    public sealed partial class ProximitySensor :
        Plugin<ProximitySensor>,
        Contract.ProximitySensor.IProximitySensor
    {
    }
}
