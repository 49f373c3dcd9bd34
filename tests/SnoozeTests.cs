/*
 * Drives three scheduler-backed features through an activated sandbox: the walk-away lock snooze,
 * the onlooker-detection snooze and the daily look-away-dim telemetry report. The tests use event
 * ids 1, 2 and 3 for these features, in that order, read the pending events from ScheduledEvents,
 * and fire one early with Expire. Expiry work runs in the background, so the tests wait for a line
 * with WaitFor before they check the settings. The snoozes are also expected to end through State
 * off, StopODSnooze, reactivation and Stop.
 */
using System;
using System.Linq;
using Xunit;

namespace ProximitySensor.Tests
{
    /// <summary>Walk-away lock snooze, onlooker snooze and the look-away-dim telemetry schedule.</summary>
    public class SnoozeTests
    {
        /// <summary>
        /// The one refusal text for any SnoozeTimer request that is turned down, whichever of its
        /// conditions applied.
        /// </summary>
        private const string SnoozeRefused = "failed InvalidValue: Presence Detection Snooze Timer not changed as it is already set and/or Walk Away Lock value is false.";

        /// <summary>
        /// Every sandbox here goes through Settle after activation, before any mark is taken.
        /// </summary>
        private static Sandbox Active(string machine)
        {
            var sandbox = Sandbox.Active(machine);
            sandbox.Settle();
            return sandbox;
        }

        /// <summary>An ADL machine with onlooker detection enabled by the user.</summary>
        private static Sandbox OnlookerOn()
        {
            // Onlooker detection must be on first, because the snooze turns it off and its expiry
            // turns it back on.
            var sandbox = Active(Machines.AdlVision);
            Assert.Equal("succeeded", sandbox.Set("OnlookerDetection", "True"));
            return sandbox;
        }

        [Fact]
        public void WalkAwayLockSnoozeTurnsTheLockOffUntilItsEventExpires()
        {
            using (var sandbox = Active(Machines.TigerLake))
            {
                var mark = sandbox.Mark;
                // A 30-minute snooze turns WalkAwayLock off and sends one line to the service.
                Assert.Equal("succeeded", sandbox.Set("SnoozeTimer", "30"));
                Assert.Equal("30", sandbox.Get("SnoozeTimer"));
                Assert.Equal("False", sandbox.Get("WalkAwayLock"));
                Assert.Equal("[sensing] ICSS set Global Lock.FeatureEnabled = False", sandbox.Since(mark, "sensing").Single());
                // The event reads as "1 at <time>"; cutting off that prefix leaves the due time,
                // which must fall 29 to 30.1 minutes after now.
                var due = DateTime.Parse(sandbox.ScheduledEvents.Single().Substring("1 at ".Length));
                Assert.InRange((due - DateTime.Now).TotalMinutes, 29, 30.1);

                mark = sandbox.Mark;
                sandbox.Expire(1);
                // The expiry runs in the background, and the snooze-off announcement is the last
                // line expected.
                Assert.True(sandbox.WaitFor(mark, "SnoozeTimerOff"));
                Assert.Equal("0", sandbox.Get("SnoozeTimer"));
                Assert.Equal("True", sandbox.Get("WalkAwayLock"));
                Assert.Empty(sandbox.ScheduledEvents);
                // The order is: the expiry, the removal of the event, the lock restored on the
                // service, and then the announcement.
                Assert.Equal(new[]
                {
                    "[scheduler] expired 1",
                    "[scheduler] unregistered 1",
                    "[sensing] ICSS set Global Lock.FeatureEnabled = True",
                    "[annunciator] IProximitySensor: IProximitySensor.SnoozeTimer: 30 -> SnoozeTimerOff",
                }, sandbox.Since(mark));
            }
        }

        [Fact]
        public void SnoozeIsRefusedWithTheLockOffWhenAlreadySetOrAlreadyOff()
        {
            using (var sandbox = Active(Machines.CometLake))
            {
                // With no snooze running, 0 is refused.
                Assert.Equal(SnoozeRefused, sandbox.Set("SnoozeTimer", "0"));
                sandbox.Set("SnoozeTimer", "30");
                // A second snooze while one runs is refused, and the first keeps its 30.
                Assert.Equal(SnoozeRefused, sandbox.Set("SnoozeTimer", "60"));
                Assert.Equal("30", sandbox.Get("SnoozeTimer"));

                // Setting 0 ends the snooze at once.
                var mark = sandbox.Mark;
                // Setting 0 during a snooze ends it, restores the lock and removes event 1.
                Assert.Equal("succeeded", sandbox.Set("SnoozeTimer", "0"));
                Assert.Equal("True", sandbox.Get("WalkAwayLock"));
                Assert.Contains("[scheduler] unregistered 1", sandbox.Since(mark));

                sandbox.Set("WalkAwayLock", "False");
                mark = sandbox.Mark;
                // With WalkAwayLock off, a snooze is refused and nothing is printed.
                Assert.Equal(SnoozeRefused, sandbox.Set("SnoozeTimer", "30"));
                Assert.Empty(sandbox.Since(mark));
            }
        }

