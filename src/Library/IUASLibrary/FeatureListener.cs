/*
 * Handles callbacks from the human presence service client and turns them into plugin state,
 * persisted counters, telemetry and toast notifications. OnSuccess and OnError record the outcome
 * of an enable or disable request in Success, ErrorType and ErrorDescription, and OnError also
 * signals the ManualResetEvent that the constructor and Reset leave unsignaled. OnEvent dispatches
 * on the event type: DisplayConnected goes to ExternalMonitorConnectedCallback, WalEvent bumps a
 * persisted count and sends gains and telemetry data, and WoaEvent may show a toast. The caps and
 * flags behind these branches live in the static PersistentSettings and the
 * Plugin<ProximitySensor> singleton, so their values carry across listener instances.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Torritix.Asimov.Logger;
using Torritix.Enterprise.Client.Framework.Contract.Common;
using Torritix.Enterprise.Client.Framework.Contract.Toast;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Container;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Helpers;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Notifications.TelemetryNotifications;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Settings;
using HumanPresenceServiceClient;
using System;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Library.IUASLibrary
{
    /// <summary>
    /// Implements both callback interfaces, so one instance can serve as the listener for requests
    /// and as the receiver of service events.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class FeatureListener : IFeatureCallBackListener, IFeatureCallback
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(FeatureListener));

        /// <summary>
        /// True after OnSuccess, false after construction, Reset or OnError.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Holds the name of the service's ErrorType enum value as a string, which OnError then
        /// compares by name.
        /// </summary>
        public string ErrorType { get; set; }

        public string ErrorDescription { get; set; }

        /// <summary>
        /// Starts unsignaled and is signaled by OnError only after the error fields are filled in,
        /// so a waiter that wakes on it can read them.
        /// </summary>
        private readonly ManualResetEvent _FeatureResponse;
        /// <summary>
        /// The Constructor of FeatureListener
        /// </summary>
        public FeatureListener()
        {
            _FeatureResponse = new ManualResetEvent(false);
            // Reset also clears Success, so a new instance starts in the same state as one reused
            // after Reset.
            this.Reset();
        }

        /// <summary>
        /// Reset the response state to be filled with IUAS response
        /// </summary>
        public void Reset()
        {
            Success = false;
            _FeatureResponse.Reset();
        }

        /// <summary>
        /// This will be called when human presence service responds back to the message
        /// </summary>
        /// <param name="featureType">Feature Type For which  response is sent</param>
        /// <param name="responseType">responseType For which  response is sent</param>
        public void OnSuccess(FeatureType featureType, ResponseType responseType)
        {
            Success = true;
            // Response types other than Enabled and Disabled still set Success but are not logged.
            switch (responseType)
            {
                case ResponseType.Enabled:
                    _Logger.Info(string.Format("{0} - Feature Type: {1}, Response Status: Enable Success", Plugin<ProximitySensor>.Instance.PluginIdentity, featureType));
                    break;
                case ResponseType.Disabled:
                    _Logger.Info(string.Format("{0} - Feature Type: {1}, Response Status: Disable Success", Plugin<ProximitySensor>.Instance.PluginIdentity, featureType));
                    break;
            }
        }

        /// <summary>
        /// This will be called when human presence service sends back the event callback message
        /// </summary>
        /// <param name="featureType">Feature Type For which  event is sent</param>
        /// <param name="eventType">Event Type For which  event is sent</param>
        /// <param name="eventPayload">eventPayload For which  event is sent</param>
        public void OnEvent(FeatureType featureType, EventType eventType, object eventPayload)
        {
            if (eventType == EventType.DisplayConnected)
            {
                _Logger.Info(string.Format("{0} - Event Type: {1}", Plugin<ProximitySensor>.Instance.PluginIdentity, eventType));

                ExternalMonitorConnectedCallback();
            }
            else if (eventType == EventType.WalEvent)
            {
                _Logger.Info(string.Format("{0} - Event Type: {1}", Plugin<ProximitySensor>.Instance.PluginIdentity, eventType));


                // The persisted count is incremented before the telemetry call, so telemetry
                // receives the new value; for example a stored 4 becomes 5 and 5 is sent.
                PersistentSettings.WALEventCount = PersistentSettings.WALEventCount + 1;

                _Logger.Info(string.Format("{0} - WAL Event Count: {1}", Plugin<ProximitySensor>.Instance.PluginIdentity, PersistentSettings.WALEventCount));

                GainsHelper.SendWALGainsData();

                // The count is cast to int before conversion, and Convert.ToUInt32 throws
                // OverflowException if that int is negative.
                TelemetryNotifier.SendWALTelemetryData(Convert.ToUInt32((int)PersistentSettings.WALEventCount));
            }
            else if (eventType == EventType.WoaEvent)
            {
                _Logger.Info(string.Format("{0} - Event Type: {1}", Plugin<ProximitySensor>.Instance.PluginIdentity, eventType));
                // The count is captured once here, and both increments below write this captured
                // value plus one rather than rereading the setting.
                var woaEventCount = PersistentSettings.WOAEventCount;
                _Logger.Info(string.Format("{0} - WOA Event Count: {1}", Plugin<ProximitySensor>.Instance.PluginIdentity, woaEventCount));
                // Caps WOA toasts at three: counts 0, 1 and 2 may show a toast, and after the
                // third successful toast the count is 3 and later events return here.
                if (PersistentSettings.WOAEventCount > 2)
                    return;
                var walStatus = ProximitySensorConfiguration.HumanPresenceClient.LockSettings.GetIsEnabled();
                var woaStatus = ProximitySensorConfiguration.HumanPresenceClient.WakeSettings.GetIsEnabled();
                _Logger.Info(string.Format("{0} - WAL status: {1} and WOA status: {2}", Plugin<ProximitySensor>.Instance.PluginIdentity, walStatus, woaStatus));
                // Both the lock and the wake settings must be enabled; if either is off, no toast
                // is shown and nothing is counted.
                if (!walStatus || !woaStatus)
                    return;
                // The first toast is shown regardless of onboarding status.
                if (PersistentSettings.IsFirstToast)
                {
                    if (SendWOAEventToast())
                    {
                        _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - WOA Event - Toast triggered successfully.");
                        PersistentSettings.WOAEventCount = woaEventCount + 1;
                        _Logger.Info(string.Format("{0} - WOA Event Count is incremented: {1}", Plugin<ProximitySensor>.Instance.PluginIdentity, PersistentSettings.WOAEventCount));
                        // Cleared only when the toast succeeds, so after a failure the next WOA
                        // event again takes the first-toast path.
                        PersistentSettings.IsFirstToast = false;
                        _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - WOA Event - First Toast is set to false.");
                    }
                    else
                    {
                        _Logger.Error(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Failure occurred when triggering WOA Event Toast.");
                    }
                }
                else
                {
                    if (PersistentSettings.IsFirstToast)
                        return;
                    _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - WOA Event - This is not the first Toast.");
                    // After the first toast, further toasts are shown only while onboarding is
                    // incomplete, still within the cap of three.
                    if (PersistentSettings.OnboardingCompletionStatus)
                    {
                        _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - WOA Event - Onboarding has been completed by the user and so Toast will not be triggered.");
                    }
                    else
                    {
                        _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - WOA Event - Onboarding has not been completed by the user.");
                        if (SendWOAEventToast())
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
        }

        /// <summary>
        /// This will be called when human presence service sends back a error
        /// </summary>
        /// <param name="featureType">Feature Type For which an error is sent back</param>
        /// <param name="state">Error State</param>
        public void OnError(FeatureType featureType, HumanPresenceServiceClient.Error state)
        {
            Success = false;
            this.ErrorType = state.ErrorType.ToString();
            this.ErrorDescription = state.Description;
            // The error type is matched by its enum name. ServiceUnavailable leads to a soft
            // dependency failure only when the stop was not requested through the plugin;
            // otherwise it is just logged.
            if (this.ErrorType.Equals(HumanPresenceServiceClient.ErrorType.ServiceUnavailable.ToString()) && !Plugin<ProximitySensor>.Instance.IsServiceStoppedByUser)
            {
                Plugin<ProximitySensor>.Instance.ProximityPluginState = PluginStateInfo.SoftDependencyFailure(DependencyFailCode.ContextSensingServiceUnavailable);
                _Logger.Error(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Presence Detection Plugin state is changed to SoftDependencyFailure due to Intel Context Sensing Service is Stopped/Uninstalled");
            }
            else if (this.ErrorType.Equals(HumanPresenceServiceClient.ErrorType.ServiceUnavailable.ToString()) && Plugin<ProximitySensor>.Instance.IsServiceStoppedByUser)
            {
                _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Service is stopped because Presence Detection plugin feature is disabled.");
            }
            else
            {
                _Logger.Error(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Some error occurred. Error type: " + this.ErrorType + ". Details: " + this.ErrorDescription);
            }
            // The user-stop flag is cleared after every error, so a later ServiceUnavailable
            // counts as a dependency failure unless the flag is set again before it arrives.
            Plugin<ProximitySensor>.Instance.IsServiceStoppedByUser = false;
            _FeatureResponse.Set();
        }

        /// <summary>
        /// Returns true only when the toast service reports Succeeded. A thrown exception also yields
        /// false, so the caller does not increment the WOA count for a toast that was not shown.
        /// </summary>
        internal static bool SendWOAEventToast()
        {
            try
            {
                 // The toast uses the same ExternalMonitorNotification action as the external
                 // monitor toast, with its own notification and button resource keys.
                 var toast = (new OneButtonToastTemplate("ProximityWOAEvent", "IProximitySensor", string.Empty, "Toast_ProximityWOAEvent_Notification", GenericToastAction.ExternalMonitorNotification.ToString(), "Toast_ProximityWOAEvent_Button")).ToToast();

                return Plugin<ProximitySensor>.Instance.CommandRouter.Get<IToast>().Add(toast) == ToastAddRemoveResult.Succeeded;
            }
            catch (Exception e)
            {
                _Logger.Error("Some error occurred while trying to send Toast event.", e);
                return false;
            }
        }

        /// <summary>
        /// Shows the external monitor toast when a display is connected, up to three times in
        /// total. The guard reads as (both lock and wake disabled) OR setting off OR limit reached,
        /// because &amp;&amp; binds tighter than ||, so one enabled feature is enough to pass.
        /// </summary>
        internal static void ExternalMonitorConnectedCallback()
        {
            var walStatus = ProximitySensorConfiguration.HumanPresenceClient.LockSettings.GetIsEnabled();
            var woaStatus = ProximitySensorConfiguration.HumanPresenceClient.WakeSettings.GetIsEnabled();

            // With ExtMonitorConnectedCounter at 0, 1 or 2 a toast is sent; after the third the
            // counter is 3 and this check returns.
            if (!walStatus && !woaStatus || PersistentSettings.EnableWithExternalMonitorValue == false || PersistentSettings.ExtMonitorConnectedCounter >= 3)
            {
                _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Presence Detection: External monitor notification limit of 3 reached or either of ( WAL or WOA ) or External Monitor settings are disabled.");
                return;
            }

          var toast = (new OneButtonToastTemplate("ProximityExternalMonitorSetting", "IProximitySensor", string.Empty, "Toast_ProximityExtMon_PrimaryMon_Notification", GenericToastAction.ExternalMonitorNotification.ToString(), "Toast_ProximityExtMon_PrimaryMon_Button")).ToToast();

           // The result of Add is not checked, so the counter below is incremented even when the
           // toast is not added.
           Plugin<ProximitySensor>.Instance.CommandRouter.Get<IToast>().Add(toast);
           
            PersistentSettings.ExtMonitorConnectedCounter = PersistentSettings.ExtMonitorConnectedCounter + 1;

            _Logger.Info(string.Format("{0} - Presence Detection: External monitor notification sent to user ({1} of 3)", Plugin<ProximitySensor>.Instance.PluginIdentity, PersistentSettings.ExtMonitorConnectedCounter));
        }
    }
}
