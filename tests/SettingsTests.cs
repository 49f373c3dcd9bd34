/*
 * Exercises each presence setting through the agent's Set, Get and Meta calls on an activated
 * sandbox and checks what each change sends on: lines to the sensing service, the service
 * controller, toasts, notifications and the annunciator. Most tests take a Mark before the change
 * and read only the lines after it, filtered by prefix, so activation's own output is left out.
 * Set returns "succeeded" or a "failed ..." text with the reason, and the tests compare that text
 * whole. Turning State off stops the service, and the later tests show which settings can still be
 * read, which fail, and which return when State is turned on again.
 */
using System.Linq;
using Xunit;

namespace ProximitySensor.Tests
{
    /// <summary>Presence settings and the master switch State, requested through the agent.</summary>
    public class SettingsTests
    {
        /// <summary>
        /// Every sandbox in this class goes through Settle after activation, before any mark is
        /// taken.
        /// </summary>
        private static Sandbox Active(string machine)
        {
            var sandbox = Sandbox.Active(machine);
            sandbox.Settle();
            return sandbox;
        }

        [Fact]
        public void WalkAwayLockTurnsOffAndOnOnEachSensorMachine()
        {
            // The same check runs on three machines, each paired with the client library name that
            // its sensing lines carry.
            foreach (var (machine, library) in new[] { (Machines.TigerLake, "ICSS"), (Machines.CometLake, "IUAS"), (Machines.AdlVision, "ICST") })
            {
                using (var sandbox = Active(machine))
                {
                    // Taking the mark here keeps activation's lines out of the exact sequences
                    // compared below.
                    var mark = sandbox.Mark;
                    Assert.Equal("succeeded", sandbox.Set("WalkAwayLock", "False"));
                    Assert.Equal("False", sandbox.Get("WalkAwayLock"));
                    Assert.Equal("succeeded", sandbox.Set("WalkAwayLock", "True"));
                    Assert.Equal("True", sandbox.Get("WalkAwayLock"));
                    // Each Set sends one FeatureEnabled line, in the order of the requests.
                    Assert.Equal(new[]
                    {
                        $"[sensing] {library} set Global Lock.FeatureEnabled = False",
                        $"[sensing] {library} set Global Lock.FeatureEnabled = True",
                    }, sandbox.Since(mark, "sensing"));
                    // The annunciator reports each change with its old and new value.
                    Assert.Equal(new[]
                    {
                        "[annunciator] IProximitySensor: IProximitySensor.WalkAwayLock: True -> False",
                        "[annunciator] IProximitySensor: IProximitySensor.WalkAwayLock: False -> True",
                    }, sandbox.Since(mark, "annunciator"));
                }
            }
        }

        [Fact]
        public void WalkAwayLockOffTurnsWalkAwayMuteOffOnlyWhenNoFeatureNeedsIt()
        {
            using (var sandbox = Active(Machines.AdlVisionWithVoip))
            {
                // While KeepAlive is on, turning WalkAwayLock off leaves WalkAwayMute on.
                Assert.Equal("succeeded", sandbox.Set("WalkAwayMute", "True"));
                Assert.Equal("succeeded", sandbox.Set("KeepAlive", "True"));
                sandbox.Set("WalkAwayLock", "False");
                Assert.Equal("True", sandbox.Get("WalkAwayMute"));

                var mark = sandbox.Mark;
                // With KeepAlive also off, no feature needs the mute any more, so it turns off and
                // announces the change.
                sandbox.Set("KeepAlive", "False");
                Assert.Equal("False", sandbox.Get("WalkAwayMute"));
                Assert.Contains("[annunciator] IProximitySensor: IProximitySensor.WalkAwayMute: True -> False", sandbox.Since(mark));
            }
        }