        [Fact]
        public void StateOffEndsTheSnoozeAndLaterSnoozesFailWithTheStoppedCode()
        {
            using (var sandbox = Active(Machines.TigerLake))
            {
                sandbox.Set("SnoozeTimer", "30");
                var mark = sandbox.Mark;
                Assert.Equal("succeeded", sandbox.Set("State", "False"));
                // State off first puts the lock back on the service, then removes the event and
                // then stops the service; only these first three lines are compared.
                Assert.Equal(new[]
                {
                    "[sensing] ICSS set Global Lock.FeatureEnabled = True",
                    "[scheduler] unregistered 1",
                    "[service] SensingService Stopped",
                }, sandbox.Since(mark).Take(3));
                Assert.Equal("0", sandbox.Get("SnoozeTimer"));
                // Once the service is stopped, a snooze fails with code 1003; on a machine without
                // the service it fails with 1002, as below.
                Assert.Equal("failed 1003: SensingService: ServiceStopped", sandbox.Set("SnoozeTimer", "30"));
            }

            using (var sandbox = Active(Machines.TigerLakeWithoutService))
            {
                Assert.Equal("failed 1002: SensingService: ServiceUnavailable", sandbox.Set("SnoozeTimer", "30"));
            }
        }

        [Fact]
        public void OnlookerSnoozeTurnsDetectionOffUntilItsEventExpires()
        {
            using (var sandbox = OnlookerOn())
            {
                var mark = sandbox.Mark;
                // StartODSnooze returns True when it has started a snooze.
                Assert.Equal("True", sandbox.Call("StartODSnooze"));
                // Scheduler lines are filtered out, so only the feature change and the combined
                // announcement are compared.
                Assert.Equal(new[]
                {
                    "[sensing] ICST set Global Onlooker.FeatureEnabled = False",
                    "[annunciator] IProximitySensor: OnlookerDetection: True -> False; IsODSnoozeActive: False -> True",
                }, sandbox.Since(mark).Where(l => !l.StartsWith("[scheduler]")));
                // The onlooker snooze uses event 2.
                Assert.StartsWith("2 at ", sandbox.ScheduledEvents.Single(e => e.StartsWith("2 ")));
                Assert.Equal("True", sandbox.Call("IsODSnoozeEnabled"));
                Assert.Equal("False", sandbox.Get("OnlookerDetection"));
                // A second start while a snooze is active returns False.
                Assert.Equal("False", sandbox.Call("StartODSnooze"));

                mark = sandbox.Mark;
                sandbox.Expire(2);
                // Expiry turns detection back on and removes event 2.
                Assert.True(sandbox.WaitFor(mark, "IsODSnoozeActive: True -> False"));
                Assert.Contains("[sensing] ICST set Global Onlooker.FeatureEnabled = True", sandbox.Since(mark));
                Assert.Equal("False", sandbox.Call("IsODSnoozeEnabled"));
                Assert.Equal("True", sandbox.Get("OnlookerDetection"));
                Assert.DoesNotContain(sandbox.ScheduledEvents, e => e.StartsWith("2 "));
            }
        }

        [Fact]
        public void OverlaySnoozeButtonStartsTheSnoozeAndStopODSnoozeEndsIt()
        {
            using (var sandbox = OnlookerOn())
            {
                // With ODPrompt on, the frequent-onlooker event raises the overlay with its snooze
                // button.
                sandbox.Set("ODPrompt", "True");
                var mark = sandbox.Mark;
                sandbox.Service("onlooker-frequent");
                Assert.True(sandbox.WaitFor(mark, "Overlay_Snooze_Button:Snooze"));

                // Pressing Snooze, with no user input, starts the same snooze that StartODSnooze
                // starts.
                sandbox.Action("PresenceDetectionOverlayNotification", "Snooze");
                Assert.Equal("True", sandbox.Call("IsODSnoozeEnabled"));
                Assert.Contains("[sensing] ICST set Global Onlooker.FeatureEnabled = False", sandbox.Since(mark));

                mark = sandbox.Mark;
                sandbox.Call("StopODSnooze");
                Assert.Equal("False", sandbox.Call("IsODSnoozeEnabled"));
                // Stopping turns detection on first, then removes event 2, then announces the
                // change.
                Assert.Equal(new[]
                {
                    "[sensing] ICST set Global Onlooker.FeatureEnabled = True",
                    "[scheduler] unregistered 2",
                    "[annunciator] IProximitySensor: OnlookerDetection: False -> True; IsODSnoozeActive: True -> False",
                }, sandbox.Since(mark));

                // No snooze active: stopping does nothing.
                mark = sandbox.Mark;
                sandbox.Call("StopODSnooze");
                Assert.Empty(sandbox.Since(mark));
            }
        }

