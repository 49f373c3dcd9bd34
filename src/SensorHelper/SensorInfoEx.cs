using ProximitySensorHelper.Sensors;
using Torritix.Asimov.Logger;
using Torritix.Enterprise.Client.Framework.Contract.ProximitySensor;
using System;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.SensorHelper
{
    /// <summary>
    /// A sensor found by the sensor library, with what the plugin made of it: ToF or vision,
    /// internal or external. It keeps the sensor's data only, so it stays valid after the
    /// <see cref="SensorSource"/> that found it is disposed.
    /// </summary>
    internal sealed class SensorInfoEx
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(SensorInfoEx));

        /// <summary>HID usage of a ToF (time of flight) presence sensor.</summary>
        internal const int ToFHidUsage = 17;

        /// <summary>HID usage of a vision (camera based) presence sensor.</summary>
        internal const int VisionHidUsage = 551;

        /// <summary>Connection type the sensor library reports for an external sensor.</summary>
        internal const int ExternalConnectionType = 2;

        private SensorInfoEx(Sensor sensor, SensorType sensorType, bool isExternal)
        {
            SensorId = sensor.SensorId;
            HIDUsage = sensor.HIDUsage;
            DevicePath = sensor.SensorDevicePath;
            SensorType = sensorType;
            IsExternal = isExternal;
        }

        internal Guid SensorId { get; }

        internal int HIDUsage { get; }

        internal string DevicePath { get; }

        /// <summary>TofSensor or VisionSensor.</summary>
        internal SensorType SensorType { get; }

        internal bool IsExternal { get; }

        internal static SensorInfoEx CreateInternalToFSensor(Sensor sensor)
        {
            return new SensorInfoEx(sensor, SensorType.TofSensor, false);
        }

        internal static SensorInfoEx CreateInternalVisionSensor(Sensor sensor)
        {
            return new SensorInfoEx(sensor, SensorType.VisionSensor, false);
        }

        internal static SensorInfoEx CreateExternalToFSensor(Sensor sensor)
        {
            return new SensorInfoEx(sensor, SensorType.TofSensor, true);
        }

        internal static SensorInfoEx CreateExternalVisionSensor(Sensor sensor)
        {
            return new SensorInfoEx(sensor, SensorType.VisionSensor, true);
        }

        /// <summary>
        /// Opens the same sensor again, apart from the enumeration that found it, so that its
        /// events keep coming after that enumeration is disposed.
        /// </summary>
        /// <exception cref="InvalidOperationException">The sensor is no longer present.</exception>
        internal Sensor CloneSensorForEvents()
        {
            Sensor sensor = SensorManager.GetSensorById(SensorId);
            if (sensor == null)
            {
                _Logger.Warn($"CloneSensorForEvents() Sensor {SensorId} is no longer present.");
                throw new InvalidOperationException($"Sensor {SensorId} is no longer present.");
            }
            return sensor;
        }

        /// <summary>
        /// The sensor as the contract reports it to other plugins and the GUI.
        /// </summary>
        internal SensorInfo ToSensorInfo()
        {
            return new SensorInfo
            {
                Id = SensorId,
                Type = SensorType,
                Category = IsExternal ? SensorCategory.External : SensorCategory.Internal,
                HidUsage = HIDUsage,
                DevicePath = DevicePath
            };
        }

        public override string ToString()
        {
            return string.Format("[{0} {1} sensor {2}, HID usage {3}, path {4}]",
                IsExternal ? "External" : "Internal", SensorType, SensorId, HIDUsage, DevicePath);
        }
    }
}
