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
                Assert.Equal("Enabled", sandbox.State);
                Assert.Equal("TigerLake", sandbox.Call("GetPlatform"));
                Assert.Equal("SensingService", sandbox.Call("GetService"));
                Assert.Equal("TofSensor", sandbox.Call("GetSensorType"));
            }
        }

        [Fact]
        public void StartOnUnknownPlatformWithoutSensorIsHardDependencyFailure()
        {
            using (var sandbox = Sandbox.Create(Machines.Make(Machines.User, Machines.Device(@"PCI\VEN_10DE&DEV_1C8D"))))
            {
                sandbox.Start();
                Assert.Equal("NoSensor", sandbox.Call("GetPlatform"));
                Assert.Equal("HardDependencyFailure(SensorUnavailable)", sandbox.State);
            }
        }
    }
}
