// Stand-in for System.Management (WMI, Windows Management Instrumentation), over the machine file:
// data queries on Win32_PnPEntity (the machine's PnP device ids) and WmiMonitorID (its monitors),
// and event queries on Win32_DeviceChangeEvent (monitors and sensors arriving or leaving) and
// RegistryTreeChangeEvent (changes under a registry key). Queries are parsed as WQL; a query on a
// class, namespace or property this machine does not have fails with ManagementException, as WMI does.
// The plugin reads no event's properties: an event only tells that something changed.
using System;
using System.Collections;
using System.Collections.Generic;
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
        /// <summary>
        /// Carries only a message here; the System.Management exception also has an ErrorCode with
        /// the WMI status, which this stub never sets.
        /// </summary>
        public ManagementException(string message) : base(message)
        {
        }
    }

    /// <summary>A WMI class instance with its properties.</summary>
    public class ManagementObject
    {
        private readonly Dictionary<string, object> _Properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            _Properties = new Dictionary<string, object>(properties, StringComparer.OrdinalIgnoreCase);
        }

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

        /// <summary>
        /// Does nothing in this stub, unlike System.Management, where disposing the collection
        /// releases the WMI objects and enumerator behind it.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>Runs a WQL data query in a WMI namespace.</summary>
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _Scope;
        private readonly string _Query;

        public ManagementObjectSearcher(string scope, string query)
        {
            _Scope = scope;
            _Query = query;
        }

        public ManagementObjectCollection Get()
        {
            WqlQuery query = WqlQuery.Parse(_Query);
            WmiClass wmiClass = Wmi.FindClass(_Scope, query.ClassName, false);
            query.Validate(wmiClass);
            List<ManagementObject> result = wmiClass.Instances()
                .Where(query.Matches)
                .Select(p => new ManagementObject(query.Project(p)))
                .ToList();
            return new ManagementObjectCollection(result);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Has no NewEvent property here, unlike System.Management, where it carries the event object;
    /// handlers can only learn that an event arrived.
    /// </summary>
    public class EventArrivedEventArgs : EventArgs
    {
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
                // WMI delivers events on a thread of its own.
                _Subscription = wmiClass.Subscribe(query, () => Task.Run(() => EventArrived?.Invoke(this, new EventArrivedEventArgs())));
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
        public Func<WqlQuery, Action, IDisposable> Subscribe;

        public bool IsEvent => Subscribe != null;
    }

    internal static class Wmi
    {
        public const string DefaultScope = @"root\cimv2";

        /// <summary>
        /// Each class has only the properties listed in its entry, so a query that names any other
        /// property of the real WMI class, such as another Win32_ComputerSystem field, fails with
        /// Invalid query here though WMI would answer it.
        /// </summary>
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
                Scope = @"root\wmi", Name = "WmiMonitorID", Properties = new[] { "InstanceName" },
                Instances = () => Snapshot(() => Machine.Monitors).Select(name => Row("InstanceName", name)),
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
        };

        public static WmiClass FindClass(string scope, string className, bool eventQuery)
        {
            if (!_Classes.Any(c => string.Equals(c.Scope, scope, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ManagementException("Invalid namespace");
            }
            WmiClass found = _Classes.FirstOrDefault(c => string.Equals(c.Scope, scope, StringComparison.OrdinalIgnoreCase)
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

    /// <summary>Win32_DeviceChangeEvent: raised when the machine's monitors or sensors change.</summary>
    internal sealed class DeviceChangeSubscription : IDisposable
    {
        private readonly Action _Raise;

        /// <summary>
        /// The query's WHERE conditions are ignored, so a filter such as one on EventType does not
        /// narrow the events as it does in WMI: every monitor or sensor change raises an event.
        /// </summary>
        public DeviceChangeSubscription(Action raise)
        {
            _Raise = raise;
            Machine.MonitorsChanged += Machine_MonitorsChanged;
            Machine.SensorChanged += Machine_SensorChanged;
        }

        private void Machine_MonitorsChanged(int count)
        {
            _Raise();
        }

        private void Machine_SensorChanged(MachineSensor sensor, bool arrived)
        {
            _Raise();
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

        private readonly Action _Raise;
        private readonly string _RootPath;
        private readonly object _Lock = new object();
        private Timer _Timer;
        private string _Last;

        public RegistryTreeSubscription(WqlQuery query, Action raise)
        {
            _Raise = raise;
            string hive = query.EqualsValue("Hive");
            _RootPath = query.EqualsValue("RootPath");
            if (hive == null || _RootPath == null)
            {
                // WMI needs both Hive and RootPath named with '=' in the WHERE clause.
                throw new ManagementException("Unparsable query");
            }
            // Only HKEY_LOCAL_MACHINE is watched in this stub; WMI's registry provider also
            // accepts other hives such as HKEY_USERS, which fail here with Not supported.
            if (!string.Equals(hive, "HKEY_LOCAL_MACHINE", StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException("Not supported");
            }
            _Last = Read();
            if (_Last == null)
            {
                throw new ManagementException("Not found");
            }
            // Changes are found by polling a text snapshot of the tree every 250 ms and not
            // through registry notifications, so an event can come up to one period late, and a
            // change that is undone before the next poll raises nothing.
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
                    // A read that throws, for example while the key is being rewritten, counts as
                    // no change, and polling goes on.
                    now = _Last;
                }
                if (now != _Last)
                {
                    _Last = now;
                    _Raise();
                }
                _Timer.Change(_PollMilliseconds, Timeout.Infinite);
            }
        }

        /// <summary>The watched tree as text, or null when the key does not exist.</summary>
        private string Read()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(_RootPath))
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
                    : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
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
    /// A parsed WQL query: SELECT (* | property list) FROM class
    /// [WHERE property = 'string' [AND property = 'string' ...]].
    /// </summary>
    internal sealed class WqlQuery
    {
        /// <summary>
        /// Only this subset of WQL is accepted: a WHERE clause joined with OR, using LIKE or
        /// another operator, or an event query with WITHIN, all valid in WMI, fails here with
        /// Invalid query.
        /// </summary>
        private static readonly Regex _Pattern = new Regex(
            @"^\s*SELECT\s+(?<select>\*|[A-Za-z_][\w]*(\s*,\s*[A-Za-z_][\w]*)*)\s+FROM\s+(?<class>[A-Za-z_][\w]*)" +
            @"(\s+WHERE\s+(?<where>.+?))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private static readonly Regex _Condition = new Regex(
            @"^\s*(?<name>[A-Za-z_][\w]*)\s*=\s*(?<value>'(?:[^'\\]|\\.)*'|""(?:[^""\\]|\\.)*"")\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private WqlQuery()
        {
        }

        public string ClassName { get; private set; }

        /// <summary>Selected properties; null for *.</summary>
        public List<string> Selected { get; private set; }

        public List<KeyValuePair<string, string>> Conditions { get; } = new List<KeyValuePair<string, string>>();

        public static WqlQuery Parse(string text)
        {
            Match m = _Pattern.Match(text ?? string.Empty);
            if (!m.Success)
            {
                throw new ManagementException("Invalid query");
            }
            var query = new WqlQuery { ClassName = m.Groups["class"].Value };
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
                    query.Conditions.Add(new KeyValuePair<string, string>(c.Groups["name"].Value, Literal(c.Groups["value"].Value)));
                }
            }
            return query;
        }

        private static string Literal(string token)
        {
            // WQL strings escape with a backslash: 'A\\B' is A\B.
            return Regex.Replace(token.Substring(1, token.Length - 2), @"\\(.)", "$1");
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

        public string EqualsValue(string property)
        {
            return Conditions.FirstOrDefault(c => string.Equals(c.Key, property, StringComparison.OrdinalIgnoreCase)).Value;
        }

        public bool Matches(Dictionary<string, object> properties)
        {
            return Conditions.All(c => properties.TryGetValue(c.Key, out object value)
                && string.Equals(Convert.ToString(value), c.Value, StringComparison.OrdinalIgnoreCase));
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
