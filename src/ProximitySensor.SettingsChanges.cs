/*
 * Reacts to changes of the proximity-sensor plugin's settings in two stages. The ValueChanging
 * handler prepares a change or cancels it through e.Cancel. The ValueChanged handler applies the
 * side effects and sends an annunciator message for each change. Both handlers branch on the
 * setting name and share the static Settings values, PluginSettings, the Scheduler and the
 * walk-away-mute handler. AutoTurnOffWAMCheck is shared by the KeepAlive, WalkAwayLock and
 * LookAwayDetect branches: once all three are off, it switches WalkAwayMute off.
 */
namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor
{
    using Container;
    using Torritix.Asimov.Configuration;
    using Torritix.Asimov.HumanPresence;
    using Torritix.Asimov.Logger;
    using Torritix.Enterprise.Client.Framework.Contract;
    using Torritix.Enterprise.Client.Framework.Contract.Notification;
    using Torritix.Enterprise.Client.Framework.Contract.ProximitySensor;
    using Torritix.Enterprise.Client.Framework.Contract.Settings;
    using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Notifications;
    using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Settings;
    using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.WalkAwayMute;
    using Torritix.Enterprise.Client.Framework.Request;
    using Torritix.Enterprise.Client.Framework.Scheduler;
    using Torritix.Enterprise.Client.Framework.Settings;
    using ProximitySensorHelper;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.ServiceProcess;
    using System.Threading;
    using System.Threading.Tasks;

    public sealed partial class ProximitySensor : Plugin<ProximitySensor>, IProximitySensor
    {
        /// <summary>
        /// Handles a setting that is about to change. The only setting this method can veto is
        /// CameraBasedDetection, by setting e.Cancel. The other branches only prepare related state
        /// or return early, so their changes still go ahead.
        /// </summary>
        private void PluginSettings_ValueChanging(object sender, ValueChangingEventArgs e)
        {
            // Logged before any check, so attempts that are later cancelled or skipped still show
            // up in the log.
            _Logger.Info(string.Format("Attempting to change the value of {0} from {1} to {2}", e.Name, e.ValueFrom, e.ValueTo));
            // The setting name is matched against nameof of the Settings members. A setting with
            // no case here passes through unchanged.
            switch (e.Name.ToString())
            {
                case nameof(Settings.Settings.State):
                    // Enabling runs the sensor configuration, and disabling marks the service as
                    // stopped by the user. This happens before the no-sensor check below, so it
                    // takes effect even on a machine with no sensor.
                    if (Convert.ToBoolean(e.ValueTo))
                    {
                        ProximitySensorConfiguration.Configure();
                    }
                    else
                    {
                        Plugin<ProximitySensor>.Instance.IsServiceStoppedByUser = true;
                    }

                    // With no platform sensor and no internal or external sensor, the method only
                    // logs and returns. e.Cancel stays untouched, and the snooze steps below are
                    // skipped.
                    if (Settings.PersistentSettings.PlatformType == PlatformType.NoSensor &&
                         Settings.PersistentSettings.InternalSensorType == SensorType.None &&
                         Settings.PersistentSettings.ExternalSensorType == SensorType.None)
                    {
                        _Logger.Info(string.Format("Attempting to change the value from {0} to {1} will fail as no internal or external sensor is available.", e.ValueFrom, e.ValueTo));

                        return;
                    }

                    // A request that matches the State value already stored needs no further work,
                    // for example false when State is already false.
                    if (Convert.ToBoolean(e.ValueTo).Equals((bool)Settings.Settings.State.Value))
                    {
                        return;
                    }

                    // From here on, the steps apply only when State is switched from on to off.
                    if (Convert.ToBoolean(e.ValueTo))
                    {
                        return;
                    }

                    // If a lock snooze is running, the lock setting on the presence client is
                    // turned back on and the snooze timer is reset to its off value. This keeps a
                    // disabled sensor from leaving a pending snooze behind.
                    if (Settings.Settings.SnoozeTimer.Value != (int)Constants.SnoozeTimers.SnoozeTimerOff)
                    {
                        ProximitySensorConfiguration.HumanPresenceClient.LockSettings.SetIsEnabled(true);
                        Settings.Settings.SnoozeTimer.SetValue((int)Constants.SnoozeTimers.SnoozeTimerOff);
                    }

                    // Reached only when State is being turned off, after any lock snooze has been
                    // cleared.
                    TryStopODSnooze();

                    break;
                case nameof(Settings.Settings.WalkAwayLock):
                    // The WalkAwayLock preparation needs the Windows service to exist and to be in
                    // the Running state. If either check fails, the case breaks without
                    // cancelling, so the value still changes.
                    if (!ProximitySensorConfiguration.WindowsServiceManager.IsServiceAvailable())
                    {
                        break;
                    }

                    if (ProximitySensorConfiguration.WindowsServiceManager.GetCurrentServiceStatus() != ServiceControllerStatus.Running)
                    {
                        break;
                    }

                    // Turning walk-away lock on resets the snooze timer to off. A lock snooze left
                    // from earlier therefore does not delay the newly enabled lock.
                    if (Convert.ToBoolean(e.ValueTo))
                    {
                        Settings.Settings.SnoozeTimer.SetValue((int)Constants.SnoozeTimers.SnoozeTimerOff);
                    }

                    break;

                case nameof(Settings.Settings.OnlookerDetection):
                    // Only enabling onlooker detection stops its snooze. Disabling it changes
                    // nothing here.
                    if (Convert.ToBoolean(e.ValueTo))
                    {
                        TryStopODSnooze();
                    }

                    break;

                case nameof(Settings.Settings.CameraBasedDetection):

                    // Acts only when camera-based detection actually goes from on to off. The old
                    // value is read through its invariant form, which parses in any UI language.
                    if (!Convert.ToBoolean(e.ValueTo) &&
                        Convert.ToBoolean(e.ValueTo) != Convert.ToBoolean(e.ValueFrom.Invariant))
                    {
                        // Dependent options are switched off through the shared settings router
                        // first. If that fails, the camera change is cancelled, so no dependent
                        // option is left on without camera detection. The onlooker branch runs
                        // only when look-away detection was already off or was switched off
                        // successfully. It applies only on ADL, the platform with onlooker detection.
                        if (Convert.ToBoolean(CommandRouter.Get<ISettings>().GetValue("IProximitySensor.LookAwayDetect")) &&
                            !CommandRouter.Get<ISettings>().SetValue("IProximitySensor.LookAwayDetect", false).IsSucceeded())
                        {
                            e.Cancel = true;
                        }
                        else if (Settings.PersistentSettings.PlatformType == PlatformType.ADL &&
                            Convert.ToBoolean(CommandRouter.Get<ISettings>().GetValue("IProximitySensor.OnlookerDetection")) &&
                            !CommandRouter.Get<ISettings>().SetValue("IProximitySensor.OnlookerDetection", false).IsSucceeded())
                        {
                            e.Cancel = true;
                        }
                    }

                    break;
            }
        }

        /// <summary>
        /// Handles a setting after its new value is in place. Most branches forward the old and new
        /// values to AnnunciatorNotifications. Some branches also unregister scheduler events, turn
        /// walk-away mute off, start or tear down VoIP handling, or refresh dependent states.
        /// </summary>
        private void PluginSettings_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            _Logger.Info(string.Format("The {0} value is successfully changed from {1} to {2}", e.Name, e.ValueFrom, e.ValueTo));
            // Any exception from a branch is logged and swallowed here, so it does not reach the
            // code that raised the event. Steps after the failing call in that branch are skipped.
            try
            {
                switch (e.Name.ToString())
                {
                    case nameof(Settings.Settings.KeepAlive):
                        AnnunciatorNotifications.SendAnnunciatorMessages(nameof(Settings.Settings.KeepAlive), e.ValueFrom, e.ValueTo);

                        // Turning keep-alive off may leave walk-away mute with no feature to rely
                        // on, so the auto-off check runs.
                        if (!Convert.ToBoolean(e.ValueTo))
                        {
                            AutoTurnOffWAMCheck();
                        }

                        break;
                    case nameof(Settings.Settings.WalkAwayLock):
                        AnnunciatorNotifications.SendAnnunciatorMessages(nameof(Settings.Settings.WalkAwayLock), e.ValueFrom, e.ValueTo);
                        // Enabling walk-away lock removes the DetectPresence scheduler event.
                        // Disabling it runs the walk-away-mute auto-off check instead.
                        if (Convert.ToBoolean(e.ValueTo))
                        {
                            Scheduler.UnregisterEvent((int)EventType.DetectPresence);
                        }
                        else
                        {
                            AutoTurnOffWAMCheck();
                        }

                        break;
                    case nameof(Settings.Settings.WalkAwayLockTimer):
                        AnnunciatorNotifications.SendAnnunciatorMessages(nameof(Settings.Settings.WalkAwayLockTimer), e.ValueFrom, e.ValueTo);

                        break;
                    case nameof(Settings.Settings.WakeOnApproach):
                        AnnunciatorNotifications.SendAnnunciatorMessages(nameof(Settings.Settings.WakeOnApproach), e.ValueFrom, e.ValueTo);

                        break;
                    case nameof(Settings.Settings.LookAwayDetect):
                        AnnunciatorNotifications.SendAnnunciatorMessages(nameof(Settings.Settings.LookAwayDetect), e.ValueFrom, e.ValueTo);
                        if (!Convert.ToBoolean(e.ValueTo))
                        {
                            AutoTurnOffWAMCheck();
                        }

                        break;
                    case nameof(Settings.Settings.OnlookerDetection):
                        AnnunciatorNotifications.SendAnnunciatorMessages(nameof(Settings.Settings.OnlookerDetection), e.ValueFrom, e.ValueTo);
                        // Enabling onlooker detection removes the DetectOnlooker scheduler event.
                        // Disabling it leaves the scheduler as it is.
                        if (Convert.ToBoolean(e.ValueTo))
                        {
                            Scheduler.UnregisterEvent((int)EventType.DetectOnlooker);
                        }

                        break;
                    case nameof(Settings.Settings.CameraBasedDetection):
                        AnnunciatorNotifications.SendAnnunciatorMessages(nameof(Settings.Settings.CameraBasedDetection), e.ValueFrom, e.ValueTo);

                        break;

                    case nameof(Settings.Settings.State):
                        // The presence-changed subscription is adjusted for either direction of
                        // State, before the message is sent and before VoIP is started or stopped.
                        _WalkAwayMuteHandler.AdjustPresenceChangedEvent();

                        AnnunciatorNotifications.SendAnnunciatorMessages(nameof(Settings.Settings.State), e.ValueFrom, e.ValueTo);
                        bool enabled = Convert.ToBoolean(e.ValueTo);

                        // On disable, VoIP handling is stopped first and then the container is
                        // disposed. A dispose failure is caught right here, so it is logged with
                        // its own message and not by the outer handler.
                        if (!enabled)
                        {
                            _WalkAwayMuteHandler.UninitVoip();
                            try
                            {
                                ProximitySensorConfiguration.DisposeContainer();
                            }
                            catch (Exception ex)
                            {
                                _Logger.Error("Exception occurred while trying to disposing all objects when Presence Detection is disabled.", ex);
                            }
                        }
                        else
                        {
                            _WalkAwayMuteHandler.InitializeVoip();
                        }

                        // On enable, isNBCPInitiated is reset before SetNBCPAvailable runs with
                        // the current network-plugin flag. After that, the onlooker and
                        // adaptive-dimming states are refreshed. These steps run after
                        // InitializeVoip above.
                        if (enabled)
                        {
                            isNBCPInitiated = false;
                            SetNBCPAvailable(IsNetworkPluginEnabled);
                            RefreshOnlookerState();
                            RefreshAdaptiveDimmingState();
                        }

                        break;

                    case nameof(Settings.Settings.ODSnoozeTimer):
                        AnnunciatorNotifications.SendAnnunciatorMessages(nameof(Settings.Settings.ODSnoozeTimer), e.ValueFrom, e.ValueTo);
                        break;

                    case nameof(Settings.Settings.ODScreenEffect):
                        // Only the PauseVideo effect marks ODPrompt with true in the fourth
                        // metadata flag. Every other effect uses false. The metadata update runs
                        // on a thread-pool task, which is waited for so that the annunciator
                        // refresh below reflects the new metadata.
                        if (e.ValueTo.Equals(ODScreenEffect.PauseVideo.ToString()))
                        {
                            Task.Run(() =>
                            {
                                PluginSettings.SetMetadata(
                                    nameof(Settings.Settings.ODPrompt),
                                    new SettingsBaseItemMetadata
                                    (
                                        "Asks user before applying the specified screen effect",
                                        new[]
                                        {
                                                "True",
                                                "False"
                                        },
                                        false,
                                        true,
                                        false
                                    ));
                            }).Wait();

                            // refresh annunciator to turn on/off ODPrompt if needed
                            AnnunciatorNotifications.SendAnnunciatorMessages(nameof(Settings.Settings.ODPrompt), "", "");
                        }
                        else
                        {
                            Task.Run(() =>
                            {
                                PluginSettings.SetMetadata(
                                    nameof(Settings.Settings.ODPrompt),
                                    new SettingsBaseItemMetadata
                                    (
                                        "Asks user before applying the specified screen effect",
                                        new[]
                                        {
                                                "True",
                                                "False"
                                        },
                                        false,
                                        false,
                                        false
                                    ));
                            }).Wait();

                            // refresh annunciator to turn on/off ODPrompt if needed
                            AnnunciatorNotifications.SendAnnunciatorMessages(nameof(Settings.Settings.ODPrompt), "", "");
                        }

                        // Sent after the ODPrompt refresh, so the effect change is announced once
                        // the prompt metadata already matches it.
                        AnnunciatorNotifications.SendAnnunciatorMessages(nameof(Settings.Settings.ODScreenEffect), e.ValueFrom, e.ValueTo);

                        break;

                    case nameof(Settings.Settings.ODNotification):
                        AnnunciatorNotifications.SendAnnunciatorMessages(nameof(Settings.Settings.ODNotification), e.ValueFrom, e.ValueTo);
                        break;

                    case nameof(Settings.Settings.ODPrompt):
                        AnnunciatorNotifications.SendAnnunciatorMessages(nameof(Settings.Settings.ODPrompt), e.ValueFrom, e.ValueTo);
                        break;

                    case nameof(Settings.Settings.ODNotificationFrequent):
                        AnnunciatorNotifications.SendAnnunciatorMessages(nameof(Settings.Settings.ODNotificationFrequent), e.ValueFrom, e.ValueTo);
                        break;
                    case nameof(Settings.Settings.SnoozeTimer):
                        AnnunciatorNotifications.SendAnnunciatorMessages(nameof(Settings.Settings.SnoozeTimer), e.ValueFrom, e.ValueTo);
                        break;
                    case nameof(Settings.Settings.EnableWithExternalMonitor):
                        // The persistent copy of this flag is updated only when the change does
                        // not come from an internal request. Changes the plugin makes itself leave
                        // the stored preference as it was.
                        if (!IsInternalRequest())
                        {
                            Settings.PersistentSettings.EnableWithExternalMonitorValue = Convert.ToBoolean(e.ValueTo);
                        }

                        /*Notify Torritix App for Performance Insights on External Monitor Toggle*/
                        if (!Convert.ToBoolean(e.ValueTo))
                        {
                            _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Sending Performance feed about Sensor disabled temporarily while connected to external monitor.");
                            // The temporary-disable activity event is not sent when the client
                            // application is MyTorritixAppName.
                            if (!ClientApplicationName.Equals(MyTorritixAppName))
                            {
                                Instance.CommandRouter.NotifyAll(ProximitySensorEvent.OnActivity, "ProximitySensorDisabledTemporarily", new List<NotificationArgument>());
                            }
                        }

                        AnnunciatorNotifications.SendAnnunciatorMessages(nameof(Settings.Settings.EnableWithExternalMonitor), e.ValueFrom, e.ValueTo);
                        break;
                    case nameof(Settings.Settings.WalkAwayMute):
                        // As with State, the presence-changed subscription is adjusted before the
                        // annunciator message, because walk-away mute depends on presence events.
                        _WalkAwayMuteHandler.AdjustPresenceChangedEvent();
                        AnnunciatorNotifications.SendAnnunciatorMessages(nameof(Settings.Settings.WalkAwayMute), e.ValueFrom, e.ValueTo);

                        break;
                }
            }
            catch (Exception ex)
            {
                _Logger.Error("Exception occurred on ValueChanged event.", ex);
            }
        }

        /// <summary>
        /// Switches walk-away mute off once nothing it relies on is left enabled. The current
        /// values of WalkAwayLock, LookAwayDetect and KeepAlive are read from the stored settings
        /// through their invariant forms. Callers therefore run this after the triggering value has
        /// been stored, as the ValueChanged branches do. Example: mute is on, WalkAwayLock and
        /// LookAwayDetect are off, and KeepAlive changes from true to false. All three now read
        /// false, so mute is set to false and a true-to-false annunciator message is sent. If any
        /// one of them is still true, nothing changes.
        /// </summary>
        private void AutoTurnOffWAMCheck()
        {
            var walkAwayLockSettingsItem = PluginSettings.GetItem(new SettingsName(nameof(Settings.Settings.WalkAwayLock)));
            var lookAwayDetectSettingsItem = PluginSettings.GetItem(new SettingsName(nameof(Settings.Settings.LookAwayDetect)));
            var keepAliveSettingsItem = PluginSettings.GetItem(new SettingsName(nameof(Settings.Settings.KeepAlive)));

            // Nothing happens when walk-away mute is already off, so repeated calls do not send
            // duplicate messages.
            if (Settings.Settings.WalkAwayMute.GetValue())
            {
                if (!Convert.ToBoolean(walkAwayLockSettingsItem.Value.Invariant))
                {
                    if (!Convert.ToBoolean(lookAwayDetectSettingsItem.Value.Invariant))
                    {
                        if (!Convert.ToBoolean(keepAliveSettingsItem.Value.Invariant))
                        {
                            Settings.Settings.WalkAwayMute.SetValue(false);
                            // The message is sent directly with the values true and false,
                            // matching the change that SetValue just made.
                            AnnunciatorNotifications.SendAnnunciatorMessages(nameof(Settings.Settings.WalkAwayMute), true, false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reports whether the scheduler holds an event with the given id. The integer is cast to
        /// EventID and compared with the EventID of each registered event.
        /// </summary>
        private bool IsSchedulerEventRegistered(int targetEventId)
        {
            // Without a scheduler instance, no event counts as registered, and false is returned
            // before GetEvents could be called.
            if (Scheduler == null)
                return false;

            return Scheduler.GetEvents().Select(x => x.EventID).Contains((EventID)targetEventId);
        }
    }
}
