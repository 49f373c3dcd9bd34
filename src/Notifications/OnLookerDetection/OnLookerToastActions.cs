/*
 * Carries out the onlooker toast's button actions and runs the snooze cycle of onlooker detection.
 * The apply and remove handlers switch the safe screen on or off through ToastNotifications, both
 * only when the chosen ODScreenEffect is SafeScreen. The snooze handler turns detection off, sets
 * PersistentSettings.IsODSnoozeActive, schedules an ODSnoozeTimer event and tells the annunciator.
 * StopSnooze, which ODSnoozeTimerCallback calls, reverses these steps and keeps the flag set if
 * the reversal fails. OnLookerNBCPActiveEvent applies a setting taken from toast input and sends
 * NBCP state telemetry for OD when the update succeeds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Torritix.Asimov.Configuration;
using Torritix.Enterprise.Client.Framework.Contract;
using Torritix.Enterprise.Client.Framework.Contract.ClientAnnunciator;
using Torritix.Enterprise.Client.Framework.Contract.ProximitySensor;
using Torritix.Enterprise.Client.Framework.Contract.Settings;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Constants;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Container;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Notifications.TelemetryNotifications;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Settings;
using Torritix.Asimov.Logger;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Notifications.OnLookerDetection
{
    /// <summary>
    /// This class for Onlooker toast buttons' action.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal sealed class OnLookerToastActions
    {
        #region Member variable

        private static readonly ILog _Logger = LogManager.GetLogger(typeof(OnLookerToastActions));

        /// <summary>
        /// onlooker timer 
        /// </summary>
        public static Timer Timer { get; private set; }

        #endregion

        #region Toast Action Events

        /// <summary>
        /// Close button event handler
        /// </summary>
        internal static void OnLookerCloseButtonEvent()
        { }

        /// <summary>
        /// Continue with the effect button event handler
        /// </summary>
        internal static void OnLookerApplyScreenEffectButtonEvent()
        {
            // Any exception from reading the setting or toggling the safe screen is logged and not
            // rethrown to the toast caller.
            try
            {
                // The safe screen is turned on only when the chosen effect is SafeScreen; any other
                // effect leaves the button with no action.
                if (ODScreenEffect.SafeScreen != Settings.Settings.ODScreenEffect.Value)
                {
                    return;
                }

                // Toggle the safe screen
                if (ToastNotifications.SetSafeScreen(true))
                    _Logger.Info(String.Format("{0} - {1} is enabled successfully.", Plugin<ProximitySensor>.Instance.PluginIdentity, ODScreenEffect.SafeScreen));
                else
                    _Logger.Error(String.Format("{0} - Some error occurred and {1} is not enabled.", Plugin<ProximitySensor>.Instance.PluginIdentity, ODScreenEffect.SafeScreen));
            }
            catch (Exception ex)
            {
                _Logger.Error(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Exception occurred in OnLookerApplyScreenEffectButtonEvent() method.", ex);
            }
        }

        /// <summary>
        /// Keep detection button event handler
        /// </summary>
        internal static void OnLookerKeepDetectionButtonEvent()
        { }

        /// <summary>
        /// Pause feature button event handler
        /// </summary>
        internal static void OnLookerSnoozeButtonEvent()
        {
            // The steps below run in order with no rollback. If one throws, the exception is
            // logged and the steps that already ran stay in effect.
            try
            {
                // The snooze length comes from the ODSnoozeTimer setting, cast to int and logged
                // as minutes. The same number is passed to TriggerSnoozeTimer.
                var snoozeTime = (int)Settings.Settings.ODSnoozeTimer.Value;
                _Logger.Info(String.Format("{0} - On Looker Detection will be snoozed for {1} minutes --Test", Plugin<ProximitySensor>.Instance.PluginIdentity, snoozeTime));

                // Detection is switched off on the human presence client before the snooze flag is
                // set. StopSnooze later clears that flag and calls RefreshOnlookerState.
                ProximitySensorConfiguration.HumanPresenceClient.OnLookerDetectionSettings.SetIsEnabled(false);

                // StopSnooze checks this flag first. While it is false, StopSnooze returns true
                // without doing anything.
                PersistentSettings.IsODSnoozeActive = true;

                // Trigger timer for snooze duration
                Plugin<ProximitySensor>.Instance.TriggerSnoozeTimer(SchedulerEventType.ODSnoozeTimer, snoozeTime);
                // The annunciator gets two ChangedSettings entries, OnlookerDetection and
                // IsODSnoozeActive. StopSnooze sends the same two names with each pair of booleans
                // swapped.
                AnnunciatorNotifications.SendAnnunciatorMessages(new List<ChangedSettings>
                {
                    new ChangedSettings(new SettingsName("OnlookerDetection"), true, false),
                    new ChangedSettings(new SettingsName("IsODSnoozeActive"), false, true),
                });
                _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - On Looker Detection will be snoozed callback created");
            }
            catch (Exception ex)
            {
                _Logger.Error(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Exception occurred in OnLookerSnoozeButtonEvent() method.", ex);
            }
        }

        /// <summary>
        /// Remove safe screen effect
        /// </summary>
        internal static void OnLookerRemoveSafeScreenEffectEvent()
        {
            // Every step, including the reads of ODScreenEffect, ODNotification and ODPrompt, sits
            // inside the try block. A conversion or toggling error is therefore logged rather than
            // thrown to the caller.
            try
            {
                _Logger.Info(String.Format("{0} - Screen Effect selected: {1}", Plugin<ProximitySensor>.Instance.PluginIdentity, Settings.Settings.ODScreenEffect.Value));

                // The checks that follow run in order, and each one that fails ends the call
                // quietly: the effect must be SafeScreen, notifications on, the prompt off and the safe
                // screen active.
                if (ODScreenEffect.SafeScreen != Settings.Settings.ODScreenEffect.Value)
                {
                    return;
                }

                if (!Convert.ToBoolean(Settings.Settings.ODNotification.Value))
                {
                    return;
                }

                // Each setting value is logged only after the check before it has passed, so the
                // last log line shows how far the checks got.
                _Logger.Info(String.Format("{0} - OD Notification: {1}", Plugin<ProximitySensor>.Instance.PluginIdentity, Settings.Settings.ODNotification.Value));
                if (Convert.ToBoolean(Settings.Settings.ODPrompt.Value))
                {
                    return;
                }

                _Logger.Info(String.Format("{0} - OD Prompt: {1}", Plugin<ProximitySensor>.Instance.PluginIdentity, Settings.Settings.ODPrompt.Value));
                if (!ToastNotifications.ValidateIfSafeScreenIsActive())
                {
                    return;
                }

                _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Safe screen is currently active.");

                // Toggle the safe screen
                if (ToastNotifications.SetSafeScreen(false))
                    _Logger.Info(String.Format("{0} - {1} is disabled successfully.", Plugin<ProximitySensor>.Instance.PluginIdentity, ODScreenEffect.SafeScreen));
                else
                    _Logger.Error(String.Format("{0} - Some error occurred and {1} is not disabled.", Plugin<ProximitySensor>.Instance.PluginIdentity, ODScreenEffect.SafeScreen));
            }
            catch (Exception ex)
            {
                _Logger.Error(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Exception occurred in OnLookerRemoveSafeScreenEffectEvent() method.", ex);
            }
        }

        /// <summary>
        /// OD NBCP active event handler
        /// </summary>   
        /// <param name="clientName"></param>
        /// <param name="input"></param>
        internal static void OnLookerNBCPActiveEvent(string clientName, Dictionary<string, string> input)
        {
            // input must not be null. An empty dictionary is logged as an error, and the call ends
            // without changing any setting.
            if (input.Count == 0)
            {
                _Logger.Error(Plugin<ProximitySensor>.Instance.PluginIdentity + " - OnLookerNBCPActiveEvent has no action input, cancel the action");

                return;
            }

            if (input.Count > 1)
                _Logger.Warn(Plugin<ProximitySensor>.Instance.PluginIdentity + " - OnLookerNBCPActiveEvent has multiple action inputs, use the first as input");

            // Only the first key of the dictionary is used. Any extra entries get the warning
            // above and are otherwise ignored.
            var settingName = input.Keys.First();
            // Convert.ToBoolean takes "True" or "False" in any letter case. Other text throws
            // FormatException, which is not caught here.
            var state = Convert.ToBoolean(input[settingName]);
            // A false result from InternalUpdateOnlookerNBCPActiveSetting sends no telemetry.
            if (Plugin<ProximitySensor>.Instance.InternalUpdateOnlookerNBCPActiveSetting(settingName, state))
            {
                // sending telemetry data when state of OD is modified by OSD toasts
                TelemetryNotifier.SendNbcpStateData(SettingName.OD, state, clientName);
            }
        }
        #endregion

        #region OnLooker-AdaptiveDimming Timer Event Callback

        /// <summary>
        /// On Looker-Adaptive Dimming snooze timer callback
        /// </summary>
        /// <param name="state"></param>
        internal static void ODSnoozeTimerCallback(object state)
        {
            // The signature fits System.Threading.TimerCallback. The callback only calls
            // StopSnooze and logs whether it reported success. Exceptions of any type are caught
            // here, including those StopSnooze lets through.
            _Logger.Debug(Plugin<ProximitySensor>.Instance.PluginIdentity + " - TestODSnooze: Snooze timer call back is called.");

            try
            {
                if (StopSnooze())
                {
                    _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - ODSnooze: On Looker Detection Snooze is stopped successfully from ODSnoozeTimerCallback().");
                }
                else
                {
                    _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - ODSnooze: On Looker Detection Snooze is Unsuccessful.");
                }
            }
            catch (Exception ex)
            {
                _Logger.Error("Exception occurred in SnoozeTimerCallback() method.", ex);
            }
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Validates whether snooze is active or not. If snooze is active then resets snooze timer and snooze feature
        /// </summary>
        internal static bool StopSnooze()
        {
            // With no snooze active there is nothing to stop, and that counts as success, so
            // ODSnoozeTimerCallback logs it as stopped.
            if (!PersistentSettings.IsODSnoozeActive)
                return true;

            try
            {
                _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Snooze is reset entered.");
                // Reset the PersistentSettings.IsODSnoozeActive settings
                PersistentSettings.IsODSnoozeActive = false;
                // The flag is cleared before RefreshOnlookerState runs. If that call returns a
                // FailResult, the flag is set back to true and the scheduler event stays
                // registered, so snooze still reads as active.
                if ((Plugin<ProximitySensor>.Instance.RefreshOnlookerState()) is FailResult)
                {
                    PersistentSettings.IsODSnoozeActive = true;
                    _Logger.Error("Unable to Stop the ODSnooze ");
                    return false;
                }
                // The ODSnoozeTimer event is unregistered only after a successful refresh. The
                // annunciator is then told both changes, with the booleans reversed from
                // OnLookerSnoozeButtonEvent.
                Plugin<ProximitySensor>.Instance.Scheduler.UnregisterEvent((int)SchedulerEventType.ODSnoozeTimer);
                _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Snooze is reset and On Looker Detection is enabled.");
                AnnunciatorNotifications.SendAnnunciatorMessages(new List<ChangedSettings>
                {
                    new ChangedSettings(new SettingsName("OnlookerDetection"), false, true),
                    new ChangedSettings(new SettingsName("IsODSnoozeActive"), true, false),
                });
                return true;
            }
            catch (AggregateException ex)
            {
                // Only AggregateException is caught here, and it restores the flag as a FailResult
                // does; Flatten gathers its nested inner exceptions for the log text. Any other
                // exception leaves IsODSnoozeActive false and propagates to the caller.
                PersistentSettings.IsODSnoozeActive = true;
                _Logger.Error(String.Format("Exception occurred in StopSnooze() method. {0}", ex.Flatten()), ex);
                return false;
            }
        }
        #endregion
    }
}
