/*
 * Sets up the proximity sensor plugin's state. It configures XML-backed persistent settings and
 * detects the hardware platform, first through an IPF check and then through a WMI scan of PnP
 * devices. It detects internal ToF and vision sensors, maps the results to a service type and
 * client application name, and copies them into PersistentSettings. It keeps the BIOS camera
 * vision sensing setting in step with the privacy setting. It also handles snooze and telemetry
 * events: TriggerSnoozeTimer registers a one-time scheduler event, and Scheduler_EventExpiredAsync
 * reacts when that event expires. SetEssentials reads Platform and SensorType to choose Service,
 * and SetPersistentSettings then copies all three, so they need values before these run.
 */
using ProximitySensorHelper.Sensors;
using System;
using System.IO;
using System.Management;
using System.ServiceProcess;

using Torritix.Asimov.Configuration;
using Torritix.Asimov.Configuration.Selector;
using Torritix.Asimov.Configuration.Storage;
using Torritix.Asimov.Logger;
using Torritix.Enterprise.Client.Framework;
using Torritix.Enterprise.Client.Framework.Configuration;
using Torritix.Enterprise.Client.Framework.Contract;
using Torritix.Enterprise.Client.Framework.Contract.ProximitySensor;
using Torritix.Enterprise.Client.Framework.Contract.Settings;
using Torritix.Enterprise.Client.Framework.Core;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Constants;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Container;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Extensions;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Notifications.LookAwayDetection;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Settings;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.SensorHelper;
using Torritix.Enterprise.Client.Framework.Scheduler;

