using System;
using System.Linq;
using System.Threading;
using Stubs;
using Torritix.Enterprise.Client.Framework.Contract.ProximitySensor;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Notifications.LookAwayDetection;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Settings;

namespace ProximitySensor.Tests
{
    /// <summary>Sensors, monitors, the clock and waits for the external sensor and callback tests.</summary>
    public sealed partial class Sandbox
    {
        private int _ClockMinutes;

        /// <summary>An external sensor arrives with this id (usage 17 ToF, 551 vision).</summary>
        public void AttachSensor(string id, int usage = 17, string path = @"USB\VID_413C&PID_B0A1\1") =>
            Machine.AttachSensor(new MachineSensor { Id = id, Usage = usage, DevicePath = path, External = true });

        public void DetachSensor(string id) => Machine.DetachSensor(id);

        public void SetMonitors(int count) => Machine.SetMonitorCount(count);

        /// <summary>The external sensor type the plugin stored.</summary>
        public string ExternalSensorType => ((SensorType)PersistentSettings.ExternalSensorType).ToString();

        /// <summary>Moves the look-away-dim recorder's clock forward.</summary>
        public void AdvanceClock(int minutes)
        {
            _ClockMinutes += minutes;
            int offset = _ClockMinutes;
            LADDimmedRecorder.Now = () => DateTime.Now.AddMinutes(offset);
        }
    }
}
