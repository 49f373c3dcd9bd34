/*
 * Handles callbacks from the context sensing client: feature enable or disable results, sensor
 * events and errors. It turns them into logs, persisted counters, toasts and plugin state changes.
 * OnSuccess and OnError record the outcome in Success, ErrorType and ErrorDescription. OnError
 * also signals a ManualResetEvent that Reset clears again, and OnSuccess never touches that event.
 * OnEvent routes external monitor events to ExternalMonitorConnectedCallback. WAL events bump a
 * persisted counter and push gains and telemetry data. WOA events raise a toast only while several
 * persisted conditions hold.
 */
namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Library.ICSSLibrary
{
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;
    using Torritix.Enterprise.Client.Framework.Contract;
    using Torritix.Enterprise.Client.Framework.Contract.Common;
    using Torritix.Enterprise.Client.Framework.Contract.Toast;
    using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Container;
    using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Helpers;
    using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Notifications.TelemetryNotifications;
    using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Settings;
    using Torritix.Asimov.Logger;
    using global::ContextSensingClient;
    using System;
    [ExcludeFromCodeCoverage]
    public class FeatureListener : IFeatureCallBackListener, IFeatureCallback
    {
        /// <summary>
        /// One static logger shared by every instance, so the static SendWOAEventToast can log
        /// through it too.
        /// </summary>
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(FeatureListener));
        /// <summary>
        /// Created unsignaled. Only OnError sets it and only Reset clears it, so it marks that an
        /// error callback has arrived since the last Reset.
        /// </summary>
        private readonly ManualResetEvent _FeatureResponse;

        /// <summary>
        /// OnSuccess sets this to true; Reset and OnError set it to false. The value reflects
        /// whichever callback ran last.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// The string name of the client's error type, written only by OnError. Reset does not
        /// clear it, so it keeps the last error even after a later success.
        /// </summary>
        public string ErrorType { get; set; }

        public string ErrorDescription { get; set; }

        public FeatureListener()
        {
            _FeatureResponse = new ManualResetEvent(false);
            // Also leaves Success false, which is already the default for a fresh instance.
            Reset();
        }

        /// <summary>
        /// Clears Success and the response event before a new request. It leaves ErrorType and
        /// ErrorDescription as they were.
        /// </summary>
        public void Reset()
        {
            Success = false;
            _FeatureResponse.Reset();
        }

        public void OnSuccess(FeatureType featureType, ResponseType responseType)
        {
            Success = true;
            // Response types other than Enable and Disable still set Success to true but log
            // nothing.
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

        /// <summary>
        /// Event types other than the three checked below fall through every branch and are
        /// ignored.
        /// </summary>
        public void OnEvent(FeatureType featureType, EventType eventType, object eventPayload)
        {
            if (eventType == EventType.SmartExternalMonitor)
            {
                // Send ExternalMonitor toast
                _Logger.Info(string.Format("{0} - Event Type: {1}", Plugin<ProximitySensor>.Instance.PluginIdentity, eventType));
                ExternalMonitorConnectedCallback();
            }
            else if (eventType == EventType.EventWAL)
            {
                // Pass WAL gains data to helpers
                _Logger.Info(string.Format("{0} - Event Type: {1}", Plugin<ProximitySensor>.Instance.PluginIdentity, eventType));
                // The persisted count is increased first and then read back, so the log and the
                // telemetry both report the new value.
                PersistentSettings.WALEventCount = PersistentSettings.WALEventCount + 1;
                _Logger.Info(string.Format("{0} - WAL Event Count: {1}", Plugin<ProximitySensor>.Instance.PluginIdentity, PersistentSettings.WALEventCount));
                GainsHelper.SendWALGainsData();
                // The count is cast to int before Convert.ToUInt32, and that conversion throws
                // OverflowException for a negative value.
                TelemetryNotifier.SendWALTelemetryData(Convert.ToUInt32((int)PersistentSettings.WALEventCount));
            }
            else if (eventType == EventType.EventWOA)
            {
                // Send WOA toast for the first few events while both WAL and WOA are enabled
                _Logger.Info(string.Format("{0} - Event Type: {1}", Plugin<ProximitySensor>.Instance.PluginIdentity, eventType));
                // Devices whose stored internal sensor type is VisionSensor skip WOA handling
                // entirely, before any counter is read or toast is sent.
                if (PersistentSettings.InternalSensorType == Contract.ProximitySensor.SensorType.VisionSensor)
                {
                    _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " -- WOA Event Ignored as device has only vision sensor");
                    return;
                }
                // A snapshot of the count; both success branches store snapshot plus one rather
                // than re-reading the setting.
                var woaEventCount = PersistentSettings.WOAEventCount;
                _Logger.Info(string.Format("{0} - WOA Event Count: {1}", Plugin<ProximitySensor>.Instance.PluginIdentity, woaEventCount));
                // Counts 0, 1 and 2 go on. For example, a stored count of 2 followed by a
                // successful toast stores 3, and every later WOA event then returns here.
                if (PersistentSettings.WOAEventCount > 2)
                    return;
                bool walStatus = ProximitySensorConfiguration.HumanPresenceClient.LockSettings.GetIsEnabled();
                bool woaStatus = ProximitySensorConfiguration.HumanPresenceClient.WakeSettings.GetIsEnabled();
                _Logger.Info(string.Format("{0} - WAL status: {1} and WOA status: {2}", Plugin<ProximitySensor>.Instance.PluginIdentity, walStatus, woaStatus));
                // A toast needs both wake on approach and walk-away lock enabled; with either off,
                // the event is dropped and no counter changes.
                if (!walStatus || !woaStatus)
                    return;
                // The first toast is sent whatever the onboarding status. Only a successful send
                // clears IsFirstToast, so a failed attempt leaves the next event on this same
                // path.
                if (PersistentSettings.IsFirstToast)
                {
                    if (SendWOAEventToast())
                    {
                        _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - WOA Event - Toast triggered successfully.");
                        // The counter grows only when the toast service reports success, so
                        // failures do not use up the limit of the check above.
                        PersistentSettings.WOAEventCount = woaEventCount + 1;
                        _Logger.Info(string.Format("{0} - WOA Event Count is incremented: {1}", Plugin<ProximitySensor>.Instance.PluginIdentity, PersistentSettings.WOAEventCount));
                        PersistentSettings.IsFirstToast = false;
                        _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - WOA Event - First Toast is set to false.");
                    }
                    else
                    {
                        _Logger.Error(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Failure occurred when triggering WOA Event Toast.");
                    }
                }
                else if (!PersistentSettings.IsFirstToast)
                {
                    _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - WOA Event - This is not the first Toast.");
                    // Completed onboarding stops all later WOA toasts, even while the count is
                    // still below the limit.
                    if (PersistentSettings.OnboardingCompletionStatus)
                    {
                        _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - WOA Event - Onboarding has been completed by the user and so Toast will not be triggered.");
                        return;
                    }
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

        /// <summary>
        /// Records the error, maps it to a plugin state, then signals the response event.
        /// </summary>
        public void OnError(FeatureType featureType, Error state)
        {
            Success = false;
            ErrorType = state.ErrorType.ToString();
            ErrorDescription = state.Description;
            // Error types are compared by their enum names, because ErrorType holds the string
            // form.
            if (ErrorType.Equals(ContextSensingClient.ErrorType.DTTSchemeDriverAccessError.ToString()))
            {
                // A missing DTT driver becomes a soft dependency failure whatever
                // IsServiceStoppedByUser says.
                Plugin<ProximitySensor>.Instance.ProximityPluginState = PluginStateInfo.SoftDependencyFailure(DependencyFailCode.ProximitySensor_SoftDependency_NoDTTDriver);
                _Logger.Error(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Plugin state is changed to SoftDependencyFailure as DTT driver is unavailable/uninstalled at this moment. Details: " + ErrorDescription);
            }
            else if (ErrorType.Equals(ContextSensingClient.ErrorType.ServiceConnectionFailure.ToString()) && !Plugin<ProximitySensor>.Instance.IsServiceStoppedByUser)
            {
                // The most common scenario for soft dependency failure is when the Intel Context Sensing service is not running or not installed.
                Plugin<ProximitySensor>.Instance.ProximityPluginState = PluginStateInfo.SoftDependencyFailure(DependencyFailCode.ProximitySensor_SoftDependency_NoICSS);
                _Logger.Error(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Plugin state is changed to SoftDependencyFailure due to Intel Context Sensing service is Stopped/Uninstalled.");
            }
            else if(ErrorType.Equals(ContextSensingClient.ErrorType.ServiceConnectionFailure.ToString()) && Plugin<ProximitySensor>.Instance.IsServiceStoppedByUser)
            {
                _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Service is stopped because Presence Detection plugin feature is disabled.");
            }
            else
            {
                _Logger.Error(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Some error occurred. Error type: " + ErrorType + ". Details: " + ErrorDescription);
            }
            // Cleared after every error, so a user-initiated stop excuses only the next error
            // callback and not later connection failures.
            Plugin<ProximitySensor>.Instance.IsServiceStoppedByUser = false;
            // Set last, so a thread waiting on the event sees the error fields and plugin state
            // already updated.
            _FeatureResponse.Set();
        }

        /// <summary>
        /// Returns true only when the toast service reports Succeeded; any exception is logged and
        /// reported as false so the WOA counters stay unchanged.
        /// </summary>
        private static bool SendWOAEventToast()
        {
            try
            {
                // Construct toast 
                var toastModel = new OneButtonToastTemplate("ProximityWOAEvent", "IProximitySensor", string.Empty, "Toast_ProximityWOAEvent_Notification", GenericToastAction.ExtMonitorToggle.ToString(), "Toast_ProximityWOAEvent_Button");
                // The toast service is fetched through the plugin's command router on every call.
                var toast = Plugin<ProximitySensor>.Instance.CommandRouter.Get<IToast>();
                var actionCenterModel = toastModel.ToToast();
                var result = toast.Add(actionCenterModel);
                // Any result other than Succeeded counts as failure for the caller's counters.
                return result == ToastAddRemoveResult.Succeeded;
            }
            catch (Exception ex)
            {
                _Logger.Error("Some error occurred while trying to send Toast event.", ex);
                return false;
            }
        }

        /// <summary>
        /// Toasts only while at least one of WAL or WOA is enabled, the external monitor setting is
        /// on and fewer than three notifications were sent. With stored counts 0, 1 and 2, three
        /// toasts go out at most.
        /// </summary>
        private void ExternalMonitorConnectedCallback()
        {
            bool walStatus = ProximitySensorConfiguration.HumanPresenceClient.LockSettings.GetIsEnabled();
            bool woaStatus = ProximitySensorConfiguration.HumanPresenceClient.WakeSettings.GetIsEnabled();
            bool extMonitorValue = PersistentSettings.EnableWithExternalMonitorValue;
            int extMonitorNotificationCounter = PersistentSettings.ExtMonitorConnectedCounter;
            if ((walStatus || woaStatus) && extMonitorValue && extMonitorNotificationCounter < 3)
            {
                var toastModel = new OneButtonToastTemplate("ProximityExternalMonitorSetting", "IProximitySensor", string.Empty, "Toast_ProximityExtMon_PrimaryMon_Notification", GenericToastAction.ExtMonitorToggle.ToString(), "Toast_ProximityExtMon_PrimaryMon_Button");
                var toast = Plugin<ProximitySensor>.Instance.CommandRouter.Get<IToast>();
                var actionCenterModel = toastModel.ToToast();
                // Unlike SendWOAEventToast, the result of Add is not checked and there is no
                // try/catch. An exception here propagates out of OnEvent, and the counter below is
                // increased whatever Add returns.
                toast.Add(actionCenterModel);
                PersistentSettings.ExtMonitorConnectedCounter = extMonitorNotificationCounter + 1;
                _Logger.Info(string.Format("{0} - Presence Detection: External monitor notification sent to user ({1} of 3)",
                    Plugin<ProximitySensor>.Instance.PluginIdentity, PersistentSettings.ExtMonitorConnectedCounter));
            }
            else
            {
                // One message covers every skip reason, so the log does not say which condition
                // failed.
                _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Presence Detection: External monitor notification limit of 3 reached or either of ( WAL or WOA ) or External Monitor settings are disabled.");
            }
        }
    }
}