        [Fact]
        public void FailedOnlookerRefreshKeepsTheSnooze()
        {
            using (var sandbox = OnlookerOn())
            {
                sandbox.Call("StartODSnooze");
                // Stopping the service from outside the plugin makes the refresh sent by
                // StopODSnooze fail.
                sandbox.StopServiceOutside("IntelCstService");
                var mark = sandbox.Mark;
                sandbox.Call("StopODSnooze");
                // The snooze then stays on: IsODSnoozeEnabled remains True, event 2 stays
                // scheduled and no change is announced.
                Assert.Equal("True", sandbox.Call("IsODSnoozeEnabled"));
                Assert.Contains(sandbox.ScheduledEvents, e => e.StartsWith("2 "));
                Assert.Empty(sandbox.Since(mark, "annunciator"));
            }
        }

        [Fact]
        public void LookAwayDimTelemetryIsScheduledOnVisionMachinesAndReportsOnExpiry()
        {
            using (var sandbox = Active(Machines.TigerLake))
            {
                // The machine without a vision sensor schedules nothing.
                Assert.Empty(sandbox.ScheduledEvents);
            }

            using (var sandbox = Active(Machines.AdlVision))
            {
                // On the vision machine only event 3 is pending, and it repeats every day.
                Assert.Equal(new[] { "3" }, sandbox.ScheduledEvents.Select(e => e.Split(' ')[0]));
                Assert.Contains(" every 1 day(s)", sandbox.ScheduledEvents.Single());

                var mark = sandbox.Mark;
                sandbox.Expire(3);
                Assert.True(sandbox.WaitFor(mark, "[telemetry] DO-LADTelemetry"));
                // The report carries today's date and 0 minutes, and the daily event stays
                // registered after it fires.
                Assert.Contains($"[telemetry] DO-LADTelemetry {DateTime.Now:yyyy-MM-dd}=0", sandbox.Since(mark));
                Assert.DoesNotContain("[scheduler] unregistered 3", sandbox.Since(mark));

                // A changed day setting re-registers the event at the next expiry.
                sandbox.Set("LADTelemetryTimerInDays", "2");
                mark = sandbox.Mark;
                sandbox.Expire(3);
                // The new two-day period appears when the event is registered again.
                Assert.True(sandbox.WaitFor(mark, "[scheduler] registered 3 every 2 day(s)"));

                // Registered already: activation does not register it again.
                sandbox.Deactivate();
                mark = sandbox.Mark;
                sandbox.Activate();
                sandbox.Settle();
                // Reactivation prints no scheduler line, and the single event keeps its two-day
                // period.
                Assert.Empty(sandbox.Since(mark, "scheduler"));
                Assert.Contains(" every 2 day(s)", sandbox.ScheduledEvents.Single());
            }
        }

        [Fact]
        public void SnoozesLeftActiveAreClearedAtActivationAndAtStop()
        {
            using (var sandbox = OnlookerOn())
            {
                sandbox.Set("SnoozeTimer", "30");
                sandbox.Call("StartODSnooze");
                sandbox.Deactivate();
                var mark = sandbox.Mark;
                sandbox.Activate();
                sandbox.Settle();
                // Reactivation clears both snoozes: the lock and onlooker detection are back on,
                // and events 2 and then 1 are unregistered.
                Assert.Equal("0", sandbox.Get("SnoozeTimer"));
                Assert.Equal("True", sandbox.Get("WalkAwayLock"));
                Assert.Equal("False", sandbox.Call("IsODSnoozeEnabled"));
                Assert.Equal("True", sandbox.Get("OnlookerDetection"));
                Assert.Equal(new[] { "[scheduler] unregistered 2", "[scheduler] unregistered 1" }, sandbox.Since(mark, "scheduler"));

                sandbox.Set("SnoozeTimer", "30");
                sandbox.Call("StartODSnooze");
                mark = sandbox.Mark;
                sandbox.Stop();
                Assert.Equal("False", sandbox.Call("IsODSnoozeEnabled"));
                // Stop puts both features back on the sensing service, the lock first.
                Assert.Equal(new[]
                {
                    "[sensing] ICST set Global Lock.FeatureEnabled = True",
                    "[sensing] ICST set Global Onlooker.FeatureEnabled = True",
                }, sandbox.Since(mark, "sensing"));
            }
        }
    }
}
