/*
 * Decides whether the lock settings allow use alongside an external monitor by querying feature
 * options one at a time through _FeatureEvents. Each result must be one of the recognized client
 * feature types; otherwise the answer is false and no further features are queried. The persisted
 * sensor type and platform type decide how far the chain of queries goes. Each accepted flag is
 * logged with the plugin identity before the next step.
 */
using System;

using Logger = Torritix.Asimov.Logger;
using Configuration = Torritix.Asimov.Configuration;

using HPDClient = HumanPresenceServiceClient;
using CS = ContextSensingClient;
using ADSC3_1_3 = Intel.Cst.Client;
using HPDSettings = Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Settings.PersistentSettings;
using HPDSettingsHelper = Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Library.SettingsWrapper;
using HPDContract = Torritix.Enterprise.Client.Framework.Contract.ProximitySensor;

using Plugin = Torritix.Enterprise.Client.Framework.Plugin;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.FeatureSettings
{
    public partial class LockSettings
    {
        /// <summary>
        /// Returns true only when every feature that applies to this hardware allows use with an
        /// external monitor. Lock and wake always apply, dimming only on DPP or TABLET_WMI sensors,
        /// and onlooker detection only when those sensors also run on an ADL platform.
        /// </summary>
        public bool GetIsExternalMonitorEnabled()
        {
            _FeatureListener.Reset();
            // Each query converts the plugin's own feature enum through GetIntelFeatureType before
            // asking for options over _ClientCallBackLinkManager.
            var lockOptions = _FeatureEvents.GetOptions(_ClientCallBackLinkManager, HPDSettingsHelper.GetIntelFeatureType(HPDSettingsHelper.IntelFeatureType.LOCK));
            // A result of any other type fails the whole check, and so does null, because every is
            // test is false for null.
            if(!(lockOptions is HPDClient.LockFeatures || lockOptions is CS.LockFeatures || lockOptions is ADSC3_1_3.LockFeatures))
            {
                return false;
            }
            _Logger.Info(String.Format("{0} - EnableLockWithExternalMonitor: {1}", Plugin.Plugin<ProximitySensor>.Instance.PluginIdentity, lockOptions.EnableLockWithExternalMonitor));

            var wakeOptions = _FeatureEvents.GetOptions(_ClientCallBackLinkManager, HPDSettingsHelper.GetIntelFeatureType(HPDSettingsHelper.IntelFeatureType.WAKE));
            if(!(wakeOptions is HPDClient.WakeFeatures || wakeOptions is CS.WakeFeatures || wakeOptions is ADSC3_1_3.WakeFeatures))
            {
                return false;
            }
            _Logger.Info(String.Format("{0} - EnableWakeWithExternalMonitor: {1}", Plugin.Plugin<ProximitySensor>.Instance.PluginIdentity, wakeOptions.EnableWakeWithExternalMonitor));

            // Example: on a sensor that is neither DPP nor TABLET_WMI, with lock true and wake
            // false, the method returns false here and never queries dimming.
            if (HPDSettings.InternalSensorType != HPDContract.SensorType.DPP &&
                HPDSettings.InternalSensorType != HPDContract.SensorType.TABLET_WMI)
            {
                return lockOptions.EnableLockWithExternalMonitor && wakeOptions.EnableWakeWithExternalMonitor;
            }

            var dimmingOptions = _FeatureEvents.GetOptions(_ClientCallBackLinkManager, HPDSettingsHelper.GetIntelFeatureType(HPDSettingsHelper.IntelFeatureType.ADAPTIVEDIMMING));
            // Unlike lock and wake, dimming accepts only two client types, so a
            // HumanPresenceServiceClient result returns false here.
            if (!(dimmingOptions is CS.AdaptiveDimmingFeatures || dimmingOptions is ADSC3_1_3.AdaptiveDimmingFeatures))
            {
                return false;
            }
            _Logger.Info(String.Format("{0} - EnableAdaptiveDimmingWithExternalMonitor: {1}", Plugin.Plugin<ProximitySensor>.Instance.PluginIdentity, dimmingOptions.EnableAdaptiveDimmingWithExternalMonitor));

            // Onlooker detection is checked only on ADL platforms.
            if (HPDSettings.PlatformType != HPDContract.PlatformType.ADL)
            {
                return lockOptions.EnableLockWithExternalMonitor && wakeOptions.EnableWakeWithExternalMonitor && dimmingOptions.EnableAdaptiveDimmingWithExternalMonitor;
            }

            var onlookerOptions = _FeatureEvents.GetOptions(_ClientCallBackLinkManager, HPDSettingsHelper.GetIntelFeatureType(HPDSettingsHelper.IntelFeatureType.ONLOOKERDETECTION));
            // The raw options object is logged before the type check, so a result that fails the
            // check still reaches the log.
            _Logger.Info(onlookerOptions);
            // Only one client type is accepted for onlooker detection.
            if (!(onlookerOptions is ADSC3_1_3.OnlookerDetectionFeatures))
            {
                return false;
            }
            _Logger.Info(String.Format("{0} - EnableOnLookerWithExternalMonitor: {1}", Plugin.Plugin<ProximitySensor>.Instance.PluginIdentity, onlookerOptions.EnableOnlookerDetectionWithExternalMonitor));

            // All four flags must be true, and a single false flag makes the result false.
            return lockOptions.EnableLockWithExternalMonitor && wakeOptions.EnableWakeWithExternalMonitor && dimmingOptions.EnableAdaptiveDimmingWithExternalMonitor && onlookerOptions.EnableOnlookerDetectionWithExternalMonitor;
        }
    }
}
