/*
 * Runs the plugin through Start, Activate, Deactivate and Stop on machines from Machines. It
 * checks State, the detected platform, service and sensor type, the sensing service's status and
 * start mode, and the sensing-client records. Start only detects, so a machine without a sensor
 * already fails there with HardDependencyFailure. A missing or paused service, or a missing user,
 * shows up only after Activate, as SoftDependencyFailure. Raise("wal") answers 1 while the link to
 * the sensing service is open and 0 once it is closed, and Meta on WalkAwayLockTimer shows whether
 * the metadata handler is attached.
 */
using System.Linq;
using Xunit;

namespace ProximitySensor.Tests
{
    public class LifecycleTests
    {
        [Fact]
        public void StartDetectsPlatformAndSensorOfTheMachine()
        {
            using (var sandbox = Sandbox.Create(Machines.TigerLake))
            {
                sandbox.Start();
                // Start alone reaches Enabled and already reports the platform, the sensing
                // service and the sensor type.
                Assert.Equal("Enabled", sandbox.State);
                Assert.Equal("TigerLake", sandbox.Call("GetPlatform"));
                Assert.Equal("SensingService", sandbox.Call("GetService"));
                Assert.Equal("TofSensor", sandbox.Call("GetSensorType"));
            }
        }

        [Fact]
        public void StartOnUnknownPlatformWithoutSensorIsHardDependencyFailure()
        {
            // A machine with no sensor and a device that matches no known platform is reported as
            // NoSensor.
            using (var sandbox = Sandbox.Create(Machines.Make(Machines.User, Machines.Device(@"PCI\VEN_10DE&DEV_1C8D"))))
            {
                sandbox.Start();
                Assert.Equal("NoSensor", sandbox.Call("GetPlatform"));
                Assert.Equal("HardDependencyFailure(SensorUnavailable)", sandbox.State);
            }
        }

        [Fact]
        public void StartThenActivateIsBusyWithTheClientLibraryOfEachPlatform()
        {
            // Each tuple pairs a machine with the client-library prefix of its sensing records and
            // the service that must be running; each tuple gets its own sandbox.
            foreach (var (machine, library, service) in new[]
            {
                (Machines.CometLake, "IUAS", "InstantgoService"),
                (Machines.TigerLake, "ICSS", "SensingService"),
                (Machines.AdlOneMonitor, "ICST", "IntelCstService"),
            })
            {
                using (var sandbox = Sandbox.Create(machine))
                {
                    sandbox.Start();
                    sandbox.Activate();
                    Assert.Equal("Active", sandbox.State);
                    Assert.Equal("Running", sandbox.ServiceStatus(service));
                    Assert.NotEmpty(sandbox.Lines("sensing"));
                    // Every sensing line starts with the library name, as in [sensing] ICSS set
                    // Global Lock.FeatureEnabled = False on TigerLake.
                    Assert.All(sandbox.Lines("sensing"), l => Assert.StartsWith("[sensing] " + library + " ", l));
                    Assert.Equal(1, sandbox.Raise("wal"));
                }
            }
        }

        [Fact]
        public void ActivateWithoutTheSensingServiceIsServiceUnavailableAndLeavesTheHandlersDetached()
        {
            using (var sandbox = Sandbox.Create(Machines.AdlServiceMissing))
            {
                sandbox.Start();
                sandbox.Activate();
                // Without the services, activation stops at a soft failure and no sensing record
                // is written.
                Assert.Equal("SoftDependencyFailure(IntelSoftSensorSvcNotRunning)", sandbox.State);
                Assert.Empty(sandbox.Lines("sensing"));
                // The metadata handler would refuse to unlock the timer while walk-away lock is locked.
                Assert.Equal("succeeded", sandbox.Meta("WalkAwayLock", "locked"));
                Assert.Equal("succeeded", sandbox.Meta("WalkAwayLockTimer", "unlocked"));
            }
        }

