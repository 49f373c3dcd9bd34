/*
 * Runs plugin activation in a fixed order. It defers until a user console session exists, wires
 * scheduler and settings handlers, checks platform prerequisites and configures the container. It
 * then drives the external Windows service into the state that matches the State setting, and
 * applies privacy, first-launch and upgrade options through the human presence client. Early
 * returns record a fail code or a plugin state, and some of them detach the settings handlers
 * again. Once the service part succeeds, it adjusts HID commands, camera and monitor settings and
 * snooze state, and on ADL it starts background work for the screen-effect options.
 */
using Torritix.Asimov.Configuration;
using Torritix.Asimov.Logger;
using Torritix.Enterprise.Client.Framework.Contract;
using Torritix.Enterprise.Client.Framework.Contract.ClientAnnunciator;
using Torritix.Enterprise.Client.Framework.Contract.Common;
using Torritix.Enterprise.Client.Framework.Contract.Network;
using Torritix.Enterprise.Client.Framework.Contract.Privacy;
using Torritix.Enterprise.Client.Framework.Contract.ProximitySensor;
using Torritix.Enterprise.Client.Framework.Contract.Settings;
using Torritix.Enterprise.Client.Framework.Contract.Toast;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Constants;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Container;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Extensions;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Library;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Library.LogonUser;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Mapper;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Notifications.LookAwayDetection;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Notifications.OnLookerDetection;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.SensorHelper;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Settings;
using Torritix.Enterprise.Client.Framework.Scheduler;
using Torritix.Enterprise.Client.Framework.Settings;
using ContextSensingClient;
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using static Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Library.SettingsWrapper;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor
{
    /// <summary>
    /// ProximitySensor plugin
    /// 
    ///  Description:
    ///  
    ///  This partial class contains the OnActivating method.
    /// </summary>
    public sealed partial class ProximitySensor : Plugin<ProximitySensor>, IProximitySensor
    {
        #region Events

        /// <summary>
        /// OnActivating method
        /// 
        /// Description:
        /// this function is called when the plugin begins activating.
        /// 
        /// Parameters - none
        /// 
        /// Returns - none
        /// </summary>
        void OnActivating()
        {
            #region LogonEvent for Framework
            // With no active user console session, nothing else in activation runs. The scheduler,
            // settings handlers, service control and plugin state all stay as they were. The only
            // effects are attaching LogonUser_EventOccurred and recording ServiceStartFailed.
            // Anything that happens at logon is left to that handler.
            if (!LogonUser.HasActiveUserConsole())
            {
                _Logger.Warn($"{PluginIdentity} - No active logon user. listen to logon event");
                LogonUser.EventOccurred += LogonUser_EventOccurred;
                //update failcode to ServiceStartFailed
                FailCodeMapper.ServiceFailCode(PersistentSettings.ServiceType, FailReason.ServiceStartFailed);
                // This return comes before the driver and service checks, so ProximityPluginState
                // is not changed on this path. Only the fail code reflects the deferred start.
                return;
            }
            #endregion

            // Removing the handler before adding it leaves one Scheduler_EventExpiredAsync
            // subscription, even when OnActivating runs more than once. For a standard event,
            // removing a handler that was never attached does nothing.
            Scheduler.EventExpired -= Scheduler_EventExpiredAsync;
            Scheduler.EventExpired += Scheduler_EventExpiredAsync;

            // Only the two vision-based sensor types get the LookAway telemetry timer. The
            // registration check keeps a second timer from being scheduled when one already exists
            // under the LADTelemetryTimer id.
            if (PersistentSettings.InternalSensorType == SensorType.VisionSensor
                || PersistentSettings.InternalSensorType == SensorType.TofAndVisionSensor)
            {
                //Is "LookAwayDetection" event alreay scheduled
                //in scheduller during framework start
                if (!IsSchedulerEventRegistered((int)SchedulerEventType.LADTelemetryTimer))
                {
                    LADDimmedRecorder.ScheduleLADevent();
                }
            }

            //Checks if DPeM application is Installed
            DPeMExtensions.IsDPeMInstalled();

            // Initialize framework plugins
            clientAnnunciator = CommandRouter.Get<IClientAnnunciator>();
            // These router lookups come before the driver check. So clientAnnunciator and
            // networkPlugin are set even when activation stops at the next return.
            networkPlugin = CommandRouter.Get<INetwork>();

            // Controll for DTT Driver
            if (Platform == PlatformType.TigerLake && !PnPEntityExtensions.IsDTTDriverInstalled())
            {
                // On TigerLake without the DTT driver, activation stops before configuration and
                // before any settings handlers are attached.
                ProximityPluginState = PluginStateInfo.SoftDependencyFailure(DependencyFailCode.DTTDriverMissing);

                // ProximityPluginState was assigned just above, so the log shows the
                // soft-dependency failure state. Configure has not run and no settings handlers
                // are attached on this path.
                _Logger.Info(string.Format("{0} - DTT Driver is unavailable. Plugin state is updated to {1}.",
                    PluginIdentity, ProximityPluginState.State));
                return;
            }

            // Configure Container, Settings
            ProximitySensorConfiguration.Configure();

            // Each remove-then-add pair leaves one subscription per handler, whatever earlier
            // activations did. The handlers are attached before the service checks. The
            // not-running and service-unavailable branches below remove them again. The failed
            // start and stop paths return without removing them.
            PluginSettings.ValueChanging -= PluginSettings_ValueChanging;
            PluginSettings.ValueChanging += PluginSettings_ValueChanging;
            PluginSettings.ValueChanged -= PluginSettings_ValueChanged;
            PluginSettings.ValueChanged += PluginSettings_ValueChanged;
            PluginSettings.MetadataChanging -= PluginSettings_MetadataChanging;
            PluginSettings.MetadataChanged -= PluginSettings_MetadataChanged;
            PluginSettings.MetadataChanging += PluginSettings_MetadataChanging;
            PluginSettings.MetadataChanged += PluginSettings_MetadataChanged;

            // This clears the flag before any settings work. The only place this method sets it to
            // true is the brief window around the State write for TofSensor on ADL further down.
            PersistentSettings.IsStateSetThroughApplication = false;

            // Everything that touches the service or the human presence client sits inside this
            // branch. When the service is not available, the else at the end records
            // ServiceUnavailable, detaches the settings handlers and returns.
            if (ProximitySensorConfiguration.WindowsServiceManager.IsServiceAvailable())
            {
                // Ensuring that Intel DO Service startup type is set to manual
                if (GetIntelServiceStartupType() != ServiceStartMode.Manual)
                {
                    // The result of changing the start mode is only logged. Activation goes on
                    // with the service checks whether the change worked or not.
                    if (!ProximitySensorConfiguration.WindowsServiceManager.SetServiceStartMode(ServiceStartMode.Manual))
                        _Logger.Info($"{PluginIdentity} - Failure occurred while changing Intel Service startup from automatic to manual.");
                    else
                        _Logger.Info($"{PluginIdentity} - Changing Intel Service startup from automatic to manual is successful.");

                }

                // This logs State before the external-sensor steps run, so the logged value is the
                // one the enabled or disabled decision below is based on.
                _Logger.Info(string.Format("{0} - State value: {1}.", PluginIdentity, Settings.Settings.State.Value));

                // IsExternalSensorActive is reset to false before RegisterForExternalSensor and
                // RestoreCameraBasedFeatures_OnRestart run, so those calls start from an inactive
                // value on every activation.
                PersistentSettings.IsExternalSensorActive = false;

                // Register for external sensors if state is set to enabled
                ExternalSensors.RegisterForExternalSensor();

                // Restore Camera based features on restart
                ExternalSensors.RestoreCameraBasedFeatures_OnRestart();

                // If state is disabled
                if (Settings.Settings.State.Value == false)
                {
                    // Verifying if service is not stopped before attempting to stop it.
                    if (ProximitySensorConfiguration.WindowsServiceManager.GetCurrentServiceStatus() != ServiceControllerStatus.Stopped)
                    {
                        // Disabled path: a service in any status other than Stopped is stopped
                        // first. After that, or when it was already stopped, the snooze timer is
                        // turned off, the state becomes Busy and the container is disposed.
                        _Logger.Info($"{PluginIdentity} - Attempting to stop the service as the current service status is not stopped.");
                        // Attempting to stop service if it is running
                        try
                        {
                            // StopService runs on a separate task that is never waited on. An
                            // exception thrown inside StopService faults the task and is handled
                            // by the else branch below, not by the catch blocks. The catch blocks
                            // only see exceptions raised on this thread.
                            Task stopTask = Task.Factory.StartNew(() =>
                                                                ProximitySensorConfiguration.WindowsServiceManager.StopService()
                                                              );
                            // The calling thread always sleeps the full 5 seconds, even when the
                            // stop finishes sooner. If the stop takes longer, IsCompleted is still
                            // false here, ServiceStopFailed is recorded and the task keeps running
                            // in the background.
                            Task.Delay(TimeSpan.FromSeconds(5)).Wait();
                            if (stopTask.IsCompleted && stopTask.Status == TaskStatus.RanToCompletion)
                            {
                                // A stop task that completed is checked again through
                                // IsServiceRunning. If the service still reports running, the
                                // method returns with ServiceStopFailed. The container and the
                                // settings handlers are left as they are.
                                if (!ProximitySensorConfiguration.WindowsServiceManager.IsServiceRunning())
                                {
                                    _Logger.Info($"{PluginIdentity} - {ServiceFullName} is stopped.");
                                }
                                else
                                {
                                    _Logger.Error($"{PluginIdentity} - {ServiceFullName} is not stopped.");
                                    // update failcode to ServiceStopFailed
                                    FailCodeMapper.ServiceFailCode(PersistentSettings.ServiceType, FailReason.ServiceStopFailed);

                                    return;
                                }
                            }
                            else
                            {
                                // A task that is still running, faulted or cancelled after 5
                                // seconds all end here with the same fail code.
                                _Logger.Error($"{PluginIdentity} - Task status faulted or cancelled when attempting to stop {ServiceFullName}");
                                // update failcode to ServiceStopFailed
                                FailCodeMapper.ServiceFailCode(PersistentSettings.ServiceType, FailReason.ServiceStopFailed);

                                return;
                            }
                        }
                        catch (System.ServiceProcess.TimeoutException tEx)
                        {
                            // Each failure in the stop sequence records ServiceStopFailed and
                            // returns. The plugin state is not changed and the container is not
                            // disposed on these paths.
                            _Logger.Error($"{PluginIdentity} - Timeout exception occurred while attempting to perform this operation. Please restart DO service", tEx);
                            // update failcode to ServiceStopFailed
                            FailCodeMapper.ServiceFailCode(PersistentSettings.ServiceType, FailReason.ServiceStopFailed);

                            return;
                        }
                        catch (Exception ex)
                        {
                            _Logger.Error($"{PluginIdentity} - Some error occurred when stopping the {ServiceFullName}.", ex);
                            // update failcode to ServiceStopFailed
                            FailCodeMapper.ServiceFailCode(PersistentSettings.ServiceType, FailReason.ServiceStopFailed);

                            return;
                        }
                    }

                    // Reached after a successful stop, or when the service was already stopped.
                    // The snooze timer is reset to off so that no snooze survives into the
                    // disabled state.
                    Settings.Settings.SnoozeTimer.SetValue((int)SnoozeTimers.SnoozeTimerOff);
                    // The disabled path ends in the same Busy state as a successful enabled
                    // activation, so the state alone does not tell the two apart.
                    ProximityPluginState = PluginStateInfo.Busy;

                    _Logger.Info(string.Format("{0} - Plugin state is updated to {1}.",
                        PluginIdentity, ProximityPluginState.State));

                    // The container is disposed and the method returns. The HID, camera, toast,
                    // snooze and ADL steps further down never run while State is false.
                    ProximitySensorConfiguration.DisposeContainer();

                    return;
                }

                // If state is enabled
                if (ProximitySensorConfiguration.WindowsServiceManager.IsServiceDisabled())
                {
                    // Enable the service as it is disabled
                    ProximitySensorConfiguration.WindowsServiceManager.EnableService();

                    // Enabled path with a disabled service: the service is enabled first, outside
                    // the try, so an exception from EnableService leaves the method before the
                    // start attempt. The start then follows the same fire-and-wait pattern as the
                    // stop above.
                    try
                    {
                        Task startTask = Task.Factory.StartNew(() =>
                                                            ProximitySensorConfiguration.WindowsServiceManager.StartService()
                                                          );
                        // This is a fixed 10-second wait. For example, a StartService call that
                        // takes 12 seconds leaves startTask incomplete here, so ServiceStartFailed
                        // is recorded and the method returns while the start goes on in the
                        // background.
                        Task.Delay(TimeSpan.FromSeconds(10)).Wait();
                        if (startTask.IsCompleted && startTask.Status == TaskStatus.RanToCompletion)
                        {
                            // A completed start task is checked again through IsServiceRunning.
                            // Without this check, a start call that returned while the service
                            // never reached running would pass.
                            if (ProximitySensorConfiguration.WindowsServiceManager.IsServiceRunning())
                            {
                                _Logger.Info($"{PluginIdentity} - {ServiceFullName} is started.");
                            }
                            else
                            {
                                // The failed start returns without changing ProximityPluginState
                                // and without detaching the settings handlers attached earlier.
                                _Logger.Error($"{PluginIdentity} - {ServiceFullName} is not started.");
                                // update failcode to ServiceStartFailed
                                FailCodeMapper.ServiceFailCode(PersistentSettings.ServiceType, FailReason.ServiceStartFailed);

                                return;
                            }
                        }
                        else
                        {
                            // A start task that faulted, was cancelled or was still running after
                            // 10 seconds ends here. An exception from inside StartService only
                            // shows up as a faulted status, never in the catch blocks.
                            _Logger.Error($"{PluginIdentity} - Task status faulted or cancelled when attempting to start {ServiceFullName}");
                            // update failcode to ServiceStartFailed
                            FailCodeMapper.ServiceFailCode(PersistentSettings.ServiceType, FailReason.ServiceStartFailed);

                            return;
                        }
                    }
                    catch (System.ServiceProcess.TimeoutException tEx)
                    {
                        // A timeout raised on this thread records the same fail code as every
                        // other start failure. Only the log message is different.
                        _Logger.Error($"{PluginIdentity} - Timeout exception occurred while attempting to perform this operation. Please restart DO service.", tEx);
                        // update failcode to ServiceStartFailed
                        FailCodeMapper.ServiceFailCode(PersistentSettings.ServiceType, FailReason.ServiceStartFailed);

                        return;
                    }
                    catch (Exception ex)
                    {
                        // Any other exception in the start sequence ends activation with
                        // ServiceStartFailed.
                        _Logger.Error($"{PluginIdentity} - Some error occurred when starting the {ServiceFullName}.", ex);
                        // update failcode to ServiceStartFailed
                        FailCodeMapper.ServiceFailCode(PersistentSettings.ServiceType, FailReason.ServiceStartFailed);

                        return;
                    }
                }
                else if (ProximitySensorConfiguration.WindowsServiceManager.GetCurrentServiceStatus() == ServiceControllerStatus.Stopped)
                {
                    // Start path for a service that is not disabled but stopped. A service in any
                    // other status, such as a pending one, skips both start attempts and goes
                    // straight to the running check below.
                    _Logger.Info($"{PluginIdentity} - Attempting to start the service as the current status of the service is stopped.");
                    // Attempting to start service if it is Stopped
                    try
                    {
                        // This is the same pattern as the start above: a 10-second fixed wait,
                        // then a second check through IsServiceRunning. Failures record
                        // ServiceStartFailed and return.
                        Task startTask = Task.Factory.StartNew(() =>
                                                            ProximitySensorConfiguration.WindowsServiceManager.StartService()
                                                          );
                        Task.Delay(TimeSpan.FromSeconds(10)).Wait();
                        if (startTask.IsCompleted && startTask.Status == TaskStatus.RanToCompletion)
                        {
                            if (ProximitySensorConfiguration.WindowsServiceManager.IsServiceRunning())
                            {
                                _Logger.Info($"{PluginIdentity} - {ServiceFullName} is started.");
                            }
                            else
                            {
                                _Logger.Error($"{PluginIdentity} - {ServiceFullName} is not started.");
                                // update failcode to ServiceStartFailed
                                FailCodeMapper.ServiceFailCode(PersistentSettings.ServiceType, FailReason.ServiceStartFailed);

                                return;
                            }
                        }
                        else
                        {
                            // This covers a start task that is still running, faulted or cancelled
                            // after the wait.
                            _Logger.Error($"{PluginIdentity} - Task status faulted or cancelled when attempting to stop {ServiceFullName}");
                            // update failcode to ServiceStartFailed
                            FailCodeMapper.ServiceFailCode(PersistentSettings.ServiceType, FailReason.ServiceStartFailed);

                            return;
                        }
                    }
                    catch (System.ServiceProcess.TimeoutException tEx)
                    {
                        // Timeouts raised on the calling thread return with ServiceStartFailed,
                        // the same as the other failures here.
                        _Logger.Error($"{PluginIdentity} - Timeout exception occurred while attempting to perform this operation. Please restart DO service.", tEx);
                        // update failcode to ServiceStartFailed
                        FailCodeMapper.ServiceFailCode(PersistentSettings.ServiceType, FailReason.ServiceStartFailed);

                        return;
                    }
                    catch (Exception ex)
                    {
                        // Any other exception from the start sequence on this thread ends
                        // activation here.
                        _Logger.Error($"{PluginIdentity} - Some error occurred when starting the {ServiceFullName}.", ex);
                        // update failcode to ServiceStartFailed
                        FailCodeMapper.ServiceFailCode(PersistentSettings.ServiceType, FailReason.ServiceStartFailed);

                        return;
                    }
                }

                // Proceed only if the service is running
                if (!ProximitySensorConfiguration.WindowsServiceManager.IsServiceRunning())
                {
                    // update failcode to ServiceNotRunning
                    FailCodeMapper.ServiceFailCode(PersistentSettings.ServiceType, FailReason.ServiceNotRunning);

                    // This is reached when the service is still not running after the steps above,
                    // for example when it was in a pending status and neither start branch ran.
                    // Both a fail code and a soft-dependency plugin state are recorded.
                    ProximityPluginState = PluginStateInfo.SoftDependencyFailure(DependencyFailCode.IntelSoftSensorSvcNotRunning);

                    _Logger.Info(string.Format("{0} - {1} is not running. Plugin state is updated to {2}.",
                        PluginIdentity, ServiceFullName, ProximityPluginState.State));

                    // The handlers attached earlier are removed, so settings changes are not
                    // handled while the plugin is in the soft-dependency failure state.
                    PluginSettings.ValueChanging -= PluginSettings_ValueChanging;
                    PluginSettings.ValueChanged -= PluginSettings_ValueChanged;
                    PluginSettings.MetadataChanging -= PluginSettings_MetadataChanging;
                    PluginSettings.MetadataChanged -= PluginSettings_MetadataChanged;

                    return;
                }

                // Settings up container configuration for Settings
                PluginSettings.ValueChanging -= PluginSettings_ValueChanging;
                // The handlers are already attached from earlier in this method. These
                // remove-then-add pairs leave one subscription each, so the net effect is
                // unchanged.
                PluginSettings.ValueChanging += PluginSettings_ValueChanging;
                PluginSettings.ValueChanged -= PluginSettings_ValueChanged;
                PluginSettings.ValueChanged += PluginSettings_ValueChanged;
                PluginSettings.MetadataChanging -= PluginSettings_MetadataChanging;
                PluginSettings.MetadataChanged -= PluginSettings_MetadataChanged;
                PluginSettings.MetadataChanging += PluginSettings_MetadataChanging;
                PluginSettings.MetadataChanged += PluginSettings_MetadataChanged;

                // These two flags decide which of the one-time privacy and first-launch blocks
                // below will run.
                _Logger.Info($"IsPrivacyEnabledUpdated: {PersistentSettings.IsPrivacyEnabledUpdated}");
                _Logger.Info($"IsFirstLaunch: {PersistentSettings.IsFirstLaunch}");

                // The privacy migration runs at most once. The flag is set after the block
                // whatever the sensor type or the task outcome. A non-vision device skips the
                // service call and is still marked as done. On a first launch the block is skipped
                // and the first-launch branch sets the flag instead.
                if (PersistentSettings.IsPrivacyEnabledUpdated == false // We only need to set the threshold once per process and/or user.
                    && PersistentSettings.IsFirstLaunch == false)        // If this is the first launch, skip Privacy Enabled check.
                {
                    if (PersistentSettings.InternalSensorType == SensorType.VisionSensor
                        || PersistentSettings.InternalSensorType == SensorType.TofAndVisionSensor)
                    {
                        // Setting PrivacyEnabled Value to true after upgrading ODv1 -->> DO 2.0 
                        Task task = ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(
                                                                            SettingsWrapper.GetIntelFeatureType(IntelFeatureType.APPLICATION),
                                                                            SettingsWrapper.GetIntelFeatureProperty(IntelFeatureProperty.PrivacyEnabled),
                                                                             true,
                                                                             SettingsWrapper.GetIntelSettingAccessType(IntelSettingsAccessType.GLOBAL)
                        );
                        // This blocks until the service call finishes, without throwing. A faulted
                        // or cancelled task is only logged, and the flag below is still set, so the
                        // call is never retried.
                        Task.WaitAny(task);
                        // The cached privacy value is set to false only when the service call
                        // completed. A faulted or cancelled call leaves the cache unchanged and
                        // the flag is still set below.
                        if (task.Status == TaskStatus.RanToCompletion)
                        {
                            _Logger.Info("PrivacyEnabled value is set to True after upgrading to DO 2.0");
                            PersistentSettings.PrivacyEnabledCache = false;
                        }
                        else
                        {
                            _Logger.Info($"PrivacyEnabled value not changed as part of upgrading to DO 2.0 task ran with error : {task.Status}");
                        }
                    }

                    // Once this is true, later activations skip the whole block, even if the
                    // service call above failed.
                    PersistentSettings.IsPrivacyEnabledUpdated = true;
                }

                // This keeps the first-launch fact after PersistentSettings.IsFirstLaunch is
                // cleared below, so the TofAndVisionSensor step after RetainUserOrDefaultSettings
                // can still see it.
                bool isFirstLaunch = false;

                // A first launch applies the default user settings and marks every one-time step
                // as done: privacy, version 3 and version 4.1. So a fresh install never runs the
                // upgrade code in the else branch.
                if (PersistentSettings.IsFirstLaunch)
                {
                    // assigning default user settings
                    AssignDefaultUserSettings(PersistentSettings.InternalSensorType, PersistentSettings.ServiceType);

                    // Marking the first launch as done
                    PersistentSettings.IsFirstLaunch = false;

                    PersistentSettings.IsPrivacyEnabledUpdated = true;

                    PersistentSettings.IsAppliationUpgradedToVersion3 = true;

                    PersistentSettings.IsApplicationUpgradedToVersion4_1 = true;

                    isFirstLaunch = true;
                }
                else
                {
                    #region Adaptive Dimming Feature

                    // Returning user: the LOCAL application options are read and waited on. This
                    // Wait is not inside a try, so a failed call throws out of OnActivating and
                    // skips the rest of activation.
                    var applicationOptions = ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.GetOptionsByFeature(
                                                                        SettingsWrapper.GetIntelFeatureType(IntelFeatureType.APPLICATION),
                                                                        SettingsWrapper.GetIntelSettingAccessType(IntelSettingsAccessType.LOCAL));
                    applicationOptions.Wait();

                    // Adding AdaptiveDimming to the enabled events when it is missing
                    if (!applicationOptions.Result.EnabledEvents.Contains("AdaptiveDimming"))
                    {
                        // When AdaptiveDimming is missing from the LOCAL enabled events, a fixed
                        // GLOBAL list is written. It is not the current list with AdaptiveDimming
                        // added. The ADL list also includes OnlookerDetected. On other platforms
                        // the missing event is left as it is.
                        if (PersistentSettings.PlatformType == PlatformType.ADL)
                        {
                            Task task = ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(
                                SettingsWrapper.GetIntelFeatureType(IntelFeatureType.APPLICATION),
                                SettingsWrapper.GetIntelFeatureProperty(IntelFeatureProperty.EnabledEvents),
                                new string[] { "ExternalMonitor", "WalkAwayLock", "WakeOnApproach", "OnlookerDetected", "AdaptiveDimming" },
                                SettingsWrapper.GetIntelSettingAccessType(IntelSettingsAccessType.GLOBAL)
                            );
                            task.Wait();
                        }
                        else if (PersistentSettings.PlatformType == PlatformType.TigerLake)
                        {
                            Task task = ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(
                                SettingsWrapper.GetIntelFeatureType(IntelFeatureType.APPLICATION),
                                SettingsWrapper.GetIntelFeatureProperty(IntelFeatureProperty.EnabledEvents),
                                new string[] { "ExternalMonitor", "WalkAwayLock", "WakeOnApproach", "AdaptiveDimming" },
                                SettingsWrapper.GetIntelSettingAccessType(IntelSettingsAccessType.GLOBAL)
                            );
                            // As in the ADL case, this Wait throws when the call fails, and that
                            // ends activation.
                            task.Wait();
                        }
                    }

                    ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.GetOptions(
                                                                        SettingsWrapper.GetIntelFeatureType(IntelFeatureType.LOCK));

                    // The version 3 migration runs only on TigerLake. The flag is set only at the end,
                    // so if any call throws midway, the whole migration runs again on the next
                    // activation.
                    if (PersistentSettings.IsAppliationUpgradedToVersion3 == false && PersistentSettings.PlatformType == PlatformType.TigerLake)
                    {
                        // The GLOBAL lock options are read first so that their
                        // EnableLockWithExternalMonitor value can be copied into the adaptive
                        // dimming ExternalMonitor option below. WaitAny waits without throwing, so
                        // a failed read only affects the log and the default.
                        var globalOptions = ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.GetOptionsByFeature(
                                                                            SettingsWrapper.GetIntelFeatureType(IntelFeatureType.LOCK),
                                                                            SettingsWrapper.GetIntelSettingAccessType(IntelSettingsAccessType.GLOBAL));
                        Task.WaitAny(globalOptions);

                        // The message is chosen from the read status alone. It is logged before
                        // any of the writes below are attempted.
                        _Logger.Info(globalOptions.Status == TaskStatus.RanToCompletion
                            ? "Setting default values for Adaptive dimming when upgraded from 2.0 to 3.0"
                            : "failed to set default values for Adaptive dimming when upgraded from 2.0 to 3.0");

                        // This defaults to false when the global lock options could not be read
                        // or are not a LockFeatures result.
                        bool enableLockWithExternalMonitor = false;
                        // Both a completed read and a LockFeatures result are needed before the
                        // value is copied. Otherwise ExternalMonitor is written as false.
                        if (globalOptions.Status == TaskStatus.RanToCompletion && globalOptions.Result is LockFeatures)
                        {
                            enableLockWithExternalMonitor = (bool)globalOptions.Result.EnableLockWithExternalMonitor;
                        }

                        // The writes run one at a time, each waited on before the next. So they
                        // reach the service in this order, and the first one that fails throws out
                        // of the method before the version flag is set.
                        Task task = ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(
                            SettingsWrapper.GetIntelFeatureType(IntelFeatureType.NOLOCKONPRESENCE),
                            SettingsWrapper.GetIntelFeatureProperty(IntelFeatureProperty.EnableWithExtMonitor),
                            true,
                            SettingsWrapper.GetIntelSettingAccessType(IntelSettingsAccessType.GLOBAL)
                        );
                        task.Wait();

                        // The values passed in this and the following writes are constants. Only
                        // the ExternalMonitor write uses a value read at run time.
                        task = ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(
                                SettingsWrapper.GetIntelFeatureType(IntelFeatureType.NOLOCKONPRESENCE),
                                SettingsWrapper.GetIntelFeatureProperty(IntelFeatureProperty.LowBatteryRemainingPercentageLimit),
                                100,
                                SettingsWrapper.GetIntelSettingAccessType(IntelSettingsAccessType.GLOBAL)
                        );
                        task.Wait();

                        // Setting the feature value to false explicitly for look-away detection
                        // enabled tiger platform in-case of upgrade from DO 2.0 to 3.0
                        task = ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(
                                                                            SettingsWrapper.GetIntelFeatureType(IntelFeatureType.ADAPTIVEDIMMING),
                                                                            SettingsWrapper.GetIntelFeatureProperty(IntelFeatureProperty.FeatureEnabled),
                                                                            false,
                                                                            SettingsWrapper.GetIntelSettingAccessType(IntelSettingsAccessType.GLOBAL)
                        );
                        task.Wait();

                        // This write uses the value copied from the global lock options, or false
                        // when the read failed.
                        task = ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(
                            SettingsWrapper.GetIntelFeatureType(IntelFeatureType.ADAPTIVEDIMMING),
                            SettingsWrapper.GetIntelFeatureProperty(IntelFeatureProperty.ExternalMonitor),
                            enableLockWithExternalMonitor,
                            SettingsWrapper.GetIntelSettingAccessType(IntelSettingsAccessType.GLOBAL)
                            );
                        task.Wait();

                        task = ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(
                                                                           SettingsWrapper.GetIntelFeatureType(IntelFeatureType.ADAPTIVEDIMMING),
                                                                           SettingsWrapper.GetIntelFeatureProperty(IntelFeatureProperty.NotPresentDimWaitTime),
                                                                           3600000,
                                                                           SettingsWrapper.GetIntelSettingAccessType(IntelSettingsAccessType.GLOBAL)
                        );
                        task.Wait();

                        task = ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(
                                                                               SettingsWrapper.GetIntelFeatureType(IntelFeatureType.ADAPTIVEDIMMING),
                                                                               SettingsWrapper.GetIntelFeatureProperty(IntelFeatureProperty.MispredictionFaceDetection),
                                                                               false,
                                                                               SettingsWrapper.GetIntelSettingAccessType(IntelSettingsAccessType.GLOBAL)
                        );
                        task.Wait();

                        task = ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(
                                                                             SettingsWrapper.GetIntelFeatureType(IntelFeatureType.ADAPTIVEDIMMING),
                                                                             SettingsWrapper.GetIntelFeatureProperty(IntelFeatureProperty.MispredictionTimeWindow),
                                                                             0,
                                                                             SettingsWrapper.GetIntelSettingAccessType(IntelSettingsAccessType.GLOBAL)
                        );
                        task.Wait();

                        task = ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(
                                                                              SettingsWrapper.GetIntelFeatureType(IntelFeatureType.ADAPTIVEDIMMING),
                                                                              SettingsWrapper.GetIntelFeatureProperty(IntelFeatureProperty.Misprediction1DimWaitTime),
                                                                              6000,
                                                                              SettingsWrapper.GetIntelSettingAccessType(IntelSettingsAccessType.GLOBAL)
                        );
                        task.Wait();

                        task = ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(
                                                                               SettingsWrapper.GetIntelFeatureType(IntelFeatureType.ADAPTIVEDIMMING),
                                                                               SettingsWrapper.GetIntelFeatureProperty(IntelFeatureProperty.Misprediction2DimWaitTime),
                                                                               6000,
                                                                               SettingsWrapper.GetIntelSettingAccessType(IntelSettingsAccessType.GLOBAL)
                        );
                        task.Wait();

                        task = ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(
                                                                              SettingsWrapper.GetIntelFeatureType(IntelFeatureType.ADAPTIVEDIMMING),
                                                                              SettingsWrapper.GetIntelFeatureProperty(IntelFeatureProperty.Misprediction3DimWaitTime),
                                                                              6000,
                                                                              SettingsWrapper.GetIntelSettingAccessType(IntelSettingsAccessType.GLOBAL)
                        );
                        task.Wait();

                        task = ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(
                                                                              SettingsWrapper.GetIntelFeatureType(IntelFeatureType.ADAPTIVEDIMMING),
                                                                              SettingsWrapper.GetIntelFeatureProperty(IntelFeatureProperty.Misprediction4DimWaitTime),
                                                                              6000,
                                                                              SettingsWrapper.GetIntelSettingAccessType(IntelSettingsAccessType.GLOBAL)
                        );
                        task.Wait();

                        task = ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(
                                                                            SettingsWrapper.GetIntelFeatureType(IntelFeatureType.ADAPTIVEDIMMING),
                                                                            SettingsWrapper.GetIntelFeatureProperty(IntelFeatureProperty.DisengagedDimmingInterval),
                                                                            3000,
                                                                            SettingsWrapper.GetIntelSettingAccessType(IntelSettingsAccessType.GLOBAL)
                        );
                        task.Wait();

                        task = ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(
                                                                            SettingsWrapper.GetIntelFeatureType(IntelFeatureType.ADAPTIVEDIMMING),
                                                                            SettingsWrapper.GetIntelFeatureProperty(IntelFeatureProperty.DisengagedDimTarget),
                                                                            0,
                                                                            SettingsWrapper.GetIntelSettingAccessType(IntelSettingsAccessType.GLOBAL)
                        );
                        task.Wait();

                        task = ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(
                                                                            SettingsWrapper.GetIntelFeatureType(IntelFeatureType.ADAPTIVEDIMMING),
                                                                            SettingsWrapper.GetIntelFeatureProperty(IntelFeatureProperty.DisengagedDimWaitTime),
                                                                            6000,
                                                                            SettingsWrapper.GetIntelSettingAccessType(IntelSettingsAccessType.GLOBAL)
                        );
                        task.Wait();

                        task = ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(
                                                                           SettingsWrapper.GetIntelFeatureType(IntelFeatureType.ADAPTIVEDIMMING),
                                                                           SettingsWrapper.GetIntelFeatureProperty(IntelFeatureProperty.EnableAdaptiveDimmingWithExternalMonitor),
                                                                           true,
                                                                           SettingsWrapper.GetIntelSettingAccessType(IntelSettingsAccessType.GLOBAL)
                        );
                        task.Wait();

                        // The flag is set only after every write above has returned, so a partial
                        // migration leaves it false.
                        PersistentSettings.IsAppliationUpgradedToVersion3 = true;
                    }
                    #endregion
                }

                // loading user settings, on returning user.
                RetainUserOrDefaultSettings();

                // This step comes after RetainUserOrDefaultSettings, so on a first launch with
                // TofAndVisionSensor, the State value set here is the one left in place.
                if (isFirstLaunch)
                {
                    if (PersistentSettings.InternalSensorType == SensorType.TofAndVisionSensor)
                    {
                        _Logger.Info(string.Format("Setting state value if the Sensor Type is {0}.", PersistentSettings.InternalSensorType));

                        // On a first launch with TofAndVisionSensor, privacy is
                        // set to false and the sensor State starts off.
                        ProximitySensorConfiguration.HumanPresenceClient.ApplicationSettings.SetPrivacyEnabled(false);
                        // Unlike the ADL TofSensor write further down, this State write happens
                        // while IsStateSetThroughApplication is false.
                        Settings.Settings.State.Value = false;
                    }
                }

                // Only the SetToTrue value triggers this call. Any other stored PrivacyEnabled
                // value leaves the service setting as the steps above left it.
                if (PersistentSettings.PrivacyEnabled == SettingsValueType.SetToTrue)
                {
                    _Logger.Info($"{Instance.PluginIdentity} -  Attempting to disable privacy");
                    ProximitySensorConfiguration.HumanPresenceClient.ApplicationSettings.SetPrivacyEnabled(true);
                }

                // Enable Walk-Away lock on Torritix App Sign-out
                if (SensorType == SensorType.TofSensor
                    && Platform == PlatformType.ADL
                    && PersistentSettings.PluginStateUserselection == SettingsValueType.NotSet)
                {
                    // The flag is true only for the duration of the State write, so any code that
                    // reads it during that write sees true. The write happens only for TofSensor
                    // on ADL and only while the user has never chosen a state, which is the NotSet
                    // case.
                    PersistentSettings.IsStateSetThroughApplication = true;
                    Settings.Settings.State.Value = false;
                    PersistentSettings.IsStateSetThroughApplication = false;
                }

                // Busy is the state a successful enabled activation ends in. The steps below do
                // not change ProximityPluginState.
                ProximityPluginState = PluginStateInfo.Busy;

                _Logger.Info(string.Format("{0} - Plugin state is updated to {1}.",
                    PluginIdentity, ProximityPluginState.State));
            }
            else
            {
                // update failcode to ServiceUnavailable
                FailCodeMapper.ServiceFailCode(PersistentSettings.ServiceType, FailReason.ServiceUnavailable);

                // ProximityPluginState is not assigned in this branch, so the log shows whatever
                // state it held before.
                _Logger.Info(string.Format("{0} - {1} is unavailable. Plugin state is updated to {2}.",
                    PluginIdentity, ServiceFullName, ProximityPluginState.State));

                // The handlers attached before the availability check are removed, so settings
                // changes are not handled while the service is unavailable.
                PluginSettings.ValueChanging -= PluginSettings_ValueChanging;
                PluginSettings.ValueChanged -= PluginSettings_ValueChanged;
                PluginSettings.MetadataChanging -= PluginSettings_MetadataChanging;
                PluginSettings.MetadataChanged -= PluginSettings_MetadataChanged;

                return;
            }

            /*
             * If the sensor type is TorritixQualifiedCameraSensor, HID commands will not be supported currently
             * hence set all the HID commands to 0
             */

            ExternalSensors.SetHIDCommandsOnStart();

            /*
             * Disabling or enabling sensorstatus and and warning icon on Power Menu for TigerLake platform
             * based on "CameraVisionSensing" setting value in BIOSAttributes plugin.
             */
            if (SensorType == SensorType.VisionSensor)
            {
                // The result is only logged. Activation continues whether the BIOS-linked setting
                // was applied or not.
                if (ValidateCameraVisionSensing())
                {
                    _Logger.Info("CameraVisionSensing setting in BIOSAttributes plugin is set successfully.");
                }
                else
                {
                    _Logger.Error("Failed to set CameraVisionSensing setting in BIOSAttributes plugin.");
                }

            }

            // Remove a toast warning ProximityExternalMonitorSetting  when external monitor count is less than 2
            if (PnPEntityExtensions.GetWmiMonitorCount() < 2)
            {
                // The toast is looked up by friendly name. With zero or one monitor reported, the
                // warning is removed from the action center.
                CommandRouter.Get<IToast>().RemoveToastFromActionCenterByFriendlyName("ProximityExternalMonitorSetting");
            }

            #region External monitor based On-looker Detection
            // An active on-looker snooze is stopped on every activation. The outcome is only
            // logged and does not affect the rest of activation.
            if (PersistentSettings.IsODSnoozeActive)
            {
                bool isStopped = OnLookerToastActions.StopSnooze();
                _Logger.Info(isStopped ? $"{Instance.PluginIdentity} - ODSnooze: On Looker Detection Snooze is stopped successfully from OnActivateMethod()." : $"{Instance.PluginIdentity} - ODSnooze: On Looker Detection Snooze is stopped Unsuccessfully from OnActivateMethod().");
            }
            #endregion

            #region Snooze Feature

            // A snooze timer left on turns lock back on through the human presence client and then
            // resets the timer. So a snooze never carries over across activation. The container is
            // still live here, because only the disabled path disposes it.
            if (Settings.Settings.SnoozeTimer.Value != (int)SnoozeTimers.SnoozeTimerOff)
            {
                ProximitySensorConfiguration.HumanPresenceClient.LockSettings.SetIsEnabled(true);

                Settings.Settings.SnoozeTimer.SetValue((int)SnoozeTimers.SnoozeTimerOff);
            }
            #endregion

            // Return if ClientApplicationName is TorritixApp
            if (ClientApplicationName.Equals(MyTorritixAppName))
            {
                // For the app whose name matches MyTorritixAppName, the NBCP update and all the
                // ADL-only steps below are skipped.
                return;
            }

            // To update NBCPAvailable setting
            Task.Run(() =>
            {
                // This runs as a background task that is not awaited. It can still be running when
                // OnActivating returns, and any exception it throws is not observed here.
                SetNBCPAvailable(IsNetworkPluginEnabled);
            });

            if (Platform == PlatformType.ADL)
            {
                if (SensorType == SensorType.TofAndVisionSensor
                    || SensorType == SensorType.VisionSensor)
                {
                    // The screen-effect options are set on a background task that is not awaited.
                    // Only vision-capable sensor types on ADL get it.
                    Task.Run(() =>
                    {
                        bool isSetSafeScreenSupported = false;

                        try
                        {
                            // Any exception from the router lookup or the capability call leaves
                            // isSetSafeScreenSupported false, so the metadata is set up as if safe
                            // screen were not supported.
                            isSetSafeScreenSupported = Instance.CommandRouter.Get<IPrivacy>().IsSetSafeScreenSupported();
                        }
                        catch (Exception ex)
                        {
                            _Logger.Error($"Exception occurred while fetching IPrivacy plugin.", ex);
                        }

                        if (!isSetSafeScreenSupported)
                        {
                            _Logger.Info($"{Instance.PluginIdentity} - IsSetSafeScreenSupported is False.");
                            // Without safe screen support, only Off and NoEffect are offered. The
                            // other metadata arguments match the supported case below.
                            this.PluginSettings.SetMetadata(SettingsNames.ODScreenEffect, new SettingsBaseItemMetadata("Applies specified screen effect to protect content", new string[] { ODScreenEffect.Off.ToString(), ODScreenEffect.NoEffect.ToString() }, false, !PersistentSettings.IsADLPlatformWithVisionSensor, false));

                            // The check compares string forms. So only a stored Off value is kept
                            // as it is.
                            ConfigValue<ODScreenEffect> effect = Settings.Settings.ODScreenEffect.Value;
                            // Off is kept as it is. Any other value, including SafeScreen which is not
                            // offered here, is replaced with NoEffect.
                            if (effect.ToString().Equals(ODScreenEffect.Off.ToString()))
                                return;

                            // For example, a stored SafeScreen value, or any value other than Off,
                            // becomes NoEffect here. This keeps the setting within the two options
                            // just published.
                            Settings.Settings.ODScreenEffect.SetValue(ODScreenEffect.NoEffect);
                            _Logger.Info($"{Instance.PluginIdentity} - As ODScreenEffect is not set, NoEffect will be applied as default setting.");
                            return;
                        }
                        _Logger.Info($"{Instance.PluginIdentity} - IsSetSafeScreenSupported is True.");
                        // With safe screen support, SafeScreen is offered in addition to Off and
                        // NoEffect.
                        this.PluginSettings.SetMetadata(SettingsNames.ODScreenEffect, new SettingsBaseItemMetadata("Applies specified screen effect to protect content", new string[] { ODScreenEffect.Off.ToString(), ODScreenEffect.SafeScreen.ToString(), ODScreenEffect.NoEffect.ToString() }, false, !PersistentSettings.IsADLPlatformWithVisionSensor, false));
                    });
                }

                // This runs on ADL for every sensor type, on the calling thread, possibly while
                // the screen-effect task above is still running.
                _WalkAwayMuteHandler.InitializeVoip();
                // These two steps run on ADL for every sensor type, after the optional
                // screen-effect task has been started.
                _WalkAwayMuteHandler.AdjustPresenceChangedEvent();
            }
        }
        #endregion
    }
}
