/*
 * Drives a sandboxed plugin through external sensors being attached and detached, monitor-count
 * changes, and power, session and display events. It then checks the plugin's answers (State, Get,
 * Set, Call) and the log lines it writes, read by channel such as setting, toast, hid, uwp,
 * annunciator and telemetry. Each test builds a machine from Machines, acts on it and asserts. A
 * mark taken just before an action is passed to Since and WaitFor, so records from startup or an
 * earlier step cannot satisfy the check.
 */
using System.Linq;
using System.Threading;
using Xunit;

namespace ProximitySensor.Tests
{
    /// <summary>
    /// External sensors arriving and leaving, the monitor count, power and session events
    /// (SensorHelper/ExternalSensors.cs and the plugin's power and session handlers).
    /// </summary>
    public class ExternalSensorTests
    {
        /// <summary>
        /// Prefix of the toast that adds the external-monitor entry to the action center; tests
        /// match it with StartsWith, so whatever follows on the record does not matter.
        /// </summary>
        private const string ExtMonitorToast = "[toast] add action-center ProximityExternalMonitorSetting";

        [Fact]
        public void ExternalToFSensorMakesCategoryHybridUntilItLeaves()
        {
            // CometLake carries only its internal ToF sensor and one monitor, so the category
            // starts at Internal and the attach below is the only way it can reach Hybrid.
            using (var sandbox = Sandbox.Active(Machines.CometLake, "FusionService"))
            {
                int mark = sandbox.Mark;
                sandbox.AttachSensor("ext");
                Assert.True(sandbox.WaitFor(mark, "SensorCategory: Internal -> Hybrid"));
                Assert.True(sandbox.WaitFor(mark, "[setting] ExternalSensorConnected: False -> True"));
                Assert.Equal("Hybrid", sandbox.Call("GetSensorCategory"));
                Assert.Equal("TofSensor", sandbox.ExternalSensorType);
                Assert.Equal("True", sandbox.Get("ExternalSensorConnected"));
                // One attach also yields a camera-connected action-center toast, a UWP connected
                // notice and a hid enable line for the ext sensor with its usage.
                Assert.Contains(sandbox.Since(mark, "toast"), l => l.Contains("add action-center ProximityExternalCameraConnectedSetting"));
                Assert.Contains("[uwp] ExternalSensorConnected", sandbox.Since(mark, "uwp"));
                Assert.Contains(sandbox.Since(mark, "hid"), l => l.StartsWith("[hid] enable ext usage 17"));

                mark = sandbox.Mark;
                sandbox.DetachSensor("ext");
                Assert.True(sandbox.WaitFor(mark, "[uwp] ExternalSensorDisconnected"));
                Assert.Equal("Internal", sandbox.Call("GetSensorCategory"));
                Assert.Equal("None", sandbox.ExternalSensorType);
                Assert.Equal("False", sandbox.Get("ExternalSensorConnected"));
                Assert.Contains(sandbox.Since(mark, "annunciator"), l => l.EndsWith("SensorCategory: Hybrid -> Internal"));
            }
        }

        [Fact]
        public void ExternalSensorSuspendsCameraFeaturesOfVisionMachineAndRestoresThem()
        {
            using (var sandbox = Sandbox.Active(Machines.AdlVision))
            {
                // Two monitors on Internal: activation makes EnableWithExternalMonitor writable.
                Assert.True(sandbox.WaitFor(0, "EnableWithExternalMonitor metadata: unlocked writable"));
                // Both camera features are switched on first, so the attach has user values to
                // suspend and the detach has values to restore.
                Assert.Equal("succeeded", sandbox.Set("LookAwayDetect", "True"));
                Assert.Equal("succeeded", sandbox.Set("OnlookerDetection", "True"));

                int mark = sandbox.Mark;
                sandbox.AttachSensor("ext");
                Assert.True(sandbox.WaitFor(mark, "[setting] ExternalSensorConnected: False -> True"));
                // While the category is Hybrid, all three camera features read False, even though
                // the user set two of them to True.
                Assert.Equal("False", sandbox.Get("LookAwayDetect"));
                Assert.Equal("False", sandbox.Get("OnlookerDetection"));
                Assert.Equal("False", sandbox.Get("CameraBasedDetection"));
                // Hybrid makes the setting read-only whatever the monitor count.
                Assert.Contains("[setting] EnableWithExternalMonitor metadata: unlocked readonly values=[True,False]", sandbox.Since(mark, "setting"));
                Assert.Equal("True", sandbox.Get("EnableWithExternalMonitor"));

                mark = sandbox.Mark;
                sandbox.DetachSensor("ext");
                Assert.True(sandbox.WaitFor(mark, "SensorCategory: Hybrid -> Internal"));
                // After the detach the user's True values come back, so the attach kept them aside
                // rather than overwriting them.
                Assert.Equal("True", sandbox.Get("LookAwayDetect"));
                Assert.Equal("True", sandbox.Get("OnlookerDetection"));
                Assert.Equal("True", sandbox.Get("CameraBasedDetection"));
                Assert.Contains("[setting] EnableWithExternalMonitor metadata: unlocked writable values=[True,False]", sandbox.Since(mark, "setting"));
                // The UWP annunciator is told only for the client the code names (not this one).
                Assert.Empty(sandbox.Lines("uwp"));
            }
        }

