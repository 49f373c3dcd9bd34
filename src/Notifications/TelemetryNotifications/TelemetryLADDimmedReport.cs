/*
 * Wraps an LAD dimmed-minutes count as a telemetry event and converts it implicitly to a
 * ComplexEvent. The event's single entry is keyed by the day of the last recorded dimmed screen,
 * with the minute count as text for its value.
 */
using System.Collections.Generic;
using Torritix.Enterprise.Client.Framework.Contract.Telemetry;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Settings;


namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Notifications.TelemetryNotifications
{
    /// <summary>
    /// Class used for LAD event
    /// </summary>
    internal class TelemetryLADDimmedReport
    {
        #region Properties
        public string Tag { get; }

        public int Value { get; }

        public string RecordTime { get; }

        #endregion

        #region Constructor
        public TelemetryLADDimmedReport(int pDimmedMinutes)
        {
            Tag = "DO-LADTelemetry";
            Value = pDimmedMinutes;
            // RecordTime is read once, at construction, from
            // PersistentSettings.LADScreenDimmedLastTimeStamp and kept as year-month-day with
            // four, two and two digits. A value Convert.ToDateTime cannot handle throws here, and
            // SendLADTelemetryData catches it.
            RecordTime = System.Convert.ToDateTime(PersistentSettings.LADScreenDimmedLastTimeStamp).ToString("yyyy-MM-dd");
        }

        #endregion

        #region Cast overload

        /// <summary>
        /// Extends implicit cast operator, type casted to ComplexEvent.
        /// </summary>
        /// <param name="event">Instance of TelemetryLADDimmedReport</param>
        public static implicit operator ComplexEvent(TelemetryLADDimmedReport @event)
        {
            return new ComplexEvent(new EventTag(@event.Tag),
                new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string,string>(@event.RecordTime,@event.Value.ToString()),
                });
        }

        #endregion
    }
}
