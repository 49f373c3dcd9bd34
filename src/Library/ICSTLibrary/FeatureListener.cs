using System;
using System.Diagnostics.CodeAnalysis;
using Torritix.Asimov.Logger;
using Torritix.Enterprise.Client.Framework.Contract.Common;
using Torritix.Enterprise.Client.Framework.Contract.ProximitySensor;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Container;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Helpers;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Notifications;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Notifications.LookAwayDetection;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Notifications.TelemetryNotifications;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Settings;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.WalkAwayMute;
using Intel.Cst.Client;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Library.ICSTLibrary
{
    /// <summary>
    /// Receives enable/disable responses, presence, dimming and onlooker events and errors from
    /// the human presence agent, and turns them into logs, counters, plugin state, toasts and
    /// onlooker overlays.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class FeatureListener : IFeatureCallBackListener, IFeatureCallback
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(FeatureListener));

        public string ErrorType { get; set; }

        public string ErrorDescription { get; set; }

        /// <summary>
        /// Called before each request, as on the other listeners. This listener keeps no state of
        /// a request: ErrorType and ErrorDescription keep their last values.
        /// </summary>
        public void Reset()
        {
        }

        public void OnSuccess(FeatureType featureType, ResponseType responseType)
        {
            switch (responseType)
            {
                case ResponseType.Enable:
                    _Logger.Info(string.Format("{0} - Feature Type: {1}, Response Status: Enable Success", Plugin<ProximitySensor>.Instance.PluginIdentity, featureType));
                    break;
                case ResponseType.Disable:
                    _Logger.Info(string.Format("{0} - Feature Type: {1}, Response Status: Disable Success", Plugin<ProximitySensor>.Instance.PluginIdentity, featureType));
                    break;
            }
        }

        public void OnEvent(FeatureType featureType, EventType eventType, object eventPayload)
        {
            _Logger.Info(string.Format("{0} - Event Type: {1}", Plugin<ProximitySensor>.Instance.PluginIdentity, eventType));
            switch (eventType)
            {
                case EventType.ExternalMonitor:
                    IUASLibrary.FeatureListener.ExternalMonitorConnectedCallback();
                    break;
                case EventType.WalkAwayLock:
                    // The count includes this event before gains and telemetry are sent.
                    PersistentSettings.WALEventCount = PersistentSettings.WALEventCount + 1;
                    _Logger.Info(string.Format("{0} - WAL Event Count: {1}", Plugin<ProximitySensor>.Instance.PluginIdentity, PersistentSettings.WALEventCount));
                    GainsHelper.SendWALGainsData();
                    TelemetryNotifier.SendWALTelemetryData(Convert.ToUInt32((int)PersistentSettings.WALEventCount));
                    // The user walked away: walk-away mute mutes the calls in progress.
                    WalkAwayMuteHandler.Instance.OnUserWalkedAway();
                    break;
                case EventType.WakeOnApproach:
                    WakeOnApproachCallback();
                    break;
                case EventType.ScreenDimmed:
                    LADDimmedRecorder.ScreenDimmingChanged(true);
                    break;
                case EventType.ScreenUndimmed:
                    LADDimmedRecorder.ScreenDimmingChanged(false);
                    break;
                case EventType.OnlookerDetected:
                    OnlookerDetectedCallback(false);
                    break;
                case EventType.FrequentOnlookerDetected:
                    OnlookerDetectedCallback(true);
                    break;
                case EventType.OnlookerLeft:
                    _Logger.Info(ToastNotifications.ActionWhenIntruderLeavesFOV()
                        ? Plugin<ProximitySensor>.Instance.PluginIdentity + " - Onlooker left: the screen is restored."
                        : Plugin<ProximitySensor>.Instance.PluginIdentity + " - Onlooker left: the screen could not be restored.");
                    break;
            }
        }

        public void OnError(FeatureType featureType, Error state)
        {
            ErrorType = state.ErrorType.ToString();
            ErrorDescription = state.Description;
            if (ErrorType.Equals(Intel.Cst.Client.ErrorType.ServiceUnavailable.ToString()) && !Plugin<ProximitySensor>.Instance.IsServiceStoppedByUser)
            {
                // An outage the user did not ask for marks the plugin degraded instead of failing it.
                Plugin<ProximitySensor>.Instance.ProximityPluginState = PluginStateInfo.SoftDependencyFailure(DependencyFailCode.IntelSoftSensorSvcNotRunning);
                _Logger.Error(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Plugin state is changed to SoftDependencyFailure due to " + Plugin<ProximitySensor>.Instance.ServiceFullName + " is Stopped/Uninstalled.");
            }
            else if (ErrorType.Equals(Intel.Cst.Client.ErrorType.ServiceUnavailable.ToString()) && Plugin<ProximitySensor>.Instance.IsServiceStoppedByUser)
            {
                _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Service is stopped because Presence Detection plugin feature is disabled.");
            }
            else
            {
                _Logger.Error(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Some error occurred. Error type: " + ErrorType + ". Details: " + ErrorDescription);
            }
            // A user stop excuses only the next error, as in the other listeners.
            Plugin<ProximitySensor>.Instance.IsServiceStoppedByUser = false;
        }

        /// <summary>
        /// Composes the scenario that ToastNotifications switches on from the onlooker settings:
        /// Single or Frequent from the event, then ODNotify with NoScreenEffect when the effect is
        /// NoEffect, else True or False from ODNotification with the SafeScreen suffix when the
        /// effect is SafeScreen. Nothing is shown while the onlooker snooze is active or onlooker
        /// detection is paused on this network, nor for frequent onlookers when
        /// ODNotificationFrequent is off.
        /// </summary>
        private static void OnlookerDetectedCallback(bool frequent)
        {
            if (PersistentSettings.IsODSnoozeActive)
            {
                _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Onlooker event ignored as On Looker Detection is snoozed.");
                return;
            }

            if (Plugin<ProximitySensor>.Instance.IsOnlookerPaused())
            {
                _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Onlooker event ignored as On Looker Detection is paused on this network.");
                return;
            }

            if (frequent && !Settings.Settings.ODNotificationFrequent.Value)
            {
                _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Frequent onlooker event ignored as frequent onlooker notification is disabled.");
                return;
            }

            ODScreenEffect effect = Settings.Settings.ODScreenEffect.Value;
            bool odNotification = Settings.Settings.ODNotification.Value;
            bool odPrompt = Settings.Settings.ODPrompt.Value;

            string scenario = (frequent ? "Frequent" : "Single") + "EventODNotify";
            if (effect == ODScreenEffect.NoEffect)
            {
                scenario += "NoScreenEffect";
            }
            else
            {
                scenario += odNotification ? "True" : "False";
                if (effect == ODScreenEffect.SafeScreen)
                {
                    scenario += "SafeScreen";
                }
            }

            _Logger.Info(string.Format("{0} - Onlooker scenario: {1}, ODPrompt: {2}", Plugin<ProximitySensor>.Instance.PluginIdentity, scenario, odPrompt));
            if (frequent)
            {
                ToastNotifications.FrequentOnLookerEvent(scenario, odPrompt);
            }
            else
            {
                ToastNotifications.SingleOnLookerEvent(scenario, odPrompt);
            }
        }

        /// <summary>
        /// Shows the WOA toast for the first few events while both WAL and WOA are enabled, as in
        /// the other listeners.
        /// </summary>
        private static void WakeOnApproachCallback()
        {
            var woaEventCount = PersistentSettings.WOAEventCount;
            _Logger.Info(string.Format("{0} - WOA Event Count: {1}", Plugin<ProximitySensor>.Instance.PluginIdentity, woaEventCount));
            // The count only rises after a toast is shown, so at most three WOA toasts are shown.
            if (PersistentSettings.WOAEventCount > 2)
                return;
            var walStatus = ProximitySensorConfiguration.HumanPresenceClient.LockSettings.GetIsEnabled();
            var woaStatus = ProximitySensorConfiguration.HumanPresenceClient.WakeSettings.GetIsEnabled();
            _Logger.Info(string.Format("{0} - WAL status: {1} and WOA status: {2}", Plugin<ProximitySensor>.Instance.PluginIdentity, walStatus, woaStatus));
            if (!walStatus || !woaStatus)
                return;
            if (PersistentSettings.IsFirstToast)
            {
                if (IUASLibrary.FeatureListener.SendWOAEventToast())
                {
                    _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - WOA Event - Toast triggered successfully.");
                    PersistentSettings.WOAEventCount = woaEventCount + 1;
                    _Logger.Info(string.Format("{0} - WOA Event Count is incremented: {1}", Plugin<ProximitySensor>.Instance.PluginIdentity, PersistentSettings.WOAEventCount));
                    // Cleared only after a toast is added, so a failed first toast is tried again.
                    PersistentSettings.IsFirstToast = false;
                    _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - WOA Event - First Toast is set to false.");
                }
                else
                {
                    _Logger.Error(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Failure occurred when triggering WOA Event Toast.");
                }
                return;
            }

            _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - WOA Event - This is not the first Toast.");
            if (PersistentSettings.OnboardingCompletionStatus)
            {
                _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - WOA Event - Onboarding has been completed by the user and so Toast will not be triggered.");
                return;
            }
            _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - WOA Event - Onboarding has not been completed by the user.");
            if (IUASLibrary.FeatureListener.SendWOAEventToast())
            {
                _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - WOA Event Toast triggered successfully.");
                PersistentSettings.WOAEventCount = woaEventCount + 1;
                _Logger.Info(string.Format("{0} - WOA Event Count is incremented: {1}", Plugin<ProximitySensor>.Instance.PluginIdentity, PersistentSettings.WOAEventCount));
            }
            else
            {
                _Logger.Error(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Failure occurred when triggering WOA Event Toast.");
            }
        }
    }
}
