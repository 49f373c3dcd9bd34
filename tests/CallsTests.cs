/*
 * Tests drive the plugin through a Sandbox, each building a machine from a description, optionally
 * reusing a data folder seeded with persisted flags, feeding options to the sensing service and
 * then activating. Assertions read back what the plugin printed per channel, what it persisted and
 * what its calls and settings answer. Runs that share a data folder pass state from the first
 * sandbox to the second, which is how the tests check that upgrade steps and onboarding run once
 * and survive a restart.
 */
using System.Linq;
using Xunit;

namespace ProximitySensor.Tests
{
    /// <summary>The public calls of the plugin, and what activation keeps or restores of the sensing service's settings.</summary>
    public class CallsTests
    {
        /// <summary>
        /// The application name activation is expected to write into Global Application.AppName
        /// when it applies its defaults.
        /// </summary>
        private const string App = "TorritixInc.TorritixOptimizer";

        /// <summary>The persisted flags of a returning start after every upgrade step.</summary>
        private static readonly string[] Upgraded =
            { "IsFirstLaunch=False", "IsPrivacyEnabledUpdated=True", "IsAppliationUpgradedToVersion3=True", "IsApplicationUpgradedToVersion4_1=True" };

        /// <summary>
        /// The order is required: options go to the service after Start and before Activate, so
        /// activation finds them already in place and can decide whether to keep, copy or overwrite
        /// them.
        /// </summary>
        private static Sandbox Activated(string machine, string data, params string[] options)
        {
            var sandbox = Sandbox.Create(machine, dataFolder: data);
            sandbox.Start();
            foreach (string option in options)
            {
                // Each option is one space-separated string such as "Local Lock PreDimInterval
                // 110000", split into the scope, feature, name and value arguments.
                sandbox.Service("option", option.Split(' '));
            }
            sandbox.Activate();
            return sandbox;
        }

        /// <summary>The options the plugin set in the global scope for the feature (the seeded ones come first and are skipped).</summary>
        private static string[] GlobalSets(Sandbox sandbox, string feature, int seeded = 0) =>
            sandbox.Lines("sensing").Skip(seeded).Where(l => l.Contains(" set Global " + feature + ".")).ToArray();

        /// <summary>
        /// Each tuple pairs a machine with the four answers joined by spaces, in call order; a
        /// plain user machine answers "None NoSensor InstantgoService None".
        /// </summary>
        [Fact]
        public void InformationCallsAnswerWhatDetectionStored()
        {
            foreach (var (machine, answers) in new[]
            {
                (Machines.CometLake, "TofSensor CometLake InstantgoService Internal"),
                (Machines.TigerLake, "TofSensor TigerLake SensingService Internal"),
                (Machines.AdlOneMonitor, "VisionSensor ADL HumanPresenceAgent Internal"),
                (Machines.Make(Machines.User), "None NoSensor InstantgoService None"),
            })
            {
                using (var sandbox = Sandbox.Create(machine))
                {
                    sandbox.Start();
                    // Only Start is called, not Activate, so these answers exist as soon as
                    // detection has run.
                    Assert.Equal(answers, string.Join(" ", new[] { "GetSensorType", "GetPlatform", "GetService", "GetSensorCategory" }.Select(m => sandbox.Call(m))));
                }
            }
        }

