using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Stubs;
using Stubs.Sensing;

namespace ProximitySensor.Tests
{
    /// <summary>What the lifecycle and settings-retention tests need of a sandbox.</summary>
    public sealed partial class Sandbox
    {
        /// <summary>
        /// Writes a persisted settings file (the plugin's ProximitySensor.cfg, or the Settings
        /// class file) into a data folder before a sandbox starts on it, as a run of an earlier
        /// version would have left it. Items are "Name=Value". Returns the folder.
        /// </summary>
        public static string Seed(string dataFolder, string file, params string[] items)
        {
            dataFolder = dataFolder ?? Path.Combine(Path.GetTempPath(), "ps-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dataFolder);
            var text = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration>\n");
            foreach (string[] item in items.Select(i => i.Split(new[] { '=' }, 2)))
            {
                text.Append($"  <item name=\"{item[0]}\">{item[1]}</item>\n");
            }
            File.WriteAllText(Path.Combine(dataFolder, file), text.Append("</configuration>\n").ToString());
            return dataFolder;
        }

        public const string PersistedFile = "ProximitySensor.cfg";
        public const string SettingsFile = "Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Settings.Settings.cfg";

        /// <summary>A persisted setting of the plugin (PersistentSettings), as text.</summary>
        public string Persisted(string name) =>
            Convert.ToString(typeof(Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Settings.PersistentSettings)
                .GetProperty(name).GetValue(null));

        /// <summary>The sensing service raises an event; returns the number of open links it reached.</summary>
        public int Raise(string name, params string[] args) => SensingService.Raise(name, args);

        /// <summary>Waits up to five seconds for the plugin state; returns the state then.</summary>
        public string WaitForState(string state)
        {
            WaitUntil(() => State == state);
            return State;
        }

        /// <summary>
        /// Stops the Windows service, without a word to anyone, as soon as a printed line contains
        /// the text: the requests after it fail as on a service that went away.
        /// </summary>
        public void StopServiceWhenPrinted(string service, string text)
        {
            Console.SetOut(new Watch(Console.Out, text, () => Machine.FindService(service).Status = "Stopped"));
        }

        /// <summary>Sets the Windows service's status as soon as a line of the plugin's log contains the text.</summary>
        public void SetServiceWhenLogged(string service, string text, string status)
        {
            Console.SetError(new Watch(Console.Error, text, () => Machine.FindService(service).Status = status));
        }

        private sealed class Watch : TextWriter
        {
            private readonly TextWriter _Inner;
            private readonly string _Text;
            private readonly Action _Then;

            public Watch(TextWriter inner, string text, Action then)
            {
                _Inner = inner;
                _Text = text;
                _Then = then;
            }

            public override Encoding Encoding => _Inner.Encoding;
            public override void Write(char value) => _Inner.Write(value);

            public override void WriteLine(string value)
            {
                _Inner.WriteLine(value);
                if (value != null && value.Contains(_Text))
                {
                    _Then();
                }
            }
        }
    }
}
