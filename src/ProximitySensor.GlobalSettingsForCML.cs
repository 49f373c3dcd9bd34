/*
 * Copies the presence-sensing options held at LOCAL access up to GLOBAL access through the
 * human-presence client callback, for the application, wake, lock and no-lock-on-presence
 * features. The single static method first requests all four LOCAL option sets. It then blocks on
 * each result and issues one SetOptionByFeature write per property, waiting on each before
 * starting the next, so the writes land in a fixed order. Most values are copied unchanged. The
 * lock feature's NotPresentDimTarget is forced to 0, and for four exact interval pairs the lock's
 * pre-dim and lock-after-dim intervals are rewritten before being stored. Any failure is logged
 * and swallowed rather than rethrown.
 */
using System;
using System.Threading.Tasks;
using ProximitySensorConfiguration = Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Container.ProximitySensorConfiguration;
using SettingsWrapper = Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Library.SettingsWrapper;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor
{
    public sealed partial class ProximitySensor : Plugin<ProximitySensor>, global::Torritix.Enterprise.Client.Framework.Contract.ProximitySensor.IProximitySensor, global::Torritix.Enterprise.Client.Framework.Contract.IContract
    {
        /// <summary>
        /// Takes no input and returns nothing, so the outcome shows only in the stored GLOBAL
        /// options and the log. Being static, it reads no instance state, only the shared
        /// configuration client and the logger.
        /// </summary>
        private static void UpdateGlobalSettingsForCML()
        {
            // One try covers both the reads and the writes. An exception at any step stops all
            // later writes but keeps the ones already waited on, so there is no rollback, and a
            // rerun simply writes every property again.
            try
            {
                // All four reads are started before any result is taken, so the requests can be
                // outstanding together instead of one after another. Each asks for the LOCAL copy
                // of one feature's options, and the same options are later written back with
                // GLOBAL access.
                var applicationResult = ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.GetOptionsByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.APPLICATION), SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.LOCAL));
                var wakeResult = ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.GetOptionsByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.WAKE), SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.LOCAL));
                var lockResult = ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.GetOptionsByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.LOCK), SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.LOCAL));
                var noLockOnPresenceResult = ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.GetOptionsByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.NOLOCKONPRESENCE), SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.LOCAL));

                // Reading .Result blocks until the matching request completes. A faulted request
                // throws here, wrapped in an AggregateException, which jumps to the catch before
                // any GLOBAL write has been made.
                var applicationSettings = applicationResult.Result;
                // lockSettings is the only set whose values are altered before writing. The
                // application, wake and no-lock-on-presence sets are copied field for field.
                var lockSettings = lockResult.Result;
                var wakeSettings = wakeResult.Result;
                var noLockOnPresenceSettings = noLockOnPresenceResult.Result;

                ((Task)ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.APPLICATION), SettingsWrapper.GetIntelFeatureProperty(SettingsWrapper.IntelFeatureProperty.AppName), applicationSettings.AppName, SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL))).Wait();
                ((Task)ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.APPLICATION), SettingsWrapper.GetIntelFeatureProperty(SettingsWrapper.IntelFeatureProperty.MonitorApp), applicationSettings.MonitorApp, SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL))).Wait();
                ((Task)ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.APPLICATION), SettingsWrapper.GetIntelFeatureProperty(SettingsWrapper.IntelFeatureProperty.LaunchOnUserLogIn), applicationSettings.LaunchOnUserLogIn, SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL))).Wait();
                ((Task)ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.APPLICATION), SettingsWrapper.GetIntelFeatureProperty(SettingsWrapper.IntelFeatureProperty.EnabledEvents), applicationSettings.EnabledEvents, SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL))).Wait();

                ((Task)ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.LOCK), SettingsWrapper.GetIntelFeatureProperty(SettingsWrapper.IntelFeatureProperty.NotPresentDimTarget), 0, SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL))).Wait();
                ((Task)ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.LOCK), SettingsWrapper.GetIntelFeatureProperty(SettingsWrapper.IntelFeatureProperty.DimmingInterval), lockSettings.DimmingInterval, SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL))).Wait();
                ((Task)ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.LOCK), SettingsWrapper.GetIntelFeatureProperty(SettingsWrapper.IntelFeatureProperty.WaitInterval), lockSettings.WaitInterval, SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL))).Wait();

                // By this point the lock feature already has NotPresentDimTarget set to 0 and its
                // DimmingInterval and WaitInterval copied. This variable keeps the value 0 and is
                // written again below, so the LOCAL NotPresentDimTarget is never carried over to
                // GLOBAL.
                int notPresentDimTarget = 0;
                // These are the defaults: when the interval pair matches none of the four cases
                // below, both intervals are written exactly as read, after the cast to int.
                int lockAfterDimInterval = (int)lockSettings.LockAfterDimInterval;
                int preDimInterval = (int)lockSettings.PreDimInterval;
                // Each case requires LockAfterDimInterval to be exactly 5000 and matches one exact
                // PreDimInterval. Any other pair, including near values, falls through unchanged.
                // The four PreDimInterval values are distinct, so at most one branch runs.
                if (lockSettings.PreDimInterval == 30000 && lockSettings.LockAfterDimInterval == 5000)
                {
                    // Example: 30000 and 5000 become 25000 and 60000 - (5000 + 25000) = 30000.
                    // Pre-dim is therefore unchanged and only lock-after-dim grows from 5000 to
                    // 25000, with the three terms summing to 60000.
                    lockAfterDimInterval = 25000;
                    preDimInterval = 60000 - (5000 + lockAfterDimInterval);
                }
                else if (lockSettings.PreDimInterval == 50000 && lockSettings.LockAfterDimInterval == 5000)
                {
                    // Example: 50000 and 5000 become 25000 and 30000, the same result as the case
                    // above. Both PreDimInterval inputs therefore end with a 60000 total, and
                    // pre-dim here drops from 50000 to 30000.
                    lockAfterDimInterval = 25000;
                    preDimInterval = 60000 - (5000 + lockAfterDimInterval);
                }
                else if (lockSettings.PreDimInterval == 110000 && lockSettings.LockAfterDimInterval == 5000)
                {
                    // Example: 110000 and 5000 become 55000 and 120000 - (5000 + 55000) = 60000,
                    // so pre-dim drops from 110000 to 60000.
                    lockAfterDimInterval = 55000;
                    preDimInterval = 120000 - (5000 + lockAfterDimInterval);
                }
                else if (lockSettings.PreDimInterval == 170000 && lockSettings.LockAfterDimInterval == 5000)
                {
                    // Example: 170000 and 5000 also become 55000 and 60000, the same pair as the
                    // 110000 case. The total of 5000 plus both intervals is 120000.
                    lockAfterDimInterval = 55000;
                    // After this block, the two computed intervals and the zero dim target are
                    // written. The remaining lock, wake and no-lock-on-presence options follow,
                    // copied unchanged, each write awaited with Wait() in turn.
                    preDimInterval = 120000 - (5000 + lockAfterDimInterval);
                }

                ((Task)ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.LOCK), SettingsWrapper.GetIntelFeatureProperty(SettingsWrapper.IntelFeatureProperty.LockAfterDimInterval), lockAfterDimInterval, SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL))).Wait();
                ((Task)ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.LOCK), SettingsWrapper.GetIntelFeatureProperty(SettingsWrapper.IntelFeatureProperty.PreDimInterval), preDimInterval, SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL))).Wait();
                ((Task)ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.LOCK), SettingsWrapper.GetIntelFeatureProperty(SettingsWrapper.IntelFeatureProperty.NotPresentDimTarget), notPresentDimTarget, SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL))).Wait();
                ((Task)ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.LOCK), SettingsWrapper.GetIntelFeatureProperty(SettingsWrapper.IntelFeatureProperty.FeatureEnabled), lockSettings.WALEnabled, SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL))).Wait();
                ((Task)ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.LOCK), SettingsWrapper.GetIntelFeatureProperty(SettingsWrapper.IntelFeatureProperty.EnableWithExtMonitor), lockSettings.EnableLockWithExternalMonitor, SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL))).Wait();
                ((Task)ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.LOCK), SettingsWrapper.GetIntelFeatureProperty(SettingsWrapper.IntelFeatureProperty.ValidLidModeList), lockSettings.ValidLidModeList, SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL))).Wait();
                ((Task)ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.LOCK), SettingsWrapper.GetIntelFeatureProperty(SettingsWrapper.IntelFeatureProperty.ValidHingeAngleRangeList), lockSettings.ValidHingeAngleRangeList, SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL))).Wait();

                ((Task)ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.WAKE), SettingsWrapper.GetIntelFeatureProperty(SettingsWrapper.IntelFeatureProperty.FeatureEnabled), wakeSettings.WOAEnabled, SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL))).Wait();
                ((Task)ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.WAKE), SettingsWrapper.GetIntelFeatureProperty(SettingsWrapper.IntelFeatureProperty.WakeOnLowBattery), wakeSettings.WakeOnLowBattery, SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL))).Wait();
                ((Task)ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.WAKE), SettingsWrapper.GetIntelFeatureProperty(SettingsWrapper.IntelFeatureProperty.EnableWithExtMonitor), wakeSettings.EnableWakeWithExternalMonitor, SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL))).Wait();
                ((Task)ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.WAKE), SettingsWrapper.GetIntelFeatureProperty(SettingsWrapper.IntelFeatureProperty.LowBatteryRemainingMinutesLimit), wakeSettings.LowBatteryRemainingMinutesLimit, SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL))).Wait();
                ((Task)ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.WAKE), SettingsWrapper.GetIntelFeatureProperty(SettingsWrapper.IntelFeatureProperty.ValidLidModeList), wakeSettings.ValidLidModeList, SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL))).Wait();
                ((Task)ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.WAKE), SettingsWrapper.GetIntelFeatureProperty(SettingsWrapper.IntelFeatureProperty.ValidHingeAngleRangeList), wakeSettings.ValidHingeAngleRangeList, SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL))).Wait();

                ((Task)ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.NOLOCKONPRESENCE), SettingsWrapper.GetIntelFeatureProperty(SettingsWrapper.IntelFeatureProperty.FeatureEnabled), noLockOnPresenceSettings.NLoPEnabled, SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL))).Wait();
                ((Task)ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.NOLOCKONPRESENCE), SettingsWrapper.GetIntelFeatureProperty(SettingsWrapper.IntelFeatureProperty.WaitInterval), noLockOnPresenceSettings.WaitInterval, SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL))).Wait();
                ((Task)ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.NOLOCKONPRESENCE), SettingsWrapper.GetIntelFeatureProperty(SettingsWrapper.IntelFeatureProperty.LowBatteryRemainingMinutesLimit), noLockOnPresenceSettings.LowBatteryRemainingMinutesLimit, SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL))).Wait();
                ((Task)ProximitySensorConfiguration.HumanPresenceClient.ClientCallBack.SetOptionByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.NOLOCKONPRESENCE), SettingsWrapper.GetIntelFeatureProperty(SettingsWrapper.IntelFeatureProperty.EnableOnBattery), noLockOnPresenceSettings.EnableOnBattery, SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL))).Wait();

                // Reached only after every read and write above has completed without throwing.
                _Logger.Info("Successfully updated the global settings for CML platform.");
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so a caller cannot tell whether the
                // GLOBAL options were fully, partly or not at all updated. Failures surfacing
                // through .Result and Wait() arrive as AggregateException, so the logged exception
                // wraps the underlying failure.
                _Logger.Error("Exception occurred while updating the global settings for CML platform.", ex);
            }
        }
    }
}
