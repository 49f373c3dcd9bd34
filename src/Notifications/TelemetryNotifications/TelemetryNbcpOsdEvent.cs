/*
 * Describes an NBCP OSD toast event for telemetry. It converts implicitly to a ComplexEvent with
 * three entries: the friendly name, a State entry and the action.
 */
using System;
using System.Collections.Generic;
using Torritix.Enterprise.Client.Framework.Contract.Telemetry;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Notifications.TelemetryNotifications
{
    // Summary: Class used for event NBCP OSD events
    internal sealed class TelemetryNbcpOsdEvent
    {
        #region Properties

        public string Tag { get; }

        public string FriendlyName { get; }

        public string Action { get; }

        #endregion

        #region Constructor
        public TelemetryNbcpOsdEvent(string friendlyName, string action)
        {
            // The tag embeds the friendly name, so friendlyName "X" gives "DO-Toast-X".
            // String.Format writes a null name as an empty string, which gives "DO-Toast-".
            Tag = String.Format("DO-Toast-{0}", friendlyName);
            FriendlyName = friendlyName;
            Action = action;
        }

        #endregion

        #region Cast overload

        /// <summary>
        /// Extends implicit cast operator, type casted to ComplexEvent.
        /// </summary>
        /// <param name="event">Instance of TelemetryNbcpOsdEvent</param>
        public static implicit operator ComplexEvent(TelemetryNbcpOsdEvent @event)
        {
            // The State entry is the fixed text "Surfaced" for every event. Only FriendlyName and
            // Action vary between events.
            return new ComplexEvent(
                new EventTag(@event.Tag),
                new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("FriendlyName", @event.FriendlyName),
                    new KeyValuePair<string, string>("State", "Surfaced"),
                    new KeyValuePair<string, string>("Action", @event.Action)
                });
        }

        #endregion
    }
}