        [Fact]
        public void GetSystemInfoListsTheVersionsAndTheSensorsInternalFirstToFBeforeVision()
        {
            // The four sensors are declared external first and vision before ToF, the reverse of
            // the order the answer must use; the third Sensor argument true is what makes an entry
            // External.
            string machine = Machines.Make(Machines.User, Machines.IpfInstalled, Machines.IcstVersion,
                Machines.Sensor("xv", 551, true, "HID#EXTV"), Machines.Sensor("xt", 17, true, "HID#VID_413C"),
                Machines.Sensor("v", 551, false, "HID#INTV"), Machines.Sensor("t", 17, false, "HID#INTT"), Machines.AdlServices);
            using (var sandbox = Sandbox.Create(machine))
            {
                sandbox.Start();
                string info = sandbox.Call("GetSystemInfo");
                Assert.StartsWith("IPF=1.2.0.0 ICST=3.1.3.0 Sensors=[", info);
                // The entry list is the text between the brackets split on ", " (0 is
                // StringSplitOptions.None), with each entry's first word dropped so only type,
                // scope, usage and path are compared: internal ToF, internal vision, external ToF,
                // external vision.
                Assert.Equal(new[] { "TofSensor Internal usage=17 path=HID#INTT", "VisionSensor Internal usage=551 path=HID#INTV",
                    "TofSensor External usage=17 path=HID#VID_413C", "VisionSensor External usage=551 path=HID#EXTV" },
                    info.Substring(info.IndexOf('[') + 1).TrimEnd(']').Split(new[] { ", " }, 0).Select(s => s.Substring(s.IndexOf(' ') + 1)));
            }
            // A machine with nothing installed and no sensors answers zero versions and an empty
            // list.
            using (var sandbox = Sandbox.Create(Machines.Make(Machines.User)))
            {
                sandbox.Start();
                Assert.Equal("IPF=0.0.0.0 ICST=0.0.0.0 Sensors=[]", sandbox.Call("GetSystemInfo"));
            }
        }

        /// <summary>
        /// Neither sandbox is started, so these answers depend on the machine's registry alone.
        /// </summary>
        [Fact]
        public void DPeMCallsAnswerFromTheRegistry()
        {
            using (var sandbox = Sandbox.Create(Machines.Make(Machines.User, Machines.DPeM)))
            {
                Assert.Equal("True", sandbox.Call("IsDPeMInstalled"));
                Assert.Equal(@"C:\DPeM", sandbox.Call("GetDPeMPath"));
            }
            using (var sandbox = Sandbox.Create(Machines.Make(Machines.User)))
            {
                Assert.Equal("False", sandbox.Call("IsDPeMInstalled"));
                Assert.Equal("", sandbox.Call("GetDPeMPath"));
            }
        }

        [Fact]
        public void OnboardingCompletionIsKeptAndEndsTheWakeOnApproachToastsAfterTheFirst()
        {
            string data;
            // The first run gets a fresh data folder, which is kept so the second run starts from
            // what the first persisted.
            using (var sandbox = Activated(Machines.TigerLake, null))
            {
                data = sandbox.DataFolder;
                // The first wake-on-approach event shows a toast; after completion is set the
                // second shows none, so exactly one toast line is expected.
                sandbox.Service("woa");
                sandbox.Call("SetOnboardingCompletionStatus", "True");
                sandbox.Service("woa");
                Assert.Single(sandbox.Lines("toast"), l => l.Contains("ProximityWOAEvent"));
            }
            // The completion flag survives the restart, and with it no wake-on-approach toast
            // appears at all.
            using (var sandbox = Activated(Machines.TigerLake, data))
            {
                Assert.Equal("True", sandbox.Persisted("OnboardingCompletionStatus"));
                sandbox.Service("woa");
                Assert.DoesNotContain(sandbox.Lines("toast"), l => l.Contains("ProximityWOAEvent"));
            }
        }

