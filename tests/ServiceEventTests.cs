using System.Linq;
using System.Threading;
using Xunit;

namespace ProximitySensor.Tests
{
    /// <summary>
    /// The sensing service's callbacks on the FeatureListener of each client library: walk-away
    /// and wake-on-approach events, errors, look-away-dim minutes and walk-away mute.
    /// </summary>
    public class ServiceEventTests
    {
        /// <summary>
        /// A failed attempt is printed as "[toast] add ProximityWOAEvent failed: ...", without
        /// "action-center", so this prefix matches only toasts that were shown.
        /// </summary>
        private const string WoaToast = "[toast] add action-center ProximityWOAEvent";

        /// <summary>
        /// Counts over every toast line since the sandbox started, not since a mark, so each
        /// assertion checks a running total.
        /// </summary>
        private static int WoaToasts(Sandbox sandbox) => sandbox.Lines("toast").Count(l => l.StartsWith(WoaToast));

        [Theory]
        [InlineData("IUAS")]
        [InlineData("ICSS")]
        [InlineData("ICST")]
        public void WalEventCountIsReportedAndPersists(string library)
        {
            // Maps each library in the InlineData to a machine description; any value other than
            // IUAS or ICSS takes the third one.
            string machine = library == "IUAS" ? Machines.CometLake : library == "ICSS" ? Machines.TigerLake : Machines.AdlVision;
            string data;
            using (var sandbox = Sandbox.Active(machine))
            {
                // The folder is kept so that the second sandbox below loads the same stored data.
                data = sandbox.DataFolder;
                sandbox.Service("wal");
                sandbox.Service("wal");
                Assert.Contains($"[sensing] {library} event wal", sandbox.Lines("sensing"));
                // Each walk-away event notifies with the running count, so two events give 1 and
                // then 2, in that order.
                Assert.Equal(new[] { "[notify] all WALGainsData WALEventCount=1", "[notify] all WALGainsData WALEventCount=2" },
                    sandbox.Lines("notify").Where(l => l.Contains("WALGainsData")));
                // Only the last telemetry line is checked, and it carries the total so far.
                Assert.Equal("[telemetry] PresenceDetection-WAL NumberOfTimes=2", sandbox.Lines("telemetry").Last());
            }
            // This is a new AppDomain on the same folder, so the third event reporting 3 shows
            // that the earlier count of 2 was read back from the data folder.
            using (var sandbox = Sandbox.Active(machine, dataFolder: data))
            {
                sandbox.Service("wal");
                Assert.Equal("[telemetry] PresenceDetection-WAL NumberOfTimes=3", sandbox.Lines("telemetry").Last());
            }
        }

        [Fact]
        public void WoaToastIsShownWhileOnboardingIsNotCompleteAtMostThreeTimes()
        {
            using (var sandbox = Sandbox.Active(Machines.CometLake))
            {
                sandbox.Service("woa");
                sandbox.Service("woa");
                // Onboarding starts incomplete, so both events show a toast.
                Assert.Equal(2, WoaToasts(sandbox));

                // With onboarding reported complete, the next event shows no toast and the count
                // stays at 2.
                sandbox.Call("SetOnboardingCompletionStatus", "True");
                sandbox.Service("woa");
                Assert.Equal(2, WoaToasts(sandbox));

                sandbox.Call("SetOnboardingCompletionStatus", "False");
                sandbox.Service("woa");
                sandbox.Service("woa");
                // With onboarding incomplete again, two more events add only one toast, so the
                // total stops at three.
                Assert.Equal(3, WoaToasts(sandbox));
            }
        }

        [Fact]
        public void FailedFirstWoaToastIsTriedAgainWhateverTheOnboarding()
        {
            using (var sandbox = Sandbox.Active(Machines.TigerLake))
            {
                sandbox.Call("SetOnboardingCompletionStatus", "True");
                // With the toast plugin's state off, the next toast attempt fails, as the failure
                // line asserted below shows.
                sandbox.Notify("IToast.State", "False");
                sandbox.Service("woa");
                Assert.Contains("[toast] add ProximityWOAEvent failed: the toast plugin is off", sandbox.Lines("toast"));

                sandbox.Notify("IToast.State", "True");
                sandbox.Service("woa");
                sandbox.Service("woa");
                // After the toast plugin is back on, two events give one toast even though
                // onboarding is complete, so the failed toast is tried again only once.
                Assert.Equal(1, WoaToasts(sandbox));
            }
        }

