// Stand-in for the sensing service (the presence-sensing Windows service's back end) that the three
// client libraries (HumanPresenceServiceClient, ContextSensingClient, Intel.Cst.Client) talk to.
// One in-memory service: it keeps an option object per library face, access scope (global, local)
// and feature, answers reads with a copy of the current object, applies writes to it, enables and
// disables features, and calls back the links (ClientBackendLink) that are open on it. It is
// reachable only while the Windows service its face names runs on the machine
// (Stubs.Machine.FindService(name).Status == "Running"); otherwise a request fails with the face's
// "service unavailable" error, reported to the link's callback and as a faulted task.
//
// Entry point for a host or a test: SensingService.Raise(name, args...) makes the service call the
// open links as the real service would. Names (case-insensitive):
//   wal                      a walk-away lock happened             (event class WalkAwayLock)
//   woa                      a wake on approach happened           (event class WakeOnApproach)
//   display                  an external display was connected     (event class ExternalMonitor)
//   dimmed | undimmed        look-away dimming dimmed / undimmed   (event class AdaptiveDimming)
//   onlooker                 a single onlooker was detected        (event class OnlookerDetected)
//   onlooker-frequent        onlookers were detected frequently    (event class OnlookerDetected)
//   onlooker-left            the onlooker left the field of view   (event class OnlookerDetected)
//   error KIND [TEXT...]     an error: KIND is ServiceUnavailable, DTTDriverError, InvalidArgument
//                            or a face's own error type name; TEXT is its description
//   option SCOPE FEATURE PROPERTY VALUE
//                            stores a value as another application would, at once for the faces
//                            with a link open and for any other face when it opens its first
//                            link, so it can be given before the plugin starts (SCOPE Global|Local;
//                            FEATURE Lock, Wake, NoLockOnPresence, Application, AdaptiveDimming,
//                            Onlooker; PROPERTY an option name such as AppName, PreDimInterval;
//                            a list value is given comma-separated)
// When the Windows service of a face stops, each link open on it gets the face's "service
// unavailable" error (a lost connection).
// An event reaches a link only when the global application options of its face list the event's
// class in EnabledEvents, and only when the face knows the event; errors always reach the links.
// Raise returns the number of links the event or error reached (for option: the faces it went to);
// each delivery is printed as a "[sensing]" line, as are options set and features enabled or
// disabled.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Stubs.Sensing
{
    /// <summary>The scope a setting is read from or written to.</summary>
    public enum SensingScope
    {
        Global,
        Local,
    }

    /// <summary>
    /// Marks an option property with the property name (other than its own) under which the
    /// service sets it, e.g. "FeatureEnabled" for WALEnabled.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class SensingOptionAttribute : Attribute
    {
        public SensingOptionAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>A failed request, in the service's words; a face turns it into its own error.</summary>
    public class SensingFault : Exception
    {
        public SensingFault(string kind, string message) : base(message)
        {
            Kind = kind;
        }

        /// <summary>ServiceUnavailable or InvalidArgument.</summary>
        public string Kind { get; }
    }

    /// <summary>Base of every option object of every face.</summary>
    public abstract class SensingOptions
    {
        /// <summary>A copy, so that a reader never changes the stored object.</summary>
        internal SensingOptions Copy()
        {
            var copy = (SensingOptions)MemberwiseClone();
            foreach (PropertyInfo property in GetType().GetProperties().Where(p => p.CanWrite && p.PropertyType == typeof(List<string>)))
            {
                var list = (List<string>)property.GetValue(this);
                property.SetValue(copy, list == null ? null : new List<string>(list));
            }
            return copy;
        }

        internal PropertyInfo Find(string name)
        {
            return GetType().GetProperties().FirstOrDefault(p => p.CanWrite &&
                (p.Name == name || p.GetCustomAttributes<SensingOptionAttribute>().Any(a => a.Name == name)));
        }

        /// <summary>Sets the option named <paramref name="name"/>, converting the value to its type.</summary>
        internal object Apply(string name, object value)
        {
            PropertyInfo property = Find(name);
            if (property == null)
            {
                throw new SensingFault("InvalidArgument", $"{GetType().Name} has no option {name}.");
            }

            object converted;
            try
            {
                converted = Convert(value, property.PropertyType);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                throw new SensingFault("InvalidArgument", $"{value} is not a valid value of {GetType().Name}.{property.Name}.");
            }
            property.SetValue(this, converted);
            return converted;
        }

        private static object Convert(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value))
            {
                return value;
            }
            if (type == typeof(List<string>))
            {
                if (value is string text)
                {
                    return text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList();
                }
                if (value is IEnumerable items)
                {
                    return items.Cast<object>().Select(o => System.Convert.ToString(o)).ToList();
                }
            }
            return System.Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
        }

        internal static string Show(object value)
        {
            if (value is IEnumerable items && !(value is string))
            {
                return "[" + string.Join(",", items.Cast<object>()) + "]";
            }
            return System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>An open connection of a client library face to the service.</summary>
    public interface ISensingLink
    {
        /// <summary>The face's short name: IUAS, ICSS or ICST.</summary>
        string Face { get; }

        /// <summary>The Windows service the face talks to.</summary>
        string ServiceName { get; }

        /// <summary>Makes the first option object of a canonical feature, or null when the face has none.</summary>
        SensingOptions Create(string feature);

        /// <summary>Calls the link's callback with the event; false when the face has no such event.</summary>
        bool DeliverEvent(string name);

        /// <summary>Calls the link's callback with the error; false when the face has no such error.</summary>
        bool DeliverError(string kind, string description);
    }

    /// <summary>The application options' list of events the application wants.</summary>
    public interface IEnabledEvents
    {
        List<string> EnabledEvents { get; }
    }

    /// <summary>The in-memory sensing service.</summary>
    public static class SensingService
    {
        private static readonly object _Lock = new object();
        private static readonly Dictionary<string, SensingOptions> _Options = new Dictionary<string, SensingOptions>();
        private static readonly List<ISensingLink> _Links = new List<ISensingLink>();
        private static readonly List<Seed> _Seeds = new List<Seed>();

        /// <summary>A value stored with Raise("option", ...), and the faces it has reached.</summary>
        private sealed class Seed
        {
            public SensingScope Scope;
            public string Feature;
            public string Property;
            public string Value;
            public readonly HashSet<string> Faces = new HashSet<string>();
        }

        static SensingService()
        {
            Machine.ServiceChanged += OnServiceChanged;
        }

        /// <summary>
        /// A Windows service that stops drops the links open on it: each gets the service
        /// unavailable error, as a client library reports a lost connection.
        /// </summary>
        private static void OnServiceChanged(MachineService service)
        {
            if (service.Status == "Running")
            {
                return;
            }

            List<ISensingLink> links;
            lock (_Lock)
            {
                links = _Links.Where(l => string.Equals(l.ServiceName, service.Name, StringComparison.OrdinalIgnoreCase)).ToList();
            }
            foreach (ISensingLink link in links)
            {
                Output.Print("sensing", $"{link.Face} error ServiceUnavailable: {service.Name} is {service.Status}");
                link.DeliverError("ServiceUnavailable", $"{service.Name} is {service.Status}.");
            }
        }

        /// <summary>Whether the Windows service of a face runs, i.e. the service answers.</summary>
        public static bool IsReachable(string serviceName)
        {
            return Machine.FindService(serviceName)?.Status == "Running";
        }

        public static void Open(ISensingLink link)
        {
            lock (_Lock)
            {
                _Links.Add(link);
                foreach (Seed seed in _Seeds.Where(s => s.Faces.Add(link.Face)))
                {
                    Store(link, seed);
                }
            }
        }

        public static void Close(ISensingLink link)
        {
            lock (_Lock)
            {
                _Links.Remove(link);
            }
        }

        private static void Store(ISensingLink link, Seed seed)
        {
            try
            {
                Write(link.Face, seed.Scope, seed.Feature, seed.Property, seed.Value, () => link.Create(seed.Feature));
            }
            catch (SensingFault fault)
            {
                Output.Print("sensing", $"{link.Face} option {seed.Feature}.{seed.Property} not stored: {fault.Message}");
            }
        }

        /// <summary>A copy of the current options of a feature; <paramref name="create"/> makes its first object.</summary>
        public static SensingOptions Read(string face, SensingScope scope, string feature, Func<SensingOptions> create)
        {
            lock (_Lock)
            {
                return Stored(face, scope, feature, create).Copy();
            }
        }

        /// <summary>Sets one option of a feature.</summary>
        public static void Write(string face, SensingScope scope, string feature, string property, object value, Func<SensingOptions> create)
        {
            lock (_Lock)
            {
                object stored = Stored(face, scope, feature, create).Apply(property, value);
                Output.Print("sensing", $"{face} set {scope} {feature}.{property} = {SensingOptions.Show(stored)}");
            }
        }

        /// <summary>Enables or disables a feature: its FeatureEnabled option, in the global scope.</summary>
        public static void SetEnabled(string face, string feature, bool enabled, Func<SensingOptions> create)
        {
            lock (_Lock)
            {
                Stored(face, SensingScope.Global, feature, create).Apply("FeatureEnabled", enabled);
                Output.Print("sensing", $"{face} {(enabled ? "enabled" : "disabled")} {feature}");
            }
        }

        private static SensingOptions Stored(string face, SensingScope scope, string feature, Func<SensingOptions> create)
        {
            string key = face + "|" + scope + "|" + feature;
            if (!_Options.TryGetValue(key, out SensingOptions options))
            {
                options = create();
                if (options == null)
                {
                    throw new SensingFault("InvalidArgument", $"{face} keeps no options for {feature}.");
                }
                _Options[key] = options;
            }
            return options;
        }

        /// <summary>The class under which an application enables an event, or null for an unknown name.</summary>
        private static string EventClass(string name)
        {
            switch (name)
            {
                case "wal": return "WalkAwayLock";
                case "woa": return "WakeOnApproach";
                case "display": return "ExternalMonitor";
                case "dimmed":
                case "undimmed": return "AdaptiveDimming";
                case "onlooker":
                case "onlooker-frequent":
                case "onlooker-left": return "OnlookerDetected";
                default: return null;
            }
        }

        /// <summary>
        /// Makes the service raise an event or error to the open links, or store an option (see the
        /// top of this file). Returns the number of links reached.
        /// </summary>
        public static int Raise(string name, params string[] args)
        {
            name = (name ?? string.Empty).ToLowerInvariant();
            List<ISensingLink> links;
            lock (_Lock)
            {
                links = _Links.ToList();
            }

            if (name == "option")
            {
                if (args.Length < 4 || !Enum.TryParse(args[0], true, out SensingScope scope))
                {
                    throw new ArgumentException("option SCOPE FEATURE PROPERTY VALUE");
                }
                // Stored for every face that has a link open now, and for each other face when
                // its first link opens.
                var seed = new Seed { Scope = scope, Feature = args[1], Property = args[2], Value = string.Join(" ", args.Skip(3)) };
                lock (_Lock)
                {
                    _Seeds.Add(seed);
                    foreach (ISensingLink link in links.Where(l => seed.Faces.Add(l.Face)))
                    {
                        Store(link, seed);
                    }
                }
                return seed.Faces.Count;
            }

            if (name == "error")
            {
                string kind = args.Length > 0 ? args[0] : "ServiceUnavailable";
                string description = args.Length > 1 ? string.Join(" ", args.Skip(1)) : kind;
                int count = 0;
                foreach (ISensingLink link in links)
                {
                    Output.Print("sensing", $"{link.Face} error {kind}: {description}");
                    if (link.DeliverError(kind, description))
                    {
                        count++;
                    }
                    else
                    {
                        Output.Print("sensing", $"{link.Face} has no error {kind}");
                    }
                }
                return count;
            }

            string eventClass = EventClass(name);
            if (eventClass == null)
            {
                throw new ArgumentException($"Unknown sensing event {name}.");
            }

            int reached = 0;
            foreach (ISensingLink link in links)
            {
                var application = Read(link.Face, SensingScope.Global, "Application", () => link.Create("Application")) as IEnabledEvents;
                if (application?.EnabledEvents == null || !application.EnabledEvents.Contains(eventClass))
                {
                    Output.Print("sensing", $"{link.Face} event {name} not sent: {eventClass} is not an enabled event");
                    continue;
                }
                Output.Print("sensing", $"{link.Face} event {name}");
                if (link.DeliverEvent(name))
                {
                    reached++;
                }
                else
                {
                    Output.Print("sensing", $"{link.Face} has no event {name}");
                }
            }
            return reached;
        }
    }
}