using Microsoft.Win32;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor
{
    public sealed partial class ProximitySensor : Plugin<global::Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.ProximitySensor>, IProximitySensor
    {
        #region Private Methods

        /// <summary>
        /// Binds the PersistentSettings type to an XML file in the local application data folder,
        /// read and written through a FirstReadLastWriteSelector. If configuring fails, for example
        /// on an unreadable file, the file is deleted and the same configuration is repeated on a
        /// fresh file, so the old settings are lost. An exception thrown during that second attempt
        /// is not caught here and reaches the caller.
        /// </summary>
        private void SavePersistentSettingsFile()
        {
            try
            {
                string filePath = ApplicationData.GetLocalPathName("ProximitySensor.cfg");

                XmlFileStorage fileStorage = new XmlFileStorage(filePath);
                ConfigManager.Configure(typeof(PersistentSettings), new FirstReadLastWriteSelector(fileStorage), true);
                _Logger.Info(PluginIdentity + " - Persistent settings file configured.");
            }
            catch (Exception ex)
            {
                _Logger.Error(PluginIdentity + " - SavePersistentSettingsFile: Exception: ", ex);
                // The path is rebuilt here because the variable from the try block is out of scope
                // in the catch.
                string filePath = ApplicationData.GetLocalPathName("ProximitySensor.cfg");

                // Deleting first lets the retry start from an empty file instead of tripping over
                // the same content again.
                File.Delete(filePath);

                XmlFileStorage fileStorage = new XmlFileStorage(filePath);
                ConfigManager.Configure(typeof(PersistentSettings), new FirstReadLastWriteSelector(fileStorage), true);
                _Logger.Info(PluginIdentity + " - Persistent settings file configured.");
            }
        }

        /// <summary>
        /// Returns a PlatformType for the machine. An installed IPF wins outright as ADL. Otherwise
        /// the first PnP device, in WMI enumeration order, whose ID matches one of the listed
        /// patterns decides the result. No match, or any exception, yields NoSensor.
        /// </summary>
        internal static PlatformType DetectPlatform()
        {
            _Logger.Info("Starting to detect the platform.");
            try
            {
                _Logger.Info("Starting the ADL validation as no device id matching ADL is found.");

                // This check runs before the WMI scan, so an ADL result is returned even if a
                // device ID from the list below is also present.
                if (IPFExtensions.IsIPFInstalled())
                {
                    _Logger.Info("IPF is installed on the device. Hence the platform is ADL.");
                    return PlatformType.ADL;
                }

                ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity");
                // Each entity is logged before it is matched, so the log shows every device ID
                // examined up to the first match.
                foreach (ManagementObject pnpEntity in searcher.Get())
                {
                    string deviceId = Convert.ToString(pnpEntity["DeviceID"]);
                    _Logger.Info("Device Id found on the platform " + deviceId +".");
                    // The outer vendor check filters out most devices; a device that passes it but
                    // matches none of the inner IDs does not stop the scan.
                    if (deviceId.Contains("PCI\\VEN_8086"))
                    {
                        if (deviceId.Contains("PCI\\VEN_8086&DEV_02FC"))
                        {
                            return PlatformType.CometLake;
                        }
                        else if (deviceId.Contains("PCI\\VEN_8086&DEV_06FC"))
                        {
                            return PlatformType.WhiskeyLake;
                        }
                        else if (deviceId.Contains("PCI\\VEN_8086&DEV_9DFC"))
                        {
                            return PlatformType.ComboLake;
                        }
                        else if (deviceId.Contains("PCI\\VEN_8086&DEV_A0FC") || deviceId.Contains("PCI\\VEN_8086&DEV_43FC"))
                        {
                            return PlatformType.TigerLake;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _Logger.Error("Exception occurred in DetectPlatform() method.", ex);
            }
            // Reached both when nothing matched and after a caught exception, so callers cannot
            // tell these two cases apart.
            return PlatformType.NoSensor;
        }

        /// <summary>
        /// Reports which internal sensors exist, checking combined ToF and vision first, then ToF
        /// alone, then vision alone. For example, a ToF sensor with no vision sensor gives
        /// TofSensor. Any exception is logged and treated as None.
        /// </summary>
        internal static SensorType DetectSensor()
        {
            _Logger.Info("Starting to detect the sensor on the platform.");
            try
            {
                // The using block disposes the SensorSource on every return path, including the
                // early returns inside it.
                using (SensorSource source = new SensorSource())
                {
                    SensorInfoEx tofSensor = InternalSensors.GetInternalToFSensorOrDefault(source.Sensors);
                    SensorInfoEx visionSensor = InternalSensors.GetInternalVisionSensorOrDefault(source.Sensors);

                    bool hasTofSensor = (tofSensor != null);
                    bool hasVisionSensor = (visionSensor != null);

                    if (hasTofSensor && hasVisionSensor)
                    {
                        _Logger.Info(string.Format("Sensor Type is {0}. {1} {2}", SensorType.TofAndVisionSensor, tofSensor, visionSensor));
                        return SensorType.TofAndVisionSensor;
                    }
                    if (hasTofSensor)
                    {
                        _Logger.Info(string.Format("Sensor Type is {0}. {1}", SensorType.TofSensor, tofSensor));
                        return SensorType.TofSensor;
                    }
                    if (hasVisionSensor)
                    {
                        _Logger.Info(string.Format("Sensor Type is {0}. {1}", SensorType.VisionSensor, visionSensor));
                        return SensorType.VisionSensor;
                    }
                    _Logger.Info(string.Format("Sensor Type is {0}.", SensorType.None));
                }
            }
            catch (Exception ex)
            {
                _Logger.Error("Exception occurred in DetectSensor() method.", ex);
            }
            return SensorType.None;
        }

        /// <summary>
        /// Reconciles the BIOS CameraVisionSensing attribute with the plugin's privacy setting and
        /// returns true only when they end up consistent. When the BIOS value can't be written, the
        /// feature is changed to match the BIOS instead. An empty value, a cancelled write, a
        /// result that is neither succeeded, failed nor cancelled, or an exception all give false.
        /// </summary>
        private static bool ValidateCameraVisionSensing()
        {
            try
            {
                string cameraVisionSensingValue = SettingsExtensions.GetSetting("IBiosAttributes.Settings.CameraVisionSensing");
                if (!string.IsNullOrEmpty(cameraVisionSensingValue))
                {
                    // The comparison ignores case, so "Enabled" and "ENABLED" both count as on,
                    // and any other text counts as off.
                    bool isCameraVisionSensing = cameraVisionSensingValue.ToLower().Equals("enabled");
                    bool privacyEnabled = ProximitySensorConfiguration.HumanPresenceClient.ApplicationSettings.GetPrivacyEnabled();
                    _Logger.Info(string.Format("Privacy enabled value is {0}, CameraVisionSensing: {1}", privacyEnabled, isCameraVisionSensing));
                    // Example: BIOS value "Enabled" and privacy true match, so nothing is written.
                    // With privacy false instead, the code below writes "Disabled" to the BIOS
                    // attribute.
                    if (isCameraVisionSensing == privacyEnabled)
                    {
                        _Logger.Info("CameraVisionSensing setting in BIOSAttributes plugin and PrivacyEnabled value in ProximitySensor plugin are same.");
                        return true;
                    }
                    _Logger.Info("CameraVisionSensing setting in BIOSAttributes plugin and PrivacyEnabled value in ProximitySensor plugin are not same and so updating the value.");
                    // The privacy setting is treated as the source of truth, so the BIOS attribute
                    // is pushed toward it first.
                    string cameraBasedDetectionValue = privacyEnabled ? "Enabled" : "Disabled";

                    Result setSettingResult = SettingsExtensions.SetSetting("IBiosAttributes.Settings.CameraVisionSensing", cameraBasedDetectionValue);
                    if (SettingsChangeResultEx.IsSucceeded(setSettingResult))
                    {
                        return true;
                    }
                    // On failure the direction reverses: the BIOS value is kept and the feature is
                    // set to isCameraVisionSensing. "Disabling" or "Enabling" names the change
                    // from the current state to that target.
                    if (SettingsChangeResultEx.IsFailed(setSettingResult, out DisplayableValue<string>? reason))
                    {
                        _Logger.Error(string.Format("Failed to set CameraVisionSensing setting in BIOSAttributes plugin. Reason: {0}, will change feature status to fit CameraVisionSensing", reason));
                        string newState = isCameraVisionSensing ? "Disabling" : "Enabling";
                        return ProximitySensorConfiguration.HumanPresenceClient.ApplicationSettings.SetCameraBasedDetectionWithoutBiosAttr(isCameraVisionSensing, newState).IsSucceeded();
                    }

                    if (SettingsChangeResultEx.IsCancelled(setSettingResult))
                    {
                        _Logger.Info("Set operation for CameraVisionSensing setting in BIOSAttributes plugin is cancelled.");
                        return false;
                    }
                }
                // Reached both when the value is empty and when a set result matches none of the
                // three checks above.
                _Logger.Error("CameraVisionSensing from IBIOSAttributes plugin is unavailable. " + cameraVisionSensingValue);
            }
            catch(Exception ex)
            {
                _Logger.Error("Exception occurred while validating camera vision sensing with CameraBasedDetection.", ex);
            }
            return false;
        }

        /// <summary>
        /// Logs system information and picks the service from the detected Platform. ComboLake,
        /// WhiskeyLake and CometLake share InstantgoService, TigerLake uses SensingService and ADL
        /// uses HumanPresenceAgent. NoSensor, or any value not listed, leaves Service as it was. It
        /// then sets the application name inside the same try block.
        /// </summary>
        private void SetEssentials()
        {
            try
            {
                SystemConfiguration.SystemInformation();
                _Logger.Info(string.Format("{0} - {1}", PluginIdentity, "Platform detected that is saved is: " + Platform));
                _Logger.Info(string.Format("{0} - {1}", PluginIdentity, "Sensor detected that is saved is: " + SensorType));

                // use platform based decision to activate appropriate service
                if (Platform == PlatformType.ComboLake || Platform == PlatformType.WhiskeyLake || Platform == PlatformType.CometLake)
                {
                    Service = ServiceType.InstantgoService;
                }
                else if (Platform == PlatformType.TigerLake)
                {
                    Service = ServiceType.SensingService;
                }
                else if (Platform == PlatformType.ADL)
                {
                    Service = ServiceType.HumanPresenceAgent;
                }
                else if (Platform == PlatformType.NoSensor)
                {
                    _Logger.Info(PluginIdentity + " - This is an unsupported platform.");
                }
                _Logger.Info(string.Format("{0} - {1}", PluginIdentity, "Service type that is saved as persistent setting is: " + Service));
                // Not called if an earlier statement in this block throws, so
                // ClientApplicationName can stay unset after a logged exception.
                SetApplicationName();
            }
            catch (Exception ex)
            {
                _Logger.Error("Exception occurred in SetEssentials() method.", ex);
            }
        }

        /// <summary>
        /// Maps ClientServiceName to a display name, matching without regard to case. An unknown
        /// name gives an empty string. A null ClientServiceName makes Equals throw, which the catch
        /// logs, leaving ClientApplicationName unchanged.
        /// </summary>
        private void SetApplicationName()
        {
            try
            {
                _Logger.Info(Instance.PluginIdentity + " - Application client service name is " + ClientServiceName);
                if (ClientServiceName.Equals("TorritixOptimizer", StringComparison.OrdinalIgnoreCase))
                {
                    ClientApplicationName = TorritixOptimizerAppName;
                }
                else if (ClientServiceName.Equals("FusionService", StringComparison.OrdinalIgnoreCase))
                {
                    ClientApplicationName = MyTorritixAppName;
                }
                else
                {
                    ClientApplicationName = string.Empty;
                }
            }
            catch (Exception ex)
            {
                _Logger.Error(PluginIdentity + " - Exception occurred in SetApplicationName() method.", ex);
            }
        }

        /// <summary>
        /// Copies the detected platform, sensor and service into PersistentSettings and derives the
        /// flags that depend on them. ServiceFullName is read back from the stored service type's
        /// description, so it reflects what was just saved.
        /// </summary>
        private void SetPersistentSettings()
        {
            try
            {
                PersistentSettings.PlatformType = Platform;
                PersistentSettings.InternalSensorType = SensorType;
                PersistentSettings.ServiceType = Service;
                ServiceFullName = EnumExtension.GetDescription((ServiceType)PersistentSettings.ServiceType);
                _Logger.Info(PluginIdentity + " - Installed Service Name: " + ServiceFullName);
                // If Platform is ADL with vision sensor enabled or disabled
                if (Platform == PlatformType.ADL)
                {
                    // On ADL any sensor type other than None and TofSensor counts as vision. For
                    // example, TofAndVisionSensor gives true and TofSensor alone gives false.
                    PersistentSettings.IsADLPlatformWithVisionSensor = PersistentSettings.InternalSensorType != SensorType.None && PersistentSettings.InternalSensorType != SensorType.TofSensor;

                    _Logger.Info(string.Format("{0} - The value of IsADLPlatformWithVisionSensor: {1}.", PluginIdentity, PersistentSettings.IsADLPlatformWithVisionSensor));
                }
                // If Platform has vision sensor
                if(PersistentSettings.InternalSensorType == SensorType.VisionSensor || PersistentSettings.InternalSensorType == SensorType.TofAndVisionSensor)
                {
                    // This flag is only ever set to true here. A value already stored as true is
                    // not cleared when no vision sensor is found.
                    PersistentSettings.IsPlatformWithVisionSensor = true;

                    _Logger.Info(string.Format("{0} - The value of IsPlatformWithVisionSensor: {1}.", PluginIdentity, PersistentSettings.IsPlatformWithVisionSensor));
                }
                // Any detected sensor, ToF or vision, classifies the category as Internal.
                PersistentSettings.SensoryCategory = PersistentSettings.InternalSensorType != SensorType.None ? SensorCategory.Internal : SensorCategory.None;
            }
            catch (Exception ex)
            {
                _Logger.Error("Exception occurred in SetPersistentSettings() method.", ex);
            }
        }

        /// <summary>
        /// Triggers Snooze timer
        /// </summary>
        /// <param name="snoozeType">Enum - WAL/OD Snooze</param>
        /// <param name="snoozeDuration">int snooze duration</param>
        internal bool TriggerSnoozeTimer(Enum snoozeType, int snoozeDuration)
        {
            // Rejects values that aren't defined in SchedulerEventType and returns false. A
            // defined type other than the two snooze timers, or a duration of zero or less, still
            // returns true without registering anything.
            if (!Enum.IsDefined(typeof(SchedulerEventType), snoozeType))
            {
                return false;
            }
            _Logger.Info("Event - " + Enum.GetName(typeof(SchedulerEventType), snoozeType) + " triggered");
            switch (snoozeType)
            {
                case SchedulerEventType.WALSnoozeTimer:
                    if (snoozeDuration > 0)
                    {
                        // Example: a duration of 5 schedules the WAL snooze event five minutes
                        // after the current local time.
                        Scheduler.RegisterOneTimeEvent((int)SchedulerEventType.WALSnoozeTimer, DateTime.Now.AddMinutes(snoozeDuration));
                        _Logger.Info(string.Format("Event {0} registered successfully", SchedulerEventType.WALSnoozeTimer));
                    }
                    break;

                case SchedulerEventType.ODSnoozeTimer:
                    if (snoozeDuration > 0)
                    {
                        Scheduler.RegisterOneTimeEvent((int)SchedulerEventType.ODSnoozeTimer, DateTime.Now.AddMinutes(snoozeDuration));
                        _Logger.Info(string.Format("Event {0} registered successfully", SchedulerEventType.ODSnoozeTimer));
                    }
                    break;
            }
            return true;
        }

        /// <summary>
        /// Runs the handling on a thread-pool task so the scheduler's callback isn't blocked. A
        /// snooze expiry starts or resets a one-shot callback timer and unregisters the one-time
        /// event. A telemetry expiry sends the recorded LAD data.
        /// </summary>
        private async void Scheduler_EventExpiredAsync(object sender, PluginSchedulerEventArgs e)
        {
            await System.Threading.Tasks.Task.Run(() =>
            {
                _Logger.Info(string.Format("Event - {0}", e.ScheduledEvent.EventID));
                // The event ID is converted through its string form into an int so it can be
                // compared with the SchedulerEventType values.
                int eventId = Convert.ToInt32(e.ScheduledEvent.EventID.ToString());
                switch (eventId)
                {
                    case (int)SchedulerEventType.WALSnoozeTimer:
                        if (walSnoozeCallbackTimer != null)
                        {
                            // Reusing the existing timer resets its due time, so repeated expiries
                            // keep only one pending callback. A period of 0 makes it fire once,
                            // snoozeCallbackDelay milliseconds from now.
                            walSnoozeCallbackTimer.Change(snoozeCallbackDelay, 0);
                        }
                        else
                        {
                            // The timer is kept in a field so that a later expiry can reuse it
                            // through Change rather than creating a second timer; true is passed
                            // as the callback's state.
                            walSnoozeCallbackTimer = new System.Threading.Timer(WALSnoozeCallBack, true, snoozeCallbackDelay, 0);
                        }
                        // Unregistering after handling means a later snooze has to be registered
                        // again through TriggerSnoozeTimer.
                        Scheduler.UnregisterEvent((int)SchedulerEventType.WALSnoozeTimer);
                        break;

                    case (int)SchedulerEventType.ODSnoozeTimer:
                        if (odSnoozeCallbackTimer != null)
                        {
                            // Same reuse as the WAL timer: resetting the existing OD timer keeps
                            // at most one pending OD callback.
                            odSnoozeCallbackTimer.Change(snoozeCallbackDelay, 0);
                        }
                        else
                        {
                            odSnoozeCallbackTimer = new System.Threading.Timer(ODSnoozeCallBack, true, snoozeCallbackDelay, 0);
                        }
                        Scheduler.UnregisterEvent((int)SchedulerEventType.ODSnoozeTimer);
                        break;

                    //Telemetry Events
                    case (int)SchedulerEventType.LADTelemetryTimer:
                        // Telemetry is sent before the interval check, so it goes out on every
                        // expiry even when the schedule is about to change.
                        LADDimmedRecorder.SendToTelemetry();
                        var dayInterval = e.ScheduledEvent.DayInterval;
                        var configuredDayInterval = (int)Settings.Settings.LADTelemetryTimerInDays.Value;
                        // If the configured number of days differs from the interval this event
                        // was scheduled with, the LAD event is scheduled again through
                        // ScheduleLADevent.
                        if (dayInterval != configuredDayInterval)
                        {
                            LADDimmedRecorder.ScheduleLADevent();
                            break;
                        }
                        break;
                }
            });
        }
        #endregion Private Methods
    }
}