        [Fact]
        public void ActivateWhenTheServiceIsNotRunningAfterTheStartStepsIsSoftDependencyFailure()
        {
            using (var sandbox = Sandbox.Create(Machines.TigerLakeServicePaused))
            {
                sandbox.Start();
                sandbox.Activate();
                Assert.Equal("SoftDependencyFailure(IntelSoftSensorSvcNotRunning)", sandbox.State);
                Assert.Equal("Paused", sandbox.ServiceStatus("SensingService"));
                // The paused service is left as it is: no service record is written.
                Assert.Empty(sandbox.Lines("service"));
                Assert.Equal("succeeded", sandbox.Meta("WalkAwayLock", "locked"));
                Assert.Equal("succeeded", sandbox.Meta("WalkAwayLockTimer", "unlocked"));
            }
        }

        [Fact]
        public void ActivateEnablesAndStartsAStoppedAndDisabledService()
        {
            using (var sandbox = Sandbox.Create(Machines.TigerLakeServiceDisabled))
            {
                sandbox.Start();
                sandbox.Activate();
                // A stopped and disabled service gets its start mode set to Manual before it is
                // started, in that order.
                Assert.Equal(new[] { "[service] SensingService start mode Manual", "[service] SensingService Running" }, sandbox.Lines("service"));
                Assert.Equal("Active", sandbox.State);
                Assert.Equal(1, sandbox.Raise("wal"));
            }
        }

        [Fact]
        public void ActivateWithStateOffStopsTheRunningServiceAndEndsBusyWithTheContainerDisposed()
        {
            // State=False is seeded into the settings file before startup, so the first activation
            // already sees the feature off.
            string data = Sandbox.Seed(null, Sandbox.SettingsFile, "State=False");
            using (var sandbox = Sandbox.Create(Machines.TigerLake, dataFolder: data))
            {
                sandbox.Start();
                sandbox.Activate();
                Assert.Equal("Active", sandbox.State);
                // Activation still ends Active, but with State off the running service is stopped.
                Assert.Equal("Stopped", sandbox.ServiceStatus("SensingService"));
                Assert.Contains("[service] SensingService Stopped", sandbox.Records);
                // The disposed container has closed its link to the service.
                Assert.Equal(0, sandbox.Raise("wal"));
            }
        }

        [Fact]
        public void ActivateWithoutALoggedOnUserWaitsForTheLogon()
        {
            using (var sandbox = Sandbox.Create(Machines.AdlNoUser))
            {
                sandbox.Start();
                // Without a logged-on user, activation fails soft. The logon session event alone
                // later brings the plugin to Active without another Activate, which is why the
                // test waits for that state.
                sandbox.Activate();
                Assert.Equal("SoftDependencyFailure(IntelSoftSensorSvcNotRunning)", sandbox.State);
                Assert.Empty(sandbox.Lines("sensing"));
                sandbox.Session("logon");
                Assert.Equal("Active", sandbox.WaitForState("Active"));
                Assert.NotEmpty(sandbox.Lines("sensing"));
            }
        }

        [Fact]
        public void DeactivateDetachesTheHandlersAndStopReEnablesLockOfASnoozeAndClosesTheLink()
        {
            using (var sandbox = Sandbox.Create(Machines.TigerLake))
            {
                sandbox.Start();
                sandbox.Activate();
                // Setting SnoozeTimer to 30 turns the global lock feature off, and while the
                // plugin is active the timer cannot be unlocked once WalkAwayLock is locked.
                Assert.Equal("succeeded", sandbox.Set("SnoozeTimer", "30"));
                Assert.Contains("[sensing] ICSS set Global Lock.FeatureEnabled = False", sandbox.Records);
                Assert.Equal("succeeded", sandbox.Meta("WalkAwayLock", "locked"));
                Assert.NotEqual("succeeded", sandbox.Meta("WalkAwayLockTimer", "unlocked"));

                sandbox.Deactivate();
                Assert.Equal("Deactivated", sandbox.State);
                // Once deactivated, the metadata handler is detached and the unlock goes through.
                Assert.Equal("succeeded", sandbox.Meta("WalkAwayLockTimer", "unlocked"));

                // Counting the records first limits the check to those Stop writes: Stop turns the
                // lock feature back on, and the link is closed.
                int before = sandbox.Records.Length;
                sandbox.Stop();
                Assert.Equal("NotInitialized", sandbox.State);
                Assert.Contains("[sensing] ICSS set Global Lock.FeatureEnabled = True", sandbox.Records.Skip(before));
                Assert.Equal(0, sandbox.Raise("wal"));
            }
        }
    }
}
