namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Constants
{
    /// <summary>
    /// Values of the walk-away lock SnoozeTimer setting (minutes) that have a meaning of their own.
    /// </summary>
    internal enum SnoozeTimers
    {
        /// <summary>No snooze: walk-away lock follows its own setting.</summary>
        SnoozeTimerOff = 0
    }
}
