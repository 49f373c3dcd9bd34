// Stand-in for System.Management (WMI, Windows Management Instrumentation), over the machine file:
// data queries on Win32_PnPEntity (the machine's PnP device ids) and WmiMonitorID (its monitors),
// and event queries on Win32_DeviceChangeEvent (monitors and sensors arriving or leaving) and
// RegistryTreeChangeEvent (changes under a registry key). Queries are parsed as WQL; a query on a
// class, namespace or property this machine does not have fails with ManagementException, as WMI does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Stubs;

namespace System.Management
{
    /// <summary>A WMI failure: invalid namespace, class or query, or an object or property not found.</summary>
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    /// <summary>A WMI object (instance or event) with its properties.</summary>
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> _Properties;

        internal ManagementBaseObject(string className, Dictionary<string, object> properties)
        {
            ClassName = className;
            _Properties = new Dictionary<string, object>(properties, StringComparer.OrdinalIgnoreCase);
        }

        internal string ClassName { get; }

        public object this[string propertyName]
        {
            get
            {
                if (!_Properties.TryGetValue(propertyName, out object value))
                {
                    throw new ManagementException("Not found");
                }
                return value;
            }
        }
    }

    /// <summary>A WMI class instance.</summary>
    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(string className, Dictionary<string, object> properties) : base(className, properties)
        {
        }
    }

    /// <summary>The result of a data query.</summary>
    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _Objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _Objects = objects;
        }

        public int Count => _Objects.Count;

        public IEnumerator GetEnumerator()
        {
            return _Objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    /// <summary>Runs a WQL data query in a WMI namespace.</summary>
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _Scope;
        private readonly string _Query;

        public ManagementObjectSearcher(string query) : this(Wmi.DefaultScope, query)
        {
        }

        public ManagementObjectSearcher(string scope, string query)
        {
            _Scope = scope;
            _Query = query;
        }

        public ManagementObjectCollection Get()
        {
            WqlQuery query = WqlQuery.Parse(_Query);
            if (query.Within != null)
            {
                throw new ManagementException("Invalid query");
            }
            WmiClass wmiClass = Wmi.FindClass(_Scope, query.ClassName, false);
            query.Validate(wmiClass);
            List<ManagementObject> result = wmiClass.Instances()
                .Where(query.Matches)
                .Select(p => new ManagementObject(wmiClass.Name, query.Project(p)))
                .ToList();
            return new ManagementObjectCollection(result);
        }

        public void Dispose()
        {
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }

        public ManagementBaseObject NewEvent { get; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    /// <summary>Subscribes to WMI events matching a WQL event query.</summary>
    public class ManagementEventWatcher : IDisposable
    {
        private readonly string _Scope;
        private readonly string _Query;
        private readonly object _Lock = new object();
        private IDisposable _Subscription;

        public ManagementEventWatcher(string query)
        {
            _Scope = Wmi.DefaultScope;
            _Query = query;
        }

        public event EventArrivedEventHandler EventArrived;

        /// <summary>Starts delivering events; an invalid query or a missing watched key fails here.</summary>
        public void Start()
        {
            lock (_Lock)
            {
                if (_Subscription != null)
                {
                    return;
                }
                WqlQuery query = WqlQuery.Parse(_Query);
                WmiClass wmiClass = Wmi.FindClass(_Scope, query.ClassName, true);
                query.Validate(wmiClass);
                _Subscription = wmiClass.Subscribe(query, properties =>
                {
                    if (!query.Matches(properties))
                    {
                        return;
                    }
                    var newEvent = new ManagementBaseObject(wmiClass.Name, query.Project(properties));
                    // WMI delivers events on a thread of its own.
                    Task.Run(() => EventArrived?.Invoke(this, new EventArrivedEventArgs(newEvent)));
                });
            }
        }

        public void Stop()
        {
            lock (_Lock)
            {
                _Subscription?.Dispose();
                _Subscription = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }

    /// <summary>A WMI class of this machine: its properties and where its instances or events come from.</summary>
    internal sealed class WmiClass
    {
        public string Scope;
        public string Name;
        public string[] Properties;
        public Func<IEnumerable<Dictionary<string, object>>> Instances;
        public Func<WqlQuery, Action<Dictionary<string, object>>, IDisposable> Subscribe;

        public bool IsEvent => Subscribe != null;
    }

    internal static class Wmi
    {
        public const string DefaultScope = @"root\cimv2";

        private static readonly WmiClass[] _Classes =
        {
            new WmiClass
            {
                Scope = @"root\cimv2", Name = "Win32_PnPEntity", Properties = new[] { "DeviceID" },
                Instances = () => Snapshot(() => Machine.DeviceIds).Select(id => Row("DeviceID", id)),
            },
            new WmiClass
            {
                Scope = @"root\cimv2", Name = "Win32_ComputerSystem", Properties = new[] { "UserName" },
                Instances = () => new[] { Row("UserName", Machine.LoggedOnUser) },
            },
            new WmiClass
            {
                Scope = @"root\wmi", Name = "WmiMonitorID", Properties = new[] { "InstanceName", "Active" },
                Instances = () => Snapshot(() => Machine.Monitors).Select(name => Row("InstanceName", name, "Active", true)),
            },
            new WmiClass
            {
                Scope = @"root\cimv2", Name = "Win32_DeviceChangeEvent", Properties = new[] { "EventType" },
                Subscribe = (query, raise) => new DeviceChangeSubscription(raise),
            },
            new WmiClass
            {
                Scope = @"root\cimv2", Name = "RegistryTreeChangeEvent", Properties = new[] { "Hive", "RootPath" },
                Subscribe = (query, raise) => new RegistryTreeSubscription(query, raise),
            },
            new WmiClass
            {
                Scope = @"root\default", Name = "RegistryTreeChangeEvent", Properties = new[] { "Hive", "RootPath" },
                Subscribe = (query, raise) => new RegistryTreeSubscription(query, raise),
            },
        };

        public static WmiClass FindClass(string scope, string className, bool eventQuery)
        {
            string normalized = NormalizeScope(scope);
            if (!_Classes.Any(c => c.Scope == normalized))
            {
                throw new ManagementException("Invalid namespace");
            }
            WmiClass found = _Classes.FirstOrDefault(c => c.Scope == normalized
                && string.Equals(c.Name, className, StringComparison.OrdinalIgnoreCase));
            if (found == null)
            {
                throw new ManagementException("Invalid class");
            }
            if (found.IsEvent != eventQuery)
            {
                // A data query on an event class, or an event query on a data class.
                throw new ManagementException("Invalid query");
            }
            return found;
        }

        private static string NormalizeScope(string scope)
        {
            string s = (scope ?? string.Empty).Trim().Replace('/', '\\').ToLowerInvariant();
            // "\\.\root\cimv2" and "\\localhost\root\cimv2" name the local machine.
            Match m = Regex.Match(s, @"^\\\\(\.|localhost)\\(.*)$");
            if (m.Success)
            {
                s = m.Groups[2].Value;
            }
            return s;
        }

        private static List<string> Snapshot(Func<List<string>> list)
        {
            lock (Machine.Sync)
            {
                return new List<string>(list());
            }
        }

        public static Dictionary<string, object> Row(params object[] pairs)
        {
            var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < pairs.Length; i += 2)
            {
                row[(string)pairs[i]] = pairs[i + 1];
            }
            return row;
        }
    }

    /// <summary>Win32_DeviceChangeEvent from the machine's monitors and sensors: 1 changed, 2 arrival, 3 removal.</summary>
    internal sealed class DeviceChangeSubscription : IDisposable
    {
        private readonly Action<Dictionary<string, object>> _Raise;
        private int _MonitorCount;

        public DeviceChangeSubscription(Action<Dictionary<string, object>> raise)
        {
            _Raise = raise;
            lock (Machine.Sync)
            {
                _MonitorCount = Machine.Monitors.Count;
            }
            Machine.MonitorsChanged += Machine_MonitorsChanged;
            Machine.SensorChanged += Machine_SensorChanged;
        }

        private void Machine_MonitorsChanged(int count)
        {
            int before = Interlocked.Exchange(ref _MonitorCount, count);
            ushort eventType = (ushort)(count > before ? 2 : count < before ? 3 : 1);
            _Raise(Wmi.Row("EventType", eventType));
        }

        private void Machine_SensorChanged(MachineSensor sensor, bool arrived)
        {
            _Raise(Wmi.Row("EventType", (ushort)(arrived ? 2 : 3)));
        }

        public void Dispose()
        {
            Machine.MonitorsChanged -= Machine_MonitorsChanged;
            Machine.SensorChanged -= Machine_SensorChanged;
        }
    }

    /// <summary>
    /// RegistryTreeChangeEvent: watches the key named by Hive and RootPath and everything below it
    /// (subkeys and values) and raises an event when any of it changes, including the key's removal.
    /// </summary>
    internal sealed class RegistryTreeSubscription : IDisposable
    {
        private const int _PollMilliseconds = 250;

        private readonly Action<Dictionary<string, object>> _Raise;
        private readonly RegistryKey _Hive;
        private readonly string _HiveName;
        private readonly string _RootPath;
        private readonly object _Lock = new object();
        private Timer _Timer;
        private string _Last;

        public RegistryTreeSubscription(WqlQuery query, Action<Dictionary<string, object>> raise)
        {
            _Raise = raise;
            _HiveName = query.EqualsValue("Hive") as string;
            _RootPath = query.EqualsValue("RootPath") as string;
            if (_HiveName == null || _RootPath == null)
            {
                // WMI needs both Hive and RootPath named with '=' in the WHERE clause.
                throw new ManagementException("Unparsable query");
            }
            switch (_HiveName.ToUpperInvariant())
            {
                case "HKEY_LOCAL_MACHINE": _Hive = Registry.LocalMachine; break;
                case "HKEY_USERS": _Hive = Registry.Users; break;
                case "HKEY_CURRENT_CONFIG": _Hive = Registry.CurrentConfig; break;
                default: throw new ManagementException("Not supported");
            }
            _Last = Read();
            if (_Last == null)
            {
                throw new ManagementException("Not found");
            }
            _Timer = new Timer(Poll, null, _PollMilliseconds, Timeout.Infinite);
        }

        private void Poll(object state)
        {
            lock (_Lock)
            {
                if (_Timer == null)
                {
                    return;
                }
                string now;
                try
                {
                    now = Read();
                }
                catch (Exception)
                {
                    now = _Last;
                }
                if (now != _Last)
                {
                    _Last = now;
                    _Raise(Wmi.Row("Hive", _HiveName, "RootPath", _RootPath));
                }
                _Timer.Change(_PollMilliseconds, Timeout.Infinite);
            }
        }

        /// <summary>The watched tree as text, or null when the key does not exist.</summary>
        private string Read()
        {
            using (RegistryKey key = _Hive.OpenSubKey(_RootPath))
            {
                if (key == null)
                {
                    return null;
                }
                var text = new StringBuilder();
                Append(key, string.Empty, text);
                return text.ToString();
            }
        }

        private static void Append(RegistryKey key, string path, StringBuilder text)
        {
            foreach (string name in key.GetValueNames().OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
            {
                object value = key.GetValue(name);
                string shown = value is Array array
                    ? string.Join(",", array.Cast<object>())
                    : Convert.ToString(value, CultureInfo.InvariantCulture);
                text.Append(path).Append(':').Append(name).Append('=').Append(shown).Append('\n');
            }
            foreach (string name in key.GetSubKeyNames().OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
            {
                text.Append(path).Append('\\').Append(name).Append('\n');
                using (RegistryKey sub = key.OpenSubKey(name))
                {
                    if (sub != null)
                    {
                        Append(sub, path + "\\" + name, text);
                    }
                }
            }
        }

        public void Dispose()
        {
            lock (_Lock)
            {
                _Timer?.Dispose();
                _Timer = null;
            }
        }
    }

    /// <summary>
    /// A parsed WQL query: SELECT (* | property list) FROM class [WITHIN seconds]
    /// [WHERE property = literal [AND property = literal ...]].
    /// </summary>
    internal sealed class WqlQuery
    {
        private static readonly Regex _Pattern = new Regex(
            @"^\s*SELECT\s+(?<select>\*|[A-Za-z_][\w]*(\s*,\s*[A-Za-z_][\w]*)*)\s+FROM\s+(?<class>[A-Za-z_][\w]*)" +
            @"(\s+WITHIN\s+(?<within>\d+(\.\d+)?))?(\s+WHERE\s+(?<where>.+?))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private static readonly Regex _Condition = new Regex(
            @"^\s*(?<name>[A-Za-z_][\w]*)\s*=\s*(?<value>'(?:[^'\\]|\\.)*'|""(?:[^""\\]|\\.)*""|-?\d+|TRUE|FALSE)\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private WqlQuery()
        {
        }

        public string ClassName { get; private set; }

        public string Within { get; private set; }

        /// <summary>Selected properties; null for *.</summary>
        public List<string> Selected { get; private set; }

        public List<KeyValuePair<string, object>> Conditions { get; } = new List<KeyValuePair<string, object>>();

        public static WqlQuery Parse(string text)
        {
            Match m = _Pattern.Match(text ?? string.Empty);
            if (!m.Success)
            {
                throw new ManagementException("Invalid query");
            }
            var query = new WqlQuery { ClassName = m.Groups["class"].Value };
            if (m.Groups["within"].Success)
            {
                query.Within = m.Groups["within"].Value;
            }
            string select = m.Groups["select"].Value;
            if (select != "*")
            {
                query.Selected = select.Split(',').Select(s => s.Trim()).ToList();
            }
            if (m.Groups["where"].Success)
            {
                foreach (string part in Regex.Split(m.Groups["where"].Value, @"\s+AND\s+", RegexOptions.IgnoreCase))
                {
                    Match c = _Condition.Match(part);
                    if (!c.Success)
                    {
                        throw new ManagementException("Invalid query");
                    }
                    query.Conditions.Add(new KeyValuePair<string, object>(c.Groups["name"].Value, Literal(c.Groups["value"].Value)));
                }
            }
            return query;
        }

        private static object Literal(string token)
        {
            if (token.StartsWith("'") || token.StartsWith("\""))
            {
                // WQL strings escape with a backslash: 'A\\B' is A\B.
                return Regex.Replace(token.Substring(1, token.Length - 2), @"\\(.)", "$1");
            }
            if (string.Equals(token, "TRUE", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (string.Equals(token, "FALSE", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return long.Parse(token, CultureInfo.InvariantCulture);
        }

        /// <summary>Fails as WMI does when the query names a property the class does not have.</summary>
        public void Validate(WmiClass wmiClass)
        {
            IEnumerable<string> named = Conditions.Select(c => c.Key).Concat(Selected ?? new List<string>());
            if (named.Any(n => !wmiClass.Properties.Contains(n, StringComparer.OrdinalIgnoreCase)))
            {
                throw new ManagementException("Invalid query");
            }
        }

        public object EqualsValue(string property)
        {
            return Conditions.FirstOrDefault(c => string.Equals(c.Key, property, StringComparison.OrdinalIgnoreCase)).Value;
        }

        public bool Matches(Dictionary<string, object> properties)
        {
            return Conditions.All(c => properties.TryGetValue(c.Key, out object value) && ValueEquals(value, c.Value));
        }

        private static bool ValueEquals(object actual, object literal)
        {
            if (actual is string s && literal is string l)
            {
                return string.Equals(s, l, StringComparison.OrdinalIgnoreCase);
            }
            if (actual is bool b && literal is bool lb)
            {
                return b == lb;
            }
            if (actual != null && !(actual is string) && !(actual is bool) && literal is long n)
            {
                return Convert.ToInt64(actual, CultureInfo.InvariantCulture) == n;
            }
            return false;
        }

        public Dictionary<string, object> Project(Dictionary<string, object> properties)
        {
            if (Selected == null)
            {
                return properties;
            }
            return properties.Where(p => Selected.Contains(p.Key, StringComparer.OrdinalIgnoreCase))
                .ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        }
    }
}
