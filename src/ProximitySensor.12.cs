using System.Security.Principal;
using TorritixOptimizerProvider;
using Torritix.Enterprise.Logger;
using Torritix.Enterprise.Scheduler;
using Intel.Stl.HumanPresenceProxy;
using Torritix.Enterprise.Configuration;
using Torritix.Enterprise.Intel.Stl;
using Intel.Stl.Shared;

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