        [Fact]
        public void FirstLaunchWritesTheDefaultsAndMarksEveryMigrationDone()
        {
            using (var sandbox = Activated(Machines.TigerLake, null))
            {
                // The application name is the very first write to the sensing service on a first
                // launch.
                Assert.Equal("[sensing] ICSS set Global Application.AppName = " + App, sandbox.Lines("sensing")[0]);
                // The Lock defaults must appear in exactly this order and with these values, e.g.
                // LockAfterDimInterval 25000 before PreDimInterval 30000.
                Assert.Equal(new[]
                {
                    "[sensing] ICSS set Global Lock.FeatureEnabled = True", "[sensing] ICSS set Global Lock.LockAfterDimInterval = 25000",
                    "[sensing] ICSS set Global Lock.PreDimInterval = 30000", "[sensing] ICSS set Global Lock.NotPresentDimTarget = 0",
                    "[sensing] ICSS set Global Lock.EnableWithExtMonitor = False",
                }, GlobalSets(sandbox, "Lock"));
                Assert.Contains("[sensing] ICSS set Global Wake.FeatureEnabled = True", sandbox.Records);
                // A first launch writes no AdaptiveDimming options, and still marks every upgrade
                // step as done so none of them runs later.
                Assert.Empty(GlobalSets(sandbox, "AdaptiveDimming"));
                Assert.Equal(new[] { "False", "True", "True", "True" }, new[] { "IsFirstLaunch", "IsPrivacyEnabledUpdated",
                    "IsAppliationUpgradedToVersion3", "IsApplicationUpgradedToVersion4_1" }.Select(sandbox.Persisted));
            }
        }

        [Fact]
        public void FirstLaunchWithToFAndVisionSensorsStartsWithPrivacyAndStateOff()
        {
            using (var sandbox = Activated(Machines.AdlTofAndVision, null))
            {
                Assert.Equal("Active", sandbox.State);
                // PrivacyEnabled is written twice on this machine, first True then False, so the
                // final value left on the service is off.
                Assert.Equal(new[] { "True", "False" }, GlobalSets(sandbox, "Application").Where(l => l.Contains("PrivacyEnabled")).Select(l => l.Split(' ').Last()));
                Assert.Equal("False", sandbox.Get("State"));
            }
        }

        [Fact]
        public void ReturningStartWhereNeitherScopeNamesThisApplicationAppliesTheDefaultsAgain()
        {
            // The seeded Upgraded flags make this a returning start, and both scopes name another
            // application, so the defaults are written again as on a first launch.
            using (var sandbox = Activated(Machines.TigerLake, Sandbox.Seed(null, Sandbox.PersistedFile, Upgraded),
                "Global Application AppName OtherApp", "Local Application AppName OtherApp"))
            {
                Assert.Contains("[sensing] ICSS set Global Application.AppName = " + App, sandbox.Records);
                Assert.Contains("[sensing] ICSS set Global Lock.LockAfterDimInterval = 25000", sandbox.Records);
            }
        }

        [Fact]
        public void ReturningStartWhereTheGlobalScopeNamesThisApplicationKeepsTheServiceSettings()
        {
            // Skip(3) passes over the three seeded option writes; after them the plugin must write
            // nothing, keeping the service's settings as they are.
            using (var sandbox = Activated(Machines.AdlOneMonitor, Sandbox.Seed(null, Sandbox.PersistedFile, Upgraded),
                "Global Application AppName " + App, "Global Application EnabledEvents AdaptiveDimming", "Local Application EnabledEvents AdaptiveDimming"))
            {
                Assert.Equal("Active", sandbox.State);
                Assert.DoesNotContain(sandbox.Lines("sensing").Skip(3), l => l.Contains(" set "));
            }
        }

