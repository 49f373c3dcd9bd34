using System.Linq;
using Xunit;

namespace ProximitySensor.Tests
{
    /// <summary>
    /// Camera based detection, look-away dim and onlooker detection on the ADL vision machine:
    /// their options on the sensing service, the dependency of look-away dim on camera detection,
    /// and the coupling of their metadata locks.
    /// </summary>
    public class CameraSettingsTests
    {
        private const string Locked = " metadata: locked writable values=[True,False]";
        private const string Unlocked = " metadata: unlocked writable values=[True,False]";

        private static Sandbox Active()
        {
            var sandbox = Sandbox.Active(Machines.AdlVision);
            sandbox.Settle();
            return sandbox;
        }

        [Fact]
        public void CameraOffTurnsLookAwayDimAndOnlookerDetectionOffFirstAndLookAwayDimOnTurnsPrivacyOn()
        {
            using (var sandbox = Active())
            {
                var mark = sandbox.Mark;
                Assert.Equal("succeeded", sandbox.Set("LookAwayDetect", "True"));
                Assert.Equal("succeeded", sandbox.Set("OnlookerDetection", "True"));
                Assert.Equal(new[]
                {
                    "[sensing] ICST set Global AdaptiveDimming.FeatureEnabled = True",
                    "[sensing] ICST set Global Onlooker.FeatureEnabled = True",
                }, sandbox.Since(mark, "sensing"));

                mark = sandbox.Mark;
                Assert.Equal("succeeded", sandbox.Set("CameraBasedDetection", "False"));
                Assert.Equal(new[]
                {
                    "[sensing] ICST set Global AdaptiveDimming.FeatureEnabled = False",
                    "[setting] LookAwayDetect: True -> False",
                    "[sensing] ICST set Global Onlooker.FeatureEnabled = False",
                    "[setting] OnlookerDetection: True -> False",
                    "[sensing] ICST set Global Application.PrivacyEnabled = False",
                    "[setting] CameraBasedDetection: True -> False",
                }, sandbox.Since(mark).Where(l => l.StartsWith("[sensing]") || l.StartsWith("[setting]")));
                Assert.Contains("[annunciator] IProximitySensor: IProximitySensor.CameraBasedDetection: True -> False", sandbox.Since(mark));
                Assert.Equal("False", sandbox.Get("CameraBasedDetection"));
                Assert.Equal("False", sandbox.Get("LookAwayDetect"));
                Assert.Equal("False", sandbox.Get("OnlookerDetection"));

                mark = sandbox.Mark;
                Assert.Equal("succeeded", sandbox.Set("LookAwayDetect", "True"));
                Assert.Equal(new[]
                {
                    "[sensing] ICST set Global Application.PrivacyEnabled = True",
                    "[sensing] ICST set Global AdaptiveDimming.FeatureEnabled = True",
                }, sandbox.Since(mark, "sensing"));
                Assert.Equal("True", sandbox.Get("CameraBasedDetection"));
            }
        }

        [Fact]
        public void MetadataLocksOfCameraDetectionAndItsFeaturesAreCoupled()
        {
            using (var sandbox = Active())
            {
                sandbox.Set("LookAwayDetect", "True");
                sandbox.Set("OnlookerDetection", "True");

                // A feature the user enabled locks camera detection with it; unlocking camera
                // detection while it is on unlocks the features the user enabled.
                var mark = sandbox.Mark;
                Assert.Equal("succeeded", sandbox.Meta("LookAwayDetect", "locked"));
                Assert.Equal("succeeded", sandbox.Meta("LookAwayDetect", "unlocked"));
                Assert.Equal("succeeded", sandbox.Meta("CameraBasedDetection", "unlocked"));
                Assert.Equal(new[]
                {
                    "[setting] LookAwayDetect" + Locked,
                    "[setting] CameraBasedDetection" + Locked,
                    "[setting] LookAwayDetect" + Unlocked,
                    "[setting] CameraBasedDetection" + Unlocked,
                    "[setting] LookAwayDetect" + Unlocked,
                    "[setting] OnlookerDetection" + Unlocked,
                }, sandbox.Since(mark, "setting"));

                // Camera detection off (look-away dim and onlooker detection go off with it): its
                // lock spreads to the features the user no longer has on, and unlocking one of
                // them unlocks it again.
                sandbox.Set("CameraBasedDetection", "False");
                mark = sandbox.Mark;
                Assert.Equal("succeeded", sandbox.Meta("CameraBasedDetection", "locked"));
                Assert.Equal("failed NotApplicable: Setting LookAwayDetect is locked.", sandbox.Set("LookAwayDetect", "True"));
                Assert.Equal("succeeded", sandbox.Meta("LookAwayDetect", "unlocked"));
                Assert.Equal(new[]
                {
                    "[setting] CameraBasedDetection" + Locked,
                    "[setting] LookAwayDetect" + Locked,
                    "[setting] OnlookerDetection" + Locked,
                    "[setting] LookAwayDetect" + Unlocked,
                    "[setting] CameraBasedDetection" + Unlocked,
                }, sandbox.Since(mark, "setting"));
            }
        }

        [Fact]
        public void CameraOffIsCancelledWhenLookAwayDimCannotBeTurnedOff()
        {
            using (var sandbox = Active())
            {
                // Another application turned look-away dim on and a policy locks it; the user never
                // enabled it, so camera detection stays unlocked. The plugin's request to turn it
                // off runs within the agent's request and meets the lock.
                sandbox.Service("option", "Global", "AdaptiveDimming", "FeatureEnabled", "True");
                Assert.Equal("succeeded", sandbox.Meta("LookAwayDetect", "locked"));
                Assert.Equal("True", sandbox.Get("LookAwayDetect"));

                var mark = sandbox.Mark;
                Assert.Equal("cancelled", sandbox.Set("CameraBasedDetection", "False"));
                Assert.Empty(sandbox.Since(mark));
                Assert.Equal("True", sandbox.Get("CameraBasedDetection"));
                Assert.Equal("True", sandbox.Get("LookAwayDetect"));
            }
        }
    }
}