        [Fact]
        public void WoaEventShowsNoToastOnIcssVisionOnlySensorOrWithoutWakeOnApproach()
        {
            using (var sandbox = Sandbox.Active(Machines.TigerLakeVision))
            {
                // WakeOnApproach is turned on here, yet the event on this ICSS vision machine is
                // logged and shows no toast.
                Assert.Equal("succeeded", sandbox.Set("WakeOnApproach", "True"));
                sandbox.Service("woa");
                Assert.Contains("[sensing] ICSS event woa", sandbox.Lines("sensing"));
                Assert.Equal(0, WoaToasts(sandbox));
            }
            using (var sandbox = Sandbox.Active(Machines.AdlVision))
            {
                // On the ICST machine WakeOnApproach starts off, so the event is logged but shows
                // no toast.
                Assert.Equal("False", sandbox.Get("WakeOnApproach"));
                sandbox.Service("woa");
                Assert.Contains("[sensing] ICST event woa", sandbox.Lines("sensing"));
                Assert.Equal(0, WoaToasts(sandbox));
            }
        }

        [Fact]
        public void ServiceUnavailableIsSoftFailureUnlessTheUserStoppedTheService()
        {
            using (var sandbox = Sandbox.Active(Machines.CometLake))
            {
                // A ServiceUnavailable error moves the plugin to a soft dependency failure with
                // this reason.
                sandbox.Service("error", "ServiceUnavailable");
                Assert.Equal("SoftDependencyFailure(ContextSensingServiceUnavailable)", sandbox.State);

                sandbox.Activate();
                // Activating again clears the soft failure.
                Assert.Equal("Active", sandbox.State);
                // Activation's background work asks the service too; a request that meets the
                // stopped service is a second error, which the user's stop no longer excuses.
                Thread.Sleep(500);
                int mark = sandbox.Mark;
                // Turning State off is the user's stop; the service's error is printed after the
                // mark with the service's status, while the plugin stays Active.
                Assert.Equal("succeeded", sandbox.Set("State", "False"));
                Assert.Contains("[sensing] IUAS error ServiceUnavailable: InstantgoService is Stopped", sandbox.Since(mark, "sensing"));
                Assert.Equal("Active", sandbox.State);
            }
        }

        [Fact]
        public void IcssDriverAndConnectionErrorsGiveTheirOwnSoftFailures()
        {
            using (var sandbox = Sandbox.Active(Machines.TigerLake))
            {
                // A driver error gives its own reason, distinct from the connection reason checked
                // below.
                sandbox.Service("error", "DTTDriverError", "scheme driver gone");
                Assert.Equal("SoftDependencyFailure(ProximitySensor_SoftDependency_NoDTTDriver)", sandbox.State);

                sandbox.Activate();
                // InvalidArgument leaves the plugin Active.
                sandbox.Service("error", "InvalidArgument");
                Assert.Equal("Active", sandbox.State);
                sandbox.Service("error", "ServiceUnavailable");
                // ServiceUnavailable from this library gives the NoICSS reason, not the
                // ContextSensingServiceUnavailable reason that IUAS gives.
                Assert.Equal("SoftDependencyFailure(ProximitySensor_SoftDependency_NoICSS)", sandbox.State);
            }
        }

