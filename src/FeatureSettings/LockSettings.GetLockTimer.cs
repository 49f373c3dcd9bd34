/*
 * Computes the lock timer in seconds from the lock options returned for the LOCK feature type. It
 * adds the lock-after-dim interval, the pre-dim interval and a fixed 5000 ms margin, and logs each
 * intermediate value.
 */
using System;
using Torritix.Asimov.Logger;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Library;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.FeatureSettings
{
    public partial class LockSettings
    {
        public int GetLockTimer()
        {
            _FeatureListener.Reset();
            var lockOptions = _FeatureEvents.GetOptions(_ClientCallBackLinkManager, SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.LOCK));

            // Only the three listed cases fall through to the calculation; any other result
            // returns a fixed 60 without logging.
            switch (lockOptions)
            {
                case HumanPresenceServiceClient.LockFeatures:
                    break;
                case ContextSensingClient.LockFeatures:
                    break;
                case Intel.Cst.Client.LockFeatures:
                    break;
                default:
                    return 60;       
            }
            // Both intervals are summed as milliseconds: for example 30000 + 10000 + 5000 gives
            // 45000.
            int totalMilliseconds = lockOptions.LockAfterDimInterval + Convert.ToInt32(lockOptions.PreDimInterval) + 5000;
            // Convert.ToInt32 rounds the seconds to the nearest integer, with ties to even,
            // instead of truncating, so 45000 ms becomes 45 and 44500 ms becomes 44.
            int timerValue = Convert.ToInt32(TimeSpan.FromMilliseconds(totalMilliseconds).TotalSeconds);
            _Logger.Debug($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Return Value of LockAfterDimInterval: {lockOptions.LockAfterDimInterval}");
            _Logger.Debug($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Return Value of PreDimInterval: {lockOptions.PreDimInterval}");
            _Logger.Debug($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Return Value in milliseconds: {totalMilliseconds}");
            _Logger.Debug($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Return Value in seconds: {timerValue}");

            _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Return Value of Lock Timer in Seconds: {timerValue}");
            return timerValue;
        }
    }
}