        [Fact]
        public void WalkAwayLockTimerSetsTheLockTimingOnTheService()
        {
            using (var sandbox = Active(Machines.TigerLake))
            {
                // The timer starts at 60.
                Assert.Equal("60", sandbox.Get("WalkAwayLockTimer"));
                var mark = sandbox.Mark;
                Assert.Equal("succeeded", sandbox.Set("WalkAwayLockTimer", "30"));
                Assert.Equal("30", sandbox.Get("WalkAwayLockTimer"));
                sandbox.Set("WalkAwayLockTimer", "120");
                sandbox.Set("WalkAwayLockTimer", "60");
                Assert.Equal("60", sandbox.Get("WalkAwayLockTimer"));
                // Each timer value sends three lines. For 30 the expected values are
                // PreDimInterval 15000 and LockAfterDimInterval 10000; for 120 they are 60000 and
                // 55000; for 60 they are 30000 and 25000. So PreDimInterval is half the timer in
                // milliseconds, LockAfterDimInterval is 5000 less than that, and
                // NotPresentDimTarget is 0 each time.
                Assert.Equal(new[]
                {
                    "[sensing] ICSS set Global Lock.LockAfterDimInterval = 10000",
                    "[sensing] ICSS set Global Lock.PreDimInterval = 15000",
                    "[sensing] ICSS set Global Lock.NotPresentDimTarget = 0",
                    "[sensing] ICSS set Global Lock.LockAfterDimInterval = 55000",
                    "[sensing] ICSS set Global Lock.PreDimInterval = 60000",
                    "[sensing] ICSS set Global Lock.NotPresentDimTarget = 0",
                    "[sensing] ICSS set Global Lock.LockAfterDimInterval = 25000",
                    "[sensing] ICSS set Global Lock.PreDimInterval = 30000",
                    "[sensing] ICSS set Global Lock.NotPresentDimTarget = 0",
                }, sandbox.Since(mark, "sensing"));
                // Only the first change is checked on the annunciator.
                Assert.Contains("[annunciator] IProximitySensor: IProximitySensor.WalkAwayLockTimer: 60 -> 30", sandbox.Since(mark));
            }
        }

        [Fact]
        public void LockedWalkAwayLockRefusesTheTimerAndVetoesItsMetadata()
        {
            using (var sandbox = Active(Machines.CometLake))
            {
                // Locking WalkAwayLock's metadata also governs its timer.
                Assert.Equal("succeeded", sandbox.Meta("WalkAwayLock", "locked"));
                var mark = sandbox.Mark;
                // While WalkAwayLock is locked, setting the timer fails as NotApplicable.
                Assert.Equal("failed NotApplicable: Cannot change the value of WalkAwayLockTimer as WalkAwayLock setting is locked.",
                    sandbox.Set("WalkAwayLockTimer", "30"));
                // While WalkAwayLock is locked, the timer's metadata can be neither unlocked nor
                // locked.
                Assert.Equal("failed Failed: Cannot unlock feature as WalkAwayLock setting is locked.", sandbox.Meta("WalkAwayLockTimer", "unlocked"));
                Assert.Equal("failed Failed: Cannot lock feature as WalkAwayLock setting is locked.", sandbox.Meta("WalkAwayLockTimer", "locked"));
                Assert.Equal("60", sandbox.Get("WalkAwayLockTimer"));
                // None of the refused requests printed anything, and the timer keeps its 60.
                Assert.Empty(sandbox.Since(mark));

                // Once WalkAwayLock is unlocked, the timer's metadata can be locked and
                // WalkAwayLock itself can be changed.
                sandbox.Meta("WalkAwayLock", "unlocked");
                Assert.Equal("succeeded", sandbox.Meta("WalkAwayLockTimer", "locked"));
                Assert.Equal("succeeded", sandbox.Set("WalkAwayLock", "False"));
            }
        }

        [Fact]
        public void WakeOnApproachAndKeepAliveTurnOffAndOnOnTheService()
        {
            using (var sandbox = Active(Machines.CometLake))
            {
                var mark = sandbox.Mark;
                Assert.Equal("succeeded", sandbox.Set("WakeOnApproach", "False"));
                Assert.Equal("False", sandbox.Get("WakeOnApproach"));
                Assert.Equal("succeeded", sandbox.Set("KeepAlive", "True"));
                Assert.Equal("True", sandbox.Get("KeepAlive"));
                sandbox.Set("WakeOnApproach", "True");
                sandbox.Set("KeepAlive", "False");
                Assert.Equal("True", sandbox.Get("WakeOnApproach"));
                Assert.Equal("False", sandbox.Get("KeepAlive"));
                // WakeOnApproach maps to Wake.FeatureEnabled and KeepAlive maps to
                // NoLockOnPresence.FeatureEnabled, each with the same value; each of the four Sets
                // sends one line.
                Assert.Equal(new[]
                {
                    "[sensing] IUAS set Global Wake.FeatureEnabled = False",
                    "[sensing] IUAS set Global NoLockOnPresence.FeatureEnabled = True",
                    "[sensing] IUAS set Global Wake.FeatureEnabled = True",
                    "[sensing] IUAS set Global NoLockOnPresence.FeatureEnabled = False",
                }, sandbox.Since(mark, "sensing"));
                Assert.Contains("[annunciator] IProximitySensor: IProximitySensor.WakeOnApproach: True -> False", sandbox.Since(mark));
                Assert.Contains("[annunciator] IProximitySensor: IProximitySensor.KeepAlive: False -> True", sandbox.Since(mark));
                // Neither change touches WalkAwayLock.
                Assert.DoesNotContain(sandbox.Since(mark), l => l.Contains("IProximitySensor.WalkAwayLock:"));
            }
        }

