/*
 * Validates and applies setting changes for a presence-sensing plugin. It drives a Windows service
 * through start, stop and restart, and switches privacy, lock and wake options on the shared
 * presence client. ValidateStateValue is the main path: it checks service availability and
 * platform rules, saves the privacy choice, calls ChangeServiceStates, and then either tears down
 * the container and listeners or reconfigures and restarts them; if the service can't be used,
 * DeActivatePlugin turns off State and the snooze. ValidateSnoozeValue starts or cancels a snooze
 * by switching the lock setting and the scheduler event, and SnoozeTimerCallback ends a snooze and
 * tells the UI through SendSnoozeExpirationToGui. The other validators allow child settings only
 * when their dependencies are available, looked up through DependencySettingMap and
 * SettingAvailable. IsServiceRecovered is shared state: it is cleared before a cold start and read
 * after the enable path.
 */
using Torritix.Asimov.Configuration;
using Torritix.Asimov.Logger;
using Torritix.Enterprise.Client.Framework.Contract;
using Torritix.Enterprise.Client.Framework.Contract.ClientAnnunciator;
using Torritix.Enterprise.Client.Framework.Contract.Privacy;
using Torritix.Enterprise.Client.Framework.Contract.ProximitySensor;
using Torritix.Enterprise.Client.Framework.Contract.Settings;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Constants;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Container;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Extensions;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Mapper;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Notifications.UwpNotifications;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.SensorHelper;
using Torritix.Enterprise.Client.Framework.Request;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Settings
{
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public static class SettingsHandler
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(SettingsHandler));

        /// <summary>
        /// Indicates whether the service was recovered and the handshake with the application is done.
        /// </summary>
        /// It is reset to false before the service is started and
        /// cleared again once a successful handshake has been logged.
        internal static bool IsServiceRecovered { get; set; } = false;

        /// <summary>
        /// Keys that callers pass to ValidateNBCPSettingChange. Each value needs an entry in
        /// DependencySettingMap, because the lookup there uses the indexer and throws
        /// KeyNotFoundException for a missing key.
        /// </summary>
        public enum DependencySettings
        {
            Network,
            LookAwayDetect,
            OnlookerDetection,
            LADNetworkNotification,
            ODNetworkNotification
        }

        /// <summary>
        /// Immutable record pairing the name that SettingAvailable checks with the text of the
        /// failure message. For example, DisplayName "Look Away Dim" and DisplayState "enabled"
        /// produce "Look Away Dim must be enabled for this setting to be available."
        /// </summary>
        private sealed class DependencySettingDisplayData
        {
            /// <summary>
            /// SettingAvailable treats "Network" specially; every other name is looked up as a
            /// plugin setting of the same name.
            /// </summary>
            public string SettingName { get; }

            public string DisplayName { get; }

            public string DisplayState { get; }

            public DependencySettingDisplayData(string settingName, string displayName, string displayState)
            {
                SettingName = settingName;
                DisplayName = displayName;
                DisplayState = displayState;
            }
        }

        /// <summary>
        /// Both notification keys share the same display text, so a failure for either one gives
        /// the same message. The order of the checks follows the caller's list, not this
        /// dictionary.
        /// </summary>
        private static Dictionary<DependencySettings, DependencySettingDisplayData>
            DependencySettingMap { get; } =
                new Dictionary<DependencySettings, DependencySettingDisplayData>
                {
                    { DependencySettings.Network, new DependencySettingDisplayData("Network", "The Network Plugin", "enabled") },
                    { DependencySettings.LookAwayDetect, new DependencySettingDisplayData("LookAwayDetect", "Look Away Dim", "enabled") },
                    { DependencySettings.OnlookerDetection, new DependencySettingDisplayData("OnlookerDetection", "Onlooker Detection", "enabled") },
                    { DependencySettings.LADNetworkNotification, new DependencySettingDisplayData("LADNetworkNotification", "Network Based Privacy preferences", "on") },
                    { DependencySettings.ODNetworkNotification, new DependencySettingDisplayData("ODNetworkNotification", "Network Based Privacy preferences", "on") }
                };

        /// <summary>
        /// Receives the intimation that the plugin is to be disabled/enabled.
        /// </summary>
        /// <param name="value"></param>
        public static Result ValidateStateValue(bool value)
        {
            // Conditions added to show that the action is triggered from Tray icon (internal)
            // or from external application.
            string requester = "internal";

            ExternalRequestContext exContext;
            // IsExternal reports whether the current call came from an outside client; exContext
            // is read only in that case, to label the requester in the log.
            if (RequestContext.IsExternal(out exContext))
            {
                // Name and version are joined only when a name is present; for example, name "App"
                // and version "2.1" log as "App 2.1". An external call with no name logs as
                // "unknown".
                requester = !string.IsNullOrEmpty(exContext?.ClientInfo?.Name) ?
                    $"{exContext?.ClientInfo?.Name} {exContext?.ClientInfo?.Version}" :
                    "unknown";
            }

            _Logger.Info($"Entering ValidateStateValue with change value as: {value}, requested from {requester}");

            // Any exception below becomes a PresenceDetectionSetOptionsError result. That path
            // does not call DeActivatePlugin, so State keeps whatever value it had when the
            // exception was thrown.
            try
            {
                //Proceed only if the service is available
                if (ProximitySensorConfiguration.WindowsServiceManager.IsServiceAvailable())
                {
                    // A network monitor platform without an internal sensor can't change the state
                    // unless the state was set through the application.
                    _Logger.Info($"Current State value: {Settings.State.Value}");
                    // A network monitor platform with no sensor category is rejected unless the
                    // state was set through the application. The check comes before the comparison
                    // with the current state, so even a request that changes nothing fails here.
                    if (PersistentSettings.PlatformType == PlatformType.NetworkMonitor &&
                        PersistentSettings.SensoryCategory == SensorCategory.None &&
                        !PersistentSettings.IsStateSetThroughApplication)
                    {
                        return FailCodeMapper.ServiceFailResult(PersistentSettings.ServiceType,
                            ChangeResultFailReason.PresenceDetectionHasNoInternalSensor);
                    }

                    // Nothing to change when the requested value equals the current state.
                    // Added IsServiceRunning() check so we don't return Success for "not 'value'" if the service is still running.
                    if (value.Equals((bool)Settings.State.Value) &&
                        (value || !ProximitySensorConfiguration.WindowsServiceManager.IsServiceRunning()))
                    {
                        // Reached when value equals the stored State and either value is true, or
                        // value is false and the service is not running. Example: State false,
                        // request false, service still running gives no early return, so the code
                        // goes on and stops the service.
                        return SettingsChangeResult.Success();
                    }

                    // Disable path: the privacy flag is saved (for HumanPresenceDetection only)
                    // and then switched off on the client, both before ChangeServiceStates stops
                    // the service.
                    if (!value)
                    {
                        //Check for hardware IR which is used for Screen lock as well
                        if (PersistentSettings.InternalSensorType == SensorType.HumanPresenceDetection)
                        {
                            //Store the current privacy setting so that it can be restored when the feature is enabled.
                            PersistentSettings.PrivacyEnabled = (
                                ProximitySensorConfiguration.HumanPresenceClient.ApplicationSettings.GetPrivacyEnabled()
                                    ? SettingsValueType.SetToTrue
                                    : SettingsValueType.SetToFalse);
                            // The saved PrivacyEnabled is flushed right away, before the service
                            // is touched. The enable branch later reads it to decide whether to
                            // turn privacy back on.
                            ConfigManager.Flush(typeof(PersistentSettings));
                        }

                        _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Attempting to enable the privacy.");
                        // This call runs for every sensor type on disable. If the later stop fails
                        // on an infrared sensor, privacy is switched back on near the end of this
                        // method.
                        ProximitySensorConfiguration.HumanPresenceClient.ApplicationSettings.SetPrivacyEnabled(false);
                    }

                    // ChangeServiceStates returns true only when a start, restart or stop really
                    // happened and succeeded. A no-op, or any failure, returns false and falls
                    // through to the "not changed" result at the end.
                    if (ChangeServiceStates(value))
                    {
                        _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Attempting to change the setting State with {value} succeeded.");

                        // The user's choice is recorded only on devices with no internal sensor
                        // type.
                        if (PersistentSettings.InternalSensorType == SensorType.None)
                        {
                            PersistentSettings.PluginStateUserselection = value ? SettingsValueType.SetToTrue : SettingsValueType.SetToFalse;
                        }

                        //Disable external methods.
                        if (!value)
                        {
                            // Teardown order on disable: turn off the external ToF sensor, dispose
                            // the container, close the monitor listener, then report success.
                            // Configure and the status check are skipped on this path.
                            ExternalSensors.DisableExternalToFSensor();
                            ProximitySensorConfiguration.DisposeContainer();
                            MonitorEventsListener.CloseEventListener();
                            return SettingsChangeResult.Success();
                        }

                        // Configure runs before the service status is read, so it runs even when
                        // the service later turns out not to be running and the plugin is
                        // deactivated.
                        ProximitySensorConfiguration.Configure();

                        // Added the below if clause as the service is taking about 1.5s to start in NMON laptops.
                        if (PersistentSettings.PlatformType == PlatformType.NetworkMonitor)
                        {
                            // A fixed 2000 ms pause lets the service reach Running on network
                            // monitor platforms. Other platforms read the status at once; only a
                            // cold start in ChangeServiceStates adds its own 1000 ms wait.
                            System.Threading.Thread.Sleep(2000);
                        }

                        ServiceControllerStatus serviceStatus =
                            ProximitySensorConfiguration.WindowsServiceManager.GetCurrentServiceStatus();
                        _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Service status is returned as {serviceStatus}");

                        if (serviceStatus == ServiceControllerStatus.Running)
                        {
                            _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Service is in running state as the status is returned as {serviceStatus}");
                            // After a cold start this flag was cleared just before StartService,
                            // so it is true here only if it was set during the waits that
                            // followed. It only changes which message is logged; the flow
                            // continues either way, and the flag is cleared for the next start.
                            if (SettingsHandler.IsServiceRecovered)
                            {
                                _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Service is ready as the listener event is received and the handshake is successful.");
                                SettingsHandler.IsServiceRecovered = false;
                            }
                            else
                                _Logger.Error("Service is not ready of recovered to create a handshake with application.");

                            // re-read config values out and save them again in case the service provides new user settings
                            Plugin<ProximitySensor>.Instance.RetainUserOrDefaultSettings();

                            // Infrared sensors always get privacy turned back on.
                            // HumanPresenceDetection gets it back only when PrivacyEnabled was
                            // saved as SetToTrue during the last disable, so a user who had
                            // privacy off keeps it off.
                            if (PersistentSettings.InternalSensorType == SensorType.InfraredSensor)
                            {
                                ProximitySensorConfiguration.HumanPresenceClient.ApplicationSettings.SetPrivacyEnabled(true);
                            }

                            //Re-enable the setting only if it's enabled before.
                            else if (PersistentSettings.InternalSensorType == SensorType.HumanPresenceDetection &&
                                     PersistentSettings.PrivacyEnabled == SettingsValueType.SetToTrue)
                            {
                                _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Attempting to disable the privacy.");
                                ProximitySensorConfiguration.HumanPresenceClient.ApplicationSettings.SetPrivacyEnabled(true);
                            }

                            // For sensors with screen lock support, the external FS sensor follows the wake setting.
                            if (PersistentSettings.SensoryCategory == SensorCategory.External ||
                                PersistentSettings.SensoryCategory == SensorCategory.Hybrid)
                            {
                                // External and Hybrid categories only: the ToF sensor follows the
                                // wake setting. For example, with wake off the sensor is disabled
                                // even though the feature is being enabled.
                                if (ProximitySensorConfiguration.HumanPresenceClient.WakeSettings.GetIsEnabled())
                                    ExternalSensors.EnableExternalToFSensor();
                                else
                                    ExternalSensors.DisableExternalToFSensor();
                            }

                            // This runs as a thread-pool task that is not awaited. Success is
                            // returned and the listener is started without waiting for it, and an
                            // exception inside the task does not reach this method's catch.
                            Task.Run(() => ExternalSensors.HandleEnableWithExternalMonitor());
                            MonitorEventsListener.StartEventListener();
                            return SettingsChangeResult.Success();
                        }

                        // ChangeServiceStates succeeded but the service is not Running. The plugin
                        // is deactivated (State false, snooze off) and the failure carries the
                        // service's full name.
                        _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - {Plugin<ProximitySensor>.Instance.ServiceFullName} is not running.");
                        //Disable plugin if the service was unable to start.
                        DeActivatePlugin($"Service is not in running state. Current status of service: {serviceStatus}");
                        return FailCodeMapper.ServiceFailResult(PersistentSettings.ServiceType,
                        ChangeResultFailReason.PresenceDetectionOperationFailed,
                        new DisplayableValue<string>($"{Plugin<ProximitySensor>.Instance.ServiceFullName} is not running when feature state is attempted to be enabled."));
                    }

                    // Reached when ChangeServiceStates returned false. For a failed disable on an
                    // infrared sensor, privacy is turned back on because it was switched off at
                    // the start of the disable path.
                    if (!value &&
                        PersistentSettings.InternalSensorType == SensorType.InfraredSensor)
                    {
                        ProximitySensorConfiguration.HumanPresenceClient.ApplicationSettings.SetPrivacyEnabled(true);
                    }

                    _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Feature state change value: {value} not changed.");
                    // No DeActivatePlugin here, so State keeps its stored value after a no-op or a
                    // failed start or stop.
                    return FailCodeMapper.ServiceFailResult(PersistentSettings.ServiceType,
                        ChangeResultFailReason.PresenceDetectionOperationFailed,
                        new DisplayableValue<string>($"{Plugin<ProximitySensor>.Instance.ServiceFullName} is not running when feature state is attempted to be enabled."));
                }
            }
            catch (Exception ex)
            {
                _Logger.Error("Some error occurred while attempting to change the state values.", ex);
                return FailCodeMapper.ServiceFailResult(PersistentSettings.ServiceType,
                    ChangeResultFailReason.PresenceDetectionSetOptionsError);
            }

            // Reached only when IsServiceAvailable returned false. State is forced off and the
            // snooze reset before ServiceUnavailable is returned.
            DeActivatePlugin("Service is unavailable.");
            return FailCodeMapper.ServiceFailResult(PersistentSettings.ServiceType,
                    ChangeResultFailReason.ServiceUnavailable);
        }

        /// <summary>
        /// Receives the snooze value from the UI and appropriately handles the snooze value
        /// </summary>
        /// <param name="value"></param>
        public static Result ValidateSnoozeValue(int value)
        {
            // The service must exist and be Running; otherwise the result is ServiceUnavailable or
            // ServiceStopped. Any value other than SnoozeTimerOff starts a snooze, which disables
            // the lock and schedules the timer. SnoozeTimerOff cancels a snooze, which removes the
            // scheduled event and enables the lock again.
            if (ProximitySensorConfiguration.WindowsServiceManager.IsServiceAvailable())
            {
                if (ProximitySensorConfiguration.WindowsServiceManager.GetCurrentServiceStatus() ==
                    ServiceControllerStatus.Running)
                {
                    // SnoozeTimerOff is the only value that means cancel; every other integer,
                    // including negative ones, is treated as a snooze request.
                    if (value != (int)SnoozeTimers.SnoozeTimerOff)
                    {
                        // A snooze can start only while walk-away lock is enabled. Starting one
                        // turns the lock off, so a second request during an active snooze fails
                        // here.
                        if (ProximitySensorConfiguration.HumanPresenceClient.LockSettings.GetIsEnabled())
                        {
                            _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Lock Timer Value changing to {value}");

                            //In case the snooze is on, the event should be stopped.
                            ProximitySensorConfiguration.HumanPresenceClient.LockSettings.SetIsEnabled(false);
                            // The value is passed on unchanged; TriggerSnoozeTimer decides what
                            // duration it stands for.
                            Plugin<ProximitySensor>.Instance.TriggerSnoozeTimer(SchedulerEventType.WALSnoozeTimer,
                                value);
                        }
                        else
                        {
                            _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Snooze Timer not changed as it is already set and/or Walk Away Lock value is false.");
                            return SettingsChangeResult.Fail(FailCode.InvalidValue,
                                new DisplayableValue<string>("Presence Detection Snooze Timer not changed as it is already set and/or Walk Away Lock value is false."));
                        }
                    }
                    else
                    {
                        // At this point value is SnoozeTimerOff, so the test asks whether the
                        // stored SnoozeTimer is already off; cancelling when nothing is snoozed is
                        // rejected.
                        if (value.Equals((int)Settings.SnoozeTimer.Value))
                        {
                            _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} -  Snooze Timer not changed as it is already set and/or Walk Away Lock value is false.");
                            return SettingsChangeResult.Fail(FailCode.InvalidValue,
                                new DisplayableValue<string>("Presence Detection Snooze Timer not changed as it is already set and/or Walk Away Lock value is false."));
                        }

                        //Unregister the existing scheduler which ensures that the application is obeying the Snooze Time until the day of snooze.
                        Plugin<ProximitySensor>.Instance.Scheduler.UnregisterEvent((int)SchedulerEventType.WALSnoozeTimer);
                        //In case the snooze stop triggered, then enable the event
                        _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Lock Timer Value changing to {value}");
                        // The pending WALSnoozeTimer event is removed first, then the lock is
                        // enabled again.
                        ProximitySensorConfiguration.HumanPresenceClient.LockSettings.SetIsEnabled(true);
                        // The UWP annunciator is told about the lock change only when the client
                        // application name equals the plugin's own app name.
                        if (ProximitySensor.ClientApplicationName.Equals(Plugin<ProximitySensor>.Instance.MyTorritixAppName))
                        {
                            UwpClientNotifier.NotifyUwpClientAnnunciator("LockSettingsIsEnabled");
                        }
                    }
                }
                else
                {
                    return FailCodeMapper.ServiceFailResult(PersistentSettings.ServiceType,
                        ChangeResultFailReason.ServiceStopped);
                }
            }
            else
            {
                return FailCodeMapper.ServiceFailResult(PersistentSettings.ServiceType,
                       ChangeResultFailReason.ServiceUnavailable);
            }
            // Both start and cancel end here. This method does not write the SnoozeTimer setting
            // itself.
            return SettingsChangeResult.Success();
        }

        /// <summary>
        /// Provides the validation for 'Walk away mute'
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static Result ValidateWalkAwayMuteChange(bool value)
        {
            // Walk-away mute may change only while the plugin State is true; the requested value
            // itself is not checked.
            if (!Settings.State.Value)
            {
                return SettingsChangeResult.Fail((FailCode)FailureCode.PluginStateDisabled);
            }
            return SettingsChangeResult.Success();
        }

        public static Result ValidateODChildSettingChange(object value)
        {
            // Every OD child setting is rejected while the user has onlooker detection turned off.
            if (PersistentSettings.IsOnlookerEnabledByUser == false)
            {
                return SettingsChangeResult.Fail(FailCode.Failed, new DisplayableValue<string>("Cannot change setting when Onlooker Detection is false"));
            }
            else if (value.ToString().ToUpperInvariant() == ODScreenEffect.SafeScreen.ToString().ToUpperInvariant())
            {
                // Reached only for the SafeScreen effect. It is matched by comparing
                // value.ToString() with the enum name in upper invariant case, so "safescreen"
                // also matches, and all other values pass. A null value throws before this point,
                // outside the try.
                try
                {
                    //check whether the set safe screen is present in the device or not
                    var privacy = Plugin<ProximitySensor>.Instance.CommandRouter.Get<IPrivacy>();
                    // IPrivacy comes from the command router. An exception from the lookup or from
                    // this call becomes a Failed result instead of propagating.
                    bool isSafeScreenSupported = privacy.IsSetSafeScreenSupported();
                    _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Set Safe screen supported on the device: {isSafeScreenSupported}.");
                    if (!isSafeScreenSupported)
                    {
                        return SettingsChangeResult.Fail(FailCode.Failed, new DisplayableValue<string>("Cannot enable OD SafeScreen screen effect when BIOS parameter is not equal to 'Enabled'"));
                    }
                }
                catch (Exception ex)
                {
                    _Logger.Error($"Some error occurred while fetching IsSetSafeScreenSupported() from IPrivacy plugin.", ex);
                    return SettingsChangeResult.Fail(FailCode.Failed, new DisplayableValue<string>("Some error occurred while trying to enable OD SafeScreen screen effect when BIOS parameter is not equal to 'Enabled'"));
                }
            }
            return SettingsChangeResult.Success();
        }

        public static Result ValidateNBCPSettingChange(object value, List<DependencySettings> dependencySettings)
        {
            // Dependencies are checked lazily in list order, and the first unavailable one decides
            // the message. An empty list passes, and a key missing from the map throws.
            var unavailableSetting = dependencySettings.Select(setting => DependencySettingMap[setting])
            .FirstOrDefault(setting => !SettingAvailable(setting.SettingName));

            if (unavailableSetting != null)
            {
                // Example: an unavailable LADNetworkNotification gives "Network Based Privacy
                // preferences must be on for this setting to be available."
                return SettingsChangeResult.Fail(FailCode.Failed, new DisplayableValue<string>(unavailableSetting.DisplayName + " must be " + unavailableSetting.DisplayState + " for this setting to be available."));
            }

            return SettingsChangeResult.Success();
        }

        /// <summary>
        /// Method to stop the service properly before restart.
        /// Custom methods has been added since the ServceController methods have a
        /// timeout of 30s irrespective of what is configured.
        /// </summary>
        /// <returns></returns>
        private static bool ChangeServiceStates(bool settingsPluginState)
        {
            // A true argument brings the service up. The result is true only when the service ends
            // up started; a no-op or any failure returns false.
            if (settingsPluginState)
            {
                if (ProximitySensorConfiguration.WindowsServiceManager.GetCurrentServiceStatus() == ServiceControllerStatus.Stopped)
                {
                    // A stopped service that is disabled is enabled first, because Windows won't
                    // start a disabled service.
                    if (ProximitySensorConfiguration.WindowsServiceManager.IsServiceDisabled())
                    {
                        ProximitySensorConfiguration.WindowsServiceManager.EnableService();
                    }

                    try
                    {
                        // Cleared before the start, so a true value seen later in
                        // ValidateStateValue was set after this start began.
                        SettingsHandler.IsServiceRecovered = false;
                        var startTask = ProximitySensorConfiguration.WindowsServiceManager.StartService();

                        //Wait till the task is complete.
                        startTask.Wait();

                        //Waiting for a second in addition to ensure that the service gets enough time to start.
                        System.Threading.Thread.Sleep(1000);

                        _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Action Task Status: {startTask.Status}");
                        // The task finishing is not taken as proof: after the extra 1000 ms the
                        // service must also report running.
                        if (startTask.IsCompleted && startTask.Status == TaskStatus.RanToCompletion)
                        {
                            _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Current Service Name: " + ProximitySensorConfiguration.WindowsServiceManager.ServiceController.ServiceName);
                            _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Current Service Status: {ProximitySensorConfiguration.WindowsServiceManager.ServiceController.Status}");
                            if (ProximitySensorConfiguration.WindowsServiceManager.IsServiceRunning())
                            {
                                _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - {Plugin<ProximitySensor>.Instance.ServiceFullName} is started.");
                                return true;
                            }

                            _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - {Plugin<ProximitySensor>.Instance.ServiceFullName} is not started.");
                            return false;
                        }

                        _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Task status faulted or cancelled when attempting to stop {Plugin<ProximitySensor>.Instance.ServiceFullName}");
                        return false;
                    }
                    catch (System.ServiceProcess.TimeoutException ex)
                    {
                        // This catch takes a TimeoutException only when StartService throws it
                        // directly. One thrown inside the task reaches Wait wrapped in
                        // AggregateException and goes to the general catch below.
                        _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Timeout exception occurred while attempting to perform this operation. Please restart DO service.", ex);
                        return false;
                    }
                    catch (Exception ex)
                    {
                        _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Some error occurred when starting the {Plugin<ProximitySensor>.Instance.ServiceFullName}.", ex);
                        return false;
                    }
                }

                // The service is not Stopped (for example running or starting) and the stored
                // State is false, so it is restarted: stop, then start.
                if (!Settings.State.GetValue())
                {
                    var stopTask = ProximitySensorConfiguration.WindowsServiceManager.StopService();

                    // The status is checked before Wait so that a task already faulted or
                    // cancelled returns false. Otherwise Wait would throw AggregateException, and
                    // because this branch has no try, it would reach ValidateStateValue's catch.
                    if (stopTask.Status == TaskStatus.Faulted || stopTask.Status == TaskStatus.Canceled)
                    {
                        _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Task status faulted or cancelled when attempting to stop {Plugin<ProximitySensor>.Instance.ServiceFullName}");
                        return false;
                    }

                    stopTask.Wait();

                    if (stopTask.Status == TaskStatus.RanToCompletion)
                    {
                        _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - {Plugin<ProximitySensor>.Instance.ServiceFullName} is stopped.");
                    }
                    else
                    {
                        //If the task has not ran to completion, then it failed/cancelled/faulted.
                        _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - {Plugin<ProximitySensor>.Instance.ServiceFullName} is not stopped.");
                        return false;
                    }

                    // The restart path has no extra sleep; the caller reads the status right away,
                    // except for the 2000 ms pause on network monitor platforms.
                    var startTask = ProximitySensorConfiguration.WindowsServiceManager.StartService();

                    if (startTask.Status == TaskStatus.Faulted || startTask.Status == TaskStatus.Canceled)
                    {
                        _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Task status faulted or cancelled when attempting to start {Plugin<ProximitySensor>.Instance.ServiceFullName}.");
                        return false;
                    }

                    startTask.Wait();

                    if (startTask.Status == TaskStatus.RanToCompletion)
                    {
                        _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - {Plugin<ProximitySensor>.Instance.ServiceFullName} is started.");
                        return true;
                    }

                    _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - {Plugin<ProximitySensor>.Instance.ServiceFullName} is stopped.");
                    return false;
                }

                // The service is not Stopped and State is already true, so nothing is done; false
                // makes the caller report "not changed".
                _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Service is already running. No action would be performed on changing the state.");
                return false;
            }

            // A false argument brings the service down. Only a running service is stopped; one
            // that is already stopped or disabled returns false.
            if (ProximitySensorConfiguration.WindowsServiceManager.IsServiceRunning())
            {
                var stopTask = ProximitySensorConfiguration.WindowsServiceManager.StopService();

                // As in the restart path, a task that has already failed returns false instead of
                // being waited on.
                if (stopTask.Status == TaskStatus.Faulted || stopTask.Status == TaskStatus.Canceled)
                {
                    _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Task status faulted or cancelled when attempting to stop {Plugin<ProximitySensor>.Instance.ServiceFullName}.");
                    return false;
                }

                stopTask.Wait();

                if (stopTask.Status == TaskStatus.RanToCompletion)
                {
                    _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - {Plugin<ProximitySensor>.Instance.ServiceFullName} is stopped.");
                }
                else
                {
                    _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - {Plugin<ProximitySensor>.Instance.ServiceFullName} is not stopped.");
                    return false;
                }

                // True only after the stop task ran to completion.
                return true;
            }

            _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Service is already stopped or disabled. No action would be performed on changing the state.");
            return false;
        }

        private static void DeActivatePlugin(string reason)
        {
            // The logged ProximityPluginState is read before SnoozeTimer and State are reset
            // below, in that order.
            _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - {reason}. Plugin state is updated to {Plugin<ProximitySensor>.Instance.ProximityPluginState}.");

            Settings.SnoozeTimer.SetValue((int)SnoozeTimers.SnoozeTimerOff);
            Settings.State.Value = false;
        }

        internal static void SnoozeTimerCallback(object state)
        {
            _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Disabling SnoozeTimer.");
            // The current value is captured before it is reset, so the UI message can carry both
            // old and new values; for example, 30 becomes SnoozeTimerOff.
            var snoozeTimerValue = (int)Settings.SnoozeTimer.Value;
            Settings.SnoozeTimer.SetValue((int)SnoozeTimers.SnoozeTimerOff);
            SendSnoozeExpirationToGui(snoozeTimerValue);
            _Logger.Info($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Toast notification is sent to UI on snooze expired.");
        }

        private static void SendSnoozeExpirationToGui(int snoozeTimerValue)
        {
            try
            {
                // One ChangedSettings entry for "IProximitySensor.SnoozeTimer" holds the old
                // number and SnoozeTimerOff.ToString(), which is the enum member's name, not its
                // number.
                var settingsChangedMessage = new SettingsChangedMessage(
                        typeof(IProximitySensor),
                        new List<ChangedSettings>()
                        {
                            new ChangedSettings(new SettingsName("IProximitySensor.SnoozeTimer"),
                        snoozeTimerValue.ToString(), SnoozeTimers.SnoozeTimerOff.ToString())
                        });

                // Each outcome only produces a log line: nothing is retried or returned, and
                // result values not listed in the switch are ignored.
                var result = Plugin<ProximitySensor>.Instance.clientAnnunciator.SendMessage(settingsChangedMessage);
                switch (result)
                {
                    case SendMessageResult.OK:
                        _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Message is sent to UI about the expiration of snooze timer.");
                        break;
                    case SendMessageResult.NoMessageListeners:
                        _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - No message is sent to UI as there are no active listeners.");
                        break;
                    case SendMessageResult.TransmissionFailure:
                        _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - No message is sent to UI as a failure occurred when trying to communicate to client.");
                        break;
                    case SendMessageResult.DispatchFailure:
                        _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - No message is sent to UI as failed to dispatch by client.");
                        break;
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so a failed send does not throw out of
                // the timer callback.
                _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Exception occurred in SendSnoozeExpirationToGui() method.", ex);
            }
        }

        private static bool SettingAvailable(string name)
        {
            // "Network" in any letter case maps to IsNBCPAvailable instead of a plugin setting
            // lookup.
            if (name.Equals("Network", StringComparison.OrdinalIgnoreCase))
            {
                return Plugin<ProximitySensor>.Instance.IsNBCPAvailable;
            }

            var setting = Plugin<ProximitySensor>.Instance.PluginSettings.GetItem(new SettingsName(name));
            // A setting counts as available only when it is not locked and its invariant value
            // converts to true. For example, a locked setting whose value is true is still
            // unavailable.
            if (setting.Metadata.IsLocked || !Convert.ToBoolean(setting.Value.Invariant))
            {
                return false;
            }

            return true;
        }
    }
}