        [Fact]
        public void LookAwayDimMinutesAreReportedWithTheirDayWhenTheTelemetryTimerExpires()
        {
            using (var sandbox = Sandbox.Active(Machines.AdlVision))
            {
                // Activation on this machine has registered event 3 to repeat daily; Expire(3)
                // below fires it.
                Assert.Contains(sandbox.Lines("scheduler"), l => l.StartsWith("[scheduler] registered 3 every 1 day(s)"));
                sandbox.Service("dimmed");
                // The two dimmed spans, 7 and 3, add up to the 10 expected in the report.
                sandbox.AdvanceClock(7);
                sandbox.Service("undimmed");
                sandbox.Service("dimmed");
                sandbox.AdvanceClock(3);
                sandbox.Service("undimmed");

                int mark = sandbox.Mark;
                sandbox.Expire(3);
                // The report is sent in the background, so the test waits for its line before
                // reading it.
                Assert.True(sandbox.WaitFor(mark, "[telemetry] DO-LADTelemetry"));
                // Single() also checks that exactly one telemetry line followed the mark; the day
                // is written as yyyy-MM-dd.
                Assert.Matches(@"^\[telemetry\] DO-LADTelemetry \d{4}-\d\d-\d\d=10$", sandbox.Since(mark, "telemetry").Single());
            }
        }

        [Fact]
        public void LookAwayDimTelemetryOffRecordsAndSendsNothing()
        {
            using (var sandbox = Sandbox.Active(Machines.AdlVision))
            {
                // With this setting off, dimmed time is not recorded.
                sandbox.Set("LADTelemetryScreenDimmedState", "False");
                sandbox.Service("dimmed");
                sandbox.AdvanceClock(5);
                sandbox.Service("undimmed");
                int mark = sandbox.Mark;
                // The sleep gives this expiry time to print; it prints nothing, which the Single()
                // below confirms.
                sandbox.Expire(3);
                Thread.Sleep(300);

                sandbox.Set("LADTelemetryScreenDimmedState", "True");
                sandbox.Expire(3);
                Assert.True(sandbox.WaitFor(mark, "[telemetry] DO-LADTelemetry"));
                // The 5 minutes dimmed while the setting was off are absent, so the report reads
                // 0.
                Assert.EndsWith("=0", sandbox.Since(mark, "telemetry").Single());
            }
        }

        [Fact]
        public void WalkAwayDuringACallMutesItWhenWalkAwayMuteIsOn()
        {
            using (var sandbox = Sandbox.Active(Machines.AdlVisionInCall))
            {
                // WalkAwayMute starts off, so a walk-away during the call mutes nothing.
                Assert.Equal("False", sandbox.Get("WalkAwayMute"));
                sandbox.Service("wal");
                Assert.Empty(sandbox.Lines("voip"));

                Assert.Equal("succeeded", sandbox.Set("WalkAwayMute", "True"));
                sandbox.Service("wal");
                // With the setting on, the call app is muted once, and the telemetry line names
                // it.
                Assert.Equal(new[] { "[voip] CallApp call muted" }, sandbox.Lines("voip"));
                Assert.Contains("[telemetry] PresenceDetection-WAM NumberOfTimes=1 VOIP=CallApp", sandbox.Lines("telemetry"));
            }
        }

        [Fact]
        public void WalkAwayMuteTurnsItselfOffWithItsFeaturesAndChangesOnlyWhileStateIsOn()
        {
            using (var sandbox = Sandbox.Active(Machines.AdlVisionInCall))
            {
                // Because LookAwayDetect is on, WalkAwayMute stays on even after WalkAwayLock is
                // turned off.
                sandbox.Set("WalkAwayMute", "True");
                sandbox.Set("LookAwayDetect", "True");
                sandbox.Set("WalkAwayLock", "False");
                Assert.Equal("True", sandbox.Get("WalkAwayMute"));

                sandbox.Set("LookAwayDetect", "False");
                // Turning LookAwayDetect off leaves no feature that needs the mute, so it switches
                // itself off and announces the change.
                Assert.Equal("False", sandbox.Get("WalkAwayMute"));
                Assert.Contains("[annunciator] IProximitySensor: IProximitySensor.WalkAwayMute: True -> False", sandbox.Lines("annunciator"));
                sandbox.Service("wal");
                Assert.Empty(sandbox.Lines("voip"));

                Assert.Equal("succeeded", sandbox.Set("State", "False"));
                // With State off, the plugin refuses any change to WalkAwayMute.
                Assert.StartsWith("failed", sandbox.Set("WalkAwayMute", "True"));
            }
        }
    }
}