        [Fact]
        public void ReturningStartOnAdlWithOnlyTheLocalScopeOfThisApplicationCopiesItToGlobalAsItIs()
        {
            // Only the local scope names this application, so activation copies the local values
            // to Global under the ICST prefix without the Lock rewrite applied on
            // Machines.CometLake.
            using (var sandbox = Activated(Machines.AdlOneMonitor, Sandbox.Seed(null, Sandbox.PersistedFile, Upgraded),
                "Local Application AppName " + App, "Local Application EnabledEvents AdaptiveDimming,WalkAwayLock",
                "Local Lock PreDimInterval 110000", "Local Wake FeatureEnabled True", "Local NoLockOnPresence WaitInterval 7000",
                "Local Application PrivacyEnabled True", "Local Onlooker FeatureEnabled True"))
            {
                Assert.Equal(new[] { "True", "True" }, new[] { "CameraBasedDetection", "OnlookerDetection" }.Select(sandbox.Get));
                Assert.DoesNotContain(sandbox.Lines("bios"), l => l.Contains(" set "));
                Assert.Contains("[sensing] ICST set Global Application.AppName = " + App, sandbox.Records);
                Assert.Contains("[sensing] ICST set Global Application.EnabledEvents = [AdaptiveDimming,WalkAwayLock]", sandbox.Records);
                Assert.Contains("[sensing] ICST set Global Lock.PreDimInterval = 110000", sandbox.Records);
                // LockAfterDimInterval 5000 is not among the seeded options, yet it is copied
                // rather than replaced by the 25000 default, as the next assertion makes sure.
                Assert.Contains("[sensing] ICST set Global Lock.LockAfterDimInterval = 5000", sandbox.Records);
                Assert.Contains("[sensing] ICST set Global Wake.FeatureEnabled = True", sandbox.Records);
                Assert.Contains("[sensing] ICST set Global NoLockOnPresence.WaitInterval = 7000", sandbox.Records);
                Assert.DoesNotContain("[sensing] ICST set Global Lock.LockAfterDimInterval = 25000", sandbox.Records);
            }
        }

        [Fact]
        public void ReturningStartOnCometLakeCopiesTheLocalScopeWithTheLockTimingsRewritten()
        {
            // Each tuple is local PreDim and LockAfterDim, then the expected global values: local
            // 110000 and 5000 must become 60000 and 55000, 50000 and 5000 become 30000 and 25000,
            // while 30000 and 10000 are copied unchanged.
            foreach (var (preDim, lockAfterDim, globalPreDim, globalLockAfterDim) in new[]
            {
                (30000, 5000, 30000, 25000), (50000, 5000, 30000, 25000), (110000, 5000, 60000, 55000),
                (170000, 5000, 60000, 55000), (30000, 10000, 30000, 10000),
            })
            {
                using (var sandbox = Activated(Machines.CometLake, Sandbox.Seed(null, Sandbox.PersistedFile, Upgraded),
                    "Local Application AppName " + App, "Local Lock PreDimInterval " + preDim, "Local Lock LockAfterDimInterval " + lockAfterDim))
                {
                    Assert.Contains("[sensing] IUAS set Global Application.AppName = " + App, sandbox.Records);
                    // Skipping the three seeded writes, the two DimInterval writes must come
                    // LockAfterDimInterval first, then PreDimInterval.
                    Assert.Equal(new[] { $"LockAfterDimInterval = {globalLockAfterDim}", $"PreDimInterval = {globalPreDim}" },
                        GlobalSets(sandbox, "Lock", 3).Where(l => l.Contains("DimInterval =")).Select(l => l.Substring(l.IndexOf("Lock.") + 5)));
                }
            }
        }

        [Fact]
        public void ReturningStartOnCometLakeCopiesTheLocalScopeOfTheAgentsOwnApplication()
        {
            const string fusionApp = "TorritixInc.MyTorritix";
            // The extra "FusionService" argument changes which application activation accepts, so
            // a local scope naming fusionApp is copied instead of being treated as another
            // application's.
            using (var sandbox = Sandbox.Create(Machines.CometLake, "FusionService", Sandbox.Seed(null, Sandbox.PersistedFile, Upgraded)))
            {
                sandbox.Start();
                sandbox.Service("option", "Local", "Application", "AppName", fusionApp);
                sandbox.Service("option", "Local", "Lock", "PreDimInterval", "60000");
                sandbox.Service("option", "Local", "Lock", "LockAfterDimInterval", "55000");
                sandbox.Activate();
                Assert.Contains("[sensing] IUAS set Global Application.AppName = " + fusionApp, sandbox.Records);
                // With the local timings 60000 and 55000 kept, the setting reads 120.
                Assert.Equal("120", sandbox.Get("WalkAwayLockTimer"));
            }
        }

