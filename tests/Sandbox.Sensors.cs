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

        /// <summary>Number of lines printed so far; a mark for <see cref="LinesAfter"/>.</summary>
        public int LineCount => Output.Records.Count;

        /// <summary>Lines with the prefix printed after the mark.</summary>
        public string[] LinesAfter(int mark, string prefix) =>
            Output.Records.Skip(mark).Where(l => l.StartsWith("[" + prefix + "]")).ToArray();

        /// <summary>Waits until a line after the mark contains the text; false on timeout.</summary>
        public bool WaitForLine(int mark, string text, int timeoutMs = 6000)
        {
            for (int waited = 0; waited < timeoutMs; waited += 50)
            {
                if (Output.Records.Skip(mark).Any(l => l.Contains(text)))
                {
                    return true;
                }
                Thread.Sleep(50);
            }
            return false;
        }
    }
}
