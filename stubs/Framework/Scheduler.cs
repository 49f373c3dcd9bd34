// Stand-in for the framework's scheduler (Torritix.Enterprise.Client.Framework.Scheduler): one-time and
// recurring events by id, which expire on a timer or when the agent expires them, the expiry event,
// unregistering and the list of events. Also the ids of the presence detection events
// (Torritix.Asimov.HumanPresence.EventType).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Torritix.Enterprise.Client.Framework.Scheduler
{
    /// <summary>The id of a scheduled event.</summary>
    public struct EventID : IEquatable<EventID>
    {
        private readonly int _Id;

        public EventID(int id)
        {
            _Id = id;
        }

        public static explicit operator EventID(int id) => new EventID(id);

        public static explicit operator int(EventID id) => id._Id;

        public bool Equals(EventID other) => _Id == other._Id;

        public override bool Equals(object obj) => obj is EventID other && Equals(other);

        public override int GetHashCode() => _Id;

        public override string ToString() => _Id.ToString();
    }

    /// <summary>An event registered with the scheduler.</summary>
    public sealed class ScheduledEvent
    {
        internal ScheduledEvent(EventID id, DateTime dueTime, int dayInterval)
        {
            EventID = id;
            DueTime = dueTime;
            DayInterval = dayInterval;
        }

        public EventID EventID { get; }

        /// <summary>When the event expires next.</summary>
        public DateTime DueTime { get; internal set; }

        /// <summary>Days between expiries of a recurring event; 0 for a one-time event.</summary>
        public int DayInterval { get; }

        internal Timer Timer { get; set; }

        public override string ToString() => DayInterval > 0 ? $"{EventID} every {DayInterval} day(s), next {DueTime:s}" : $"{EventID} at {DueTime:s}";
    }

    public class PluginSchedulerEventArgs : EventArgs
    {
        public PluginSchedulerEventArgs(ScheduledEvent scheduledEvent)
        {
            ScheduledEvent = scheduledEvent;
        }

        public ScheduledEvent ScheduledEvent { get; }
    }

    /// <summary>A plugin's scheduler. A one-time event stays registered after it expired, until unregistered.</summary>
    public sealed class PluginScheduler
    {
        private readonly Dictionary<EventID, ScheduledEvent> _Events = new Dictionary<EventID, ScheduledEvent>();

        internal PluginScheduler()
        {
        }

        public event EventHandler<PluginSchedulerEventArgs> EventExpired;

        public void RegisterOneTimeEvent(int eventId, DateTime dueTime)
        {
            Register(new ScheduledEvent((EventID)eventId, dueTime, 0));
        }

        public void RegisterRecurringEvent(int eventId, DateTime firstDueTime, int dayInterval)
        {
            if (dayInterval <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(dayInterval), "A recurring event needs an interval of one day or more.");
            }
            Register(new ScheduledEvent((EventID)eventId, firstDueTime, dayInterval));
        }

        public bool UnregisterEvent(int eventId)
        {
            ScheduledEvent scheduled;
            lock (_Events)
            {
                if (!_Events.TryGetValue((EventID)eventId, out scheduled))
                {
                    return false;
                }
                _Events.Remove((EventID)eventId);
            }
            scheduled.Timer?.Dispose();
            Stubs.Output.Print("scheduler", $"unregistered {eventId}");
            return true;
        }

        public IEnumerable<ScheduledEvent> GetEvents()
        {
            lock (_Events)
            {
                return _Events.Values.ToList();
            }
        }

        /// <summary>The event expires now (the agent's "expire ID"). Returns false when it is not registered.</summary>
        public bool Expire(int eventId)
        {
            ScheduledEvent scheduled;
            lock (_Events)
            {
                if (!_Events.TryGetValue((EventID)eventId, out scheduled))
                {
                    return false;
                }
                if (scheduled.DayInterval > 0)
                {
                    scheduled.DueTime = DateTime.Now.AddDays(scheduled.DayInterval);
                    Arm(scheduled);
                }
                else
                {
                    scheduled.Timer?.Dispose();
                    scheduled.Timer = null;
                }
            }
            Stubs.Output.Print("scheduler", $"expired {eventId}");
            EventExpired?.Invoke(this, new PluginSchedulerEventArgs(scheduled));
            return true;
        }

        private void Register(ScheduledEvent scheduled)
        {
            lock (_Events)
            {
                if (_Events.TryGetValue(scheduled.EventID, out ScheduledEvent old))
                {
                    old.Timer?.Dispose();
                }
                _Events[scheduled.EventID] = scheduled;
                Arm(scheduled);
            }
            Stubs.Output.Print("scheduler", $"registered {scheduled}");
        }

        private void Arm(ScheduledEvent scheduled)
        {
            scheduled.Timer?.Dispose();
            double dueMs = Math.Max(0, (scheduled.DueTime - DateTime.Now).TotalMilliseconds);
            // A timer cannot wait longer than about 49 days; such events only expire through Expire.
            if (dueMs < uint.MaxValue - 1)
            {
                int id = (int)scheduled.EventID;
                scheduled.Timer = new Timer(_ => Expire(id), null, (long)dueMs, Timeout.Infinite);
            }
        }
    }
}

namespace Torritix.Asimov.HumanPresence
{
    /// <summary>Scheduler ids of the presence detection events.</summary>
    public enum EventType
    {
        DetectPresence = 101,
        DetectOnlooker = 102,
    }
}
