using Torritix.Asimov.Configuration;
using Torritix.Asimov.Logger;
using Torritix.Enterprise.Client.Framework.Contract;
using Torritix.Enterprise.Client.Framework.Contract.ProximitySensor;
using Torritix.Enterprise.Client.Framework.Contract.Settings;
using Torritix.Enterprise.Client.Framework.Contract.Toast;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Extensions;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Settings;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Notifications
{
    /// <summary>
    /// All members are static and share one logger. The class holds no state of its own; state
    /// lives in PersistentSettings and in the privacy plugin's "IPrivacy.SafeScreen" setting.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal sealed class ToastNotifications
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(ToastNotifications));

        internal static bool NBCPNotification(string network, string friendlyname, bool? onlooker, bool? adaptive)
        {
            // The friendly name goes in the slot where the other dialogs put their toast action
            // id. The "{%value%}" token in the wording is replaced with the network name.
            GenericDialogTemplate dialog = new GenericDialogTemplate(friendlyname, "IProximitySensor", "Overlay_NBCP_Title", string.Empty);
            dialog.WordingTokenDictionary.Add("{%value%}", network);
            // The network name is also carried as "ssid" in the notification data, so it reaches
            // whoever handles the toggle actions.
            dialog.NotificationData.Add("ssid", network);

            // A null setting means the option does not apply, and its toggle is left out entirely.
            // The toggle's initial state is the current value.
            if(onlooker.HasValue)
            {
                dialog.AddToggleButton(PresenceDetectionToastAction.OnlookerNBCPActiveState.ToString(), "Overlay_NBCP_ToggleButton_OD", onlooker.Value);
            }

            if (adaptive.HasValue)
            {
                dialog.AddToggleButton(PresenceDetectionToastAction.AdaptiveDimmingNBCPActiveState.ToString(), "Overlay_NBCP_ToggleButton_LAD", adaptive.Value);
            }

            // The Esc key is added last in every dialog, after all buttons and toggles.
            dialog.AddKey("Overlay_Esc", "Esc", PressKey.Esc);

            // There is no try block here, so an exception rethrown by
            // TriggerOverlayNotificationWithTemplate propagates to the caller.
            return TriggerOverlayNotificationWithTemplate(dialog);
        }

        /// <summary>
        /// Triggers Toast Notification event for the computer where Single Onlooker detection event occurs.
        /// </summary>
        /// <param name="scenario">Combination of ODTrigger Setting present.</param>
        /// <param name="oDPrompt">ODPrompt Setting present.</param>
        internal static void SingleOnLookerEvent(string scenario, bool oDPrompt)
        {
            try
            {
                // Scenario names must match these literals exactly, including case. Any other
                // value falls to default and does nothing, and nothing is logged.
                switch (scenario)
                {
                    case "SingleEventODNotifyTrue":
                        if (SingleEventODNotifyTrue(oDPrompt))
                        {
                            _Logger.Info(oDPrompt ? ProximitySensor.Instance.PluginIdentity + " - Event Type: PresenceDetectionTexturizeOverlayNotification. Toast triggered successfully when ODPrompt is enabled and on Single Onlooker event." : ProximitySensor.Instance.PluginIdentity + " - Event Type: PresenceDetectionTexturizeOverlayNotification_Apply. Toast triggered successfully when ODPrompt is disabled and on Single Onlooker event.");
                        }
                        else
                        {
                            _Logger.Error(oDPrompt ? ProximitySensor.Instance.PluginIdentity + " - Failure occurred on triggering Toast when ODPrompt is enabled and on Single Onlooker event" : ProximitySensor.Instance.PluginIdentity + " - Failure occurred on triggering Toast when ODPrompt is disabled and on Single Onlooker event");
                        }
                        break;
                    case "SingleEventODNotifyFalse":
                        if (SingleEventODNotifyFalse(oDPrompt))
                        {
                            _Logger.Info(oDPrompt ? ProximitySensor.Instance.PluginIdentity + " - Event Type: PresenceDetectionTexturizeOverlayNotification. Toast triggered successfully when ODPrompt is enabled and on Single Onlooker event." : ProximitySensor.Instance.PluginIdentity + " - Event Type: PresenceDetectionTexturizeOverlayNotification_Apply. Toast triggered successfully when ODPrompt is disabled and on Single Onlooker event.");
                        }
                        else
                        {
                            _Logger.Error(oDPrompt ? ProximitySensor.Instance.PluginIdentity + " - Failure occurred on triggering Toast when ODPrompt is enabled and on Single Onlooker event" : ProximitySensor.Instance.PluginIdentity + " - Failure occurred on triggering Toast when ODPrompt is disabled and on Single Onlooker event");
                        }
                        break;
                    case "SingleEventODNotifyNoScreenEffect":
                        // Unlike the other cases, this scenario checks ODPrompt here instead of
                        // passing it on. When the prompt is off, no toast is sent at all.
                        if (oDPrompt)
                        {
                            if (SingleEventODNotifyNoScreenEffect())
                                _Logger.Info(ProximitySensor.Instance.PluginIdentity + " - Event Type: PresenceDetectionOverlayNotification. Toast triggered successfully when ODPrompt is enabled and on Single Onlooker event.");
                            else
                                _Logger.Info(ProximitySensor.Instance.PluginIdentity + " - No Toast will be triggered as some error occurred On Looker Detection.");
                        }
                        else
                        {
                            _Logger.Info(ProximitySensor.Instance.PluginIdentity + " - No Toast will be triggered as On Looker Notification is disabled.");
                        }
                        break;

                    case "SingleEventODNotifyTrueSafeScreen":
                        if (SingleEventODNotifyTrueSafeScreen(oDPrompt))
                        {
                            _Logger.Info(oDPrompt ? ProximitySensor.Instance.PluginIdentity + " - Event Type: PresenceDetectionOverlayNotification. Toast triggered successfully when ODPrompt is enabled and on Single Onlooker event." : ProximitySensor.Instance.PluginIdentity + " - Event Type: PresenceDetectionOverlayNotification. Toast triggered successfully when ODPrompt is disabled and on Single Onlooker event.");
                        }
                        else
                        {
                            _Logger.Error(oDPrompt ? ProximitySensor.Instance.PluginIdentity + " - Failure occurred on triggering Toast when ODPrompt is enabled and on Single Onlooker event" : ProximitySensor.Instance.PluginIdentity + " - Failure occurred on triggering Toast when ODPrompt is disabled and on Single Onlooker event");
                        }
                        break;

                    case "SingleEventODNotifyFalseSafeScreen":
                        if (SingleEventODNotifyFalseSafeScreen(oDPrompt))
                        {
                            _Logger.Info(oDPrompt ? ProximitySensor.Instance.PluginIdentity + " - Event Type: PresenceDetectionOverlayNotification. Toast triggered successfully when ODPrompt is enabled and on Single Onlooker event." : ProximitySensor.Instance.PluginIdentity + " - Event Type: PresenceDetectionOverlayNotification. Toast triggered successfully when ODPrompt is disabled and on Single Onlooker event.");
                        }
                        else
                        {
                            _Logger.Error(oDPrompt ? ProximitySensor.Instance.PluginIdentity + " - Failure occurred on triggering Toast when ODPrompt is enabled and on Single Onlooker event" : ProximitySensor.Instance.PluginIdentity + " - Failure occurred on triggering Toast when ODPrompt is disabled and on Single Onlooker event");
                        }
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions escaping the helper methods are logged here and never propagate to
                // the event source.
                _Logger.Error(ProximitySensor.Instance.PluginIdentity + " - Exception occurred in SingleOnLookerEvent() method.", ex);
            }
        }


        /// <summary>
        /// Triggers Toast Notification event for the computer where Frequent Onlooker detection event occurs.
        /// </summary>
        /// <param name="scenario">Combination of ODTrigger Setting present.</param>
        /// <param name="oDPrompt">ODPrompt Setting present.</param>
        internal static void FrequentOnLookerEvent(string scenario, bool oDPrompt)
        {
            try
            {
                // Frequent scenarios have the same shape as the single ones but use Snooze and
                // KeepDetection buttons. An unknown name is ignored silently.
                switch (scenario)
                {
                    case "FrequentEventODNotifyTrue":
                        if (FrequentEventODNotifyTrue(oDPrompt))
                        {
                            _Logger.Info(oDPrompt ? ProximitySensor.Instance.PluginIdentity + " - Event Type: PresenceDetectionTexturizeOverlayNotification. Toast triggered successfully when ODPrompt is enabled and on Frequent Onlooker event." : ProximitySensor.Instance.PluginIdentity + " - Event Type: PresenceDetectionTexturizeOverlayNotification_Apply. Toast triggered successfully when ODPrompt is disabled and on Frequent Onlooker event.");
                        }
                        else
                        {
                            _Logger.Error(oDPrompt ? ProximitySensor.Instance.PluginIdentity + " - Failure occurred on triggering Toast when ODPrompt is enabled and on Frequent Onlooker event" : ProximitySensor.Instance.PluginIdentity + " - Failure occurred on triggering Toast when ODPrompt is disabled and on Frequent Onlooker event");
                        }
                        break;

                    case "FrequentEventODNotifyFalse":
                        if (FrequentEventODNotifyFalse(oDPrompt))
                        {
                            _Logger.Info(oDPrompt ? ProximitySensor.Instance.PluginIdentity + " - Event Type: PresenceDetectionTexturizeOverlayNotification. Toast triggered successfully when ODPrompt is enabled and on Frequent Onlooker event." : ProximitySensor.Instance.PluginIdentity + " - Event Type: PresenceDetectionTexturizeOverlayNotification_Apply. Toast triggered successfully when ODPrompt is disabled and on Frequent Onlooker event.");
                        }
                        else
                        {
                            _Logger.Error(oDPrompt ? ProximitySensor.Instance.PluginIdentity + " - Failure occurred on triggering Toast when ODPrompt is enabled and on Frequent Onlooker event" : ProximitySensor.Instance.PluginIdentity + " - Failure occurred on triggering Toast when ODPrompt is disabled and on Frequent Onlooker event");
                        }
                        break;
                    case "FrequentEventODNotifyNoScreenEffect":
                        // When the prompt is off, this scenario produces no toast and only an info
                        // log.
                        if (oDPrompt)
                        {
                            if (FrequentEventODNotifyNoScreenEffect())
                                _Logger.Info(ProximitySensor.Instance.PluginIdentity + " - Event Type: PresenceDetectionOverlayNotification. Toast triggered successfully when ODPrompt is enabled and on Frequent Onlooker event.");
                            else
                                _Logger.Info(ProximitySensor.Instance.PluginIdentity + " - No Toast will be triggered as some error occurred On Looker Detection.");
                        }
                        else
                        {
                            _Logger.Info(ProximitySensor.Instance.PluginIdentity + " - No Toast will be triggered as On Looker Notification is disabled.");
                        }
                        break;
                    case "FrequentEventODNotifyTrueSafeScreen":
                        if (FrequentEventODNotifyTrueSafeScreen(oDPrompt))
                        {
                            _Logger.Info(oDPrompt ? ProximitySensor.Instance.PluginIdentity + " - Event Type: PresenceDetectionOverlayNotification. Toast triggered successfully when ODPrompt is enabled and on Frequent Onlooker event." : ProximitySensor.Instance.PluginIdentity + " - Event Type: PresenceDetectionOverlayNotification. Toast triggered successfully when ODPrompt is disabled and on Frequent Onlooker event.");
                        }
                        else
                        {
                            _Logger.Error(oDPrompt ? ProximitySensor.Instance.PluginIdentity + " - Failure occurred on triggering Toast when ODPrompt is enabled and on Frequent Onlooker event" : ProximitySensor.Instance.PluginIdentity + " - Failure occurred on triggering Toast when ODPrompt is disabled and on Frequent Onlooker event");
                        }
                        break;

                    case "FrequentEventODNotifyFalseSafeScreen":
                        if (FrequentEventODNotifyFalseSafeScreen(oDPrompt))
                        {
                            _Logger.Info(oDPrompt ? ProximitySensor.Instance.PluginIdentity + " - Event Type: PresenceDetectionOverlayNotification. Toast triggered successfully when ODPrompt is enabled and on Frequent Onlooker event." : ProximitySensor.Instance.PluginIdentity + " - Event Type: PresenceDetectionOverlayNotification. Toast triggered successfully when ODPrompt is disabled and on Frequent Onlooker event.");
                        }
                        else
                        {
                            _Logger.Error(oDPrompt ? ProximitySensor.Instance.PluginIdentity + " - Failure occurred on triggering Toast when ODPrompt is enabled and on Frequent Onlooker event" : ProximitySensor.Instance.PluginIdentity + " - Failure occurred on triggering Toast when ODPrompt is disabled and on Frequent Onlooker event");
                        }
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any failure during a frequent event is contained here, so detection can go on.
                _Logger.Error(ProximitySensor.Instance.PluginIdentity + " - Exception occurred in FrequentOnLookerEvent() method.", ex);
            }
        }

        /// <summary>
        /// To trigger toast when External sensor is connected.
        /// </summary>
        internal static void ExternalSensorConnectedToast()
        {
            try
            {
                //For every Payload - Sensor connected or disconnected the method gets called and toast gets triggered via toast component
                //For this scenario, count is added to inform users that number of times an external sensor has been connected or disconnected.
                PersistentSettings.ExternalSensorConnectionCount = PersistentSettings.ExternalSensorConnectionCount + 1;
                // The count is logged before the limit check, so suppressed connections are still
                // logged with their number.
                _Logger.Info($"{ProximitySensor.Instance.PluginIdentity} - External Sensor is connected for {PersistentSettings.ExternalSensorConnectionCount} times.");
                // The count is raised before this check, so the toast is shown for counts 1, 2 and
                // 3, and suppressed from the fourth connection on. The counter keeps rising even
                // while the toast is suppressed.
                if (PersistentSettings.ExternalSensorConnectionCount > 3)
                {
                    _Logger.Info($"{ProximitySensor.Instance.PluginIdentity} - No Toast event will be triggered as the external Sensor is connected for {PersistentSettings.ExternalSensorConnectionCount} times.");
                }
                else
                {
                    // A failed toast is logged at info level and does not throw, because
                    // ExternalSensorToast returns false on error.
                    _Logger.Info(ExternalSensorToast() ? ProximitySensor.Instance.PluginIdentity + " - Toast triggered successfully when external sensor is connected." : ProximitySensor.Instance.PluginIdentity + " - No Toast is triggered as there was some error reported.");
                }
            }
            catch (Exception ex)
            {
                // This message has no plugin identity prefix, unlike most others.
                _Logger.Error("Exception occurred in ExternalSensorConnectedToast() method.", ex);
            }
        }

        /// <summary>
        /// Triggers a Single Overlay Toast notification when ODNotify is 'True'.
        /// </summary>
        /// <returns>True if operation succeeds; else false.</returns>
        private static bool SingleEventODNotifyNoScreenEffect()
        {
            try
            {
                //Create Generic Dialog Template
                var dialog = new GenericDialogTemplate(PresenceDetectionToastAction.PresenceDetectionOverlayNotification.ToString(),
                                                         "IProximitySensor",
                                                         "Overlay_Detecting_Onlooker_Title");
                // Apart from Esc there are no buttons, so this dialog offers no choice and only
                // informs the user.
                dialog.AddKey("Overlay_Esc", "Esc", PressKey.Esc);
                // Trigger the Generic Dialog on Toast Notification
                return TriggerOverlayNotificationWithTemplate(dialog);
            }
            catch (Exception pException)
            {
                //Log
                _Logger.Error("Some error occurred while trying to send Toast event.", pException);
            }
            // This is reached only when the toast call threw, because its exception is rethrown
            // and caught above.
            return false;
        }
        /// <summary>
        /// Triggers a Single Overlay Toast notification when ODNotify is 'True'.
        /// </summary>
        /// <param name="oDPrompt">ODPrompt Setting present.</param>
        /// <returns>True if operation succeeds; else false.</returns>
        private static bool SingleEventODNotifyTrue(bool oDPrompt)
        {
            try
            {
                if (oDPrompt)
                {
                    //Create Generic Dialog Template
                    var dialog = new GenericDialogTemplate(PresenceDetectionToastAction.PresenceDetectionTexturizeOverlayNotification.ToString(),
                                                              "IProximitySensor",
                                                              "Overlay_Detecting_Onlooker_Enable_Screen_Effect_Title");
                    // The Close button comes before Yes, and Yes maps to ApplyScreenEffect. The
                    // handlers depend on these action names, so renaming the enum values changes
                    // behaviour.
                    dialog.AddButton("Overlay_Close_Button", PresenceDetectionToastAction.Close.ToString());
                    dialog.AddButton("Overlay_Yes_Button", PresenceDetectionToastAction.ApplyScreenEffect.ToString());
                    dialog.AddKey("Overlay_Esc", "Esc", PressKey.Esc);
                    // Trigger the Generic Dialog on Toast Notification
                    return TriggerOverlayNotificationWithTemplate(dialog);
                }
                else
                {
                    //Create Generic Dialog Template
                    var dialog = new GenericDialogTemplate(PresenceDetectionToastAction.PresenceDetectionTexturizeOverlayNotification_Apply.ToString(),
                                                              "IProximitySensor",
                                                              "Overlay_Detecting_Onlooker_Title");
                    dialog.AddButton("Overlay_Close_Button", PresenceDetectionToastAction.Close.ToString());
                    dialog.AddKey("Overlay_Esc", "Esc", PressKey.Esc);
                    // Trigger the Generic Dialog on Toast Notification
                    return TriggerOverlayNotificationWithTemplate(dialog);
                }
            }
            catch (Exception pException)
            {
                //Log
                _Logger.Error("Some error occurred while trying to send Toast event.", pException);
                return false;
            }
        }

        /// <summary>
        /// Triggers a Single Overlay Toast notification when ODNotify is 'False'.
        /// </summary>
        /// <param name="oDPrompt">ODPrompt Setting present.</param>
        /// <returns>True if operation succeeds; else false.</returns>
        private static bool SingleEventODNotifyFalse(bool oDPrompt)
        {
            try
            {
                if (oDPrompt)
                {
                    //Create Generic Dialog Template
                    var dialog = new GenericDialogTemplate(PresenceDetectionToastAction.PresenceDetectionTexturizeOverlayNotification.ToString(),
                                                               "IProximitySensor",
                                                               "Overlay_Detecting_Onlooker_Enable_Screen_Effect_Title");
                    dialog.AddButton("Overlay_Close_Button", PresenceDetectionToastAction.Close.ToString());
                    dialog.AddButton("Overlay_Yes_Button", PresenceDetectionToastAction.ApplyScreenEffect.ToString());
                    dialog.AddKey("Overlay_Esc", "Esc", PressKey.Esc);
                    // Trigger the Generic Dialog on Toast Notification
                    return TriggerOverlayNotificationWithTemplate(dialog);
                }
                else
                {
                    // The template has no wording key, no buttons and no Esc key. The action id
                    // alone carries the request.
                    return TriggerOverlayNotificationWithTemplate(new GenericDialogTemplate(PresenceDetectionToastAction.PresenceDetectionTexturizeOverlayNotification_Apply.ToString(),
                                                                                            "IProximitySensor",
                                                                                            string.Empty));
                }
            }
            catch (Exception pException)
            {
                //Log
                _Logger.Error("Some error occurred while trying to send Toast event.", pException);
                return false;
            }
        }

        /// <summary>
        /// Triggers a Frequent Overlay Toast notification when ODNotify is 'True'.
        /// </summary>
        /// <returns>True if operation succeeds; else false.</returns>
        private static bool FrequentEventODNotifyNoScreenEffect()
        {
            try
            {
                //Create Generic Dialog Template
                var dialog = new GenericDialogTemplate(PresenceDetectionToastAction.PresenceDetectionOverlayNotification.ToString(),
                                                       "IProximitySensor",
                                                       "Overlay_Detecting_Frequent_Onlooker_Keep_Detection_Title");
                // Snooze is offered with KeepDetection instead of a screen effect, because this
                // scenario has no screen effect to apply.
                dialog.AddButton("Overlay_Snooze_Button", PresenceDetectionToastAction.Snooze.ToString());
                dialog.AddButton("Overlay_Yes_Button", PresenceDetectionToastAction.KeepDetection.ToString());
                dialog.AddKey("Overlay_Esc", "Esc", PressKey.Esc);
                // Trigger the Generic Dialog on Toast Notification
                return TriggerOverlayNotificationWithTemplate(dialog);
            }
            catch (Exception pException)
            {
                //Log
                _Logger.Error("Some error occurred while trying to send Toast event.", pException);
            }
            // This is reached only after a caught exception.
            return false;
        }

        /// <summary>
        /// Triggers a Frequent Overlay Toast notification when ODNotify is 'False'.
        /// </summary>
        /// <param name="oDPrompt">ODPrompt Setting present.</param>
        /// <returns>True if operation succeeds; else false.</returns>
        private static bool FrequentEventODNotifyFalse(bool oDPrompt)
        {
            try
            {
                if (oDPrompt)
                {
                    //Create Generic Dialog Template
                    var dialog = new GenericDialogTemplate(PresenceDetectionToastAction.PresenceDetectionTexturizeOverlayNotification.ToString(),
                                                              "IProximitySensor",
                                                              "Overlay_Detecting_Frequent_Onlooker_Keep_Detection_Title");
                    dialog.AddButton("Overlay_Snooze_Button", PresenceDetectionToastAction.Snooze.ToString());
                    dialog.AddButton("Overlay_Yes_Button", PresenceDetectionToastAction.ApplyScreenEffect.ToString());
                    dialog.AddKey("Overlay_Esc", "Esc", PressKey.Esc);
                    // Trigger the Generic Dialog on Toast Notification
                    return TriggerOverlayNotificationWithTemplate(dialog);
                }
                else
                {
                    // This is the same template with no wording as in the single event,
                    // distinguished from it only by the action id.
                    return TriggerOverlayNotificationWithTemplate(new GenericDialogTemplate(PresenceDetectionToastAction.PresenceDetectionTexturizeOverlayNotification_Apply.ToString(),
                                                                                            "IProximitySensor",
                                                                                            string.Empty));
                }
            }
            catch (Exception pException)
            {
                //Log
                _Logger.Error("Some error occurred while trying to send Toast event.", pException);
                return false;
            }
        }

        /// <summary>
        /// Triggers a Frequent Overlay Toast notification when ODNotify is 'True'.
        /// </summary>
        /// <param name="oDPrompt">ODPrompt Setting present.</param>
        /// <returns>True if operation succeeds; else false.</returns>
        private static bool FrequentEventODNotifyTrue(bool oDPrompt)
        {
            try
            {
                if (oDPrompt)
                {
                    //Create Generic Dialog Template
                    var dialog = new GenericDialogTemplate(PresenceDetectionToastAction.PresenceDetectionTexturizeOverlayNotification.ToString(),
                                                           "IProximitySensor",
                                                           "Overlay_Detecting_Frequent_Onlooker_Keep_Detection_Title");
                    // Snooze replaces Close in the frequent dialogs so that the user can pause
                    // repeated prompts.
                    dialog.AddButton("Overlay_Snooze_Button", PresenceDetectionToastAction.Snooze.ToString());
                    dialog.AddButton("Overlay_Yes_Button", PresenceDetectionToastAction.ApplyScreenEffect.ToString());
                    dialog.AddKey("Overlay_Esc", "Esc", PressKey.Esc);
                    // Trigger the Generic Dialog on Toast Notification
                    return TriggerOverlayNotificationWithTemplate(dialog);
                }
                else
                {
                    //Create Generic Dialog Template
                    var dialog = new GenericDialogTemplate(PresenceDetectionToastAction.PresenceDetectionTexturizeOverlayNotification_Apply.ToString(),
                                                           "IProximitySensor",
                                                           "Overlay_Detecting_Frequent_Onlooker_Keep_Detection_Title");
                    dialog.AddButton("Overlay_Snooze_Button", PresenceDetectionToastAction.Snooze.ToString());
                    // Yes only dismisses the dialog, because with prompting off the screen effect
                    // is handled through the _Apply action id.
                    dialog.AddButton("Overlay_Yes_Button", PresenceDetectionToastAction.Close.ToString());
                    dialog.AddKey("Overlay_Esc", "Esc", PressKey.Esc);
                    // Trigger the Generic Dialog on Toast Notification
                    return TriggerOverlayNotificationWithTemplate(dialog);
                }
            }
            catch (Exception pException)
            {
                //Log
                _Logger.Error("Some error occurred while trying to send Toast event.", pException);
                return false;
            }
        }

        /// <summary>
        /// Triggers Notification when external camera is connected.
        /// </summary>
        /// <returns>True if notification is triggered else false.</returns>
        private static bool ExternalSensorToast()
        {
            try
            {
                // An action center template is used here, not an overlay dialog, so this
                // notification can be seen after the event has passed.
                var actionCenterTemplate = new GenericActionCenterTemplate("ProximityExternalCameraConnectedSetting", "IProximitySensor", "Toast_ProximityExtWebCam_Description");
                actionCenterTemplate.AddButton("Toast_ProximityExtWebCam_Button", PresenceDetectionToastAction.LaunchProximityExternalMonitorCameraConnectedSetting.ToString());
                var toast = ProximitySensor.Instance.CommandRouter.Get<IToast>();
                var toastReturnCode = toast.Add(actionCenterTemplate.ToToast());
                // Only Succeeded counts as success, and any other ToastAddRemoveResult is reported
                // as false.
                return (toastReturnCode == ToastAddRemoveResult.Succeeded);
            }
            catch (Exception pException)
            {
                _Logger.Error("Some error occurred while trying to send Toast event.", pException);
            }
            // This is reached only after a caught exception.
            return false;
        }

        /// <summary>
        /// Triggers a Single Overlay Toast notification when ODNotify is 'True'.
        /// </summary>
        /// <param name="oDPrompt">ODPrompt Setting present.</param>
        /// <returns>True if operation succeeds; else false.</returns>
        private static bool SingleEventODNotifyTrueSafeScreen(bool oDPrompt)
        {
            try
            {
                // Every branch below uses the SafeScreen overlay action. The current safe screen
                // state decides only the wording and whether Yes is offered.
                if (oDPrompt)
                {

                    //Create Generic Dialog Template
                    //111823 - For "True",
                    //B3 - if safe screen in privacy was active, then we will only trigger a notification that the screen effect will remain in it's default state and no performance on enable/disable is conducted.
                    //B4 -If safe screen was inactive, then it will set to True and remain active.
                    if (ValidateIfSafeScreenIsActive())
                    {
                        // Set the privacy local screen effect setting to True.
                        PersistentSettings.IsSafeScreenEnabledPreviously = true;
                        var dialog = new GenericDialogTemplate(PresenceDetectionToastAction.PresenceDetectionSafeScreenOverlayNotification.ToString(),
                                                               "IProximitySensor",
                                                               "Overlay_Detecting_Onlooker_Title");
                        // Safe screen is already on, so the dialog offers only Close and no Yes to
                        // apply the effect.
                        dialog.AddButton("Overlay_Close_Button", PresenceDetectionToastAction.Close.ToString());
                        dialog.AddKey("Overlay_Esc", "Esc", PressKey.Esc);
                        // Trigger the Generic Dialog on Toast Notification
                        return TriggerOverlayNotificationWithTemplate(dialog);
                    }
                    else
                    {
                        // Set the privacy local screen effect setting to False.
                        PersistentSettings.IsSafeScreenEnabledPreviously = false;
                        var dialog = new GenericDialogTemplate(PresenceDetectionToastAction.PresenceDetectionSafeScreenOverlayNotification.ToString(),
                                                              "IProximitySensor",
                                                              "Overlay_Detecting_Onlooker_Enable_Screen_Effect_Title");
                        dialog.AddButton("Overlay_Close_Button", PresenceDetectionToastAction.Close.ToString());
                        dialog.AddButton("Overlay_Yes_Button", PresenceDetectionToastAction.ApplyScreenEffect.ToString());
                        dialog.AddKey("Overlay_Esc", "Esc", PressKey.Esc);
                        // Trigger the Generic Dialog on Toast Notification
                        return TriggerOverlayNotificationWithTemplate(dialog);
                    }
                }
                else
                {
                    //111823 - For "True",
                    //B3 - if safe screen in privacy was active, then we will only trigger a notification that the screen effect will remain in it's default state and no performance on enable/disable is conducted.
                    //B4 -If safe screen was inactive, then it will set to True and remain active.
                    if (ValidateIfSafeScreenIsActive())
                    {
                        // The flag is set the same way as in the prompt branch, so the restore
                        // logic behaves identically whatever ODPrompt is.
                        PersistentSettings.IsSafeScreenEnabledPreviously = true;
                        //Create Generic Dialog Template
                        var dialog = new GenericDialogTemplate(PresenceDetectionToastAction.PresenceDetectionSafeScreenOverlayNotification.ToString(),
                                                              "IProximitySensor",
                                                              "Overlay_Detecting_Onlooker_Title");
                        dialog.AddButton("Overlay_Close_Button", PresenceDetectionToastAction.Close.ToString());
                        dialog.AddKey("Overlay_Esc", "Esc", PressKey.Esc);
                        // Trigger the Generic Dialog on Toast Notification
                        return TriggerOverlayNotificationWithTemplate(dialog);
                    }

                    // The flag must be false before the setting is forced on. Otherwise the
                    // restore path would keep safe screen on after the onlooker leaves.
                    PersistentSettings.IsSafeScreenEnabledPreviously = false; //Set the privacy local screen effect setting to False.
                    _Logger.Info($"{ProximitySensor.Instance.PluginIdentity} - Safe screen is currently not active.");
                    // The setting is written directly instead of through SetSafeScreen, because
                    // the check above has already shown the screen is inactive.
                    var setSafeScreenResult = SettingsExtensions.SetSetting("IPrivacy.SafeScreen", true);
                    if (setSafeScreenResult.IsSucceeded())
                    {
                        //059971-The flag is false only at the time of power on in normal mode and therefore toast will be triggered. As we are enabling safe screen through frequent event, it is true here and therefore the following block code is added.
                        //059987 - True as the setting from UI is accepted and set
                        PersistentSettings.IsODNotificationThroughPlugin = true;
                        _Logger.Info($"{ProximitySensor.Instance.PluginIdentity} - SafeScreen setting in Privacy plugin is set successfully.");
                    }
                    else
                    {
                        if (setSafeScreenResult.IsFailed(out DisplayableValue<string>? whyItFailed))
                        {
                            _Logger.Error($"{ProximitySensor.Instance.PluginIdentity} - Failed to set SafeScreen setting in Privacy plugin. Reason: {whyItFailed}");
                        }
                    }
                    //Create Generic Dialog Template
                    var ssdialog = new GenericDialogTemplate(PresenceDetectionToastAction.PresenceDetectionSafeScreenOverlayNotification.ToString(),
                                                            "IProximitySensor",
                                                            "Overlay_Detecting_Onlooker_Title");
                    ssdialog.AddButton("Overlay_Close_Button", PresenceDetectionToastAction.Close.ToString());
                    ssdialog.AddKey("Overlay_Esc", "Esc", PressKey.Esc);
                    // Trigger the Generic Dialog on Toast Notification
                    return TriggerOverlayNotificationWithTemplate(ssdialog);
                }
            }
            catch (Exception pException)
            {
                //Log
                _Logger.Error(ProximitySensor.Instance.PluginIdentity + " - Some error occurred while trying to send a Single Overlay Toast notification when ODNotify is 'True'.", pException);
                return false;
            }
        }

        /// <summary>
        /// Triggers a Single Overlay Toast notification when ODNotify is 'False'.
        /// </summary>
        /// <param name="oDPrompt">ODPrompt Setting present.</param>
        /// <returns>True if operation succeeds; else false.</returns>
        private static bool SingleEventODNotifyFalseSafeScreen(bool oDPrompt)
        {
            try
            {
                // With the prompt on, this behaves like SingleEventODNotifyTrueSafeScreen: the
                // flag is recorded first and then a dialog is shown.
                if (oDPrompt)
                {
                    //111823 - For "False",
                    //E1 - if safe screen in privacy setting was active, then we will only trigger a notification that the screen effect will remain in it's default state and no change on enable/disable state is conducted.
                    //E2 - If safe screen was inactive, then it will set to False and remain inactive and send the toast notification accordingly.
                    if (ValidateIfSafeScreenIsActive())
                    {
                        // Set the privacy local screen effect setting to True.
                        PersistentSettings.IsSafeScreenEnabledPreviously = true;
                        //Create Generic Dialog Template
                        var dialog = new GenericDialogTemplate(PresenceDetectionToastAction.PresenceDetectionSafeScreenOverlayNotification.ToString(),
                                                               "IProximitySensor",
                                                               "Overlay_Detecting_Onlooker_Title");
                        dialog.AddButton("Overlay_Close_Button", PresenceDetectionToastAction.Close.ToString());
                        dialog.AddKey("Overlay_Esc", "Esc", PressKey.Esc);
                        // Trigger the Generic Dialog on Toast Notification
                        return TriggerOverlayNotificationWithTemplate(dialog);
                    }
                    else
                    {
                        // Set the privacy local screen effect setting to False.
                        PersistentSettings.IsSafeScreenEnabledPreviously = false;
                        var dialog = new GenericDialogTemplate(PresenceDetectionToastAction.PresenceDetectionSafeScreenOverlayNotification.ToString(),
                                                                "IProximitySensor",
                                                                "Overlay_Detecting_Onlooker_Enable_Screen_Effect_Title");
                        dialog.AddButton("Overlay_Close_Button", PresenceDetectionToastAction.Close.ToString());
                        dialog.AddButton("Overlay_Yes_Button", PresenceDetectionToastAction.ApplyScreenEffect.ToString());
                        dialog.AddKey("Overlay_Esc", "Esc", PressKey.Esc);
                        // Trigger the Generic Dialog on Toast Notification
                        return TriggerOverlayNotificationWithTemplate(dialog);
                    }
                }
                else
                {
                    //111823 - For "False",
                    //E1 - if safe screen in privacy setting was active, then we will only trigger a notification that the screen effect will remain in it's default state and no change on enable/disable state is conducted.
                    //E2 - If safe screen was inactive, then it will set to False and remain inactive and send the toast notification accordingly.
                    if (ValidateIfSafeScreenIsActive())
                    {
                        // No toast is sent, but true is returned so that SingleOnLookerEvent logs
                        // this as success. IsSafeScreenEnabledPreviously is not updated in this
                        // branch.
                        _Logger.Info($"{ProximitySensor.Instance.PluginIdentity} - No toast with be triggered and the {ODScreenEffect.SafeScreen} remains active.");
                        return true;
                    }
                    else
                    {
                        _Logger.Info($"{ProximitySensor.Instance.PluginIdentity} - No toast with be triggered and the {ODScreenEffect.SafeScreen} will be applied.");
                        // When no prompt is shown, safe screen is switched on silently. Only the
                        // result of the write decides the return value.
                        if (SetSafeScreen(true))
                        {
                            _Logger.Info($"{ProximitySensor.Instance.PluginIdentity} - {ODScreenEffect.SafeScreen} is enabled successfully.");
                            return true;
                        }
                        else
                        {
                            _Logger.Error($"{ProximitySensor.Instance.PluginIdentity} - Some error occurred and {ODScreenEffect.SafeScreen} is not enabled.");
                            return false;
                        }
                    }

                }
            }
            catch (Exception pException)
            {
                //Log
                _Logger.Error(ProximitySensor.Instance.PluginIdentity + " - Some error occurred while trying to send a Single Overlay Toast notification when ODNotify is 'False'.", pException);
            }
            // This is reached only after a caught exception.
            return false;
        }

        /// <summary>
        /// Triggers a Frequent Overlay Toast notification when ODNotify is 'True'.
        /// </summary>
        /// <param name="oDPrompt">ODPrompt Setting present.</param>
        /// <returns>True if operation succeeds; else false.</returns>
        private static bool FrequentEventODNotifyTrueSafeScreen(bool oDPrompt)
        {
            try
            {
                // This follows the same rule as the single event: record the state before
                // detection, then choose the dialog from it.
                if (oDPrompt)
                {
                    //Create Generic Dialog Template
                    //111823 - For "True",
                    //B3 - if safe screen in privacy was active, then we will only trigger a notification that the screen effect will remain in it's default state and no performance on enable/disable is conducted.
                    //B4 -If safe screen was inactive, then it will set to True and remain active.
                    if (ValidateIfSafeScreenIsActive())
                    {
                        // Set the privacy local screen effect setting to True.
                        PersistentSettings.IsSafeScreenEnabledPreviously = true;
                        var dialog = new GenericDialogTemplate(PresenceDetectionToastAction.PresenceDetectionSafeScreenOverlayNotification.ToString(),
                                                               "IProximitySensor",
                                                               "Overlay_Detecting_Frequent_Onlooker_Keep_Detection_Title");
                        dialog.AddButton("Overlay_Snooze_Button", PresenceDetectionToastAction.Snooze.ToString());
                        // The screen is already protected, so Yes only closes the dialog.
                        dialog.AddButton("Overlay_Yes_Button", PresenceDetectionToastAction.Close.ToString());
                        dialog.AddKey("Overlay_Esc", "Esc", PressKey.Esc);
                        // Trigger the Generic Dialog on Toast Notification
                        return TriggerOverlayNotificationWithTemplate(dialog);
                    }
                    else
                    {
                        // Set the privacy local screen effect setting to False.
                        PersistentSettings.IsSafeScreenEnabledPreviously = false;
                        var dialog = new GenericDialogTemplate(PresenceDetectionToastAction.PresenceDetectionSafeScreenOverlayNotification.ToString(),
                                                                "IProximitySensor",
                                                                "Overlay_Detecting_Frequent_Onlooker_Keep_Detection_Title");
                        dialog.AddButton("Overlay_Snooze_Button", PresenceDetectionToastAction.Snooze.ToString());
                        dialog.AddButton("Overlay_Yes_Button", PresenceDetectionToastAction.ApplyScreenEffect.ToString());
                        dialog.AddKey("Overlay_Esc", "Esc", PressKey.Esc);
                        // Trigger the Generic Dialog on Toast Notification
                        return TriggerOverlayNotificationWithTemplate(dialog);
                    }
                }
                else
                {
                    //111823 - For "True",
                    //B3 - if safe screen in privacy was active, then we will only trigger a notification that the screen effect will remain in it's default state and no performance on enable/disable is conducted.
                    //B4 -If safe screen was inactive, then it will set to True and remain active.
                    if (ValidateIfSafeScreenIsActive())
                    {
                        // The screen is already active, so the Yes button only closes the dialog
                        // and Snooze remains the other choice.
                        PersistentSettings.IsSafeScreenEnabledPreviously = true;
                        //Create Generic Dialog Template
                        var dialog = new GenericDialogTemplate(PresenceDetectionToastAction.PresenceDetectionSafeScreenOverlayNotification.ToString(),
                                                               "IProximitySensor",
                                                               "Overlay_Detecting_Frequent_Onlooker_Keep_Detection_Title");
                        dialog.AddButton("Overlay_Snooze_Button", PresenceDetectionToastAction.Snooze.ToString());
                        dialog.AddButton("Overlay_Yes_Button", PresenceDetectionToastAction.Close.ToString());
                        dialog.AddKey("Overlay_Esc", "Esc", PressKey.Esc);
                        // Trigger the Generic Dialog on Toast Notification
                        return TriggerOverlayNotificationWithTemplate(dialog);
                    }

                    // The flag is set to false before the screen is forced on, so the effect is
                    // undone when the onlooker leaves.
                    PersistentSettings.IsSafeScreenEnabledPreviously = false; //Set the privacy local screen effect setting to False.
                    _Logger.Info($"{ProximitySensor.Instance.PluginIdentity} - Safe screen is currently not active.");
                    // The dialog below is sent even when this write fails, and the return value
                    // comes from the toast alone.
                    var setSafeScreenResult = SettingsExtensions.SetSetting("IPrivacy.SafeScreen", true);
                    if (setSafeScreenResult.IsSucceeded())
                    {
                        PersistentSettings.IsODNotificationThroughPlugin = true;
                        _Logger.Info($"{ProximitySensor.Instance.PluginIdentity} - SafeScreen setting in Privacy plugin is set successfully.");
                    }
                    else
                    {
                        if (setSafeScreenResult.IsFailed(out DisplayableValue<string>? whyItFailed))
                        {
                            _Logger.Error($"{ProximitySensor.Instance.PluginIdentity} - Failed to set SafeScreen setting in Privacy plugin. Reason: {whyItFailed}");
                        }
                    }
                    //Create Generic Dialog Template
                    var ssdialog = new GenericDialogTemplate(PresenceDetectionToastAction.PresenceDetectionSafeScreenOverlayNotification.ToString(),
                                                             "IProximitySensor",
                                                             "Overlay_Detecting_Frequent_Onlooker_Keep_Detection_Title");
                    ssdialog.AddButton("Overlay_Snooze_Button", PresenceDetectionToastAction.Snooze.ToString());
                    ssdialog.AddButton("Overlay_Yes_Button", PresenceDetectionToastAction.Close.ToString());
                    ssdialog.AddKey("Overlay_Esc", "Esc", PressKey.Esc);
                    // Trigger the Generic Dialog on Toast Notification
                    return TriggerOverlayNotificationWithTemplate(ssdialog);
                }
            }
            catch (Exception pException)
            {
                //Log
                _Logger.Error(ProximitySensor.Instance.PluginIdentity + " - Some error occurred while trying to send a Frequent Overlay Toast notification when ODNotify is 'True'.", pException);
                // Because TriggerOverlayNotificationWithTemplate rethrows, a toast failure also
                // ends up here.
                return false;
            }
        }

        /// <summary>
        /// Triggers a Frequent Overlay Toast notification when ODNotify is 'False'.
        /// </summary>
        /// <param name="oDPrompt">ODPrompt Setting present.</param>
        /// <returns>True if operation succeeds; else false.</returns>
        private static bool FrequentEventODNotifyFalseSafeScreen(bool oDPrompt)
        {
            try
            {
                // The prompt branch is identical to FrequentEventODNotifyTrueSafeScreen.
                if (oDPrompt)
                {
                    //111823 - For "False",
                    //E1 - if safe screen in privacy setting was active, then we will only trigger a notification that the screen effect will remain in it's default state and no change on enable/disable state is conducted.
                    //E2 - If safe screen was inactive, then it will set to False and remain inactive and send the toast notification accordingly.
                    if (ValidateIfSafeScreenIsActive())
                    {
                        // Set the privacy local screen effect setting to True.
                        PersistentSettings.IsSafeScreenEnabledPreviously = true;
                        //Create Generic Dialog Template
                        var dialog = new GenericDialogTemplate(PresenceDetectionToastAction.PresenceDetectionSafeScreenOverlayNotification.ToString(),
                                                               "IProximitySensor",
                                                               "Overlay_Detecting_Frequent_Onlooker_Keep_Detection_Title");
                        dialog.AddButton("Overlay_Snooze_Button", PresenceDetectionToastAction.Snooze.ToString());
                        dialog.AddButton("Overlay_Yes_Button", PresenceDetectionToastAction.Close.ToString());
                        dialog.AddKey("Overlay_Esc", "Esc", PressKey.Esc);
                        // Trigger the Generic Dialog on Toast Notification
                        return TriggerOverlayNotificationWithTemplate(dialog);
                    }
                    else
                    {
                        // Set the privacy local screen effect setting to False.
                        PersistentSettings.IsSafeScreenEnabledPreviously = false;
                        var dialog = new GenericDialogTemplate(PresenceDetectionToastAction.PresenceDetectionSafeScreenOverlayNotification.ToString(),
                                                                "IProximitySensor",
                                                                "Overlay_Detecting_Frequent_Onlooker_Keep_Detection_Title");
                        dialog.AddButton("Overlay_Snooze_Button", PresenceDetectionToastAction.Snooze.ToString());
                        dialog.AddButton("Overlay_Yes_Button", PresenceDetectionToastAction.ApplyScreenEffect.ToString());
                        dialog.AddKey("Overlay_Esc", "Esc", PressKey.Esc);
                        // Trigger the Generic Dialog on Toast Notification
                        return TriggerOverlayNotificationWithTemplate(dialog);
                    }
                }
                else
                {
                    //111823 - For "False",
                    //E1 - if safe screen in privacy setting was active, then we will only trigger a notification that the screen effect will remain in it's default state and no change on enable/disable state is conducted.
                    //E2 - If safe screen was inactive, then it will set to False and remain inactive and send the toast notification accordingly.
                    if (ValidateIfSafeScreenIsActive())
                    {
                        // No toast is sent, and the flag keeps whatever value an earlier event
                        // left in it.
                        _Logger.Info($"{ProximitySensor.Instance.PluginIdentity} - No toast with be triggered and the {ODScreenEffect.SafeScreen} remains active.");
                        return true;
                    }
                    else
                    {
                        _Logger.Info($"{ProximitySensor.Instance.PluginIdentity} - No toast with be triggered and the {ODScreenEffect.SafeScreen} will be applied.");
                        // The frequent event uses the same silent enable as the single event when
                        // prompting is off.
                        if (SetSafeScreen(true))
                        {
                            _Logger.Info($"{ProximitySensor.Instance.PluginIdentity} - {ODScreenEffect.SafeScreen} is enabled successfully.");
                            return true;
                        }
                        else
                        {
                            _Logger.Error($"{ProximitySensor.Instance.PluginIdentity} - Some error occurred and {ODScreenEffect.SafeScreen} is not enabled.");
                            return false;
                        }
                    }
                }
            }
            catch (Exception pException)
            {
                //Log
                _Logger.Error(ProximitySensor.Instance.PluginIdentity + " - Some error occurred while trying to send a Frequent Overlay Toast notification when ODNotify is 'False'.", pException);
            }
            // This is reached only after a caught exception.
            return false;
        }

        /// <summary>
        /// Triggers a specific notification based on setting and when onlooker detection ends.
        /// </summary>        
        internal static bool ActionWhenIntruderLeavesFOV()
        {
            try
            {
                // 112394 - Based on custom script feedback, the apply state of the screen effect remained the same but the privacy local toggle flip was not taking effect. 
                // Therefore, for local flip of setting - 'IPrivacy.SafeScreen' need to be set to "true" accordingly.
                // 112445 - Also when modes are enabled during onlookers detected scenario, this is an early return scenario - and is valid.
                if (PersistentSettings.IsSafeScreenEnabledPreviously)
                {
                    //111823 - Onlooker Screen gone and ODTimeout == SafeScreen
                    if (Settings.Settings.ODScreenEffect.Value == ODScreenEffect.SafeScreen)
                    {
                        // Both ternary outcomes return true, because nothing is changed when the
                        // user already had safe screen on.
                        _Logger.Info(ValidateIfSafeScreenIsActive() ? $"{ProximitySensor.Instance.PluginIdentity} - {ODScreenEffect.SafeScreen} is already active and will continue to be active." : $"{ProximitySensor.Instance.PluginIdentity} - {ODScreenEffect.SafeScreen} is already inactive and will continue to be inactive.");
                        return true;
                    }
                    //111823 - Onlooker Screen gone and ODTimeout == ScreenEffect
                    else if (Settings.Settings.ODScreenEffect.Value == ODScreenEffect.Screen_Effect)
                    {
                        // Screen_Effect never changes the safe screen setting on exit, whichever
                        // branch is taken.
                        _Logger.Info(ValidateIfSafeScreenIsActive() ? $"{ProximitySensor.Instance.PluginIdentity} - {ODScreenEffect.SafeScreen} is currently active and will continue to be active." : $"{ProximitySensor.Instance.PluginIdentity} - {ODScreenEffect.SafeScreen} is currently inactive and will continue to be inactive.");
                        return true;
                    }
                    else
                    {
                        _Logger.Info($"{ProximitySensor.Instance.PluginIdentity} - Current ODScreenEffect is {ODScreenEffect.NoEffect}.");
                        // This is the only result of the "previously enabled" branch that reports
                        // failure: the configured effect is neither SafeScreen nor Screen_Effect.
                        return false;
                    }
                }
                else
                {

                    // Safe screen was off before detection, so anything the detection turned on is
                    // undone here. This restores the state the user had before the onlooker
                    // appeared.
                    if (Settings.Settings.ODScreenEffect.Value == ODScreenEffect.SafeScreen)
                    {
                        //111823 - For None, Onlooker Screen gone and ODTimeout == SafeScreen
                        //C1 - if safe screen is already inactive, then it will remain inactive.
                        //C2 - if safe screen is active, then it we will disable and restore the state back to inactive. Also if the PersistentSettings.IsSafeScreenEnabledPreviously was false at the time of disabling.
                        if (ValidateIfSafeScreenIsActive())
                        {
                            // SetSafeScreen(false) on an active screen goes through its "already
                            // active" branch and writes false.
                            if (SetSafeScreen(false))
                            {
                                _Logger.Info($"{ProximitySensor.Instance.PluginIdentity} - {ODScreenEffect.SafeScreen} is disabled successfully.");
                                return true;
                            }
                            else
                            {
                                _Logger.Error($"{ProximitySensor.Instance.PluginIdentity} - Some error occurred and {ODScreenEffect.SafeScreen} is not disabled.");
                                return false;
                            }
                        }
                        else
                        {
                            // Already inactive matches the state before detection, so this counts
                            // as success.
                            _Logger.Info($"{ProximitySensor.Instance.PluginIdentity} - {ODScreenEffect.SafeScreen} is currently inactive and will continue to be inactive.");
                            return true;
                        }
                    }
                    //111823 - Onlooker Screen gone and ODTimeout == ScreenEffect
                    else if (Settings.Settings.ODScreenEffect.Value == ODScreenEffect.Screen_Effect)
                    {
                        _Logger.Info(ValidateIfSafeScreenIsActive() ? $"{ProximitySensor.Instance.PluginIdentity} - {ODScreenEffect.SafeScreen} is currently active and will continue to be active." : $"{ProximitySensor.Instance.PluginIdentity} - {ODScreenEffect.SafeScreen} is currently inactive and will continue to be inactive.");
                        // Whatever the flag says, Screen_Effect leaves safe screen untouched when
                        // the onlooker leaves.
                        return true;
                    }
                    else if (Settings.Settings.ODScreenEffect.Value == ODScreenEffect.NoEffect)
                    {
                        //Remove the Screen effect
                        if (TriggerOverlayNotificationWithTemplate(new GenericDialogTemplate(PresenceDetectionToastAction.PresenceDetectionScreenEffect_Remove.ToString(), "IProximitySensor", string.Empty)))
                        {
                            _Logger.Info($"{ProximitySensor.Instance.PluginIdentity} - {ODScreenEffect.NoEffect} is removed successfully.");
                            return true;
                        }
                        else
                        {
                            _Logger.Error($"{ProximitySensor.Instance.PluginIdentity} - {ODScreenEffect.NoEffect} is not removed because of some error.");
                        }
                    }
                }
            }
            catch (Exception pException)
            {
                //Log
                _Logger.Error("Some error occurred on ActionWhenIntruderLeavesFOV() method.", pException);
            }
            // This is reached when a toast fails or an exception is caught, and also when the
            // setting matches none of the three known effects in the "not previously enabled"
            // branch.
            return false;
        }


        /// <summary>
        /// Check if Safe Screen is Active
        /// </summary>
        /// <returns>Boolean Safe Screen</returns>
        internal static bool ValidateIfSafeScreenIsActive()
        {
            try
            {
                string SafeScreenValue = SettingsExtensions.GetSetting("IPrivacy.SafeScreen");
                // A null or empty setting means the privacy plugin did not supply a value, and it
                // is treated as inactive.
                if (!string.IsNullOrEmpty(SafeScreenValue))
                {
                    // Convert.ToBoolean accepts only "True" or "False", ignoring case and
                    // surrounding white space. Any other text throws FormatException, which is
                    // caught below, so an unreadable value is reported as inactive.
                    bool SafeScreenIsActive = Convert.ToBoolean(SafeScreenValue);
                    _Logger.Info($"{ProximitySensor.Instance.PluginIdentity} - Safe Screen value: {SafeScreenIsActive}");
                    return SafeScreenIsActive;
                }
                else
                {
                    _Logger.Info($"{ProximitySensor.Instance.PluginIdentity} - Safe Screen is unavailable in privacy plugin.");
                }
            }
            catch (FormatException e)
            {
                // A value that does not parse counts as inactive.
                _Logger.Error(ProximitySensor.Instance.PluginIdentity + " - There is a format exception while converting the Privacy SafeScreen setting value.", e);
            }
            catch (Exception pException)
            {
                _Logger.Error(ProximitySensor.Instance.PluginIdentity + " - Some error occurred while identifying if the safe screen is active.", pException);
            }
            // Every failure path ends here, so callers cannot tell "inactive" apart from
            // "unknown". A false here leads callers to try to enable safe screen or to offer the
            // Yes button.
            return false;
        }

        /// <summary>
        /// Triggers an Overlay Notification event.
        /// </summary>
        /// <param name="genericDialogTemplate"> GenericDialogTemplate instance. It is the generic common information for all overlay notifications.</param>
        /// <returns>True if Toast triggering operation succeeds else false.</returns>
        private static bool TriggerOverlayNotificationWithTemplate(GenericDialogTemplate genericDialogTemplate)
        {
            try
            {
                // The IToast service is resolved on every call, not cached. A failed lookup goes
                // to the catch block and is rethrown.
                var toast = ProximitySensor.Instance.CommandRouter.Get<IToast>();
                var toastReturnCode = toast.Add(genericDialogTemplate.ToToast());
                // Only Succeeded counts. Any other result code gives false without an exception.
                return (toastReturnCode == ToastAddRemoveResult.Succeeded);
            }
            catch (Exception e)
            {
                _Logger.Error(ProximitySensor.Instance.PluginIdentity + " - Some error occurred while trying to trigger an Overlay notification with generic dialog template.", e);
                // The error is logged here and then rethrown, so every caller's own catch block
                // logs it a second time and turns it into a false result. NBCPNotification has no
                // catch of its own, so for that path the exception reaches whoever called it.
                throw;
            }

        }

        /// <summary>
        /// Set safe screen based on the flag enabled or disabled.
        /// </summary>
        /// <param name="isEnable">SafeScreen to be Enabled or Disabled</param>
        /// <returns></returns>
        internal static bool SetSafeScreen(bool isEnable)
        {
            try
            {
                //bool isEnable passed by onlooker detected is always true, for the else statement false will be passed by the onlooker not detected event.
                if (!ValidateIfSafeScreenIsActive())
                {
                    _Logger.Info($"{ProximitySensor.Instance.PluginIdentity} - Safe screen is currently not active.");
                    var setSafeScreenResult = SettingsExtensions.SetSetting("IPrivacy.SafeScreen", isEnable);
                    if (setSafeScreenResult.IsSucceeded())
                    {
                        //059971-The flag is false only at the time of power on in normal mode and therefore toast will be triggered. As we are enabling safe screen through frequent event, it is true here and therefore the following block code is added.
                        //059987 - True as the setting from UI is accepted and set.
                        PersistentSettings.IsODNotificationThroughPlugin = true;
                        _Logger.Info($"{ProximitySensor.Instance.PluginIdentity} - SafeScreen setting in Privacy plugin is set successfully.");
                        return true;
                    }
                    else
                    {
                        if (setSafeScreenResult.IsFailed(out DisplayableValue<string>? whyItFailed))
                        {
                            // The reason is logged only when IsFailed supplies one. The method
                            // returns false either way.
                            _Logger.Error($"{ProximitySensor.Instance.PluginIdentity} - Failed to set SafeScreen setting in Privacy plugin. Reason: {whyItFailed}");
                        }
                        return false;
                    }
                }
                else
                {
                    _Logger.Info($"{ProximitySensor.Instance.PluginIdentity} - {ODScreenEffect.SafeScreen} is currently active.");
                    //IsSafeScreenEnabledPreviously is true, so we don't need to flip the setting's value as its already enabled.
                    if (isEnable)
                    {
                        _Logger.Info($"{ProximitySensor.Instance.PluginIdentity} - {ODScreenEffect.SafeScreen} is already active and continue to remain active.");
                        return true;
                    }
                    else
                    {
                        //IsSafeScreenEnabledPreviously is true, so we need to disable the safe screen as intruder has left FOV and we need to disable it.
                        var setSafeScreenResult = SettingsExtensions.SetSetting("IPrivacy.SafeScreen", false);
                        // The flag is raised on success here as well, so both the enable write and
                        // the disable write are attributed to the plugin.
                        if (setSafeScreenResult.IsSucceeded())
                        {
                            PersistentSettings.IsODNotificationThroughPlugin = true;
                            _Logger.Info($"{ProximitySensor.Instance.PluginIdentity} - {ODScreenEffect.SafeScreen} setting in Privacy plugin is set successfully to false.");
                            return true;
                        }
                        else
                        {
                            if (setSafeScreenResult.IsFailed(out DisplayableValue<string>? whyItFailed))
                            {
                                _Logger.Error($"{ProximitySensor.Instance.PluginIdentity} - Failed to set {ODScreenEffect.SafeScreen} setting in Privacy plugin. Reason: {whyItFailed}");
                                return false;
                            }
                            // This is reached when the write did not succeed and IsFailed gave no
                            // reason. The method returns false either way.
                            return false;
                        }
                    }
                }
            }
            catch (Exception pException)
            {
                _Logger.Error(ProximitySensor.Instance.PluginIdentity + " - Some error occurred while trying to set safe screen.", pException);
            }
            // This is reached only when an exception was caught while reading or writing the
            // setting.
            return false;
        }
    }
}