        [Fact]
        public void ReturningStartAddsAdaptiveDimmingToTheEnabledEventsWhereMissing()
        {
            using (var sandbox = Activated(Machines.TigerLake, Sandbox.Seed(null, Sandbox.PersistedFile, Upgraded),
                "Global Application AppName " + App, "Global Application EnabledEvents WalkAwayLock"))
            {
                // Skip(2) passes the two seeded writes; the one write left is the full event list
                // with AdaptiveDimming appended last.
                Assert.Equal(new[] { "[sensing] ICSS set Global Application.EnabledEvents = [ExternalMonitor,WalkAwayLock,WakeOnApproach,AdaptiveDimming]" },
                    sandbox.Lines("sensing").Skip(2).Where(l => l.Contains(" set ")));
            }
        }

        [Fact]
        public void UpgradeToVersion3WritesTheAdaptiveDimmingDefaultsOnTigerLakeOnce()
        {
            // Only the version 3 step is marked undone, so this run takes the returning path and
            // runs just that step and any later ones.
            string data = Sandbox.Seed(null, Sandbox.PersistedFile, "IsFirstLaunch=False", "IsAppliationUpgradedToVersion3=False");
            string[] options = { "Global Application AppName " + App, "Local Application EnabledEvents AdaptiveDimming", "Global Lock EnableWithExtMonitor True" };
            using (var sandbox = Activated(Machines.TigerLake, data, options))
            {
                Assert.Contains("[sensing] ICSS set Global AdaptiveDimming.ExternalMonitor = True", sandbox.Records);
                Assert.Contains("[sensing] ICSS set Global AdaptiveDimming.NotPresentDimWaitTime = 3600000", sandbox.Records);
                Assert.Contains("[sensing] ICSS set Global NoLockOnPresence.LowBatteryRemainingPercentageLimit = 100", sandbox.Records);
                Assert.Equal("True", sandbox.Persisted("IsAppliationUpgradedToVersion3"));
            }
            // The second run reuses the data folder where the first persisted the step as done, so
            // it writes no AdaptiveDimming option beyond the seeded ones.
            using (var sandbox = Activated(Machines.TigerLake, data, options))
            {
                Assert.Empty(GlobalSets(sandbox, "AdaptiveDimming", options.Length));
            }
        }

        [Fact]
        public void UpgradeToVersion3ThatFailsMidwayRunsAgainOnTheNextStart()
        {
            string data = Sandbox.Seed(null, Sandbox.PersistedFile, "IsFirstLaunch=False", "IsAppliationUpgradedToVersion3=False");
            string[] options = { "Global Application AppName " + App, "Local Application EnabledEvents AdaptiveDimming" };
            using (var sandbox = Sandbox.Create(Machines.TigerLake, dataFolder: data))
            {
                // The hook is set before Start, so the sensing service stops partway through the
                // step, when the MispredictionTimeWindow write is printed.
                sandbox.StopServiceWhenPrinted("SensingService", "AdaptiveDimming.MispredictionTimeWindow");
                sandbox.Start();
                options.ToList().ForEach(o => sandbox.Service("option", o.Split(' ')));
                sandbox.Activate();
                Assert.StartsWith("SoftDependencyFailure", sandbox.State);
                // A step interrupted this way is not marked done, which is what makes the next
                // start repeat it.
                Assert.Equal("False", sandbox.Persisted("IsAppliationUpgradedToVersion3"));
            }
            using (var sandbox = Activated(Machines.TigerLake, data, options))
            {
                Assert.Equal("Active", sandbox.State);
                // The repeated step writes all 13 AdaptiveDimming global options this time.
                Assert.Equal(13, GlobalSets(sandbox, "AdaptiveDimming").Length);
                Assert.Equal("True", sandbox.Persisted("IsAppliationUpgradedToVersion3"));
            }
        }

