// Stand-in for the sensor library (namespace ProximitySensorHelper.Sensors): the sensors of the
// machine file (HID usage, device path, connection type, id), their arrival and leave events
// (from Stubs.Machine.SensorChanged) and the HID commands that enable or disable a sensor.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Stubs;

namespace ProximitySensorHelper.Sensors
{
    /// <summary>State of a sensor as reported with its arrival.</summary>
    public enum SensorState
    {
        Ready = 0,
    }

    /// <summary>Categories a sensor enumeration can ask for.</summary>
    public enum SensorCategories
    {
        All = 0,
    }

    public delegate void SensorEnterEventHandler(Sensor sensor, SensorState state);

    public delegate void SensorLeaveEventHandler(Sensor sensor, Guid sensorId);

    /// <summary>One sensor of the machine.</summary>
    public class Sensor
    {
        /// <summary>Connection type of a sensor built into the machine.</summary>
        public const int Integrated = 0;

        /// <summary>Connection type of a sensor connected from outside (e.g. through a monitor).</summary>
        public const int External = 2;

        private readonly object _Lock = new object();
        private SensorLeaveEventHandler _SensorLeave;

        internal Sensor(MachineSensor machineSensor)
        {
            MachineId = machineSensor.Id;
            SensorId = ToGuid(machineSensor.Id);
            HIDUsage = machineSensor.Usage;
            SensorDevicePath = machineSensor.DevicePath ?? string.Empty;
            SensorConnectionType = machineSensor.External ? External : Integrated;
        }

        internal string MachineId { get; }

        public Guid SensorId { get; }

        public int HIDUsage { get; }

        public string SensorDevicePath { get; }

        /// <summary>0 integrated, 2 external.</summary>
        public int SensorConnectionType { get; }

        /// <summary>Raised when this sensor leaves the machine.</summary>
        public event SensorLeaveEventHandler SensorLeave
        {
            add
            {
                lock (_Lock)
                {
                    // The machine's event is listened to while this sensor has handlers.
                    if (_SensorLeave == null)
                    {
                        Machine.SensorChanged += Machine_SensorChanged;
                    }
                    _SensorLeave += value;
                }
            }
            remove
            {
                lock (_Lock)
                {
                    bool had = _SensorLeave != null;
                    _SensorLeave -= value;
                    if (had && _SensorLeave == null)
                    {
                        Machine.SensorChanged -= Machine_SensorChanged;
                    }
                }
            }
        }

        /// <summary>Stops the events of this sensor object.</summary>
        public void DisableEvents()
        {
            lock (_Lock)
            {
                if (_SensorLeave != null)
                {
                    Machine.SensorChanged -= Machine_SensorChanged;
                }
                _SensorLeave = null;
            }
        }

        private void Machine_SensorChanged(MachineSensor machineSensor, bool arrived)
        {
            if (arrived || machineSensor.Id != MachineId)
            {
                return;
            }
            SensorLeaveEventHandler handler;
            lock (_Lock)
            {
                handler = _SensorLeave;
            }
            // A sensor object that has left is gone for good: if the device comes back it is a
            // new sensor object, so this one raises nothing more.
            DisableEvents();
            if (handler != null)
            {
                // Sensor events are delivered on a thread of their own, not on the caller's.
                Task.Run(() => handler(this, SensorId));
            }
        }

        /// <summary>The id of a machine sensor as a GUID: the id itself when it is one, else one derived from it.</summary>
        internal static Guid ToGuid(string id)
        {
            if (Guid.TryParse(id, out Guid guid))
            {
                return guid;
            }
            using (MD5 md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(id ?? string.Empty)));
            }
        }

        public override string ToString()
        {
            return $"Sensor {SensorId} usage {HIDUsage} connection {SensorConnectionType} path {SensorDevicePath}";
        }
    }

    /// <summary>An enumeration of the sensors present when it was opened; disposing it stops their events.</summary>
    public class SensorSource : IDisposable
    {
        private readonly Sensor[] _Sensors;
        private bool _Disposed;

        public SensorSource()
        {
            _Sensors = SensorManager.GetSensorsByCategory(SensorCategories.All);
        }

        public Sensor[] Sensors
        {
            get
            {
                if (_Disposed)
                {
                    throw new ObjectDisposedException(nameof(SensorSource));
                }
                return _Sensors;
            }
        }

        public void Dispose()
        {
            if (_Disposed)
            {
                return;
            }
            _Disposed = true;
            foreach (Sensor sensor in _Sensors)
            {
                sensor.DisableEvents();
            }
        }
    }

    /// <summary>The machine's sensor manager: enumeration, arrival events and HID commands.</summary>
    public static class SensorManager
    {
        private static readonly object _Lock = new object();
        private static SensorEnterEventHandler _SensorEnter;

        /// <summary>Raised when a sensor arrives on the machine.</summary>
        public static event SensorEnterEventHandler SensorEnter
        {
            add
            {
                lock (_Lock)
                {
                    // The machine's event is listened to while there are handlers.
                    if (_SensorEnter == null)
                    {
                        Machine.SensorChanged += Machine_SensorChanged;
                    }
                    _SensorEnter += value;
                }
            }
            remove
            {
                lock (_Lock)
                {
                    bool had = _SensorEnter != null;
                    _SensorEnter -= value;
                    if (had && _SensorEnter == null)
                    {
                        Machine.SensorChanged -= Machine_SensorChanged;
                    }
                }
            }
        }

        private static void Machine_SensorChanged(MachineSensor machineSensor, bool arrived)
        {
            if (!arrived)
            {
                return;
            }
            SensorEnterEventHandler handler;
            lock (_Lock)
            {
                handler = _SensorEnter;
            }
            if (handler != null)
            {
                Sensor sensor = new Sensor(machineSensor);
                Task.Run(() => handler(sensor, SensorState.Ready));
            }
        }

        /// <summary>The sensors of the machine now present.</summary>
        public static Sensor[] GetSensorsByCategory(SensorCategories category)
        {
            lock (Machine.Sync)
            {
                return Machine.Sensors.Select(s => new Sensor(s)).ToArray();
            }
        }

        /// <summary>The sensor with this id, or null when it is not present.</summary>
        public static Sensor GetSensorById(Guid sensorId)
        {
            return GetSensorsByCategory(SensorCategories.All).FirstOrDefault(s => s.SensorId == sensorId);
        }

        /// <summary>
        /// Sends the HID command that enables or disables the sensor; false when no such sensor is present.
        /// </summary>
        public static bool HandleSensorWithHidCommands(bool isEnabled, Guid sensorId)
        {
            MachineSensor target;
            lock (Machine.Sync)
            {
                target = Machine.Sensors.FirstOrDefault(s => Sensor.ToGuid(s.Id) == sensorId);
            }
            if (target == null)
            {
                Output.Print("hid", $"{(isEnabled ? "enable" : "disable")} {sensorId}: no such sensor");
                return false;
            }
            Output.Print("hid", $"{(isEnabled ? "enable" : "disable")} {target.Id} usage {target.Usage} path {target.DevicePath}");
            return true;
        }
    }
}
