/*
 * Sends telemetry for WAL, LAD, WAM, NBCP OSD and NBCP state events. Each public method builds the
 * matching event object, gets the ITelemetry handler from the plugin's CommandRouter and passes
 * the object to Send. Send's bool result picks an info or an error log line. Each event type
 * defines an implicit conversion to ComplexEvent. Exceptions raised in a method's try block are
 * logged and not rethrown, so callers learn nothing of a failure.
 */
using System;
using Torritix.Enterprise.Client.Framework.Contract.Telemetry;
using Torritix.Asimov.Logger;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Constants;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Notifications.TelemetryNotifications
{
    /// <summary>
    /// This class is used to send telemetry data for WAL, LAD, WAM and NBCP events
    /// </summary>
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public class TelemetryNotifier
    {
        #region Data Members

        private static readonly ILog _Logger = LogManager.GetLogger(typeof(TelemetryNotifier));

        #endregion

        #region Methods

        /// <summary>
        /// Sends telemetry data for WAL event.
        /// </summary>
        /// <param name="eventCount"></param>
        public static void SendWALTelemetryData(uint eventCount)
        {
            // The try block covers building the event, looking up ITelemetry and sending, so an
            // exception from any of these is logged here.
            try
            {
                // eventCount is a uint and reaches the WAL event's NumberOfTimes entry as decimal
                // text, so 7 is sent as "7".
                if (Plugin<ProximitySensor>.Instance.CommandRouter.Get<ITelemetry>().Send(new TelemetryReportGeneratedEvent(eventCount)))
                    _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Sent telemetry data for WAL event.");
                else
                    _Logger.Error(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Telemetry data for WAL event is not sent.");
            }
            catch (Exception ex)
            {
                _Logger.Error(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Exception occurred while sending telemetry data when WAL event occurs.", ex);
            }
        }

        /// <summary>
        /// Sends telemetry data for LAD event.
        /// </summary>
        /// <param name="dimmedMinutes"></param>
        public static void SendLADTelemetryData(int dimmedMinutes)
        {
            try
            {
                // Building TelemetryLADDimmedReport reads
                // PersistentSettings.LADScreenDimmedLastTimeStamp. A value that cannot be
                // converted to a date throws inside this try block and is logged through the
                // exception branch.
                if (Plugin<ProximitySensor>.Instance.CommandRouter.Get<ITelemetry>().Send(new TelemetryLADDimmedReport(dimmedMinutes)))
                    _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Sent telemetry data for LAD Dimmed minutes.");
                else
                    _Logger.Error(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Telemetry data for LAD Dimmed minutes is not sent.");
            }
            catch (Exception ex)
            {
                _Logger.Error(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Exception occurred while sending telemetry data when LAD Dimmed minutes.", ex);
            }
        }

        /// <summary>
        /// Sends telemetry data for WAM event.
        /// </summary>
        /// <param name="voipProvider"></param>
        /// <param name="eventCount"></param>
        public static void SendWAMTelemetryData(string voipProvider, int eventCount)
        {
            try
            {
                // The provider name and the count become the VOIP and NumberOfTimes entries of the
                // WAM event.
                if (Plugin<ProximitySensor>.Instance.CommandRouter.Get<ITelemetry>().Send(new TelemetryWAMReport(voipProvider, eventCount)))
                    _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Sent telemetry data for WAM event.");
                else
                    _Logger.Error(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Telemetry data for WAM event is not sent.");
            }
            catch (Exception ex)
            {
                _Logger.Error(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Exception occurred while sending telemetry data when WAM event occurs.", ex);
            }
        }

        /// <summary>
        /// triggers telemetry if NBCP OSD action occurs
        /// </summary>
        /// <param name="friendlyName"></param>
        /// <param name="action"></param>
        public static void SendNbcpOsdTelemetryData(string friendlyName, string action)
        {
            try
            {
                // Every NBCP OSD event is sent with the State entry "Surfaced". The action text is
                // passed through unchanged.
                if (Plugin<ProximitySensor>.Instance.CommandRouter.Get<ITelemetry>().Send(new TelemetryNbcpOsdEvent(friendlyName, action)))
                    _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Sent telemetry data for NBCP OSD event.");
                else
                    _Logger.Error(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Telemetry data for NBCP OSD event is not sent.");
            }
            catch (Exception ex)
            {
                _Logger.Error(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Exception occurred while sending telemetry data when NBCP OSD event occurs.", ex);
            }
        }

        /// <summary>
        ///  triggers telemetry if the state of LAD or OL are modified.
        /// </summary>
        /// <param name="settingName"></param>
        /// <param name="state"></param>
        /// <param name="clientName"></param>
        public static void SendNbcpStateData(SettingName settingName, bool state, string clientName)
        {
            try
            {
                // The LAD and onlooker toast handlers call this only after their setting update
                // returns true. The tag is built from settingName, for example "UPD-NBCP-OD", and
                // state is sent as "Active" or "Paused".
                if (Plugin<ProximitySensor>.Instance.CommandRouter.Get<ITelemetry>().Send(new TelemetryNbcpStateEvent(settingName, state, clientName)))
                    _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Send telemetry data for NBCP state event.");
                else
                    _Logger.Error(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Telemetry data for NBCP state event is not sent.");
            }
            catch (Exception ex)
            {
                _Logger.Error(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Exception occurred while sending telemetry data when NBCP state event occurs.", ex);
            }
        }

        #endregion
    }
}
