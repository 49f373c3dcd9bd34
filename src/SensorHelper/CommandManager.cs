/*
 * Switches an external proximity sensor on or off through HID commands and turns an unsuccessful
 * switch into an exception, so the caller learns of success only by the call returning normally.
 */
using Torritix.Asimov.Logger;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.SensorHelper
{
    [ExcludeFromCodeCoverage]
    internal sealed class CommandManager
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(CommandManager));
        internal static void HandleSensor(bool isEnabled, Guid sensorId)
        {
            try
            {
                // A false result is not returned; it is thrown just below and caught by this
                // method's own handler, so both a failing call and a refused command are logged
                // once and then reach the caller.
                if (ProximitySensorHelper.Sensors.SensorManager.HandleSensorWithHidCommands(isEnabled, sensorId))
                {
                    _Logger.Info(isEnabled ? $"{Plugin<ProximitySensor>.Instance.PluginIdentity} - External Sensor {sensorId} is enabled internally using HID commands." :
                                             $"{Plugin<ProximitySensor>.Instance.PluginIdentity} - External Sensor {sensorId} is disabled internally using HID commands.");
                }
                else
                {
                    throw new Exception($"External Sensor {sensorId} is not enabled using HID commands which makes the sensor not to function.");
                }
            }
            catch (Exception ex)
            {
                _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Exception occurred while accessing HandleSensor() method.", ex);    
                throw;
            } 
        }
    }
}
