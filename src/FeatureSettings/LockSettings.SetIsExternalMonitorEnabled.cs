/*
 * Pushes one boolean to a chain of feature options through the client callback link manager. Lock
 * and wake are always written, adaptive dimming only for two sensor types, and onlooker detection
 * on top of that only on ADL platforms. Each write follows the same pattern: start the request,
 * reject a task that is already faulted or canceled, block until it finishes, then require
 * RanToCompletion. The first write that fails returns a RequestError result and ends the chain,
 * and writes already made are not reverted.
 */
using System.Threading.Tasks;
using Torritix.Enterprise.Client.Framework.Contract;
using Torritix.Enterprise.Client.Framework.Contract.Settings;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Settings;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Library;
using Torritix.Enterprise.Client.Framework.Contract.ProximitySensor;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.FeatureSettings
{
    public partial class LockSettings
    {
        /// <summary >
        /// Set the features which need External Monitor data
        /// </summary >
        /// <param name="value">Value to be set to the option</param >
        /// <returns>Settings change result</returns >
        public Result SetIsExternalMonitorEnabled(bool value)
        {
            // When the settings State flag is false, the method fails before any change, so the
            // counter is not reset and no option is written.
            if (!Settings.Settings.State.Value)
            {
                return SettingsChangeResult.Fail(FailCode.SettingNotAvailable);
            }

            /*If the new value is the same as previous value, we return success without making any change.*/
            if (GetIsExternalMonitorEnabled() == value)
            {
                // An unchanged value returns success without resetting the counter, even when the
                // value is true.
                return SettingsChangeResult.Success();
            }

            // Reset the counter to 0 if the toggle is switched to ON
            if (value)
            {
                // The reset happens before any option is written, so it stays at 0 even if a later
                // write fails.
                PersistentSettings.ExtMonitorConnectedCounter = 0;
                _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Presence Detection: External monitor notification counter reset to 0");
            }

            //Set  Lock with External Monitor value
            Task asyncResult = _ClientCallBackLinkManager?.SetOptionByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.LOCK),
            SettingsWrapper.GetIntelFeatureProperty(SettingsWrapper.IntelFeatureProperty.EnableWithExtMonitor), value, SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL));

            // This returns a result rather than letting Wait throw an AggregateException for a
            // task that has already faulted or been canceled.
            if (asyncResult?.Status == TaskStatus.Faulted || asyncResult?.Status == TaskStatus.Canceled)
            {
                return SettingsChangeResult.Fail(FailCode.RequestError, new DisplayableValue<string>("Failed to set the value for Enable Lock with External Monitor."));
            }

            // Blocks the caller until the request finishes; with a null link manager the task is
            // null and this is skipped.
            asyncResult?.Wait();
            // A null task never reports RanToCompletion. A missing link manager therefore goes to
            // the else branch and fails at this first write.
            if (asyncResult?.Status == TaskStatus.RanToCompletion)
            {
                _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Value change for lock with external monitor succeeded.");
            }
            else
            {
                _Logger.Error(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Value change for lock with external monitor failed.");
                // Returning here stops wake, dimming and onlooker from being written, and the
                // value check at the top still reflects whatever the current state is.
                return SettingsChangeResult.Fail(FailCode.RequestError, new DisplayableValue<string>("Failed to set the value for Enable Lock with External Monitor."));
            }

            //Set Wake with External Monitor value
            asyncResult = _ClientCallBackLinkManager?.SetOptionByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.WAKE),
            SettingsWrapper.GetIntelFeatureProperty(SettingsWrapper.IntelFeatureProperty.EnableWithExtMonitor), value, SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL));

            // Reached only after the lock option was set, so a failure from here on leaves lock
            // already changed to the new value.
            if (asyncResult?.Status == TaskStatus.Faulted || asyncResult?.Status == TaskStatus.Canceled)
            {
                return SettingsChangeResult.Fail(FailCode.RequestError, new DisplayableValue<string>("Failed to set the value for Enable Wake with External Monitor."));
            }

            // Same synchronous wait as for the lock write; wake is not started until lock has
            // completed.
            asyncResult?.Wait();
            if (asyncResult?.Status == TaskStatus.RanToCompletion)
            {
                _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Value change for wake with external monitor succeeded.");
            }
            else
            {
                _Logger.Error(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Value change for wake with external monitor failed.");
                // The lock option keeps the new value when this failure is returned.
                return SettingsChangeResult.Fail(FailCode.RequestError, new DisplayableValue<string>("Failed to set the value for Enable Wake with External Monitor."));
            }

            //Set Adaptive dimming with External Monitor value only for Hybrid Sensor
            var sensor = PersistentSettings.InternalSensorType;
            // Only PMD_CA3v1 and PMD_CA3v2 sensors take this branch. Any other sensor type falls
            // through to success once lock and wake are both written.
            if (sensor == SensorType.PMD_CA3v1 || sensor == SensorType.PMD_CA3v2)
            {
                var dimmingTask = _ClientCallBackLinkManager?.SetOptionByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.ADAPTIVEDIMMING),
                SettingsWrapper.GetIntelFeatureProperty(SettingsWrapper.IntelFeatureProperty.EnableAdaptiveDimmingWithExternalMonitor), value, SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL));

                // A separate variable is used here, but the faulted, canceled, wait and completion
                // checks match the two earlier writes.
                if (dimmingTask?.Status == TaskStatus.Faulted || dimmingTask?.Status == TaskStatus.Canceled)
                {
                    return SettingsChangeResult.Fail(FailCode.RequestError, new DisplayableValue<string>("Failed to set the value for Enable AdaptiveDimming with External Monitor."));
                }

                dimmingTask?.Wait();
                if (dimmingTask?.Status == TaskStatus.RanToCompletion)
                {
                    _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Value change for AdaptiveDimming with external monitor succeeded.");
                }
                else
                {
                    _Logger.Error(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Value change for AdaptiveDimming with external monitor failed.");
                    // Failing here leaves lock and wake set and skips onlooker detection.
                    return SettingsChangeResult.Fail(FailCode.RequestError, new DisplayableValue<string>("Failed to set the value for Enable AdaptiveDimming with External Monitor."));
                }

                //Set OnlookerDetection with External Monitor value only for ADL Platform
                if (PersistentSettings.PlatformType == PlatformType.ADL)
                {
                    // Onlooker detection is set only on ADL platforms and only after adaptive
                    // dimming succeeded.
                    var onlookerTask = _ClientCallBackLinkManager.SetOptionByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.ONLOOKERDETECTION),
                    SettingsWrapper.GetIntelFeatureProperty(SettingsWrapper.IntelFeatureProperty.EnableOnlookerDetectionWithExternalMonitor), value, SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL));

                    // On an ADL platform with one of the two sensors, this is the fourth and last
                    // write.
                    if (onlookerTask?.Status == TaskStatus.Faulted || onlookerTask?.Status == TaskStatus.Canceled)
                    {
                        return SettingsChangeResult.Fail(FailCode.RequestError, new DisplayableValue<string>("Failed to set the value for Enable OnlookerDetection with External Monitor."));
                    }

                    // The wait blocks until onlooker detection finishes, the same as every earlier
                    // step.
                    onlookerTask?.Wait();
                    if (onlookerTask?.Status == TaskStatus.RanToCompletion)
                    {
                        _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Value change for OnLooker with external monitor succeeded.");
                    }
                    else
                    {
                        _Logger.Error(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Value change for OnLooker with external monitor failed.");
                        // Lock, wake and adaptive dimming keep the new value when this failure is
                        // returned.
                        return SettingsChangeResult.Fail(FailCode.RequestError, new DisplayableValue<string>("Failed to set the value for Enable OnlookerDetection with External Monitor."));
                    }
                }
            }
            // Reached only when every write that applies has completed. That is two writes for
            // other sensors, three for the two listed sensors off ADL, and four on ADL.
            return SettingsChangeResult.Success();
        }
    }
}
