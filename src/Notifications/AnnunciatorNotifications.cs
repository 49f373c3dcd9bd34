using System;
using System.Collections.Generic;
using Torritix.Asimov.Logger;
using Torritix.Enterprise.Client.Framework.Contract.ClientAnnunciator;
using Torritix.Enterprise.Client.Framework.Contract.ProximitySensor;
using Torritix.Enterprise.Client.Framework.Contract.Settings;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Notifications
{
    /// <summary>
    /// Tells the GUI through the client annunciator that settings of the plugin changed: the same
    /// settings-changed message SettingsHandler.SendSnoozeExpirationToGui builds, one entry per
    /// setting with its old and new value.
    /// </summary>
    internal static class AnnunciatorNotifications
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(AnnunciatorNotifications));

        /// <summary>
        /// Sends one changed setting of the plugin, named as the GUI knows it
        /// ("IProximitySensor." and the setting or method name).
        /// </summary>
        internal static void SendAnnunciatorMessages(string settingName, object valueFrom, object valueTo)
        {
            SendAnnunciatorMessages(new List<ChangedSettings>
            {
                new ChangedSettings(new SettingsName("IProximitySensor." + settingName), Convert.ToString(valueFrom), Convert.ToString(valueTo))
            });
        }

        /// <summary>
        /// Sends the given changed settings in one message. Every send result is only logged.
        /// </summary>
        internal static void SendAnnunciatorMessages(List<ChangedSettings> changedSettings)
        {
            try
            {
                var settingsChangedMessage = new SettingsChangedMessage(typeof(IProximitySensor), changedSettings);

                // Before activation the plugin has not fetched the annunciator yet, so it is asked
                // from the router here.
                var annunciator = Plugin<ProximitySensor>.Instance.clientAnnunciator
                    ?? Plugin<ProximitySensor>.Instance.CommandRouter.Get<IClientAnnunciator>();
                var result = annunciator.SendMessage(settingsChangedMessage);
                switch (result)
                {
                    case SendMessageResult.OK:
                        _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Settings changed message is sent to UI.");
                        break;
                    case SendMessageResult.NoMessageListeners:
                        _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - No settings changed message is sent to UI as there are no active listeners.");
                        break;
                    case SendMessageResult.TransmissionFailure:
                        _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - No settings changed message is sent to UI as a failure occurred when trying to communicate to client.");
                        break;
                    case SendMessageResult.DispatchFailure:
                        _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - No settings changed message is sent to UI as failed to dispatch by client.");
                        break;
                }
            }
            catch (Exception ex)
            {
                _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Exception occurred in SendAnnunciatorMessages() method.", ex);
            }
        }
    }
}