        [Fact]
        public void EnableWithExternalMonitorSetsLockAndWakeAndOffRemovesTheToast()
        {
            using (var sandbox = Active(Machines.AdlVision))
            {
                // Two monitors: activation has turned the option on by itself.
                Assert.True(sandbox.WaitFor(0, "[setting] EnableWithExternalMonitor: False -> True"));
                // Settle runs after the automatic change, so the mark below sees only the effects
                // of this Set.
                sandbox.Settle();
                var mark = sandbox.Mark;
                Assert.Equal("succeeded", sandbox.Set("EnableWithExternalMonitor", "False"));
                Assert.Equal("False", sandbox.Get("EnableWithExternalMonitor"));
                // Turning the option off sends both EnableWithExtMonitor lines, removes the toast,
                // which had not been shown, records the setting, tells all listeners that the
                // sensor is disabled for now, and then announces the change, in exactly this
                // order.
                Assert.Equal(new[]
                {
                    "[sensing] ICST set Global Lock.EnableWithExtMonitor = False",
                    "[sensing] ICST set Global Wake.EnableWithExtMonitor = False",
                    "[toast] remove ProximityExternalMonitorSetting (not shown)",
                    "[setting] EnableWithExternalMonitor: True -> False",
                    "[notify] all ProximitySensorDisabledTemporarily",
                    "[annunciator] IProximitySensor: IProximitySensor.EnableWithExternalMonitor: True -> False",
                }, sandbox.Since(mark));

                mark = sandbox.Mark;
                Assert.Equal("succeeded", sandbox.Set("EnableWithExternalMonitor", "True"));
                Assert.Equal("True", sandbox.Get("EnableWithExternalMonitor"));
                // Turning the option back on sends the two sensing lines again but no toast and no
                // notification.
                Assert.Equal(2, sandbox.Since(mark, "sensing").Length);
                Assert.Empty(sandbox.Since(mark, "toast").Concat(sandbox.Since(mark, "notify")));
            }

            using (var sandbox = Active(Machines.TigerLake))
            {
                // One monitor: the option is read-only.
                Assert.Equal("failed NotApplicable: Setting EnableWithExternalMonitor is read-only.", sandbox.Set("EnableWithExternalMonitor", "True"));
            }
        }

        [Fact]
        public void StateOffStopsTheServiceAndOnStartsItAgain()
        {
            using (var sandbox = Active(Machines.TigerLake))
            {
                var mark = sandbox.Mark;
                // State off stops the service, and the change is announced.
                Assert.Equal("succeeded", sandbox.Set("State", "False"));
                Assert.Equal("Stopped", sandbox.ServiceStatus("SensingService"));
                Assert.Contains("[service] SensingService Stopped", sandbox.Since(mark));
                Assert.Contains("[annunciator] IProximitySensor: IProximitySensor.State: True -> False", sandbox.Since(mark));
                Assert.Equal("False", sandbox.Get("State"));

                // The container is disposed: proxy settings fail with a result.
                Assert.Equal("False", sandbox.Get("WalkAwayLock"));
                // WalkAwayLock fails with ServiceUnavailable, while the timer fails with
                // InvalidSettings.
                Assert.Equal("failed ServiceUnavailable", sandbox.Set("WalkAwayLock", "True"));
                Assert.Equal("failed InvalidSettings", sandbox.Set("WalkAwayLockTimer", "30"));

                mark = sandbox.Mark;
                // State on starts the service again, WalkAwayLock reads True again, and a change
                // to it reaches the sensing service.
                Assert.Equal("succeeded", sandbox.Set("State", "True"));
                Assert.Equal("Running", sandbox.ServiceStatus("SensingService"));
                Assert.Contains("[annunciator] IProximitySensor: IProximitySensor.State: False -> True", sandbox.Since(mark));
                Assert.Equal("True", sandbox.Get("WalkAwayLock"));
                Assert.Equal("succeeded", sandbox.Set("WalkAwayLock", "False"));
                Assert.Contains("[sensing] ICSS set Global Lock.FeatureEnabled = False", sandbox.Since(mark));
            }
        }

