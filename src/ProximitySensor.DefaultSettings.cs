/*
 * Writes presence-sensing options into the service's global scope one property at a time.
 * AssignDefaultUserSettings picks fixed defaults from the sensor and service types, while
 * UpdateGlobalSettingsForADL copies what the local scope already holds. Both route every write
 * through SetGlobalOption, which maps the neutral names through SettingsWrapper and blocks until
 * the service answers. Writes therefore land strictly in the order listed, and the first failing
 * one ends the sequence. Both methods catch and log every exception rather than pass it on.
 */
using System;
using System.Threading.Tasks;
using Torritix.Enterprise.Client.Framework.Contract.ProximitySensor;
using ProximitySensorConfiguration = Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Container.ProximitySensorConfiguration;
using SettingsWrapper = Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Library.SettingsWrapper;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor
{
    public sealed partial class ProximitySensor : Plugin<ProximitySensor>, IProximitySensor
    {
        /// <summary>
        /// Writes this application's default settings to the global scope of the sensing service:
        /// the application options naming this application and the events it wants, walk-away
        /// lock on with a 60 second timer, wake on approach on where a ToF sensor sees the user
        /// coming, keep alive off, camera based detection on for vision sensors, and adaptive
        /// dimming and onlooker detection off with their default timings where the service has
        /// them. Each write waits for the service; a failure is logged and the writes before it
        /// stay applied.
        /// </summary>
        /// <param name="sensorType">The internal sensor of the machine</param>
        /// <param name="serviceType">The sensing service the plugin is bound to</param>
        private void AssignDefaultUserSettings(SensorType sensorType, ServiceType serviceType)
        {
            try
            {
                _Logger.Info($"{PluginIdentity} - Assigning default user settings for sensor {sensorType} and service {serviceType}.");
                // Only VisionSensor and TofAndVisionSensor count as vision here. Any other sensor
                // type skips the privacy, adaptive dimming and onlooker writes below.
                bool hasVisionSensor = sensorType == SensorType.VisionSensor || sensorType == SensorType.TofAndVisionSensor;

                string[] enabledEvents;
                // The event list widens with the service. The default arm, which covers
                // InstantgoService, gets three events, SensingService adds AdaptiveDimming, and
                // HumanPresenceAgent also adds OnlookerDetected. This matches which features
                // GetIntelFeatureType can map under each service.
                switch (serviceType)
                {
                    // The serviceType parameter chooses what gets written, but SettingsWrapper
                    // maps names by the stored PersistentSettings.ServiceType, so the two must
                    // agree. Passing HumanPresenceAgent while InstantgoService is stored would
                    // make the ADAPTIVEDIMMING write throw NotSupportedException.
                    case ServiceType.HumanPresenceAgent:
                        enabledEvents = new string[] { "ExternalMonitor", "WalkAwayLock", "WakeOnApproach", "OnlookerDetected", "AdaptiveDimming" };
                        break;
                    case ServiceType.SensingService:
                        enabledEvents = new string[] { "ExternalMonitor", "WalkAwayLock", "WakeOnApproach", "AdaptiveDimming" };
                        break;
                    default:
                        enabledEvents = new string[] { "ExternalMonitor", "WalkAwayLock", "WakeOnApproach" };
                        break;
                }

                // The application options go first and name ClientApplicationName. If any of these
                // writes fails, no lock, wake or dimming default is written.
                SetGlobalOption(SettingsWrapper.IntelFeatureType.APPLICATION, SettingsWrapper.IntelFeatureProperty.AppName, ClientApplicationName);
                SetGlobalOption(SettingsWrapper.IntelFeatureType.APPLICATION, SettingsWrapper.IntelFeatureProperty.MonitorApp, false);
                SetGlobalOption(SettingsWrapper.IntelFeatureType.APPLICATION, SettingsWrapper.IntelFeatureProperty.LaunchOnUserLogIn, true);
                SetGlobalOption(SettingsWrapper.IntelFeatureType.APPLICATION, SettingsWrapper.IntelFeatureProperty.EnabledEvents, enabledEvents);
                // Without a vision sensor, PrivacyEnabled is not written at all, so the service
                // keeps whatever value it already had.
                if (hasVisionSensor)
                {
                    SetGlobalOption(SettingsWrapper.IntelFeatureType.APPLICATION, SettingsWrapper.IntelFeatureProperty.PrivacyEnabled, true);
                }

                // A 60 second lock timer, split as SetLockTimer(60) splits it.
                SetGlobalOption(SettingsWrapper.IntelFeatureType.LOCK, SettingsWrapper.IntelFeatureProperty.FeatureEnabled, true);
                // The lock timings are passed as plain ints, and NotPresentDimTarget is 0.
                // DimmingInterval and WaitInterval are not written here, so the service keeps its
                // own values for them.
                SetGlobalOption(SettingsWrapper.IntelFeatureType.LOCK, SettingsWrapper.IntelFeatureProperty.LockAfterDimInterval, 25000);
                SetGlobalOption(SettingsWrapper.IntelFeatureType.LOCK, SettingsWrapper.IntelFeatureProperty.PreDimInterval, 30000);
                SetGlobalOption(SettingsWrapper.IntelFeatureType.LOCK, SettingsWrapper.IntelFeatureProperty.NotPresentDimTarget, 0);
                SetGlobalOption(SettingsWrapper.IntelFeatureType.LOCK, SettingsWrapper.IntelFeatureProperty.EnableWithExtMonitor, false);
                // A property name the bound library lacks would make Enum.Parse throw and end the
                // whole sequence. EnableAudioMode is therefore written only under
                // InstantgoService.
                if (serviceType == ServiceType.InstantgoService)
                {
                    SetGlobalOption(SettingsWrapper.IntelFeatureType.LOCK, SettingsWrapper.IntelFeatureProperty.EnableAudioMode, false);
                }

                // A vision-only sensor does not see the user approach, so wake stays off there.
                SetGlobalOption(SettingsWrapper.IntelFeatureType.WAKE, SettingsWrapper.IntelFeatureProperty.FeatureEnabled, sensorType != SensorType.VisionSensor);
                // Every sensor type except a vision-only one gets wake enabled by the line above,
                // including TofAndVisionSensor and Radar. As with lock, EnableWithExtMonitor is
                // set to false.
                SetGlobalOption(SettingsWrapper.IntelFeatureType.WAKE, SettingsWrapper.IntelFeatureProperty.EnableWithExtMonitor, false);

                // NoLockOnPresence is switched off for every sensor and service combination.
                SetGlobalOption(SettingsWrapper.IntelFeatureType.NOLOCKONPRESENCE, SettingsWrapper.IntelFeatureProperty.FeatureEnabled, false);

                // Under InstantgoService, GetIntelFeatureType throws for ADAPTIVEDIMMING, so this
                // block also needs a service other than InstantgoService as well as a vision
                // sensor.
                if (hasVisionSensor && serviceType != ServiceType.InstantgoService)
                {
                    // The adaptive dimming defaults are those the version 3 upgrade writes.
                    SetGlobalOption(SettingsWrapper.IntelFeatureType.ADAPTIVEDIMMING, SettingsWrapper.IntelFeatureProperty.FeatureEnabled, false);
                    // The feature is written as off, yet its timings are still set. All four
                    // misprediction wait times get the same value, and the misprediction time
                    // window and disengaged dim target are both 0.
                    SetGlobalOption(SettingsWrapper.IntelFeatureType.ADAPTIVEDIMMING, SettingsWrapper.IntelFeatureProperty.NotPresentDimWaitTime, 3600000);
                    SetGlobalOption(SettingsWrapper.IntelFeatureType.ADAPTIVEDIMMING, SettingsWrapper.IntelFeatureProperty.MispredictionFaceDetection, false);
                    SetGlobalOption(SettingsWrapper.IntelFeatureType.ADAPTIVEDIMMING, SettingsWrapper.IntelFeatureProperty.MispredictionTimeWindow, 0);
                    SetGlobalOption(SettingsWrapper.IntelFeatureType.ADAPTIVEDIMMING, SettingsWrapper.IntelFeatureProperty.Misprediction1DimWaitTime, 6000);
                    SetGlobalOption(SettingsWrapper.IntelFeatureType.ADAPTIVEDIMMING, SettingsWrapper.IntelFeatureProperty.Misprediction2DimWaitTime, 6000);
                    SetGlobalOption(SettingsWrapper.IntelFeatureType.ADAPTIVEDIMMING, SettingsWrapper.IntelFeatureProperty.Misprediction3DimWaitTime, 6000);
                    SetGlobalOption(SettingsWrapper.IntelFeatureType.ADAPTIVEDIMMING, SettingsWrapper.IntelFeatureProperty.Misprediction4DimWaitTime, 6000);
                    SetGlobalOption(SettingsWrapper.IntelFeatureType.ADAPTIVEDIMMING, SettingsWrapper.IntelFeatureProperty.DisengagedDimmingInterval, 3000);
                    SetGlobalOption(SettingsWrapper.IntelFeatureType.ADAPTIVEDIMMING, SettingsWrapper.IntelFeatureProperty.DisengagedDimTarget, 0);
                    SetGlobalOption(SettingsWrapper.IntelFeatureType.ADAPTIVEDIMMING, SettingsWrapper.IntelFeatureProperty.DisengagedDimWaitTime, 6000);
                    SetGlobalOption(SettingsWrapper.IntelFeatureType.ADAPTIVEDIMMING, SettingsWrapper.IntelFeatureProperty.EnableAdaptiveDimmingWithExternalMonitor, false);
                }

                // Only the HumanPresenceAgent library maps ONLOOKERDETECTION, so under any other
                // service these writes would throw.
                if (hasVisionSensor && serviceType == ServiceType.HumanPresenceAgent)
                {
                    SetGlobalOption(SettingsWrapper.IntelFeatureType.ONLOOKERDETECTION, SettingsWrapper.IntelFeatureProperty.FeatureEnabled, false);
                    SetGlobalOption(SettingsWrapper.IntelFeatureType.ONLOOKERDETECTION, SettingsWrapper.IntelFeatureProperty.EnableOnlookerDetectionWithExternalMonitor, false);
                }

                // Logged only when every write above returned without throwing.
                _Logger.Info($"{PluginIdentity} - Default user settings are assigned.");
            }
            catch (Exception ex)
            {
                // The exception caught here may be the NotSupportedException or ArgumentException
                // raised while mapping a name. It may also be an exception from Task.Wait that
                // wraps a failure reported by the service.
                _Logger.Error($"{PluginIdentity} - Exception occurred while assigning the default user settings.", ex);
            }
        }

        /// <summary>
        /// Writes one option to the global scope and waits for the service; a failed write throws.
        /// </summary>
        private static void SetGlobalOption(SettingsWrapper.IntelFeatureType featureType, SettingsWrapper.IntelFeatureProperty property, object value)
        {
            ((Task)ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(SettingsWrapper.GetIntelFeatureType(featureType), SettingsWrapper.GetIntelFeatureProperty(property), value, SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL))).Wait();
        }

        /// <summary>
        /// Copies the local application, wake, lock and no-lock-on-presence options, and whether
        /// adaptive dimming and onlooker detection are enabled, into the global scope, one property
        /// per blocking write, as UpdateGlobalSettingsForCML does but with the lock timings as they
        /// are. Failures are logged and never rethrown.
        /// </summary>
        private static void UpdateGlobalSettingsForADL()
        {
            // Copies local values rather than choosing them, so whatever the user last stored
            // locally becomes the global value.
            try
            {
                // The six reads are all started before any is awaited, so they are in flight
                // together. Because the arguments are dynamic, each call binds at run time and
                // each result is dynamic.
                var applicationResult = ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.GetOptionsByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.APPLICATION), SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.LOCAL));
                var wakeResult = ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.GetOptionsByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.WAKE), SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.LOCAL));
                var lockResult = ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.GetOptionsByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.LOCK), SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.LOCAL));
                var noLockOnPresenceResult = ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.GetOptionsByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.NOLOCKONPRESENCE), SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.LOCAL));
                var adaptiveDimmingResult = ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.GetOptionsByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.ADAPTIVEDIMMING), SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.LOCAL));
                // GetIntelFeatureType throws for ADAPTIVEDIMMING under InstantgoService and for
                // ONLOOKERDETECTION under anything but HumanPresenceAgent. Under those services
                // the method therefore stops here, before any global write, and only the catch
                // runs.
                var onlookerDetectionResult = ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.GetOptionsByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.ONLOOKERDETECTION), SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.LOCAL));

                // Every read is awaited before the first global write, so a failed read changes
                // nothing global.
                var applicationSettings = applicationResult.Result;
                // Blocking on .Result in a different order from the starts changes nothing, since
                // all reads are already running. A faulted read surfaces here as an
                // AggregateException.
                var lockSettings = lockResult.Result;
                var wakeSettings = wakeResult.Result;
                var noLockOnPresenceSettings = noLockOnPresenceResult.Result;
                var adaptiveDimmingSettings = adaptiveDimmingResult.Result;
                var onlookerDetectionSettings = onlookerDetectionResult.Result;

                // Member names on the dynamic results are resolved at run time. A member missing
                // from the library's result type throws here instead of failing to compile.
                SetGlobalOption(SettingsWrapper.IntelFeatureType.APPLICATION, SettingsWrapper.IntelFeatureProperty.AppName, applicationSettings.AppName);
                SetGlobalOption(SettingsWrapper.IntelFeatureType.APPLICATION, SettingsWrapper.IntelFeatureProperty.MonitorApp, applicationSettings.MonitorApp);
                SetGlobalOption(SettingsWrapper.IntelFeatureType.APPLICATION, SettingsWrapper.IntelFeatureProperty.LaunchOnUserLogIn, applicationSettings.LaunchOnUserLogIn);
                SetGlobalOption(SettingsWrapper.IntelFeatureType.APPLICATION, SettingsWrapper.IntelFeatureProperty.EnabledEvents, applicationSettings.EnabledEvents);
                SetGlobalOption(SettingsWrapper.IntelFeatureType.APPLICATION, SettingsWrapper.IntelFeatureProperty.PrivacyEnabled, applicationSettings.PrivacyEnabled);

                // Unlike the defaults, the lock copy also carries DimmingInterval, WaitInterval
                // and the lid mode and hinge angle lists. The result members differ in name from
                // the properties: WALEnabled feeds FeatureEnabled, and
                // EnableLockWithExternalMonitor feeds EnableWithExtMonitor.
                SetGlobalOption(SettingsWrapper.IntelFeatureType.LOCK, SettingsWrapper.IntelFeatureProperty.DimmingInterval, lockSettings.DimmingInterval);
                SetGlobalOption(SettingsWrapper.IntelFeatureType.LOCK, SettingsWrapper.IntelFeatureProperty.WaitInterval, lockSettings.WaitInterval);
                SetGlobalOption(SettingsWrapper.IntelFeatureType.LOCK, SettingsWrapper.IntelFeatureProperty.LockAfterDimInterval, lockSettings.LockAfterDimInterval);
                SetGlobalOption(SettingsWrapper.IntelFeatureType.LOCK, SettingsWrapper.IntelFeatureProperty.PreDimInterval, lockSettings.PreDimInterval);
                SetGlobalOption(SettingsWrapper.IntelFeatureType.LOCK, SettingsWrapper.IntelFeatureProperty.NotPresentDimTarget, lockSettings.NotPresentDimTarget);
                SetGlobalOption(SettingsWrapper.IntelFeatureType.LOCK, SettingsWrapper.IntelFeatureProperty.FeatureEnabled, lockSettings.WALEnabled);
                SetGlobalOption(SettingsWrapper.IntelFeatureType.LOCK, SettingsWrapper.IntelFeatureProperty.EnableWithExtMonitor, lockSettings.EnableLockWithExternalMonitor);
                SetGlobalOption(SettingsWrapper.IntelFeatureType.LOCK, SettingsWrapper.IntelFeatureProperty.ValidLidModeList, lockSettings.ValidLidModeList);
                SetGlobalOption(SettingsWrapper.IntelFeatureType.LOCK, SettingsWrapper.IntelFeatureProperty.ValidHingeAngleRangeList, lockSettings.ValidHingeAngleRangeList);

                // WOAEnabled feeds wake's FeatureEnabled. Only the minutes limit for low battery
                // is copied; LowBatteryRemainingPercentageLimit is left as the global scope has
                // it.
                SetGlobalOption(SettingsWrapper.IntelFeatureType.WAKE, SettingsWrapper.IntelFeatureProperty.FeatureEnabled, wakeSettings.WOAEnabled);
                SetGlobalOption(SettingsWrapper.IntelFeatureType.WAKE, SettingsWrapper.IntelFeatureProperty.WakeOnLowBattery, wakeSettings.WakeOnLowBattery);
                SetGlobalOption(SettingsWrapper.IntelFeatureType.WAKE, SettingsWrapper.IntelFeatureProperty.EnableWithExtMonitor, wakeSettings.EnableWakeWithExternalMonitor);
                SetGlobalOption(SettingsWrapper.IntelFeatureType.WAKE, SettingsWrapper.IntelFeatureProperty.LowBatteryRemainingMinutesLimit, wakeSettings.LowBatteryRemainingMinutesLimit);
                SetGlobalOption(SettingsWrapper.IntelFeatureType.WAKE, SettingsWrapper.IntelFeatureProperty.ValidLidModeList, wakeSettings.ValidLidModeList);
                SetGlobalOption(SettingsWrapper.IntelFeatureType.WAKE, SettingsWrapper.IntelFeatureProperty.ValidHingeAngleRangeList, wakeSettings.ValidHingeAngleRangeList);

                // NLoPEnabled feeds FeatureEnabled for NoLockOnPresence.
                SetGlobalOption(SettingsWrapper.IntelFeatureType.NOLOCKONPRESENCE, SettingsWrapper.IntelFeatureProperty.FeatureEnabled, noLockOnPresenceSettings.NLoPEnabled);
                SetGlobalOption(SettingsWrapper.IntelFeatureType.NOLOCKONPRESENCE, SettingsWrapper.IntelFeatureProperty.WaitInterval, noLockOnPresenceSettings.WaitInterval);
                SetGlobalOption(SettingsWrapper.IntelFeatureType.NOLOCKONPRESENCE, SettingsWrapper.IntelFeatureProperty.LowBatteryRemainingMinutesLimit, noLockOnPresenceSettings.LowBatteryRemainingMinutesLimit);
                SetGlobalOption(SettingsWrapper.IntelFeatureType.NOLOCKONPRESENCE, SettingsWrapper.IntelFeatureProperty.EnableOnBattery, noLockOnPresenceSettings.EnableOnBattery);

                // For adaptive dimming and onlooker detection only the enabled flag is copied;
                // their timings in the global scope stay as they were.
                SetGlobalOption(SettingsWrapper.IntelFeatureType.ADAPTIVEDIMMING, SettingsWrapper.IntelFeatureProperty.FeatureEnabled, adaptiveDimmingSettings.AdaptiveDimmingEnabled);
                SetGlobalOption(SettingsWrapper.IntelFeatureType.ONLOOKERDETECTION, SettingsWrapper.IntelFeatureProperty.FeatureEnabled, onlookerDetectionSettings.OnlookerDetectionEnabled);

                _Logger.Info("Successfully updated the global settings for ADL platform.");
            }
            catch (Exception ex)
            {
                // Global settings written before the failure keep their new values.
                _Logger.Error("Exception occurred while updating the global settings for ADL platform.", ex);
            }
        }
    }
}
