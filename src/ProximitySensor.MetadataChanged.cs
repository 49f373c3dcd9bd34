/*
 * Keeps the lock state of related proximity settings in step when one setting's metadata changes.
 * Locking or unlocking the camera setting cascades to the look-away and onlooker settings. Locking
 * or unlocking either of those cascades back to the camera setting. The user's persisted choices
 * and, in some branches, the current privacy flag from the human-presence client decide each
 * cascade. An unlock of the external-monitor setting that did not come from an internal request
 * starts external-monitor handling on a thread-pool task.
 */
using Torritix.Asimov.FrameworkCore;
using Torritix.Asimov.Logger;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Container;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.SensorHelper;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Settings;
using Torritix.Enterprise.Client.Framework.Settings;
using System;
using System.Threading.Tasks;
using Torritix.Enterprise.Client.Framework.Request;
using Torritix.Enterprise.Client.Framework.Contract.Settings;
using System.ServiceProcess;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor
{
    /// <summary>
    /// Torritix Proximity Sensor Plugin main class
    /// </summary>
    public sealed partial class ProximitySensor : Plugin<global::Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.ProximitySensor>, Contract.ProximitySensor.IProximitySensor
    {
        /// <summary>
        /// Occurred when the value of property or setting changed.
        /// </summary>
        /// <param name="sender">The object that caused this event to occur.</param>
        /// <param name="e">Contains property change information.</param>
        private void PluginSettings_MetadataChanged(object sender, MetadataChangedEventArgs e)
        {
            // Failures from reading the privacy flag or from setting metadata end up in the catch
            // below and are only logged.
            try
            {
                bool isLocked;
                // If the lock flag's text does not parse as a boolean, isLocked stays false and the
                // change is handled as an unlock.
                bool.TryParse(e.Metadata.IsLocked.ToString(), out isLocked);
                _Logger.Info($"Is the setting {e.Name} locked by the user: {isLocked}");
                // Any setting name other than the four handled here is ignored.
                switch (e.Name.ToString())
                {
                    case "CameraBasedDetection":
                        // The camera state is read from the human-presence client at the time of
                        // the event, not taken from the event arguments.
                        var cameraBasedDetection = ProximitySensorConfiguration.HumanPresenceClient.ApplicationSettings.GetPrivacyEnabled();
                        _Logger.Info($"Camera based detection value {cameraBasedDetection}.");
                        // Locking cascades only when camera detection is off, and only to
                        // dependents the user has not enabled. For example, with privacy false and
                        // adaptive dimming not enabled by the user, LookAwayDetect gets locked.
                        if (isLocked)
                        {
                            if (!cameraBasedDetection)
                            {
                                if (!PersistentSettings.IsAdaptiveDimmingEnabledByUser)
                                    Instance.PluginSettings.SetMetadata("LookAwayDetect", new SettingsBaseItemMetadata(isLocked: true));

                                // OnlookerDetection is tied to the camera setting only on the ADL
                                // platform.
                                if (PersistentSettings.PlatformType == Contract.ProximitySensor.PlatformType.ADL && !PersistentSettings.IsOnlookerEnabledByUser)
                                    Instance.PluginSettings.SetMetadata("OnlookerDetection", new SettingsBaseItemMetadata(isLocked: true));
                            }
                        }
                        else if (cameraBasedDetection)
                        {
                            // This is the mirror of the locked branch: unlocking releases only the
                            // dependents the user enabled, and only while camera detection is on.
                            if (PersistentSettings.IsAdaptiveDimmingEnabledByUser)
                                Instance.PluginSettings.SetMetadata("LookAwayDetect", new SettingsBaseItemMetadata(isLocked: false));
                            if (PersistentSettings.PlatformType == Contract.ProximitySensor.PlatformType.ADL && PersistentSettings.IsOnlookerEnabledByUser)
                                Instance.PluginSettings.SetMetadata("OnlookerDetection", new SettingsBaseItemMetadata(isLocked: false));
                        }
                        break;
                    case "LookAwayDetect":
                        // Locking look-away locks the camera setting only when the user enabled
                        // adaptive dimming.
                        if (isLocked)
                        {
                            if (PersistentSettings.IsAdaptiveDimmingEnabledByUser)
                                Instance.PluginSettings.SetMetadata("CameraBasedDetection", new SettingsBaseItemMetadata(isLocked: true));
                        }
                        else
                        {
                            // Unlocking frees the camera setting only when adaptive dimming is not
                            // user-enabled and privacy is off. Either condition keeps it locked.
                            var privacyEnabled = ProximitySensorConfiguration.HumanPresenceClient.ApplicationSettings.GetPrivacyEnabled();
                            if (!PersistentSettings.IsAdaptiveDimmingEnabledByUser && !privacyEnabled)
                                Instance.PluginSettings.SetMetadata("CameraBasedDetection", new SettingsBaseItemMetadata(isLocked: false));
                        }
                        break;
                    case "OnlookerDetection":
                        // This follows the same rule as look-away but uses the onlooker flag, and
                        // unlike the camera case it has no platform check.
                        if (isLocked)
                        {
                            if (PersistentSettings.IsOnlookerEnabledByUser)
                                Instance.PluginSettings.SetMetadata("CameraBasedDetection", new SettingsBaseItemMetadata(isLocked: true));
                        }
                        else
                        {
                            var privacyEnabled = ProximitySensorConfiguration.HumanPresenceClient.ApplicationSettings.GetPrivacyEnabled();
                            if (!PersistentSettings.IsOnlookerEnabledByUser && !privacyEnabled)
                                Instance.PluginSettings.SetMetadata("CameraBasedDetection", new SettingsBaseItemMetadata(isLocked: false));
                        }
                        break;
                    case "EnableWithExternalMonitor":
                        // Only unlocks that do not come from an internal request start the
                        // handler. It runs on a thread-pool task, so this method returns without
                        // waiting, and exceptions inside the task are not caught by the catch
                        // below.
                        if (!isLocked && !IsInternalRequest())
                        {
                            Task.Run(() =>
                            {
                                ExternalSensors.HandleEnableWithExternalMonitor();
                            });
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so the event source never sees a
                // failure from this handler.
                _Logger.Error("Exception occurred on PluginSettings_MetadataChanged event.", ex);
            }
        }
    }
}