        [Fact]
        public void StateOffTurnsPrivacyOffAndOnReappliesTheDefaultsWhenAnotherApplicationTookTheService()
        {
            using (var sandbox = Active(Machines.AdlVision))
            {
                var mark = sandbox.Mark;
                sandbox.Set("State", "False");
                // Privacy is turned off on the service before anything else is sent, and then the
                // service is stopped.
                Assert.Equal("[sensing] ICST set Global Application.PrivacyEnabled = False", sandbox.Since(mark, "sensing").First());
                Assert.Contains("[service] IntelCstService Stopped", sandbox.Since(mark));

                // Another application names itself on the service while the plugin is off.
                sandbox.Service("option", "Global", "Application", "AppName", "Other.App");
                mark = sandbox.Mark;
                Assert.Equal("succeeded", sandbox.Set("State", "True"));
                var sensing = sandbox.Since(mark, "sensing");
                // Turning State on claims the application name again and sends the lock timing
                // again; 25000 is the LockAfterDimInterval for the 60 timer traced in
                // WalkAwayLockTimerSetsTheLockTimingOnTheService.
                Assert.Contains("[sensing] ICST set Global Application.AppName = TorritixInc.TorritixOptimizer", sensing);
                Assert.Contains("[sensing] ICST set Global Lock.LockAfterDimInterval = 25000", sensing);
            }
        }

        [Fact]
        public void StateRequestWhileTheServiceIsMissingDeactivatesThePlugin()
        {
            using (var sandbox = Active(Machines.TigerLakeWithoutService))
            {
                // On the machine without the service, State still reads True after activation.
                Assert.Equal("True", sandbox.Get("State"));
                // The State request fails with code 1002, after which State reads False, the
                // snooze timer reads 0 and no service line is printed.
                Assert.Equal("failed 1002: SensingService: ServiceUnavailable", sandbox.Set("State", "True"));
                Assert.Equal("False", sandbox.Get("State"));
                Assert.Equal("0", sandbox.Get("SnoozeTimer"));
                Assert.Empty(sandbox.Lines("service"));
            }
        }

        [Fact]
        public void SameValueSendsNothingAndFailuresComeBackAsResults()
        {
            using (var sandbox = Active(Machines.TigerLake))
            {
                var mark = sandbox.Mark;
                // Requests for values already in place succeed without sending anything to the
                // sensing service or the service controller.
                Assert.Equal("succeeded", sandbox.Set("WalkAwayLock", "True"));
                Assert.Equal("succeeded", sandbox.Set("WalkAwayLockTimer", "60"));
                Assert.Equal("succeeded", sandbox.Set("State", "True"));
                Assert.Empty(sandbox.Since(mark, "sensing").Concat(sandbox.Since(mark, "service")));

                // Values that don't parse fail with an Exception result and leave the stored value
                // as it was.
                Assert.StartsWith("failed Exception:", sandbox.Set("WalkAwayLockTimer", "abc"));
                Assert.StartsWith("failed Exception:", sandbox.Set("WalkAwayLock", "maybe"));
                Assert.Equal("60", sandbox.Get("WalkAwayLockTimer"));
            }

            // The service is not installed: each service call fails with the code's code and message.
            using (var sandbox = Active(Machines.TigerLakeWithoutService))
            {
                // The switch settings fail with a general message that names the feature, while
                // the timer returns code 1002 with the connection failure text.
                Assert.Equal("failed Exception: Failed to set the value for Walk Away Lock.", sandbox.Set("WalkAwayLock", "True"));
                Assert.Equal("failed 1002: Failed to set the value for LockAfterDimInterval. ServiceConnectionFailure SensingService is not running.",
                    sandbox.Set("WalkAwayLockTimer", "30"));
                Assert.Equal("failed Exception: Failed to set the value for Keep Alive.", sandbox.Set("KeepAlive", "True"));
                Assert.Equal("failed Exception: Failed to set the value for Wake On Approach.", sandbox.Set("WakeOnApproach", "True"));
            }
        }
    }
}
