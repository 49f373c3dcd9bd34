using System.Collections.Generic;
using Torritix.Enterprise.Client.Framework.Contract.Telemetry;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Notifications.TelemetryNotifications
{
    /// <summary>
    /// Class used for WAL telemetry event
    /// </summary>    
    internal sealed class TelemetryReportGeneratedEvent
    {
        #region Properties
        /// <summary>
        /// Telemetry event tag.
        /// </summary>
        public string Tag { get; }

        /// <summary>
        /// Number of times the look away event is reported.
        /// </summary>
        public uint Count { get; }
        #endregion

        #region Constructor

        /// <summary>
        /// The count is unsigned, unlike the int counts of the other reports.
        /// </summary>
        public TelemetryReportGeneratedEvent(uint count)
        {
            Tag = "PresenceDetection-WAL";
            Count = count;
        }

        #endregion

        #region Cast overload

        /// <summary>
        /// Extends implicit cast operator, type casted to ComplexEvent.
        /// </summary>
        /// <param name="event">Instance of TelemetryReportGeneratedEvent</param>
        public static implicit operator ComplexEvent(TelemetryReportGeneratedEvent @event)
        {
            // The count is sent as a decimal string under "NumberOfTimes".
            return new ComplexEvent(new EventTag(@event.Tag),
                new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string,string>("NumberOfTimes",@event.Count.ToString()),
                });
        }

        #endregion
    }
}
