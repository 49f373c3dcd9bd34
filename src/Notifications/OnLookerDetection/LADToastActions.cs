/*
 * Applies an NBCP setting change chosen on an LAD toast. The first entry of the action input gives
 * a setting name and its new state as text, and the plugin's
 * InternalUpdateAdaptiveDimmingNBCPActiveSetting applies it. NBCP state telemetry under
 * SettingName.LAD is sent only when that update returns true.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Torritix.Asimov.Configuration;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Constants;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Notifications.TelemetryNotifications;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Settings;
using Torritix.Asimov.Logger;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Notifications.OnLookerDetection
{
    [ExcludeFromCodeCoverage]
    // Summary: LAD toast buttons actions
    internal sealed class LADToastActions
    {
        #region Member variable

        private static readonly ILog _Logger = LogManager.GetLogger(typeof(LADToastActions));

        #endregion

        /// <summary>
        /// LAD NBCP active event handler
        /// </summary>
        /// <param name="clientName"></param>
        /// <param name="input"></param>
        internal static void OnAdaptiveDimmingNBCPActiveEvent(string clientName, Dictionary<string, string> input)
        {
            // input must not be null. An empty dictionary is logged as an error, and the call ends
            // without touching any setting.
            if (input.Count == 0)
            {
                _Logger.Error(Plugin<ProximitySensor>.Instance.PluginIdentity + " - OnAdaptiveDimmingNBCPActiveEvent has no action input, cancel the action");

                return;
            }

            if (input.Count > 1)
                _Logger.Warn(Plugin<ProximitySensor>.Instance.PluginIdentity + " - OnAdaptiveDimmingNBCPActiveEvent has multiple action inputs, use the first as input");

            var settingName = input.Keys.First();
            // Convert.ToBoolean accepts "True" or "False" in any letter case. Any other text
            // throws FormatException, which this method does not catch.
            var state = Convert.ToBoolean(input[settingName]);
            if (Plugin<ProximitySensor>.Instance.InternalUpdateAdaptiveDimmingNBCPActiveSetting(settingName, state))
            {
                TelemetryNotifier.SendNbcpStateData(SettingName.LAD, state, clientName);
            }
        }
    }
}
