/*
 * Records the new state of an NBCP setting together with the client name passed with it. It
 * converts implicitly to a ComplexEvent whose tag names the setting and whose entries hold that
 * state and the client name.
 */
using Torritix.Enterprise.Client.Framework.Contract.Telemetry;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Constants;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Notifications.TelemetryNotifications
{
    //Summary: Class for NBCP basic settings for telemetry data
    [ExcludeFromCodeCoverage]
    internal sealed class TelemetryNbcpStateEvent
    {
        #region Properties

        public string Tag { get; }

        public bool DefaultState { get; }

        public string ClientName { get; }

        #endregion

        #region Constructor

        public TelemetryNbcpStateEvent(SettingName settingName, bool state, string clientName)
        {
            // The enum is formatted by its name, so SettingName.LAD gives the tag "UPD-NBCP-LAD"
            // and SettingName.OD gives "UPD-NBCP-OD".
            Tag = string.Format("UPD-NBCP-{0}", settingName);
            DefaultState = state;
            ClientName = clientName;
        }

        #endregion

        #region Cast overload

        /// <summary>
        /// Extends implicit cast operator, type casted to ComplexEvent.
        /// </summary>
        /// <param name="event"></param>
        public static implicit operator ComplexEvent(TelemetryNbcpStateEvent @event)
        {
            // DefaultState is sent as text: true becomes "Active" and false becomes "Paused".
            return new ComplexEvent(new EventTag(@event.Tag),
                new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string,string>("DefaultState", @event.DefaultState?"Active":"Paused"),
                    new KeyValuePair<string,string>("ClientName", @event.ClientName)
                });
        }

        #endregion
    }
}
