/*
 * Builds the settings items that the proximity sensor plugin exposes. Each item pairs a name, a
 * setter delegate that converts the incoming value and applies it through HumanPresenceClient, a
 * getter delegate, and metadata with a description and a list of offered values. Four items are
 * always present, and the rest are added according to the plugin's SensorType and platform.
 * Setters log a warning carrying the plugin identity when they get a FailResult and then return
 * that result. The look-away and onlooker setters store the user's choice in PersistentSettings
 * and return the result of the plugin's refresh call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Torritix.Asimov.Logger;
using Torritix.Asimov.Configuration;
using Torritix.Enterprise.Client.Framework.Contract;
using Torritix.Enterprise.Client.Framework.Contract.ProximitySensor;
using Torritix.Enterprise.Client.Framework.Contract.Settings;
using Torritix.Enterprise.Client.Framework.Contract.Toast;
using Torritix.Enterprise.Client.Framework.Settings;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Container;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Settings {
   [ExcludeFromCodeCoverage]
   internal class ProxySettings {
      /// <summary>
      /// One static logger is shared by every setter delegate, and by the item count and sensor
      /// type messages logged while the list is built.
      /// </summary>
      private static readonly ILog _Logger = LogManager.GetLogger(typeof(ProxySettings));
      /// <summary>
      /// These names are kept as constants because WalkAwayLock also serves as the lookup key in
      /// IsWalkAwayLockLocked, so the item name and that key must stay the same.
      /// </summary>
      public const string EnableWithExternalMonitor = "EnableWithExternalMonitor";
      public const string WalkAwayLock = "WalkAwayLock";
      public const string WalkAwayLockTimer = "WalkAwayLockTimer";

      /// <summary>
      /// Every call builds new items and a new array. The delegates read live HumanPresenceClient
      /// and PersistentSettings state when they run, not when the list is built.
      /// </summary>
      public static ProxySettingsItem[] CreateProxySettings() {
         return CreateProxySettingsItem();
      }

      private static ProxySettingsItem[] CreateProxySettingsItem() {
         // The four items in this initializer are added whatever the sensor type is. The list
         // order carries through to the returned array.
         var items = new List<ProxySettingsItem> {
            new ProxySettingsItem(
               new SettingsName(WalkAwayLock),
               value => {
                  // Convert.ToBoolean reads "True" or "False" in any letter case. A value it
                  // cannot read throws out of this delegate, because nothing here catches it.
                  var result = ProximitySensorConfiguration.HumanPresenceClient.LockSettings.SetIsEnabled(Convert.ToBoolean(value));

                  if (result is FailResult failResult) {
                     // Only a FailResult is logged. Any other result is returned without a log
                     // entry.
                     _Logger.Warn(string.Format("{0} - Settings failed to change with {1}", Plugin<ProximitySensor>.Instance.PluginIdentity, failResult.Reason));
                  }

                  return result;
               },
               () => ProximitySensorConfiguration.HumanPresenceClient.LockSettings.GetIsEnabled(),
               new SettingsMetadata("Locks PC and turns off display when user is away", new string[] { "True", "False" }, false, false, false)),
            new ProxySettingsItem(
               new SettingsName(WalkAwayLockTimer),
               value => {
                  // This check runs before the value is converted. While WalkAwayLock metadata is
                  // locked, the timer setter refuses with NotApplicable and never calls
                  // SetLockTimer.
                  if (ProxySettings.IsWalkAwayLockLocked)
                     return SettingsChangeResult.Fail(FailCode.NotApplicable, new DisplayableValue<string>("Cannot change the value of WalkAwayLockTimer as WalkAwayLock setting is locked."));

                  // The metadata offers 30, 60 and 120, but nothing here limits the value to
                  // those. For example, "45" becomes 45 and is passed on, so any range check is
                  // left to SetLockTimer.
                  var result = ProximitySensorConfiguration.HumanPresenceClient.LockSettings.SetLockTimer(Convert.ToInt32(value));

                  if (result is FailResult failResult) {
                     _Logger.Warn(string.Format("{0} - Settings failed to change with {1}", Plugin<ProximitySensor>.Instance.PluginIdentity, failResult.Reason));
                  }

                  return result;
               },
               () => ProximitySensorConfiguration.HumanPresenceClient.LockSettings.GetLockTimer(),
               new SettingsMetadata("Configurable timer for locking PC when user is away", new string[] { "30", "60", "120" }, false, false, false)),
            new ProxySettingsItem(
               new SettingsName("WakeOnApproach"),
               value => {
                  var result = ProximitySensorConfiguration.HumanPresenceClient.WakeSettings.SetIsEnabled(Convert.ToBoolean(value));

                  if (result is FailResult failResult) {
                     _Logger.Warn(string.Format("{0} - Settings failed to change with {1}", Plugin<ProximitySensor>.Instance.PluginIdentity, failResult.Reason));
                  }

                  return result;
               },
               () => ProximitySensorConfiguration.HumanPresenceClient.WakeSettings.GetIsEnabled(),
               new SettingsMetadata("Wakes PC upon user approach", new string[] { "True", "False" }, false, false, false)),
            new ProxySettingsItem(
               new SettingsName("KeepAlive"),
               value => {
                  var result = ProximitySensorConfiguration.HumanPresenceClient.KeepAliveSettings.SetIsEnabled(Convert.ToBoolean(value));

                  if (result is FailResult failResult) {
                     _Logger.Warn(string.Format("{0} - Settings failed to change with {1}", Plugin<ProximitySensor>.Instance.PluginIdentity, failResult.Reason));
                  }

                  return result;
               },
               () => ProximitySensorConfiguration.HumanPresenceClient.KeepAliveSettings.GetIsEnabled(),
               new SettingsMetadata("Keeps PC awake upon user presence", new string[] { "True", "False" }, false, false, false))
         };

         // The sensor type is read once. Every conditional item below is decided from this single
         // value.
         var sensorType = Plugin<ProximitySensor>.Instance.SensorType;

         // Every sensor type except None gets the external monitor item.
         if (sensorType != SensorType.None) {
            items.Add(new ProxySettingsItem(
                new SettingsName(EnableWithExternalMonitor),
                value => {
                   var result = ProximitySensorConfiguration.HumanPresenceClient.LockSettings.SetIsExternalMonitorEnabled(Convert.ToBoolean(value));

                   if (result is FailResult failResult) {
                      _Logger.Warn(string.Format("{0} - Settings failed to change with {1}", Plugin<ProximitySensor>.Instance.PluginIdentity, failResult.Reason));
                      // On failure the setter returns early, so the toast is never removed after a
                      // failed change.
                      return result;
                   } else {
                      // The toast is removed only after a successful change to false, and only
                      // when the running client is not the one named by MyTorritixAppName.
                      // Enabling the option leaves any toast in place.
                      if (!ProximitySensor.ClientApplicationName.Equals(Plugin<ProximitySensor>.Instance.MyTorritixAppName) && !Convert.ToBoolean(value))
                         Plugin<ProximitySensor>.Instance.CommandRouter.Get<IToast>().RemoveToastFromActionCenterByFriendlyName("ProximityExternalMonitorSetting");
                      return result;
                   }
                },
                () => ProximitySensorConfiguration.HumanPresenceClient.LockSettings.GetIsExternalMonitorEnabled(),
                new SettingsMetadata("Keep Presence Detection features enabled while connected to external monitor(s)", new string[] { "True", "False" }, true, false, false)));
         }

         // Camera-based detection is listed only for the VisionSensor type.
         if (sensorType == SensorType.VisionSensor) {
            items.Add(
               new ProxySettingsItem(
               new SettingsName("CameraBasedDetection"),
               value => {
                  // When the sensor category is External, the setter refuses before it converts
                  // the value or touches the privacy setting.
                  if (PersistentSettings.SensoryCategory == SensorCategory.External)
                     return SettingsChangeResult.Fail(FailCode.NotApplicable, new DisplayableValue<string>("This setting is unavailable as an external device with presence detection capabilities is connected"));

                  var result = ProximitySensorConfiguration.HumanPresenceClient.ApplicationSettings.SetPrivacyEnabled(Convert.ToBoolean(value));

                  if (result is FailResult failResult) {
                     _Logger.Warn(string.Format("{0} - Settings failed to change with {1}", Plugin<ProximitySensor>.Instance.PluginIdentity, failResult.Reason));
                  }
                  return result;
               },
               () => {
                  // The getter returns the privacy setting as is, so reading and writing go
                  // through the same ApplicationSettings property.
                  return ProximitySensorConfiguration.HumanPresenceClient.ApplicationSettings.GetPrivacyEnabled();
               },
               new SettingsMetadata("Enables camera-based presence detection", new string[] { "True", "False" }, false, false, false))
            );
         }

         // The sensor type is logged here, after the camera item decision and before the look-away
         // and onlooker decisions.
         _Logger.Info(string.Format("Proxy Settings - SensorType: {0}", sensorType));
         // Look-away dimming is listed for both VisionSensor and Proto sensors. The camera-specific
         // privacy step inside runs only when the internal sensor type is VisionSensor.
         if (sensorType == SensorType.VisionSensor || sensorType == SensorType.Proto) {
            items.Add(new ProxySettingsItem(
               new SettingsName("LookAwayDetect"),
               value => {
                  // This check comes first, so with an External category the setter refuses even
                  // when the feature state would allow the change.
                  if (PersistentSettings.SensoryCategory == SensorCategory.External) {
                     return SettingsChangeResult.Fail(FailCode.NotApplicable, new DisplayableValue<string>("This setting is unavailable as an external device with presence detection capabilities is connected"));
                  }

                  //If LookAwayDetect is not enabled, the following setting changes have to fail
                  if (!Settings.State.Value) {
                     return SettingsChangeResult.Fail(FailCode.FeatureNotAvailable);
                  }

                  // The value is converted once and reused both for the privacy decision and for
                  // the persisted flag.
                  bool settingsValue = Convert.ToBoolean(value);

                  // This uses PersistentSettings.InternalSensorType, which is read apart from the
                  // sensorType that decided whether the item is listed. For a Proto listing, the
                  // privacy step runs only if the internal type is VisionSensor.
                  if (PersistentSettings.InternalSensorType == SensorType.VisionSensor) {
                     //Enabling LookAwayDetect requires Intel Datasharing to be turned on
                     if (settingsValue && !ProximitySensorConfiguration.HumanPresenceClient.ApplicationSettings.GetPrivacyEnabled()) {
                        // This branch runs only when settingsValue is true, so privacy is always
                        // set to true here.
                        var result = ProximitySensorConfiguration.HumanPresenceClient.ApplicationSettings.SetPrivacyEnabled(Convert.ToBoolean(value));

                        //setting property is unavailable if Onlook server is not supported
                        if (result is FailResult failResult) {
                           // SettingsNotSupported is passed up unchanged. Every other failure is
                           // replaced by NotApplicable with a readable message.
                           if (failResult.Code == FailCode.SettingsNotSupported) {
                              return failResult;
                           }
                           //Let the user know DDPM is not enabled
                           return SettingsChangeResult.Fail(FailCode.NotApplicable, new DisplayableValue<string>("This setting can not be changed as camera setting is not enabled "));
                        }
                     }
                  }
                  //Setting to true triggers intc onlook to be enabled if its not enabled
                  PersistentSettings.IsAdaptiveDimmingEnabledByUser = settingsValue;
                  // The flag is written before the refresh so that the refresh sees the new
                  // choice. Disabling skips the privacy branch, so turning the feature off never
                  // changes the privacy setting.
                  return Plugin<ProximitySensor>.Instance.RefreshAdaptiveDimmingState();
               },
               () => {
                  // The getter reports the plugin's computed dimming state, not the stored
                  // IsAdaptiveDimmingEnabledByUser. The value read back can therefore differ from
                  // the value last set.
                  return Plugin<ProximitySensor>.Instance.AdaptiveDimmingLooksEnabled();
               },
               new SettingsMetadata("Dims screen upon detecting user look away", new string[] { "True", "False" }, false, false, false))
            );
         }
           // Onlooker detection also requires the ADL platform, on top of the sensor types that
           // allow look-away dimming.
           if ((sensorType == SensorType.VisionSensor || sensorType == SensorType.Proto) &&
             ProximitySensor.Platform == PlatformType.ADL) {
            // The structure is the same as the look-away item, but it writes
            // IsOnlookerEnabledByUser and refreshes the onlooker state instead of dimming.
            items.Add(new ProxySettingsItem(
               new SettingsName("OnlookerDetection"),
               value => {
                  if (PersistentSettings.SensoryCategory == SensorCategory.External) {
                     return SettingsChangeResult.Fail(FailCode.NotApplicable, new DisplayableValue<string>("This setting is unavailable as an external device with presence detection capabilities is connected"));
                  }
                  //If OnlookerDetection is not enabled, the following setting changes have to fail
                  if (!Settings.State.Value) {
                     return SettingsChangeResult.Fail(FailCode.FeatureNotAvailable);
                  }

                  bool settingsValue = Convert.ToBoolean(value);

                  // This matches the look-away branch. Privacy is turned on only when enabling
                  // with a VisionSensor internal sensor and privacy off.
                  if (PersistentSettings.InternalSensorType == SensorType.VisionSensor && (settingsValue &&
                  !ProximitySensorConfiguration.HumanPresenceClient.ApplicationSettings.GetPrivacyEnabled())) {
                     //Adding this setting may cause camera usage so
                     //enabling DDPM as soon as any of the looking detections are desired is a requirement
                     var result = ProximitySensorConfiguration.HumanPresenceClient.ApplicationSettings.SetPrivacyEnabled(Convert.ToBoolean(value));

                     //setting property is unavailable if Onlook server is not supported
                     if (result is FailResult failResult) {
                        // As in the look-away setter, only SettingsNotSupported keeps its own
                        // failure, and other failures become NotApplicable.
                        if (failResult.Code == FailCode.SettingsNotSupported) {
                           return failResult;
                        }
                        //Let the user know DDPM is not enabled
                        return SettingsChangeResult.Fail(FailCode.NotApplicable, new DisplayableValue<string>("This setting can not be changed as camera setting is not enabled "));
                     }
                  }
                  // The choice is stored only after the privacy step succeeds or is skipped. An
                  // early return leaves the stored choice unchanged.
                  PersistentSettings.IsOnlookerEnabledByUser = settingsValue;
                  // The result of the refresh is what the caller receives, so a successful store
                  // can still report failure from the refresh.
                  return Plugin<ProximitySensor>.Instance.RefreshOnlookerState();
               },
               () => {
                  // The reading comes from the plugin's computed onlooker state rather than from
                  // the stored user choice.
                  return Plugin<ProximitySensor>.Instance.OnlookerLooksEnabled();
               },
               new SettingsMetadata("Detects when someone might be looking at the user's screen and helps protect content through screen effects", new string[] { "True", "False" }, false, false, false))
            );
         }
         // The logged count ranges from four, for SensorType None, up to nine, for a VisionSensor
         // on the ADL platform.
         _Logger.Info(string.Format("List of Items count: {0}", items.Count));
         return items.ToArray();
      }

      /// <summary>
      /// This is read by the WalkAwayLockTimer setter to decide whether the timer can be changed.
      /// </summary>
      internal static bool IsWalkAwayLockLocked {
         get {
            // If GetSettingsMetaData returns null, the null-conditional and the ?? operator give
            // false, so a missing WalkAwayLock entry counts as unlocked.
            return SettingsManager.GetSettingsMetaData(WalkAwayLock)?.IsLocked ?? false;
         }
      }
   }
}
