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
            try
            {
                Sensor internalToFSensor = sensors
                    .Where(sensorProp => sensorProp.SensorConnectionType != SensorInfoEx.ExternalConnectionType)
                    .FirstOrDefault(customSensor => customSensor.HIDUsage == SensorInfoEx.ToFHidUsage);

                if (null != internalToFSensor)
                {
                    return SensorInfoEx.CreateInternalToFSensor(internalToFSensor);
                }
            }
            catch (Exception ex)
            {
                _Logger.Warn("GetInternalToFSensorOrDefault() Exception occurred!!", ex);
            }
            return null;
        }

        /// <summary>
        /// Gets the first internal vision sensor, or null when there is none or the lookup fails.
        /// </summary>
        /// <param name="sensors">Sensors.</param>
        internal static SensorInfoEx GetInternalVisionSensorOrDefault(Sensor[] sensors)
        {
            try
            {
                Sensor internalVisionSensor = sensors
                    .Where(sensorProp => sensorProp.SensorConnectionType != SensorInfoEx.ExternalConnectionType)
                    .FirstOrDefault(customSensor => customSensor.HIDUsage == SensorInfoEx.VisionHidUsage);

                if (null != internalVisionSensor)
                {
                    return SensorInfoEx.CreateInternalVisionSensor(internalVisionSensor);
                }
            }
            catch (Exception ex)
            {
                _Logger.Warn("GetInternalVisionSensorOrDefault() Exception occurred!!", ex);
            }
            return null;
        }
    }
}
