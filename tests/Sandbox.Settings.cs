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
        /// <summary>Lets background work of the plugin finish.</summary>
        public void Settle(int ms = 400) => Thread.Sleep(ms);

        /// <summary>The scheduler's registered events, as the scheduler prints them.</summary>
        public string[] ScheduledEvents =>
            Plugin<Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.ProximitySensor>.Instance.Scheduler.GetEvents().Select(e => e.ToString()).ToArray();

        /// <summary>Stops a Windows service behind the plugin's back, as an administrator would.</summary>
        public void StopServiceOutside(string name) => new System.ServiceProcess.ServiceController(name).Stop();
    }
}