        [Fact]
        public void UpgradeToVersion3ThatCannotReadTheGlobalLockOptionsLogsItAndWritesTheDefaults()
        {
            string data = Sandbox.Seed(null, Sandbox.PersistedFile, "IsFirstLaunch=False", "IsAppliationUpgradedToVersion3=False");
            using (var sandbox = Sandbox.Create(Machines.TigerLake, dataFolder: data))
            {
                sandbox.Start();
                // Here the service stops as soon as the event list is written and is set Running
                // again once the failure is logged, so the step gives up reading, writes the
                // defaults and still completes.
                sandbox.StopServiceWhenPrinted("SensingService", "set Global Application.EnabledEvents");
                sandbox.SetServiceWhenLogged("SensingService", "failed to set default values for Adaptive dimming", "Running");
                sandbox.Activate();
                Assert.Equal("Active", sandbox.State);
                Assert.Contains("[sensing] ICSS set Global AdaptiveDimming.NotPresentDimWaitTime = 3600000", sandbox.Records);
                Assert.Equal("True", sandbox.Persisted("IsAppliationUpgradedToVersion3"));
            }
        }

        [Fact]
        public void PrivacyUpgradeThatFailsIsLoggedAndActivationGoesOn()
        {
            // Every upgrade flag is done except the privacy one, so only that step runs on
            // activation.
            string data = Sandbox.Seed(null, Sandbox.PersistedFile, Upgraded.Select(f => f.Replace("IsPrivacyEnabledUpdated=True", "IsPrivacyEnabledUpdated=False")).ToArray());
            using (var sandbox = Sandbox.Create(Machines.AdlVision, dataFolder: data))
            {
                sandbox.Start();
                // The service is stopped when the first-launch check is logged and restarted when
                // the privacy step logs its failure; activation must still end Active with the
                // step marked done.
                sandbox.SetServiceWhenLogged("IntelCstService", "IsFirstLaunch: False", "Stopped");
                sandbox.SetServiceWhenLogged("IntelCstService", "PrivacyEnabled value not changed", "Running");
                sandbox.Activate();
                Assert.Equal("Active", sandbox.State);
                Assert.Equal("True", sandbox.Persisted("IsPrivacyEnabledUpdated"));
            }
        }

        [Fact]
        public void UpgradeToVersion41TurnsTheAudioModeOffOnCometLakeOnce()
        {
            // Only the version 4_1 step is undone; on Machines.CometLake it writes a single Lock
            // option.
            string data = Sandbox.Seed(null, Sandbox.PersistedFile, "IsFirstLaunch=False", "IsApplicationUpgradedToVersion4_1=False");
            string[] options = { "Global Application AppName " + App, "Local Application EnabledEvents AdaptiveDimming" };
            using (var sandbox = Activated(Machines.CometLake, data, options))
            {
                Assert.Equal(new[] { "[sensing] IUAS set Global Lock.EnableAudioMode = False" }, GlobalSets(sandbox, "Lock", options.Length));
                Assert.Equal("True", sandbox.Persisted("IsApplicationUpgradedToVersion4_1"));
            }
            // The same data folder now records the step as done, so the second run writes no Lock
            // option.
            using (var sandbox = Activated(Machines.CometLake, data, options))
            {
                Assert.Empty(GlobalSets(sandbox, "Lock", options.Length));
            }
        }

        [Fact]
        public void PrivacyStoredAsSetIsSetOnAtActivation()
        {
            // A persisted PrivacyEnabled of SetToTrue, added to the returning flags, makes
            // activation write PrivacyEnabled True as its one Application write after the two
            // seeded ones.
            using (var sandbox = Activated(Machines.AdlOneMonitor, Sandbox.Seed(null, Sandbox.PersistedFile, Upgraded.Concat(new[] { "PrivacyEnabled=SetToTrue" }).ToArray()),
                "Global Application AppName " + App, "Local Application EnabledEvents AdaptiveDimming"))
            {
                Assert.Equal(new[] { "[sensing] ICST set Global Application.PrivacyEnabled = True" }, GlobalSets(sandbox, "Application", 2));
            }
        }
    }
}
