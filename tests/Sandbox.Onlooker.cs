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

        /// <summary>The number of lines printed so far, to read only what follows.</summary>
        public int MarkRecords() => Output.Records.Count;

        /// <summary>The lines printed after <paramref name="mark"/> with one of the prefixes, e.g. "toast".</summary>
        public string[] RecordsSince(int mark, params string[] prefixes) =>
            Output.Records.Skip(mark).Where(l => prefixes.Any(p => l.StartsWith("[" + p + "]"))).ToArray();

        /// <summary>Waits until a line starting with <paramref name="start"/> is printed after <paramref name="mark"/>; false on timeout.</summary>
        public bool WaitForRecord(string start, int mark = 0, int timeoutMs = 10000)
        {
            for (int waited = 0; waited < timeoutMs; waited += 50)
            {
                if (Output.Records.Skip(mark).Any(l => l.StartsWith(start)))
                {
                    return true;
                }
                Thread.Sleep(50);
            }
            return false;
        }

        /// <summary>
        /// Waits until the plugin listens to the network plugin's NetworkChanged notification,
        /// the last step of making network-based privacy available; false on timeout.
        /// </summary>
        public bool WaitForNetworkPrivacy(int timeoutMs = 10000)
        {
            for (int waited = 0; waited < timeoutMs; waited += 50)
            {
                if (_Agent.Plugin.NotifyingList.Contains(NetworkContextEvent.NetworkChanged))
                {
                    return true;
                }
                Thread.Sleep(50);
            }
            return false;
        }

        /// <summary>The per-network choices an IProximitySensor method returns, as "Home=True,Cafe=False".</summary>
        public string NetworkChoices(string method) =>
            string.Join(",", ((Dictionary<string, bool>)_Agent.Call(method)).Select(p => p.Key + "=" + p.Value));

        /// <summary>The setting as the agent lists it: "NAME = VALUE (metadata)".</summary>
        public string SettingLine(string name) =>
            _Agent.ListSettings().Select(i => i.ToString()).First(l => l.StartsWith(name + " = "));
    }
}
