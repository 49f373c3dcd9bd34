using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Stubs;
using Stubs.Sensing;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor;

namespace ProximitySensor.Tests
{
    /// <summary>
    /// One machine, one agent and one plugin in an AppDomain of their own (the plugin, the
    /// detection and the settings are static), driven through the agent stand-in as the agent
    /// drives it. Each sandbox gets a fresh data folder unless one is passed in.
    /// </summary>
    public sealed partial class Sandbox : MarshalByRefObject, IDisposable
    {
        private Agent _Agent;

        public string DataFolder { get; private set; }

        public static Sandbox Create(string machineXml, string serviceName = "TorritixOptimizer", string dataFolder = null)
        {
            dataFolder = dataFolder ?? Path.Combine(Path.GetTempPath(), "ps-tests", Guid.NewGuid().ToString("N"));
            var domain = AppDomain.CreateDomain("sandbox-" + Guid.NewGuid().ToString("N"), null,
                new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
            var sandbox = (Sandbox)domain.CreateInstanceAndUnwrap(typeof(Sandbox).Assembly.FullName, typeof(Sandbox).FullName);
            sandbox.Load(machineXml, serviceName, dataFolder);
            return sandbox;
        }

        /// <summary>A sandbox whose plugin the agent has started and activated.</summary>
        public static Sandbox Active(string machineXml, string serviceName = "TorritixOptimizer", string dataFolder = null)
        {
            var sandbox = Create(machineXml, serviceName, dataFolder);
            sandbox.Start();
            sandbox.Activate();
            return sandbox;
        }

        public override object InitializeLifetimeService() => null;

        private void Load(string machineXml, string serviceName, string dataFolder)
        {
            DataFolder = dataFolder;
            Machine.DataFolder = dataFolder;
            Machine.LoadXml(machineXml);
            _Agent = new Agent(serviceName);
            new Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.ProximitySensor(_Agent);
        }

        public void Start() => _Agent.Start();
        public void Activate() => _Agent.Activate();
        public void Deactivate() => _Agent.Deactivate();
        public void Stop() => _Agent.Stop();
        public string State => _Agent.State.ToString();
        public string Get(string name) => Convert.ToString(_Agent.GetSetting(name));
        public string Set(string name, string value) => _Agent.SetSetting(name, value).ToString();
        public string Meta(string name, string change) => _Agent.SetMetadata(name, change).ToString();
        public string Call(string method, params string[] args) => Convert.ToString(_Agent.Call(method, args));
        public void Action(string friendlyName, string action, params string[] userInput) =>
            _Agent.UserAction(friendlyName, action, userInput.Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1]));
        public void Network(string id) => _Agent.NetworkChanged(id);
        public void Notify(string name, string value) => _Agent.SettingChanged(name, value);
        public void Expire(int id) => _Agent.ExpireSchedulerEvent(id);
        public void Power(string change) => _Agent.Power(change);
        public void Session(string change) => _Agent.Session(change, "user");
        public void Service(string name, params string[] args) => SensingService.Raise(name, args);
        public string ServiceStatus(string name) => Machine.FindService(name)?.Status;

        /// <summary>The lines the stand-ins printed so far.</summary>
        public string[] Records => Output.Records.ToArray();

        /// <summary>The number of lines printed so far, to read only what follows with <see cref="Since"/>.</summary>
        public int Mark => Output.Records.Count;

        /// <summary>The lines printed after <paramref name="mark"/>, only those with one of the prefixes when any are given.</summary>
        public string[] Since(int mark, params string[] prefixes) =>
            Output.Records.Skip(mark).Where(l => prefixes.Length == 0 || prefixes.Any(p => l.StartsWith("[" + p + "]"))).ToArray();

        /// <summary>Waits up to <paramref name="ms"/> for a line after <paramref name="mark"/> that contains the text.</summary>
        public bool WaitFor(int mark, string text, int ms = 5000) => WaitUntil(() => Since(mark).Any(l => l.Contains(text)), ms);

        /// <summary>Checks the condition every 50 ms for up to <paramref name="ms"/>; false on timeout.</summary>
        private static bool WaitUntil(Func<bool> condition, int ms = 5000)
        {
            for (int waited = 0; waited < ms; waited += 50)
            {
                if (condition())
                {
                    return true;
                }
                System.Threading.Thread.Sleep(50);
            }
            return condition();
        }

        /// <summary>The lines printed with the prefix, e.g. "sensing".</summary>
        public string[] Lines(string prefix) => Records.Where(l => l.StartsWith("[" + prefix + "]")).ToArray();

        /// <summary>Unloads the sandbox's AppDomain once this call has returned to the test.</summary>
        public void Dispose()
        {
            var domain = AppDomain.CurrentDomain;
            new System.Threading.Thread(() =>
            {
                System.Threading.Thread.Sleep(200);
                AppDomain.Unload(domain);
            }).Start();
        }
    }
}
