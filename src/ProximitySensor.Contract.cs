/*
 * Implements the plugin's public sensor contract together with its deactivate, stop and
 * notification hooks. It keeps two per-network dictionaries, keyed by SSID, that record whether
 * onlooker detection and adaptive dimming stay active on each network. These are checked against
 * currentNetworkID and several PersistentSettings flags to decide whether either feature counts as
 * paused. When an update flips that decision, the matching Refresh method runs and annunciator
 * messages are sent. The remaining members read or change PersistentSettings, start or stop the
 * on-looker snooze, collect sensor and version details, and reject metadata changes on the
 * walk-away timer while its lock setting is locked.
 */
using Torritix.Asimov.Configuration;
using Torritix.Asimov.Logger;
using Torritix.Enterprise.Client.Framework.Configuration;
using Torritix.Enterprise.Client.Framework.Contract;
using Torritix.Enterprise.Client.Framework.Contract.BiosAlert;
using Torritix.Enterprise.Client.Framework.Contract.Network;
using Torritix.Enterprise.Client.Framework.Contract.Notification;
using Torritix.Enterprise.Client.Framework.Contract.ProximitySensor;
using Torritix.Enterprise.Client.Framework.Contract.Settings;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Constants;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Container;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Extensions;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Library;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Notifications;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Notifications.TelemetryNotifications;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Settings;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.SensorHelper;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.WalkAwayMute;
using ProximitySensorHelper.Sensors;
using System;
using System.Threading.Tasks;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Notifications.OnLookerDetection;
using System.Collections.Generic;
using System.Linq;
using Torritix.Enterprise.Client.Framework.Settings;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor
{
    /// <summary>
    /// Proximity Sensor Plugin
    /// </summary>
    public sealed partial class ProximitySensor : Plugin<ProximitySensor>, IProximitySensor
    {
        /// <summary>
        /// Detaches the settings and scheduler handlers so that later setting or scheduler events
        /// no longer reach this plugin, then tears down the VoIP part of the walk-away mute
        /// handler.
        /// </summary>
        protected override void OnDeactivate()
        {
            PluginSettings.ValueChanging -= PluginSettings_ValueChanging;
            PluginSettings.ValueChanged -= PluginSettings_ValueChanged;
            PluginSettings.MetadataChanging -= PluginSettings_MetadataChanging;
            PluginSettings.MetadataChanged -= PluginSettings_MetadataChanged;
            Scheduler.EventExpired -= Scheduler_EventExpiredAsync;
            _WalkAwayMuteHandler.UninitVoip();
        }

        /// <summary>
        /// Routes notifications by event id: bios alert events update the stored safe-screen flag,
        /// network changes and settings value changes go to their own handlers, and any other id is
        /// only logged.
        /// </summary>
        protected override void OnNotification(Guid eventId, string source, string eventType, IReadOnlyList<NotificationArgument> args)
        {
            _Logger.Info(Instance.PluginIdentity + " - OnNotification: " + eventType);
            if (eventId == BiosAlertEvent.OnEvent)
            {
                _Logger.Info(string.Format("{0} - Is OD Notification through plugin: {1}", Instance.PluginIdentity, PersistentSettings.IsODNotificationThroughPlugin));

                // When OD notifications go through the plugin, a bios alert is ignored entirely
                // and the stored safe-screen flag keeps its current value.
                if (PersistentSettings.IsODNotificationThroughPlugin)
                {
                    return;
                }

                // Only the two safe-screen event types change state; any other bios alert event
                // type falls through with no effect.
                switch (eventType)
                {
                    case "Privacy_SafeScreenOn":
                        PersistentSettings.IsSafeScreenEnabledPreviously = true;
                        break;
                    case "Privacy_SafeScreenOff":
                        PersistentSettings.IsSafeScreenEnabledPreviously = false;
                        break;
                }

                // Returning here keeps a bios alert from reaching the network and settings
                // branches below.
                return;
            }

            if (eventId == NetworkContextEvent.NetworkChanged)
            {
                HandleNetworkChangedNotification(args);
            }
            else if (eventId == SettingsNotification.ValueChanged)
            {
                HandleSettingsValueChangedNotificationAsync(args);
            }
        }

        protected override void OnStop()
        {
            _Logger.Info($"{Instance.PluginIdentity} - OnStop");

            // Privacy is only handled for the IPF sensor type; for other sensor types the client's
            // privacy setting is left as it is.
            if (PersistentSettings.InternalSensorType == SensorType.IPF)
            {
                var privacy = ProximitySensorConfiguration.HumanPresenceClient.ApplicationSettings.GetPrivacyEnabled();

                if (privacy)
                {
                    // Inside this branch privacy is always true, so the stored value is always
                    // SetToTrue. A stored value of NotSet is never written here.
                    PersistentSettings.PrivacyEnabled = privacy ? SettingsValueType.SetToTrue : SettingsValueType.NotSet;

                    // Flushing persists the recorded privacy value before the client setting is
                    // switched off on the next line.
                    ConfigManager.Flush(typeof(PersistentSettings));

                    ProximitySensorConfiguration.HumanPresenceClient.ApplicationSettings.SetPrivacyEnabled(false);
                }
            }            

            _DebugLogProvider?.Delete();

            // When the snooze timer is anything other than off, lock settings are switched back on
            // as part of stopping.
            if (Settings.Settings.SnoozeTimer.Value != (int)SnoozeTimers.SnoozeTimerOff)
            {
                ProximitySensorConfiguration.HumanPresenceClient.LockSettings.SetIsEnabled(true);
            }

            if (PersistentSettings.IsODSnoozeActive)
            {
                var stopSnoozeResult = OnLookerToastActions.StopSnooze();

                _Logger.Info(stopSnoozeResult
                    ? $"{Instance.PluginIdentity} - ODSnooze: On Looker Detection Snooze is stopped successfully from OnActivateMethod()."
                    : $"{Instance.PluginIdentity} - ODSnooze: On Looker Detection Snooze is stopped Unsuccessfully from OnActivateMethod().");
            }

            // Teardown order: sensor manager handlers, then the container, then the monitor event
            // handler is detached and its listener closed.
            ExternalSensors.DisposeSensorManagerHandlers();
            ProximitySensorConfiguration.DisposeContainer();
            MonitorListener.EventOccurred -= MonitorListener_EventOccurred;
            MonitorEventsListener.CloseEventListener();
        }

        protected override IConfigurationHandler CreateConfigurationHandler()
        {
            return new ConfigurationHandler<ProximitySensorConfig>();
        }

        public void SetOnboardingCompletionStatus(bool value)
        {
            PersistentSettings.OnboardingCompletionStatus = value;
        }

        public SensorType GetSensorType()
        {
            return PersistentSettings.InternalSensorType;
        }

        public PlatformType GetPlatform()
        {
            return PersistentSettings.PlatformType;
        }

        public ServiceType GetService()
        {
            return PersistentSettings.ServiceType;
        }

        public SensorCategory GetSensorCategory()
        {
            return PersistentSettings.SensoryCategory;
        }

        public bool IsDPeMInstalled()
        {
            return DPeMExtensions.IsDPeMInstalled();
        }

        /// <summary>
        /// Reads the "InstallPath" value through DPeMExtensions and returns its string form.
        /// </summary>
        public string GetDPeMPath()
        {
            return DPeMExtensions.GetDPeMValues("InstallPath").ToString();
        }

        public bool IsODSnoozeEnabled()
        {
            return PersistentSettings.IsODSnoozeActive;
        }

        /// <summary>
        /// Runs StopSnooze on the thread pool and discards its success flag, so the returned task
        /// only reports completion.
        /// </summary>
        public Task StopODSnooze()
        {
            return Task.Run(() =>
            {
                OnLookerToastActions.StopSnooze();
            });
        }

        /// <summary>
        /// Returns true once the snooze button action has been triggered, and false when a snooze
        /// is already active; the outcome of the button action itself is not checked.
        /// </summary>
        public bool StartODSnooze()
        {
            _Logger.Info(PluginName + " - OD Start Snooze action initiated .");

            if (!PersistentSettings.IsODSnoozeActive)
            {
                OnLookerToastActions.OnLookerSnoozeButtonEvent();
                return true;
            }
            else
            {
                _Logger.Info(PluginName + " - OD Snooze is already active and cannot set the snooze value .");
                return false;
            }
        }

        /// <summary>
        /// Check if user has paused the onlooker detection based on current activated network's setting.
        /// </summary>
        public bool IsOnlookerPaused()
        {
            // Without NBCP the feature is never treated as paused, whatever the dictionary holds.
            if (!IsNBCPAvailable)
            {
                _Logger.Info(Instance.PluginIdentity + " - NBCP not available, do not pause onlooker");
                return false;
            }

            // The onlooker precondition requires that the user enabled the feature, that no OD
            // snooze is active and that the user selection is still NotSet. Example: with state
            // on, category Internal, those three conditions met, currentNetworkID "Home" and the
            // dictionary {"Home": false}, the result is true; with {"Home": true} or no "Home" key
            // it is false.
            var onlookerPaused = IsPaused(OnlookerNBCPActiveDictionary,
                PersistentSettings.IsOnlookerEnabledByUser &&
                !PersistentSettings.IsODSnoozeActive &&
                PersistentSettings.OnLookerUserselection == SettingsValueType.NotSet);

            // The logged Setting shows false both for an explicit false entry and for a missing
            // key, so that value alone does not show whether the feature is paused.
            _Logger.Info(string.Format("{0} - OD paused: {1}, State: {2}, ByUser: {3}, Snooze: {4}, UserSelection: {5}, Network: {6}, Setting: {7}",
                Instance.PluginIdentity,
                onlookerPaused,
                Settings.Settings.State.Value,
                PersistentSettings.IsOnlookerEnabledByUser,
                PersistentSettings.IsODSnoozeActive,
                PersistentSettings.OnLookerUserselection,
                currentNetworkID,
                currentNetworkID != null && OnlookerNBCPActiveDictionary.ContainsKey(currentNetworkID) ? OnlookerNBCPActiveDictionary[currentNetworkID] : false));

            return onlookerPaused;
        }

        /// <summary>
        /// Check if user has paused the adaptive dimming based on current activated network's setting.
        /// </summary>
        public bool IsAdaptiveDimmingPaused()
        {
            if (!IsNBCPAvailable)
            {
                _Logger.Info(Instance.PluginIdentity + " - NBCP not available, do not pause adaptive dimming");
                return false;
            }

            // Unlike onlooker detection, the adaptive dimming precondition does not look at any
            // snooze state.
            var adaptiveDimmingPaused = IsPaused(AdaptiveDimmingNBCPActiveDictionary,
                PersistentSettings.IsAdaptiveDimmingEnabledByUser &&
                PersistentSettings.AdaptiveDimmingUserselection == SettingsValueType.NotSet);

            _Logger.Info(string.Format("{0} - LAD paused: {1}, State: {2}, ByUser: {3}, UserSelection: {4}, Network: {5}, Setting: {6}",
                Instance.PluginIdentity,
                adaptiveDimmingPaused,
                Settings.Settings.State.Value,
                PersistentSettings.IsAdaptiveDimmingEnabledByUser,
                PersistentSettings.AdaptiveDimmingUserselection,
                currentNetworkID,
                currentNetworkID != null && AdaptiveDimmingNBCPActiveDictionary.ContainsKey(currentNetworkID) ? AdaptiveDimmingNBCPActiveDictionary[currentNetworkID] : false));

            return adaptiveDimmingPaused;
        }

        /// <summary>
        /// Check if user has paused the onlooker / lad based on current activated network's setting.
        /// </summary>
        private bool IsPaused(Dictionary<string, bool> settings, bool precondition)
        {
            // A feature is paused only when the state is on, the category is Internal, the
            // precondition holds, a network is current, and that network has an explicit false
            // entry. A null network ID or a network with no entry counts as not paused.
            return (Settings.Settings.State.Value &&
                    PersistentSettings.SensoryCategory == SensorCategory.Internal) &&
                    precondition &&
                    currentNetworkID != null && settings.ContainsKey(currentNetworkID) && settings[currentNetworkID] == false;
        }

        public Dictionary<string, bool> GetOnlookerNBCPActiveSettings()
        {
            return OnlookerNBCPActiveDictionary;
        }

        public Dictionary<string, bool> GetAdaptiveDimmingNBCPActiveSettings()
        {
            return AdaptiveDimmingNBCPActiveDictionary;
        }

        /// <summary>
        /// Returns false only when the pause state flips and the refresh does not give a
        /// SuccessResult; in that case the dictionary has already been replaced with the new value.
        /// </summary>
        public bool InternalUpdateOnlookerNBCPActiveSetting(string ssid, bool activate)
        {
            // When nbcp is not available or when it is disabled by user, input would still return true
            if (!IsNBCPAvailable || Settings.Settings.State.Value == false)
            {
                _Logger.Debug(string.Format("{0} - Onlooker NBCP active setting won't be updated since nbcp available: {1}, state: {2}",
                    Instance.PluginIdentity,
                    IsNBCPAvailable,
                    Settings.Settings.State.Value));
                return true;
            }

            _Logger.Info(string.Format("{0} - Update onlooker NBCP active setting {1} -> {2}",
                Instance.PluginIdentity,
                ssid,
                activate));
            // The pause state is read before the change so it can be compared with the state
            // afterwards.
            bool isOnlookerPaused = IsOnlookerPaused();

            // A copy is changed and then swapped in, so a dictionary handed out earlier by
            // GetOnlookerNBCPActiveSettings keeps its old contents. Setting an SSID that is
            // already present overwrites its value.
            var newSettings = new Dictionary<string, bool>(OnlookerNBCPActiveDictionary);
            newSettings[ssid] = activate;
            OnlookerNBCPActiveDictionary = newSettings;

            // The settings-list message is sent with empty old and new values on every update that
            // gets past the guard, whether or not the pause state changed.
            AnnunciatorNotifications.SendAnnunciatorMessages(nameof(GetOnlookerNBCPActiveSettings), "", "");

            // Send annunciator message to reflect updated state
            if (isOnlookerPaused != IsOnlookerPaused())
            {
                // Since the state flipped, !isOnlookerPaused is the new pause state. Example:
                // setting false for the current network can turn paused from false to true.
                _Logger.Info(string.Format("{0} - onlooker pause changed to {1}, refresh onlooker state", Instance.PluginIdentity, !isOnlookerPaused));
                if (RefreshOnlookerState() is SuccessResult)
                {
                    AnnunciatorNotifications.SendAnnunciatorMessages(nameof(IsOnlookerPaused), isOnlookerPaused, !isOnlookerPaused);
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        public bool UpdateOnlookerNBCPActiveSetting(string ssid, bool activate)
        {
            // Telemetry is sent whenever the result is true, which includes the early-return case
            // where the dictionary was not updated.
            bool result = InternalUpdateOnlookerNBCPActiveSetting(ssid, activate);
            if (result)
            {
                TelemetryNotifier.SendNbcpStateData(SettingName.OD, activate, "GUI");
            }
            return result;
        }

        public bool InternalUpdateAdaptiveDimmingNBCPActiveSetting(string ssid, bool activate)
        {
            // When nbcp is not available or when it is disabled by user, input would still return true
            if (!IsNBCPAvailable || Settings.Settings.State.Value == false)
            {
                _Logger.Debug(string.Format("{0} - Adaptive dimming NBCP active setting won't be updated since nbcp available: {1}, state: {2}",
                    Instance.PluginIdentity,
                    IsNBCPAvailable,
                    Settings.Settings.State.Value));
                return true;
            }

            _Logger.Info(string.Format("{0} - Update adaptive dimming NBCP active setting {1} -> {2}",
                Instance.PluginIdentity,
                ssid,
                activate));
            // Captured before the dictionary swap so that IsAdaptiveDimmingPaused below can show
            // whether this update flipped the pause state.
            bool isAdaptiveDimmingPaused = IsAdaptiveDimmingPaused();

            // As with the onlooker dictionary, the change is made on a copy so callers keep a
            // stable view of the earlier dictionary.
            var newSettings = new Dictionary<string, bool>(AdaptiveDimmingNBCPActiveDictionary);
            newSettings[ssid] = activate;
            AdaptiveDimmingNBCPActiveDictionary = newSettings;

            AnnunciatorNotifications.SendAnnunciatorMessages(nameof(GetAdaptiveDimmingNBCPActiveSettings), "", "");

            // Send annunciator message to reflect updated state
            if (isAdaptiveDimmingPaused != IsAdaptiveDimmingPaused())
            {
                // After a flip, !isAdaptiveDimmingPaused is the new state, and the same value is
                // sent as the new value in the annunciator message below.
                _Logger.Info(string.Format("{0} - adaptive dimming pause changed to {1}, refresh adaptive dimming state", Instance.PluginIdentity, !isAdaptiveDimmingPaused));
                if (RefreshAdaptiveDimmingState() is SuccessResult)
                {
                    AnnunciatorNotifications.SendAnnunciatorMessages(nameof(IsAdaptiveDimmingPaused), isAdaptiveDimmingPaused, !isAdaptiveDimmingPaused);
                }
                else
                {
                    // The updated dictionary stays in place even though false is returned here.
                    return false;
                }
            }
            return true;
        }

        public bool UpdateAdaptiveDimmingNBCPActiveSetting(string ssid, bool activate)
        {
            // The telemetry setting name is LAD and the source is "GUI"; as for OD, it is sent
            // whenever the internal update returns true.
            bool result = InternalUpdateAdaptiveDimmingNBCPActiveSetting(ssid, activate);
            if (result)
            {
                TelemetryNotifier.SendNbcpStateData(SettingName.LAD, activate, "GUI");
            }
            return result;
        }

        /// <summary>
        /// Builds a list of up to four sensors in a fixed order: internal ToF, internal vision,
        /// external ToF, external vision. Sensors that are not found are skipped, so the list can
        /// be empty.
        /// </summary>
        public SystemInfo GetSystemInfo()
        {
            List<SensorInfo> sensorInfoList = new List<SensorInfo>();
            // Each sensor is converted to SensorInfo inside the using block, before the sensor
            // source is disposed.
            using (var sensorSource = new SensorSource())
            {
                SensorInfoEx internalTOF = InternalSensors.GetInternalToFSensorOrDefault(sensorSource.Sensors);
                SensorInfoEx internalVision = InternalSensors.GetInternalVisionSensorOrDefault(sensorSource.Sensors);
                SensorInfoEx externalTOF = ExternalSensors.GetExternalToFSensorOrDefault(sensorSource.Sensors);
                SensorInfoEx externalVision = ExternalSensors.GetExternalVisionSensorOrDefault(sensorSource.Sensors);
                if (internalTOF != null)
                {
                    sensorInfoList.Add(internalTOF.ToSensorInfo());
                }
                if (internalVision != null)
                {
                    sensorInfoList.Add(internalVision.ToSensorInfo());
                }
                if (externalTOF != null)
                {
                    sensorInfoList.Add(externalTOF.ToSensorInfo());
                }
                if (externalVision != null)
                {
                    sensorInfoList.Add(externalVision.ToSensorInfo());
                }
            }
            // IPF and ICST versions come from OrDefault helpers, so a missing component gives
            // their default value instead of stopping the build of SystemInfo.
            return new SystemInfo
            {
                IPFVersion = IPFExtensions.GetIpfSdkVersionOrDefault(),
                ICSTVersion = IntelServiceInfoCollector.GetICSTVersionOrDefault(),
                Sensors = sensorInfoList
            };
        }

        /// <summary>
        /// Throws when any metadata change targets WalkAwayLockTimer while the WalkAwayLock setting
        /// is locked; the exception goes back to whoever raised MetadataChanging.
        /// </summary>
        private void PluginSettings_MetadataChanging(object sender, MetadataChangingEventArgs e)
        {
            bool isLocked;
            // The lock flag is parsed from its string form and is false when parsing fails; it
            // only picks "lock" or "unlock" for the error message.
            bool.TryParse(e.Metadata.IsLocked.ToString(), out isLocked);
            // Only the last part of the setting name is compared, so the match does not depend on
            // the setting's full path.
            if (e.Name.LastPart == nameof(Settings.Settings.WalkAwayLockTimer) && ProxySettings.IsWalkAwayLockLocked)
            {
                throw new Exception($"Cannot {(isLocked ? "lock" : "unlock")} feature as WalkAwayLock setting is locked.");
            }
        }
    }
}
