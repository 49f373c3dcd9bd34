// Stand-in for the physical machine the plugin runs on: one XML file (the "machine file") that
// describes what the machine has. Every stand-in in stubs/ reads and changes this state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Stubs
{
    /// <summary>A sensor of the machine, as the sensor library reports it.</summary>
    public class MachineSensor
    {
        public string Id { get; set; }
        public int Usage { get; set; }
        public string DevicePath { get; set; }
        public bool External { get; set; }
    }

    /// <summary>A Windows service of the machine.</summary>
    public class MachineService
    {
        public string Name { get; set; }
        public string Status { get; set; } = "Stopped";
        public string StartMode { get; set; } = "Manual";
    }

    /// <summary>
    /// The machine: PnP devices, monitors, sensors, Windows services, logged-on user, other
    /// plugins' settings, connected networks, registry values and voice calls.
    /// </summary>
    public static class Machine
    {
        /// <summary>Lock of the machine's lists (the stand-ins hold it while they read or change them).</summary>
        public static object Sync { get; } = new object();

        public static List<string> DeviceIds { get; } = new List<string>();
        public static List<string> Monitors { get; } = new List<string>();
        public static List<MachineSensor> Sensors { get; } = new List<MachineSensor>();
        public static List<MachineService> Services { get; } = new List<MachineService>();
        /// <summary>Other plugins' settings by name, e.g. "INetwork.State" or "IPrivacy.SafeScreen".</summary>
        public static Dictionary<string, string> Settings { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Settings whose plugin refuses writes (readonly="true"), e.g. a BIOS attribute behind a password.</summary>
        public static HashSet<string> ReadOnlySettings { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public static List<string> Networks { get; } = new List<string>();
        /// <summary>Voice-call applications with a call in progress.</summary>
        public static List<string> Calls { get; } = new List<string>();
        /// <summary>Voice-call applications installed (those walk-away mute can work with).</summary>
        public static List<string> VoipApplications { get; } = new List<string>();
        public static string LoggedOnUser { get; set; }
        /// <summary>Folder where persisted files of this run go.</summary>
        public static string DataFolder { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ProximitySensorData");

        /// <summary>Raised when a sensor arrives (true) or leaves (false).</summary>
        public static event Action<MachineSensor, bool> SensorChanged;
        /// <summary>Raised when the number of monitors changes.</summary>
        public static event Action<int> MonitorsChanged;

        /// <summary>A service's status changed (raised by the Service Control Manager stand-in).</summary>
        public static event Action<MachineService> ServiceChanged;

        internal static void RaiseServiceChanged(MachineService service)
        {
            ServiceChanged?.Invoke(service);
        }

        /// <summary>
        /// Reads a machine file and replaces the current machine with it. Without a data folder in
        /// the file, each machine file gets one of its own (named after the file), so that registry
        /// values and persisted settings of one machine never show on another.
        /// </summary>
        public static void Load(string path)
        {
            DataFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ProximitySensorData", System.IO.Path.GetFileNameWithoutExtension(path));
            Parse(XDocument.Load(path).Root);
        }

        /// <summary>Replaces the current machine with the one the XML text describes.</summary>
        public static void LoadXml(string text)
        {
            Parse(XDocument.Parse(text).Root);
        }

        private static void Parse(XElement root)
        {
            lock (Sync)
            {
                DeviceIds.Clear(); Monitors.Clear(); Sensors.Clear(); Services.Clear();
                Settings.Clear(); ReadOnlySettings.Clear(); Networks.Clear(); Calls.Clear(); VoipApplications.Clear();
                LoggedOnUser = (string)root.Element("user")?.Attribute("name");
                if ((string)root.Attribute("data") != null)
                {
                    DataFolder = (string)root.Attribute("data");
                }
                // Mono keeps the registry in files; each data folder gets a registry of its own.
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", System.IO.Path.Combine(DataFolder, "registry"));
                // Mono binds the registry of an AppDomain to the folder at its first use; use it now,
                // before another sandbox of the process points the (process-wide) variable elsewhere.
                Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE")?.Close();
                DeviceIds.AddRange(root.Elements("device").Select(e => (string)e.Attribute("id")));
                Monitors.AddRange(root.Elements("monitor").Select(e => (string)e.Attribute("name") ?? "Monitor"));
                Sensors.AddRange(root.Elements("sensor").Select(e => new MachineSensor
                {
                    Id = (string)e.Attribute("id"),
                    Usage = (int?)e.Attribute("usage") ?? 0,
                    DevicePath = (string)e.Attribute("path") ?? "",
                    External = (string)e.Attribute("connection") == "external",
                }));
                Services.AddRange(root.Elements("service").Select(e => new MachineService
                {
                    Name = (string)e.Attribute("name"),
                    Status = (string)e.Attribute("status") ?? "Stopped",
                    StartMode = (string)e.Attribute("startMode") ?? "Manual",
                }));
                foreach (var e in root.Elements("setting"))
                {
                    Settings[(string)e.Attribute("name")] = (string)e.Attribute("value");
                    if ((bool?)e.Attribute("readonly") == true)
                    {
                        ReadOnlySettings.Add((string)e.Attribute("name"));
                    }
                }
                Networks.AddRange(root.Elements("network").Select(e => (string)e.Attribute("id")));
                Calls.AddRange(root.Elements("call").Select(e => (string)e.Attribute("app")));
                VoipApplications.AddRange(root.Elements("voip").Select(e => (string)e.Attribute("app")));
                foreach (var e in root.Elements("registry"))
                {
                    Microsoft.Win32.Registry.SetValue((string)e.Attribute("key"), (string)e.Attribute("name") ?? "", (string)e.Attribute("value") ?? "");
                }
            }
        }

        public static MachineService FindService(string name)
        {
            lock (Sync)
            {
                return Services.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            }
        }

        public static string GetSetting(string name)
        {
            lock (Sync)
            {
                return Settings.TryGetValue(name, out var value) ? value : null;
            }
        }

        public static bool IsReadOnlySetting(string name)
        {
            lock (Sync)
            {
                return ReadOnlySettings.Contains(name);
            }
        }

        public static void SetSetting(string name, string value)
        {
            lock (Sync)
            {
                Settings[name] = value;
            }
        }

        /// <summary>A sensor arrives; raises <see cref="SensorChanged"/>.</summary>
        public static void AttachSensor(MachineSensor sensor)
        {
            lock (Sync)
            {
                Sensors.Add(sensor);
            }
            SensorChanged?.Invoke(sensor, true);
        }

        /// <summary>A sensor leaves; raises <see cref="SensorChanged"/>.</summary>
        public static void DetachSensor(string id)
        {
            MachineSensor sensor;
            lock (Sync)
            {
                sensor = Sensors.FirstOrDefault(s => s.Id == id);
                if (sensor == null)
                {
                    return;
                }
                Sensors.Remove(sensor);
            }
            SensorChanged?.Invoke(sensor, false);
        }

        /// <summary>Sets the number of connected monitors; raises <see cref="MonitorsChanged"/>.</summary>
        public static void SetMonitorCount(int count)
        {
            lock (Sync)
            {
                while (Monitors.Count > count) Monitors.RemoveAt(Monitors.Count - 1);
                while (Monitors.Count < count) Monitors.Add("Monitor" + (Monitors.Count + 1));
            }
            MonitorsChanged?.Invoke(count);
        }
    }

    /// <summary>
    /// What reaches the stand-ins that a user or another program would see: printed as one line
    /// "[prefix] text" on standard output and kept in <see cref="Records"/> for tests.
    /// </summary>
    public static class Output
    {
        private static readonly List<string> _Records = new List<string>();

        public static void Print(string prefix, string text)
        {
            string line = "[" + prefix + "] " + text;
            lock (_Records)
            {
                _Records.Add(line);
            }
            Console.Out.WriteLine(line);
            Console.Out.Flush();
        }

        /// <summary>A copy of every line printed so far.</summary>
        public static List<string> Records
        {
            get { lock (_Records) { return new List<string>(_Records); } }
        }
    }
}
