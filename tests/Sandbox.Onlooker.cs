using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Stubs;
using Torritix.Enterprise.Client.Framework.Contract.Network;

namespace ProximitySensor.Tests
{
    /// <summary>What the onlooker and network-privacy tests need beyond the shared sandbox.</summary>
    public sealed partial class Sandbox
    {
        public void BiosAlert(string eventType) => _Agent.BiosAlert(eventType);

        /// <summary>
        /// Waits until the plugin listens to the network plugin's NetworkChanged notification,
        /// the last step of making network-based privacy available; false on timeout.
        /// </summary>
        public bool WaitForNetworkPrivacy() =>
            WaitUntil(() => _Agent.Plugin.NotifyingList.Contains(NetworkContextEvent.NetworkChanged), 10000);

        /// <summary>The per-network choices an IProximitySensor method returns, as "Home=True,Cafe=False".</summary>
        public string NetworkChoices(string method) =>
            string.Join(",", ((Dictionary<string, bool>)_Agent.Call(method)).Select(p => p.Key + "=" + p.Value));

        /// <summary>The setting as the agent lists it: "NAME = VALUE (metadata)".</summary>
        public string SettingLine(string name) =>
            _Agent.ListSettings().Select(i => i.ToString()).First(l => l.StartsWith(name + " = "));
    }
}
