namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Constants
{
    /// <summary>
    /// Ids of the events the plugin registers with the framework scheduler. The values are the
    /// scheduler's event ids, so they must not change: activation looks for the look-away-dim
    /// telemetry event by its id 3.
    /// </summary>
    internal enum SchedulerEventType
    {
        /// <summary>One-time event that ends a walk-away lock snooze.</summary>
        WALSnoozeTimer = 1,

        /// <summary>One-time event that ends an onlooker detection snooze.</summary>
        ODSnoozeTimer = 2,

        /// <summary>Recurring event that sends the look-away-dim telemetry report.</summary>
        LADTelemetryTimer = 3
    }
}
