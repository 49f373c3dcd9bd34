using ProximitySensorHelper.Sensors;
using Torritix.Asimov.Logger;
using System;
using System.Linq;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.SensorHelper
{
    /// <summary>
    /// Finds the sensors built into the device (any connection but external) among those the
    /// sensor library reports. The external counterparts are in <see cref="ExternalSensors"/>.
    /// </summary>
    internal static class InternalSensors
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(InternalSensors));

        /// <summary>
        /// Gets the first internal ToF sensor, or null when there is none or the lookup fails.
        /// </summary>
        /// <param name="sensors">Sensors.</param>
        internal static SensorInfoEx GetInternalToFSensorOrDefault(Sensor[] sensors)
        {
            return GetInternalSensorOrDefault(sensors, SensorInfoEx.ToFHidUsage, SensorInfoEx.CreateInternalToFSensor);
        }

        /// <summary>
        /// Gets the first internal vision sensor, or null when there is none or the lookup fails.
        /// </summary>
        /// <param name="sensors">Sensors.</param>
        internal static SensorInfoEx GetInternalVisionSensorOrDefault(Sensor[] sensors)
        {
            return GetInternalSensorOrDefault(sensors, SensorInfoEx.VisionHidUsage, SensorInfoEx.CreateInternalVisionSensor);
        }

        private static SensorInfoEx GetInternalSensorOrDefault(Sensor[] sensors, int hidUsage, Func<Sensor, SensorInfoEx> create)
        {
            try
            {
                Sensor internalSensor = sensors
                    .Where(sensorProp => sensorProp.SensorConnectionType != SensorInfoEx.ExternalConnectionType)
                    .FirstOrDefault(customSensor => customSensor.HIDUsage == hidUsage);

                if (null != internalSensor)
                {
                    return create(internalSensor);
                }
            }
            catch (Exception ex)
            {
                _Logger.Warn($"GetInternalSensorOrDefault() Exception occurred for HID usage {hidUsage}!!", ex);
            }
            return null;
        }
    }
}
