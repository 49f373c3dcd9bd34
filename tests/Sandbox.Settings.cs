using System;
using System.Linq;
using System.Threading;
using Stubs;
using Torritix.Enterprise.Client.Framework.Plugin;

namespace ProximitySensor.Tests
{
    /// <summary>Sandbox additions for the settings and snooze tests.</summary>
    public sealed partial class Sandbox
    {
        /// <summary>The number of lines printed so far, to read only what follows with <see cref="Since"/>.</summary>
        public int Mark => Output.Records.Count;

        /// <summary>The lines printed after <paramref name="mark"/>, optionally only those with the prefix.</summary>
        public string[] Since(int mark, string prefix = null) =>
            Output.Records.Skip(mark).Where(l => prefix == null || l.StartsWith("[" + prefix + "]")).ToArray();

        /// <summary>Waits up to <paramref name="ms"/> for a line after <paramref name="mark"/> that contains the text.</summary>
        public bool WaitFor(int mark, string text, int ms = 5000)
        {
            for (var waited = 0; waited < ms; waited += 50)
            {
                if (Since(mark).Any(l => l.Contains(text)))
                {
                    return true;
                }
                Thread.Sleep(50);
            }
            return false;
        }

        /// <summary>Lets background work of the plugin finish.</summary>
        public void Settle(int ms = 400) => Thread.Sleep(ms);

        /// <summary>The scheduler's registered events, as the scheduler prints them.</summary>
        public string[] ScheduledEvents =>
            Plugin<Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.ProximitySensor>.Instance.Scheduler.GetEvents().Select(e => e.ToString()).ToArray();

        /// <summary>Stops a Windows service behind the plugin's back, as an administrator would.</summary>
        public void StopServiceOutside(string name) => new System.ServiceProcess.ServiceController(name).Stop();
    }
}
