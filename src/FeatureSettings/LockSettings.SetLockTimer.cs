/*
 * Changes the lock timer, given in seconds, by deriving three lock-feature options and writing
 * them one after another through the callback link manager with global access. It refuses when the
 * settings state is off, and it returns success without any writes when the timer already matches.
 * Each write is checked for a faulted or canceled task, which becomes a service fail result
 * carrying the listener's error type and description. Otherwise the write is waited on before the
 * next one starts, so a failure leaves the earlier writes in place.
 */
using System;
using Torritix.Enterprise.Client.Framework.Contract;
using Torritix.Enterprise.Client.Framework.Contract.Settings;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Library;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Mapper;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Settings;
namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.FeatureSettings
{
    public partial class LockSettings
    {
        /// <summary>
        /// The value is in seconds, and none of the three writes happen unless both early checks
        /// pass.
        /// </summary>
        public Result SetLockTimer(int value)
        {
            if (!Settings.Settings.State.Value)
            {
                return SettingsChangeResult.Fail(FailCode.InvalidSettings);
            }

            if (GetLockTimer() == value)
            {
                return SettingsChangeResult.Success();
            }

            // Converting to milliseconds lets the value be split between the two dim intervals
            // below, so 60 seconds gives 60000.
            var valueInMillSec = TimeSpan.FromSeconds(value).TotalMilliseconds;
            int lockAfterDimInterval;
            // Only 30 and 60 have their own after-dim interval, and any other value takes 55000.
            switch (value)
            {
                case 60:
                    lockAfterDimInterval = 25000;
                    break;
                case 30:
                    lockAfterDimInterval = 10000;
                    break;
                default:
                    lockAfterDimInterval = 55000;
                    break;
            }
            // The pre-dim interval is what remains after a fixed 5000 plus the after-dim interval:
            // 60 gives 60000 - 30000 = 30000, 30 gives 30000 - 15000 = 15000, and 120 gives 120000
            // - 60000 = 60000.
            var preDimInterval = (int)valueInMillSec - (5000 + lockAfterDimInterval);
            // This is always sent as 0, whatever timer value is chosen.
            int notPresentDimTarget = 0;

            var task = _ClientCallBackLinkManager.SetOptionByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.LOCK),
                SettingsWrapper.GetIntelFeatureProperty(SettingsWrapper.IntelFeatureProperty.LockAfterDimInterval), lockAfterDimInterval, SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL));
            // The status is read right after the call returns, so only a task that is already
            // faulted or canceled gives a fail result here, and a later fault shows up as an
            // exception from Wait.
            if (task.Status == System.Threading.Tasks.TaskStatus.Faulted || task.Status == System.Threading.Tasks.TaskStatus.Canceled)
            {
                return FailCodeMapper.ServiceFailResult(PersistentSettings.ServiceType, _FeatureListener.ErrorType, new DisplayableValue<string>(string.Format("Failed to set the value for LockAfterDimInterval. {0} {1}", _FeatureListener.ErrorType, _FeatureListener.ErrorDescription)));
            }
            // Wait for the call to finish
            task.Wait();

            // This write starts only after the after-dim write has completed, which keeps the
            // three writes in order.
            task = _ClientCallBackLinkManager.SetOptionByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.LOCK),
                SettingsWrapper.GetIntelFeatureProperty(SettingsWrapper.IntelFeatureProperty.PreDimInterval), preDimInterval, SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL));
            if (task.Status == System.Threading.Tasks.TaskStatus.Faulted || task.Status == System.Threading.Tasks.TaskStatus.Canceled)
            {
                return FailCodeMapper.ServiceFailResult(PersistentSettings.ServiceType, _FeatureListener.ErrorType, new DisplayableValue<string>(string.Format("Failed to set the value for PreDimInterval. {0} {1}", _FeatureListener.ErrorType, _FeatureListener.ErrorDescription)));
            }
            // Wait for the call to finish
            task.Wait();

            task = _ClientCallBackLinkManager.SetOptionByFeature(SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.LOCK),
               SettingsWrapper.GetIntelFeatureProperty(SettingsWrapper.IntelFeatureProperty.NotPresentDimTarget), notPresentDimTarget, SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL));
            if (task.Status == System.Threading.Tasks.TaskStatus.Faulted || task.Status == System.Threading.Tasks.TaskStatus.Canceled)
            {
                return FailCodeMapper.ServiceFailResult(PersistentSettings.ServiceType, _FeatureListener.ErrorType, new DisplayableValue<string>(string.Format("Failed to set the value for NotPresentDimTarget. {0} {1}", _FeatureListener.ErrorType, _FeatureListener.ErrorDescription)));
            }
            // Wait for the call to finish
            task.Wait();
            // This is reached only when all three writes have completed.
            return SettingsChangeResult.Success();
        }
    }
}
