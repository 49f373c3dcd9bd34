/*
 * Keeps onlooker detection and adaptive dimming in step with the network the machine is on,
 * through the plugin's NBCP feature. An INetwork.State settings change calls SetNBCPAvailable,
 * which may run InitiateNBCP: it waits for the network plugin, reads the current network and
 * records unknown networks as active in the per-network dictionaries. NetworkChanged notifications
 * then update currentNetworkID and seed new networks the same way. They also compare each
 * feature's paused state before and after, re-apply changed states through RefreshOnlookerState
 * and RefreshAdaptiveDimmingState, and may raise a toast. The file also holds the snooze timer
 * callbacks, the service startup-mode query and stopping an onlooker snooze.
 */
using Torritix.Asimov.Logger;
using Torritix.Enterprise.Client.Framework.Contract;
using Torritix.Enterprise.Client.Framework.Contract.Common;
using Torritix.Enterprise.Client.Framework.Contract.Network;
using Torritix.Enterprise.Client.Framework.Contract.Notification;
using Torritix.Enterprise.Client.Framework.Contract.ProximitySensor;
using Torritix.Enterprise.Client.Framework.Contract.Settings;
using Torritix.Enterprise.Client.Framework.Notification;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Constants;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Container;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Notifications;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Notifications.OnLookerDetection;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Settings;
using Torritix.Enterprise.Client.Framework.Request;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor
{
    /// <summary>
    /// This is the core class of Proximity Sensor plugin, which will be instantiated by DCF as this plugin loads.
    /// </summary>
    public sealed partial class ProximitySensor : Plugin<ProximitySensor>, IProximitySensor
    {
        /// <summary>
        /// Disposes the timer that called it and clears walSnoozeCallbackTimer before notifying
        /// SettingsHandler, so the field reads null once the snooze has ended.
        /// </summary>
        private void WALSnoozeCallBack(object state)
        {
            walSnoozeCallbackTimer.Dispose();
            walSnoozeCallbackTimer = null;
            SettingsHandler.SnoozeTimerCallback(true);
            _Logger.Info($@"Event {SchedulerEventType.WALSnoozeTimer} unregistered successfully");
        }

        /// <summary>
        /// Same pattern as WALSnoozeCallBack: the onlooker snooze timer is disposed and cleared,
        /// then OnLookerToastActions is told the snooze ended.
        /// </summary>
        private void ODSnoozeCallBack(object state)
        {
            odSnoozeCallbackTimer.Dispose();
            odSnoozeCallbackTimer = null;

            OnLookerToastActions.ODSnoozeTimerCallback(true);
            _Logger.Info($@"Event {SchedulerEventType.ODSnoozeTimer} unregistered successfully");
        }

        /// <summary>
        /// Off ADL the main service's start mode is returned as is. On ADL the helper service's
        /// mode wins unless it is Manual. For example, main Automatic with helper Disabled gives
        /// Disabled, while helper Manual gives Automatic. If the helper lookup throws, the main
        /// mode is used.
        /// </summary>
        private ServiceStartMode GetIntelServiceStartupType()
        {
            var intelServiceStartupType = ProximitySensorConfiguration.WindowsServiceManager.GetServiceStartMode();
            _Logger.Info($@"{PluginIdentity} - Startup type of intel service is {intelServiceStartupType}.");

            if (PersistentSettings.PlatformType != PlatformType.ADL)
            {
                return intelServiceStartupType;
            }

            try
            {
                var helperServiceStartupType = ProximitySensorConfiguration.WindowsServiceManager.GetHelperServiceStartMode();
                _Logger.Info($@"{PluginIdentity} - Startup type of helper service is {helperServiceStartupType}.");

                if (helperServiceStartupType != ServiceStartMode.Manual)
                {
                    return helperServiceStartupType;
                }
            }
            catch(Exception ex)
            {
                _Logger.Error("Exception occurred in GetIntelServiceStartupType() method.", ex);
                _Logger.Info($"{PluginIdentity} - ICST helper service not found on the device.");
            }
            
            return intelServiceStartupType;
        }

        /// <summary>
        /// Returns quietly unless the sensor category is Internal, the service exists and is
        /// Running, and the snooze flag is true. Any exception is logged, not thrown.
        /// </summary>
        private void TryStopODSnooze()
        {
            if (PersistentSettings.SensoryCategory != SensorCategory.Internal)
            {
                return;
            }

            try
            {
                if (!ProximitySensorConfiguration.WindowsServiceManager.IsServiceAvailable())
                {
                    return;
                }

                if (ProximitySensorConfiguration.WindowsServiceManager.GetCurrentServiceStatus() != ServiceControllerStatus.Running)
                {
                    return;
                }

                if (PersistentSettings.IsODSnoozeActive == true)
                {
                    var result = OnLookerToastActions.StopSnooze();
                    _Logger.Info($@"{Instance.PluginIdentity} - ODSnooze: On Looker Detection Snooze is stopped {(result ? "successfully" : "unsuccessful")}.");
                }
            }
            catch (Exception ex)
            {
                _Logger.Error("Exception occurred in StopODSnoozeIfSupported() method.", ex);
            }
        }

        /// <summary>
        /// Only an INetwork.State argument triggers work; otherwise an already completed task is
        /// returned. The work runs on a pool thread under settingChangeHandlerLock, so overlapping
        /// notifications apply one at a time. Convert.ToBoolean throws on a value that is not a
        /// boolean, which faults the returned task.
        /// </summary>
        private Task HandleSettingsValueChangedNotificationAsync(IReadOnlyList<NotificationArgument> args)
        {
            _Logger.Info($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - handle setting value change");

            var networkStateChange = args.FirstOrDefault(a => a.Name == "INetwork.State");
            if (networkStateChange != null)
            {
                _Logger.Info($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - on network state change to {networkStateChange.Value}");
                return Task.Run(() =>
                {
                    lock (settingChangeHandlerLock)
                    {
                        // Both paused states are captured before SetNBCPAvailable changes
                        // anything, so the comparisons below detect exactly the features whose
                        // pause flipped.
                        bool onlookerPausedState = IsOnlookerPaused();
                        bool adaptiveDimmingPausedState = IsAdaptiveDimmingPaused();

                        SetNBCPAvailable(Convert.ToBoolean(networkStateChange.Value));

                        if (onlookerPausedState != IsOnlookerPaused())
                        {
                            _Logger.Info($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - onlooker pause changed to {!onlookerPausedState} due to networkplugin state change, refresh onlooker state");
                            RefreshOnlookerState();

                            // Only a flip reaches this point, so the new value sent is simply the
                            // negation of the captured old one.
                            AnnunciatorNotifications.SendAnnunciatorMessages("IsOnlookerPaused", onlookerPausedState, !onlookerPausedState);
                        }

                        if (adaptiveDimmingPausedState != IsAdaptiveDimmingPaused())
                        {
                            _Logger.Info($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - adaptive dimming pause changed to {!adaptiveDimmingPausedState} due to networkplugin state change, refresh onlooker state");
                            RefreshAdaptiveDimmingState();

                            AnnunciatorNotifications.SendAnnunciatorMessages("IsAdaptiveDimmingPaused", adaptiveDimmingPausedState, !adaptiveDimmingPausedState);
                        }
                    }
                });
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Pause states are read before currentNetworkID and the per-network dictionaries change,
        /// so the later comparisons see the effect of this event.
        /// </summary>
        private void HandleNetworkChangedNotification(IReadOnlyList<NotificationArgument> args)
        {
            _Logger.Info($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - on NetworkChanged event");

            bool onlookerPausedState = IsOnlookerPaused();
            bool adaptiveDimmingPausedState = IsAdaptiveDimmingPaused();

            var notificationArg = args.FirstOrDefault(a => a.Name == "NetworkContext");
            if (notificationArg == null)
            {
                _Logger.Error($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - cannot find argument from network change event, ignore the event.");
                return;
            }

            var networkArgs = notificationArg.Value as NetworkContextEventArgs;
            // A missing current network context leaves currentNetworkID null. The dictionaries are
            // then untouched, and no toast is requested by the block below.
            currentNetworkID = networkArgs.CurrentNetworkContext?.NetworkID;
            _Logger.Info($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - currentNetworkID set to {currentNetworkID} on network change notification");

            // if null means no notification.
            bool? triggerOnlookerNotificationWithState = null;
            bool? triggerAdaptiveDimmingNotificationWithState = null;
            bool existingNetwork = false;
            if (currentNetworkID != null)
            {
                var onlookerNBCPActive = OnlookerNBCPActiveDictionary;
                // For an unknown network, the network is recorded as active (true) and a toast
                // with true is asked for if ODNetworkNotification is on. For a known network, the
                // stored state is shown only when notification is on and timing is
                // OnConnectionChange. For example, network A seen first gives A=true and a trigger
                // of true. A later reconnect to A, with timing OnConnectionChange and stored
                // false, gives a trigger of false.
                if (!onlookerNBCPActive.ContainsKey(currentNetworkID))
                {
                    if (Settings.Settings.ODNetworkNotification.Value)
                    {
                        _Logger.Info($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Will trigger onlooker NBCP notification due to new network is connected");
                        triggerOnlookerNotificationWithState = true;
                    }

                    InternalUpdateOnlookerNBCPActiveSetting(currentNetworkID, true);
                }
                else if (Settings.Settings.ODNetworkNotification.Value && Settings.Settings.ODNetworkNotificationTiming.Value == NBCPNotificationMode.OnConnectionChange)
                {
                    _Logger.Info($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Will trigger onlooker NBCP notification due to notification mode is all");
                    triggerOnlookerNotificationWithState = onlookerNBCPActive[currentNetworkID];
                    // existingNetwork becomes true if either feature took its known-network
                    // branch, and that picks the ExistingNetworkOSD toast.
                    existingNetwork = true;
                }

                var adaptiveDimmingNBCPActive = AdaptiveDimmingNBCPActiveDictionary;
                if (!adaptiveDimmingNBCPActive.ContainsKey(currentNetworkID))
                {
                    if (Settings.Settings.LADNetworkNotification.Value)
                    {
                        _Logger.Info($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Will trigger adaptive dimming NBCP notification due to new network is connected");
                        triggerAdaptiveDimmingNotificationWithState = true;
                    }

                    InternalUpdateAdaptiveDimmingNBCPActiveSetting(currentNetworkID, true);
                }
                else if (Settings.Settings.LADNetworkNotification.Value && Settings.Settings.LADNetworkNotificationTiming.Value == NBCPNotificationMode.OnConnectionChange)
                {
                    _Logger.Info($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Will trigger adaptive dimming NBCP notification due to notification mode is all");
                    triggerAdaptiveDimmingNotificationWithState = adaptiveDimmingNBCPActive[currentNetworkID];
                    existingNetwork = true;
                }
            }

            if (onlookerPausedState != IsOnlookerPaused())
            {
                _Logger.Info($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - onlooker pause changed due to network change, refresh onlooker state");
                RefreshOnlookerState();

                AnnunciatorNotifications.SendAnnunciatorMessages("IsOnlookerPaused", onlookerPausedState, !onlookerPausedState);
            }

            // Checked after the refresh, so a feature that does not end up looking enabled is
            // dropped from the toast even if a trigger was set above.
            if (!OnlookerLooksEnabled())
            {
                triggerOnlookerNotificationWithState = null;
            }
            
            if (adaptiveDimmingPausedState != IsAdaptiveDimmingPaused())
            {
                _Logger.Info($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - adaptive dimming pause changed due to network change, refresh adaptive dimming state");
                RefreshAdaptiveDimmingState();

                AnnunciatorNotifications.SendAnnunciatorMessages("IsAdaptiveDimmingPaused", adaptiveDimmingPausedState, !adaptiveDimmingPausedState);
            }

            if (!AdaptiveDimmingLooksEnabled())
            {
                triggerAdaptiveDimmingNotificationWithState = null;
            }

            // A single toast carries both features; it is skipped only when both triggers are
            // null.
            if (triggerOnlookerNotificationWithState.HasValue || triggerAdaptiveDimmingNotificationWithState.HasValue)
            {
                // notification can be sent
                string state = existingNetwork ? "ExistingNetworkOSD" : "NewNetworkOSD";
                ToastNotifications.NBCPNotification(currentNetworkID, state, triggerOnlookerNotificationWithState, triggerAdaptiveDimmingNotificationWithState);
            }
        }

        /// <summary>
        /// Polls at most 10 times and sleeps 3000 ms before each poll, so it blocks the calling
        /// thread for up to about 30 seconds. Active or Enabled returns true. Activating or
        /// NotInitialized keeps waiting, and any other state returns false at once.
        /// </summary>
        private bool WaitForNetworkPluginReady()
        {
            int remainRetryCount = 10;
            while (remainRetryCount > 0)
            {
                remainRetryCount--;
                Thread.Sleep(3000);

                var pluginState = networkPlugin.GetPluginState();

                if (pluginState.State == PluginState.Active || pluginState.State == PluginState.Enabled)
                {
                    _Logger.Info($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Network plugin is activated");
                    return true;
                }
                else if (pluginState.State != PluginState.Activating && pluginState.State != PluginState.NotInitialized)
                {
                    _Logger.Info($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Network plugin state is {pluginState.State}");
                    return false;
                }
            }

            _Logger.Info($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Wait for network plugin activate timeout");
            return false;
        }

        private void SetNBCPAvailable(bool available)
        {
            // ValueChanged is registered on every path, so INetwork.State changes keep arriving
            // even while NetworkChanged is unregistered.
            RegisterNotifyingEvent(SettingsNotification.ValueChanged);

            if (!available)
            {
                _Logger.Info($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - set NBCP unavailable, disable network notifications.");
                // Unregister when NBCP is not available
                UnRegisterNotifyingEvent(NetworkContextEvent.NetworkChanged);
                // Each path calls EnableNotifying again with notifyingList, so the registration
                // change just made takes effect.
                EnableNotifying(NotifyingActivationMode.Loaded, new NotifyIncluding(notifyingList));
                IsNBCPAvailable = false;

                return;
            }

            // InitiateNBCP runs until it succeeds once, after which isNBCPInitiated skips it. A
            // failed attempt is retried on the next change to available.
            if (!isNBCPInitiated && !InitiateNBCP())
            {
                _Logger.Info($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - NBCP init fail, disable network notifications.");
                UnRegisterNotifyingEvent(NetworkContextEvent.NetworkChanged);
                EnableNotifying(NotifyingActivationMode.Loaded, new NotifyIncluding(notifyingList));
                IsNBCPAvailable = false;

                return;
            }

            _Logger.Info($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - set NBCP available, enable network notifications.");
            RegisterNotifyingEvent(NetworkContextEvent.NetworkChanged);
            EnableNotifying(NotifyingActivationMode.Loaded, new NotifyIncluding(notifyingList));
            IsNBCPAvailable = true;
        }

        private bool InitiateNBCP()
        {
            // NBCP starts only for VisionSensor or Radar with the plugin's State setting on and
            // the network plugin both enabled and ready.
            if (SensorType != SensorType.VisionSensor && SensorType != SensorType.Radar)
            {
                _Logger.Info($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Not Vision sensor, NBCP initialization aborted");
                return false;
            }
            if (Settings.Settings.State.Value == false)
            {
                _Logger.Info($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - ProximitySensor plugin not enabled, NBCP initialization aborted");
                return false;
            }
            if (!IsNetworkPluginEnabled)
            {
                _Logger.Info($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Network plugin not enabled, NBCP initialization aborted");
                return false;
            }
            if (!WaitForNetworkPluginReady())
            {
                _Logger.Info($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Network plugin not activated, NBCP initialization aborted");
                return false;
            }

            // Set before the network read. If GetConnectedNetworks throws, this method returns
            // false and SetNBCPAvailable resets the flag to false.
            IsNBCPAvailable = true;
            _Logger.Info($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - initializing NBCP feature");

            try
            {
                var connectedNetworks = networkPlugin.GetConnectedNetworks();
                if (connectedNetworks != null && connectedNetworks.Count > 0)
                {
                    // With several connected networks, only the first one's NetworkID becomes
                    // current; with none, the current network is null.
                    currentNetworkID = connectedNetworks.First().NetworkID;
                }
                else
                {
                    currentNetworkID = null;
                }
            }
            catch (Exception ex)
            {
                _Logger.Error($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Unable to get connected networks from network plugin", ex);
                return false;
            }

            _Logger.Info($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - currentNetworkID initialized as {currentNetworkID}");

            // if current network is not known to OSD, make onlook available by default
            if (currentNetworkID != null)
            {
                var onlookerNBCPActive = OnlookerNBCPActiveDictionary;
                // Seeding here raises no toast, unlike the same step in
                // HandleNetworkChangedNotification.
                if (!onlookerNBCPActive.ContainsKey(currentNetworkID))
                {
                    InternalUpdateOnlookerNBCPActiveSetting(currentNetworkID, true);
                }

                var adaptiveDimmingNBCPActive = AdaptiveDimmingNBCPActiveDictionary;
                if (!adaptiveDimmingNBCPActive.ContainsKey(currentNetworkID))
                {
                    InternalUpdateAdaptiveDimmingNBCPActiveSetting(currentNetworkID, true);
                }
            }

            isNBCPInitiated = true;
            return true;
        }

        public Result RefreshOnlookerState()
        {
            // Starts from the user's choice and forces false if OnLookerUserselection is anything
            // but NotSet, if a snooze is active, or if NBCP pauses the feature. For example,
            // enabled by the user but paused on this network writes false. The single SetIsEnabled
            // call writes the combined result.
            bool desiredState = PersistentSettings.IsOnlookerEnabledByUser;
            _Logger.Info($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Refreshing onlooker state: enabled by user = {desiredState}");

            if (PersistentSettings.OnLookerUserselection != SettingsValueType.NotSet)
            {
                _Logger.Info($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Refreshing onlooker state: disabled due to TOF external sensor");
                desiredState = false;
            }

            if (PersistentSettings.IsODSnoozeActive == true)
            {
                _Logger.Info($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Refreshing onlooker state: disabled due to OD snooze");
                desiredState = false;
            }

            if (IsOnlookerPaused())
            {
                _Logger.Info($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Refreshing onlooker state: suppressed due to NBCP setting");
                desiredState = false;
            }

            var result = ProximitySensorConfiguration.HumanPresenceClient.OnLookerDetectionSettings.SetIsEnabled(desiredState);

            var fail = result as FailResult;

            if (fail != null)
            {
                _Logger.Warn($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Refreshing onlooker state failed to change with {fail.Reason}");
            }

            // A FailResult is only logged; the caller receives it and decides what to do.
            return result;
        }

        public Result RefreshAdaptiveDimmingState()
        {
            // Built the same way as RefreshOnlookerState except that no snooze is checked. The
            // user choice is overridden by a user selection other than NotSet or by an NBCP pause.
            bool desiredState = PersistentSettings.IsAdaptiveDimmingEnabledByUser;
            _Logger.Info($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Refreshing adaptive dimming state: enabled by user = {desiredState}");

            if (PersistentSettings.AdaptiveDimmingUserselection != SettingsValueType.NotSet)
            {
                _Logger.Info($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Refreshing adaptive dimming state: disabled due to TOF external sensor");
                desiredState = false;
            }

            if (IsAdaptiveDimmingPaused())
            {
                _Logger.Info($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Refreshing adaptive dimming state: suppressed due to NBCP setting");
                desiredState = false;
            }

            var result = ProximitySensorConfiguration.HumanPresenceClient.AdaptiveDimmingSettings.SetIsEnabled(desiredState);

            var fail = result as FailResult;

            if (fail != null)
            {
                _Logger.Warn($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Refreshing adaptive dimming state failed to change with {fail.Reason}");
            }

            return result;
        }
    }
}
