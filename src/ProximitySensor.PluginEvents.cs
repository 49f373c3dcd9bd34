/*
 * Reacts to plugin lifecycle, logon and toast events for the proximity sensor plugin. When the
 * plugin becomes Active or Deactivated, it starts a WMI registry watcher, and each watcher event
 * reads an UpdTracing value that switches the shared debug log provider on or off. If the watched
 * key disappears, the watcher is discarded and rebuilt, which recreates the key. A post-shell
 * logon unsubscribes itself and requests re-activation through storage on a background task. Toast
 * clicks may send telemetry, then are parsed into a presence-detection action and passed to the
 * matching onlooker or adaptive-dimming handler.
 */
namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor
{
    using System;
    using System.Globalization;
    using System.Management;
    using System.Threading.Tasks;

    using Torritix.Asimov.FrameworkCore.Storage;
    using Torritix.Enterprise.Client.Framework.Contract;
    using Torritix.Enterprise.Client.Framework.Contract.Common;
    using Torritix.Enterprise.Client.Framework.Contract.ProximitySensor;
    using Torritix.Enterprise.Client.Framework.Contract.Toast;
    using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Library;
    using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Library.LogonUser;
    using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Notifications;
    using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Notifications.OnLookerDetection;
    using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Notifications.TelemetryNotifications;
    using Torritix.Asimov.Logger;
    using Torritix.Enterprise.Client.Framework.Request.Contract;

    /// <summary>
    /// Torritix ExpressSign-in Plugin integrated with Torritix Optimizer which allows user to configure Optimizations plugin.
    /// </summary>
    public sealed partial class ProximitySensor : Plugin<ProximitySensor>, IProximitySensor
    {

        /// <summary>
        /// The function is to call when the state of Optimizations plugin is changed.
        /// </summary>
        /// <param name="e">Event args contains old/new plugin state</param>
        protected override void OnPluginStateChanged(PluginStateChangedEventArgs e)
        {
            base.OnPluginStateChanged(e);

            // Only Active and Deactivated start monitoring; every other state returns after the
            // base handler runs.
            switch (e.ValueTo.State)
            {
                case PluginState.Active:
                case PluginState.Deactivated:
                    // The provider is created once and kept, so later state changes reuse the same
                    // instance that the registry handler starts and stops.
                    if (_DebugLogProvider == null)
                    {
                        _DebugLogProvider = new DebugLogProvider();
                    }
                    // Safe to reach repeatedly, because StartMonitoring does nothing while a
                    // watcher already exists.
                    StartMonitoring();
                    break;
                default:
                    return;
            }
        }

        private void StartMonitoring()
        {
            if (_registryWatcher == null)
            {
                // The key is created before watching, so the handler's first check finds it and
                // does not tear down the watcher it just built.
                if (!Registry.KeyExists(_WatcherKey))
                {
                    Registry.CreateKey(_WatcherKey);
                }
                _Logger.Info($"RegistryWatcher parsableQuery ={Query}");

                _registryWatcher = new ManagementEventWatcher(Query);
                _registryWatcher.EventArrived += RegistryEventHandler;
                _registryWatcher.Start();
                _Logger.Info($"RegestryEvent watcher started");

                // A direct call with null arguments applies the current UpdTracing value now
                // instead of waiting for the first change; the handler never reads sender or e.
                RegistryEventHandler(null, null);
            }

        }
        private void RegistryEventHandler(object sender, EventArrivedEventArgs e)
        {
            try
            {
                // When the key is gone, the watcher is stopped, disposed and nulled so that
                // StartMonitoring, run on a pool thread, passes its null check, recreates the key
                // and starts a fresh watcher.
                if (!Registry.KeyExists(_WatcherKey))
                {
                    _registryWatcher.Stop();
                    _registryWatcher.Dispose();
                    _registryWatcher = null;
                    Task.Run(StartMonitoring);
                    return;
                }
                var updTracingValue = Registry.GetValue($"{_WatcherKey}" + (@"\UpdTracing"), "0");
                _Logger.Info($"Current Debug tracing val={updTracingValue}");
                // Only the exact string "1" starts debug logging; any other value, including "0",
                // calls Stop with true.
                if (updTracingValue.ToString() == "1")
                {
                    _DebugLogProvider.Start();
                }
                else
                {
                    _DebugLogProvider.Stop(true);
                }
            }
            catch (Exception ex)
            {
                // Every failure is logged and swallowed, so no exception leaves the WMI event
                // callback.
                _Logger.Error($"RegistryEventHandler: Failed  ", ex);
            }
        }

        /// <summary>
        /// This is called when agent handles re-activation event on this plugin.
        /// </summary>
        public void ReActivatePlugin()
        {
            // Activation runs on a pool thread and the caller returns at once; the continuation
            // runs only on fault and just logs, so failures are not reported back.
            Task.Run(() => Storage.ActivatePlugin(ContractManager.GetImplementedContract(this))).ContinueWith(
                (task) => { _Logger.Error($"{PluginIdentity} - Initiating of activation failed", task.Exception); },
                TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        ///     This is called when logon user service on
        /// </summary>
        private void LogonUser_EventOccurred(object sender, LogonEventArgs e)
        {
            // Other logon event types are ignored and the subscription stays in place.
            if (e.Type == LogonEventType.PostShell)
            {
                _Logger.Info($"{PluginIdentity} - user logged on, start activating plugin.");
                // Unsubscribing before re-activation makes this a one-shot reaction to the first
                // post-shell logon.
                LogonUser.EventOccurred -= LogonUser_EventOccurred;
                this.ReActivatePlugin();
            }
        }


        /// <summary>
        /// Triggered when user clicks on one of the action that is defined when showing toast.
        /// </summary>
        /// <param name="actionInfo"></param>
        protected override void OnUserAction(ActionInfo actionInfo)
        {
            // The names are matched case-insensitively with the invariant culture, and after
            // telemetry the action still goes through the parsing below.
            if (0 == string.Compare(actionInfo.FriendlyName, "NewNetworkOSD", true, CultureInfo.InvariantCulture) || 0 == string.Compare(actionInfo.FriendlyName, "ExistingNetworkOSD", true, CultureInfo.InvariantCulture))
            {
                TelemetryNotifier.SendNbcpOsdTelemetryData(actionInfo.FriendlyName, actionInfo.Action);
            }
            PresenceDetectionToastAction presenceAction;
            // Enum.TryParse is case-sensitive here, so an Action that names no member in exact
            // case ends handling; a numeric string parses even if it names no member and then
            // matches no case.
            if (!Enum.TryParse(actionInfo.Action, out presenceAction))
            {
                return;
            }
            switch (presenceAction)
            {
                case PresenceDetectionToastAction.Close:
                    _Logger.Info($"User clicks close button on toast to stop On Looker Detection notification.");
                    OnLookerToastActions.OnLookerCloseButtonEvent();
                    break;
                case PresenceDetectionToastAction.ApplyScreenEffect:
                    _Logger.Info($"User clicks ApplyScreenEffect button on toast to apply screen effects.");
                    OnLookerToastActions.OnLookerApplyScreenEffectButtonEvent();
                    break;
                case PresenceDetectionToastAction.KeepDetection:
                    _Logger.Info($"User clicks KeepDetection button on toast to keep On Looker Detection enabled.");
                    OnLookerToastActions.OnLookerKeepDetectionButtonEvent();
                    break;
                case PresenceDetectionToastAction.Snooze:
                    _Logger.Info($"User clicks Snooze button to stop On Looker Detection for a while.");
                    OnLookerToastActions.OnLookerSnoozeButtonEvent();
                    break;
                case PresenceDetectionToastAction.Gear:
                    _Logger.Info($"User clicks Gear icon which should take the user to presence detection settings page.");
                    OnLookerToastActions.OnLookerRemoveSafeScreenEffectEvent();
                    break;
                // The toast's friendly name and the user's input are passed through unchanged for
                // the handler to interpret.
                case PresenceDetectionToastAction.OnlookerNBCPActiveState:
                    _Logger.Info($"User toggle NBCP active setting for onlooker detection");
                    OnLookerToastActions.OnLookerNBCPActiveEvent(actionInfo.FriendlyName,actionInfo.UserInput);
                    break;
                // Adaptive dimming is routed to LADToastActions rather than OnLookerToastActions,
                // with the same two arguments.
                case PresenceDetectionToastAction.AdaptiveDimmingNBCPActiveState:
                    _Logger.Info($"User toggle NBCP active setting for adaptive dimming");
                    LADToastActions.OnAdaptiveDimmingNBCPActiveEvent(actionInfo.FriendlyName, actionInfo.UserInput);
                    break;

            }
        }
    }
}
