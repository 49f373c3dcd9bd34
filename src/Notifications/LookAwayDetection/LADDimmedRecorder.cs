using System;
using System.Globalization;
using System.Linq;
using Torritix.Asimov.Logger;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Constants;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Notifications.TelemetryNotifications;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Settings;
using Torritix.Enterprise.Client.Framework.Scheduler;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Notifications.LookAwayDetection
{
    /// <summary>
    /// Records how long look-away dim kept the screen dimmed and reports it to telemetry.
    /// The service's dimming events open and close a dimmed period; each closed period adds its
    /// minutes to PersistentSettings.LADScreenDimmedMinutes and stamps
    /// PersistentSettings.LADScreenDimmedLastTimeStamp. The recurring scheduler event
    /// LADTelemetryTimer (every LADTelemetryTimerInDays days) sends the minutes with the date of
    /// the last record and starts a new count. LADTelemetryScreenDimmedState off stops both.
    /// </summary>
    internal static class LADDimmedRecorder
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(LADDimmedRecorder));

        private static readonly object _Lock = new object();

        /// <summary>
        /// Start of the dimmed period in progress; null while the screen is not dimmed.
        /// </summary>
        private static DateTime? _DimmedSince;

        /// <summary>
        /// The clock the periods are measured with.
        /// </summary>
        internal static Func<DateTime> Now { get; set; } = () => DateTime.Now;

        /// <summary>
        /// Registers the recurring telemetry event for the current LADTelemetryTimerInDays,
        /// replacing a registration made with another interval.
        /// </summary>
        internal static void ScheduleLADevent()
        {
            try
            {
                var scheduler = Plugin<ProximitySensor>.Instance.Scheduler;
                int days = Settings.Settings.LADTelemetryTimerInDays.Value;

                if (scheduler.GetEvents().Select(x => x.EventID).Contains((EventID)(int)SchedulerEventType.LADTelemetryTimer))
                {
                    scheduler.UnregisterEvent((int)SchedulerEventType.LADTelemetryTimer);
                }

                scheduler.RegisterRecurringEvent((int)SchedulerEventType.LADTelemetryTimer, Now().AddDays(days), days);
                _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Event {SchedulerEventType.LADTelemetryTimer} registered every {days} day(s).");
            }
            catch (Exception ex)
            {
                _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Exception occurred in ScheduleLADevent() method.", ex);
            }
        }

        /// <summary>
        /// The service dimmed (true) or undimmed (false) the screen because the user looked away
        /// or back.
        /// </summary>
        internal static void ScreenDimmingChanged(bool dimmed)
        {
            lock (_Lock)
            {
                if (!Settings.Settings.LADTelemetryScreenDimmedState.Value)
                {
                    return;
                }

                if (dimmed)
                {
                    // A second dimmed event inside a period keeps the period's start.
                    if (_DimmedSince == null)
                    {
                        _DimmedSince = Now();
                        _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - LAD: screen dimmed, recording started.");
                    }
                }
                else
                {
                    ClosePeriod(Now());
                }
            }
        }

        /// <summary>
        /// Ends the dimmed period in progress (the session was locked or logged off); the time
        /// up to now is recorded.
        /// </summary>
        internal static void StopRecording()
        {
            lock (_Lock)
            {
                ClosePeriod(Now());
            }
        }

        /// <summary>
        /// Sends the recorded minutes with the date of the last record, then starts a new count.
        /// A period still in progress counts up to now and goes on in the new count.
        /// </summary>
        internal static void SendToTelemetry()
        {
            lock (_Lock)
            {
                if (!Settings.Settings.LADTelemetryScreenDimmedState.Value)
                {
                    _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - LAD telemetry is turned off; no report is sent.");
                    return;
                }

                DateTime now = Now();
                if (_DimmedSince != null)
                {
                    ClosePeriod(now);
                    _DimmedSince = now;
                }

                // Without any record yet the report carries today's date.
                if (string.IsNullOrEmpty(PersistentSettings.LADScreenDimmedLastTimeStamp))
                {
                    PersistentSettings.LADScreenDimmedLastTimeStamp = now.ToString("s", CultureInfo.InvariantCulture);
                }

                int minutes = PersistentSettings.LADScreenDimmedMinutes;
                _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - LAD: sending {minutes} dimmed minute(s) of {PersistentSettings.LADScreenDimmedLastTimeStamp}.");
                TelemetryNotifier.SendLADTelemetryData(minutes);
                PersistentSettings.LADScreenDimmedMinutes = 0;
            }
        }

        private static void ClosePeriod(DateTime end)
        {
            if (_DimmedSince == null)
            {
                return;
            }

            int minutes = (int)Math.Round((end - _DimmedSince.Value).TotalMinutes);
            _DimmedSince = null;
            PersistentSettings.LADScreenDimmedMinutes = PersistentSettings.LADScreenDimmedMinutes + minutes;
            PersistentSettings.LADScreenDimmedLastTimeStamp = end.ToString("s", CultureInfo.InvariantCulture);
            _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - LAD: {minutes} dimmed minute(s) recorded, {PersistentSettings.LADScreenDimmedMinutes} in total.");
        }
    }
}
