using System;
using System.Collections.Generic;
using System.Globalization;
using Torritix.Asimov.Logger;
using Torritix.Enterprise.Client.Framework.Contract.Notification;
using Torritix.Enterprise.Client.Framework.Contract.ProximitySensor;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Settings;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Helpers
{
    /// <summary>
    /// Reports the plugin's gains (what it did for the user) to the plugins that show them.
    /// </summary>
    internal static class GainsHelper
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(GainsHelper));

        /// <summary>
        /// Notifies every plugin of the number of walk-away locks so far
        /// (PersistentSettings.WALEventCount). A failure is only logged.
        /// </summary>
        internal static void SendWALGainsData()
        {
            try
            {
                int count = PersistentSettings.WALEventCount;
                Plugin<ProximitySensor>.Instance.CommandRouter.NotifyAll(ProximitySensorEvent.OnActivity, "WALGainsData",
                    new List<NotificationArgument> { new NotificationArgument("WALEventCount", count.ToString(CultureInfo.InvariantCulture)) });
                _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - WAL gains data sent: {count} walk-away lock(s).");
            }
            catch (Exception ex)
            {
                _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Exception occurred while sending WAL gains data.", ex);
            }
        }
    }
}