        [Fact]
        public void MachineWithOnlyAnExternalSensorDoesNotStart()
        {
            // Startup without an internal sensor needs the Compatible platform, which detection
            // never gives, so the External category is never reached.
            using (var sandbox = Sandbox.Create(Machines.ExternalOnly))
            {
                sandbox.Start();
                // The failure leaves the sensor category at None rather than External.
                Assert.Equal("HardDependencyFailure(SensorUnavailable)", sandbox.State);
                Assert.Equal("None", sandbox.Call("GetSensorCategory"));
            }
        }

        [Fact]
        public void HidCommandsFollowWakeOnApproachAndStateOnActivationAndPowerEvents()
        {
            // CometLakeWithExternal has both an internal ToF sensor and the external one, and
            // activation writes exactly one hid line enabling tof-external.
            using (var sandbox = Sandbox.Active(Machines.CometLakeWithExternal))
            {
                Assert.Equal("Active", sandbox.State);
                Assert.Single(sandbox.Lines("hid"), l => l.StartsWith("[hid] enable tof-external"));

                int mark = sandbox.Mark;
                // With WakeOnApproach at its starting value, a suspend sends no hid command at
                // all.
                sandbox.Power("suspend");
                Assert.Empty(sandbox.Since(mark, "hid"));

                // The mark is not moved here, so the check below also covers the first suspend.
                // With WakeOnApproach off, that suspend, another suspend and a resume yield one
                // hid command in total, a disable.
                sandbox.Set("WakeOnApproach", "False");
                sandbox.Power("suspend");
                sandbox.Power("resume");
                // Split(' ')[1] takes the verb of each hid line, so a line beginning [hid] enable
                // tof-external gives enable.
                Assert.Equal(new[] { "disable" }, sandbox.Since(mark, "hid").Select(l => l.Split(' ')[1]));

                mark = sandbox.Mark;
                sandbox.Set("WakeOnApproach", "True");
                sandbox.Power("resume");
                Assert.Equal(new[] { "enable" }, sandbox.Since(mark, "hid").Select(l => l.Split(' ')[1]));

                mark = sandbox.Mark;
                // From the State change through a resume and a suspend, one disable is sent and no
                // enable.
                Assert.Equal("succeeded", sandbox.Set("State", "False"));
                sandbox.Power("resume");
                sandbox.Power("suspend");
                Assert.Equal(new[] { "disable" }, sandbox.Since(mark, "hid").Select(l => l.Split(' ')[1]));
            }
        }

        [Fact]
        public void ExternalSensorConnectedToastIsShownForTheFirstThreeConnectionsOnly()
        {
            using (var sandbox = Sandbox.Active(Machines.CometLakeWithExternal))
            {
                // The first activation plus three deactivate and activate cycles make four
                // activations with the external sensor present, yet only three camera-connected
                // toasts are counted.
                for (int i = 0; i < 3; i++)
                {
                    sandbox.Deactivate();
                    sandbox.Activate();
                }
                Assert.Equal(3, sandbox.Lines("toast").Count(l => l.Contains("ProximityExternalCameraConnectedSetting")));
            }
        }

        [Fact]
        public void EnableWithExternalMonitorIsReadOnlyTrueWithOneMonitorAndKeepsTheUsersValue()
        {
            using (var sandbox = Sandbox.Active(Machines.CometLake))
            {
                // With one monitor at activation, the external-monitor toast is removed from the
                // action center and not shown.
                Assert.Contains("[toast] remove ProximityExternalMonitorSetting (not shown)", sandbox.Lines("toast"));

                int mark = sandbox.Mark;
                // Going to two monitors flips the unlocked setting from False to True and makes it
                // writable with the values True and False.
                sandbox.SetMonitors(2);
                Assert.True(sandbox.WaitFor(mark, "[setting] EnableWithExternalMonitor: False -> True"));
                Assert.Contains("[setting] EnableWithExternalMonitor metadata: unlocked writable values=[True,False]", sandbox.Since(mark, "setting"));
                Assert.Equal("succeeded", sandbox.Set("EnableWithExternalMonitor", "False"));

                mark = sandbox.Mark;
                // Back at one monitor the setting turns read-only and reads True, while the user's
                // False is held aside.
                sandbox.SetMonitors(1);
                Assert.True(sandbox.WaitFor(mark, "EnableWithExternalMonitor metadata: unlocked readonly"));
                Assert.Equal("True", sandbox.Get("EnableWithExternalMonitor"));

                mark = sandbox.Mark;
                // Two monitors again bring the user's False back as a True -> False change, which
                // is also announced on the annunciator channel.
                sandbox.SetMonitors(2);
                Assert.True(sandbox.WaitFor(mark, "[setting] EnableWithExternalMonitor: True -> False"));
                Assert.Equal("False", sandbox.Get("EnableWithExternalMonitor"));
                Assert.True(sandbox.WaitFor(mark, "[annunciator] IProximitySensor: IProximitySensor.EnableWithExternalMonitor"));
            }
        }

