using System;
using System.Collections.Generic;
using Torritix.Asimov.Logger;
using Torritix.Enterprise.Client.Framework.Contract.ProximitySensor;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Notifications.TelemetryNotifications;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Settings;
using Voip;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.WalkAwayMute
{
    /// <summary>
    /// Walk-away mute over the voice-call applications of the machine. It is supported where a
    /// voice-call application is installed. While State and WalkAwayMute are on and a sensor
    /// works, the user leaving mutes every call in progress, and each mute is reported to
    /// telemetry with the application and the number of mutes of that application.
    /// </summary>
    internal sealed class WalkAwayMuteHandler : IWalkAwayMute
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(WalkAwayMuteHandler));

        private readonly object _Lock = new object();

        private readonly Dictionary<string, int> _MuteCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        private VoipClient _Client;

        private bool _IsListening;

        /// <summary>The plugin's handler.</summary>
        internal static WalkAwayMuteHandler Instance { get; } = new WalkAwayMuteHandler();

        /// <summary>True when a voice-call application is installed.</summary>
        internal static bool IsSupported => VoipClient.InstalledApplications.Count > 0;

        private WalkAwayMuteHandler()
        {
        }

        public void InitializeVoip()
        {
            lock (_Lock)
            {
                if (!IsSupported || _Client != null)
                {
                    return;
                }

                try
                {
                    var client = new VoipClient();
                    client.Connect();
                    _Client = client;
                    _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - WAM: connected to the voice-call applications.");
                }
                catch (Exception ex)
                {
                    _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - WAM: connecting to the voice-call applications failed.", ex);
                }
            }

            AdjustPresenceChangedEvent();
        }

        public void UninitVoip()
        {
            lock (_Lock)
            {
                _IsListening = false;
                if (_Client == null)
                {
                    return;
                }

                _Client.Dispose();
                _Client = null;
                _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - WAM: disconnected from the voice-call applications.");
            }
        }

        public void AdjustPresenceChangedEvent()
        {
            lock (_Lock)
            {
                bool listen = false;
                try
                {
                    listen = _Client != null
                        && Settings.Settings.State.Value
                        && Settings.Settings.WalkAwayMute.Value
                        && PersistentSettings.SensoryCategory != SensorCategory.None;
                }
                catch (Exception ex)
                {
                    _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - WAM: exception occurred in AdjustPresenceChangedEvent() method.", ex);
                }

                if (listen != _IsListening)
                {
                    _IsListening = listen;
                    _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - WAM: presence changes are {(listen ? "followed" : "ignored")}.");
                }
            }
        }

        /// <summary>
        /// The sensing service reports that the user walked away: the calls in progress are muted
        /// while walk-away mute is followed.
        /// </summary>
        internal void OnUserWalkedAway()
        {
            lock (_Lock)
            {
                // AutoTurnOffWAMCheck turns the setting off without a change event, so the
                // setting is read again here.
                if (!_IsListening || !Settings.Settings.WalkAwayMute.Value)
                {
                    return;
                }

                try
                {
                    foreach (string application in _Client.ActiveCalls)
                    {
                        if (!_Client.Mute(application))
                        {
                            continue;
                        }

                        _MuteCounts.TryGetValue(application, out int count);
                        _MuteCounts[application] = ++count;
                        _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - WAM: {application} call muted as the user walked away ({count} time(s)).");
                        TelemetryNotifier.SendWAMTelemetryData(application, count);
                    }
                }
                catch (Exception ex)
                {
                    _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - WAM: exception occurred while muting the calls.", ex);
                }
            }
        }
    }
}
