/*
 * Holds a WAM report of a voipProvider string and a count under the fixed tag
 * "PresenceDetection-WAM". It converts implicitly to a ComplexEvent for sending.
 */
using System.Collections.Generic;
using Torritix.Enterprise.Client.Framework.Contract.Telemetry;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Notifications.TelemetryNotifications
{
    /// <summary>
    /// Class used for WAM event
    /// </summary>    
    internal sealed class TelemetryWAMReport
    {
        #region Properties
        public string Tag { get; }

        public string VoipProvider { get; }

        public int Count { get; }
        #endregion

        #region Constructor
        public TelemetryWAMReport(string voipProvider, int count)
        {
            Tag = "PresenceDetection-WAM";
            // The provider string is stored exactly as given, null included.
            VoipProvider = voipProvider;
            Count = count;
        }

        #endregion

        #region Cast overload

        /// <summary>
        /// Extends implicit cast operator, type casted to ComplexEvent.
        /// </summary>
        /// <param name="event">Instance of TelemetryWAMReport</param>
        public static implicit operator ComplexEvent(TelemetryWAMReport @event)
        {
            // The count is sent as decimal text before the provider. For example, count 3 with
            // provider "P" gives the entries NumberOfTimes "3" and VOIP "P".
            return new ComplexEvent(new EventTag(@event.Tag),
                new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string,string>("NumberOfTimes",@event.Count.ToString()),
                    new KeyValuePair<string,string>("VOIP",@event.VoipProvider),
                });
        }

        #endregion
    }
}
