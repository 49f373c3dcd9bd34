/*
 * Forwards an event name to the IUwpClientAnnunciator through the plugin's CommandRouter. It logs
 * the attempt before sending, and logs an error if the notification throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Torritix.Enterprise.Client.Framework.Contract.Notification;
using Torritix.Enterprise.Client.Framework.Contract.ProximitySensor;
using Torritix.Enterprise.Client.Framework.Contract.UwpClientAnnunciator;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Constants;
using Torritix.Asimov.Logger;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Notifications.UwpNotifications
{
    /// <summary>
    /// This class contains method for sending client notification to UWP client annunciator.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal sealed class UwpClientNotifier
    {
        #region Member Variable 

        private static readonly ILog _Logger = LogManager.GetLogger(typeof(UwpClientNotifier));

        #endregion Member Variable

        #region Internal Methods
        /// <summary>
        /// Client notification to send to Uwp client annunciator
        /// </summary>
        /// <param name="eventType"></param>
        internal static void NotifyUwpClientAnnunciator(string eventType)
        {
            _Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity + " - Sending " + eventType + " event to UWP Annunciator plugin.");

            try
            {
                // Every call uses ProximitySensorEvent.OnActivity with eventType and an empty
                // NotificationArgument list, so events differ only by their eventType text.
                Plugin<ProximitySensor>.Instance.CommandRouter.Notify<IUwpClientAnnunciator>(ProximitySensorEvent.OnActivity, eventType, new List<NotificationArgument>());
            }
            catch (Exception)
            {
                // The exception is swallowed and only eventType is logged. The caller gets no sign
                // that the notification failed.
                _Logger.Error(Plugin<ProximitySensor>.Instance.PluginIdentity + " : Error sending event : " + eventType + " to Uwp client annunciator");
            }
        }
        #endregion //Internal Methods
    }
}