        [Fact]
        public void LockedEnableWithExternalMonitorIsLeftAlone()
        {
            using (var sandbox = Sandbox.Active(Machines.CometLake))
            {
                // A locked setting is left alone by the monitor-count handling: no setting record
                // names it, neither a value nor a metadata change.
                Assert.Equal("succeeded", sandbox.Meta("EnableWithExternalMonitor", "locked"));
                int mark = sandbox.Mark;
                sandbox.SetMonitors(2);
                // A missing record cannot be waited for, so the test sleeps 500 ms to give the
                // monitor change time to be handled before checking that nothing was logged.
                Thread.Sleep(500);
                Assert.DoesNotContain(sandbox.Since(mark, "setting"), l => l.Contains("EnableWithExternalMonitor"));
                Assert.Equal("False", sandbox.Get("EnableWithExternalMonitor"));
            }
        }

        [Fact]
        public void DisplayConnectedEventShowsExternalMonitorToastAtMostThreeTimes()
        {
            using (var sandbox = Sandbox.Active(Machines.CometLake))
            {
                // Four display-connected events produce three external-monitor toasts; the fourth
                // is not shown.
                for (int i = 0; i < 4; i++)
                {
                    sandbox.Service("display");
                }
                Assert.Equal(3, sandbox.Lines("toast").Count(l => l.StartsWith(ExtMonitorToast)));
            }
        }

        [Fact]
        public void DisplayConnectedToastNeedsTheKeptValueAndWalOrWoa()
        {
            // A CometLake-style machine built with two monitors, so activation itself sets
            // EnableWithExternalMonitor to True.
            using (var sandbox = Sandbox.Active(Machines.Make(Machines.User, Machines.Device(@"PCI\VEN_8086&DEV_02FC"), Machines.TofSensor,
                Machines.Service("InstantgoService"), Machines.Monitors(2))))
            {
                Assert.True(sandbox.WaitFor(0, "[setting] EnableWithExternalMonitor: False -> True"));
                // Each of the next two display events lacks one condition: first the kept value is
                // False, then both WalkAwayLock and WakeOnApproach are off.
                sandbox.Set("EnableWithExternalMonitor", "False");
                sandbox.Service("display");
                sandbox.Set("EnableWithExternalMonitor", "True");
                sandbox.Set("WalkAwayLock", "False");
                sandbox.Set("WakeOnApproach", "False");
                sandbox.Service("display");
                Assert.DoesNotContain(sandbox.Lines("toast"), l => l.StartsWith(ExtMonitorToast));

                // With the value True and WakeOnApproach on, one display event shows exactly one
                // toast.
                sandbox.Set("WakeOnApproach", "True");
                sandbox.Service("display");
                Assert.Single(sandbox.Lines("toast"), l => l.StartsWith(ExtMonitorToast));
            }
        }

        [Fact]
        public void SessionLockAndLogoffLeaveLookAwayDimRecordingOfVisionSensorRunning()
        {
            // Recording stops on lock or logoff only for OIF and NonOIF sensors, which detection
            // never reports.
            using (var sandbox = Sandbox.Active(Machines.AdlVision))
            {
                // The sequence is dimmed, 4 clock units, lock and logoff, 5 more units, then
                // undimmed. The look-away-dim telemetry ends in =9, so both 4 + 5 units were
                // recorded across the lock and the logoff.
                sandbox.Service("dimmed");
                sandbox.AdvanceClock(4);
                sandbox.Session("lock");
                sandbox.Session("logoff");
                sandbox.AdvanceClock(5);
                sandbox.Service("undimmed");
                int mark = sandbox.Mark;
                sandbox.Expire(3);
                Assert.True(sandbox.WaitFor(mark, "[telemetry] DO-LADTelemetry"));
                Assert.EndsWith("=9", sandbox.Since(mark, "telemetry").Single());
            }
        }
    }
}
