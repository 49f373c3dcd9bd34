using Torritix.Asimov.Logger;
using Torritix.Enterprise.Client.Framework.Contract;
using Torritix.Enterprise.Client.Framework.Contract.Settings;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Library;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Settings;
using System;
using System.Threading.Tasks;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.FeatureSettings
{
    /// <summary>
    /// Represents functionality to getValue/set Lock
    /// </summary>
    public partial class LockSettings
    {
        /// <summary>
        /// Members on these fields are bound at runtime, so a missing member throws only when it is
        /// called.
        /// </summary>
        private readonly dynamic _FeatureListener;
        private readonly dynamic _ClientCallBackLinkManager;
        private readonly dynamic _FeatureEvents;
        
        /// <summary>
        /// Initializes LockSettings class object
        /// </summary>
        /// <param name="featureEvents">ContextSensingClient FeatureEvents object reference to get and set values </param>
        /// <param name="featureCallback">FeatureListener callback object to subscribe for and get callbacks informations </param>
        /// <param name="clientBackendLinkManager">ClientBackendLinkManager  object reference to get and set values</param>
        public LockSettings(Object featureEvents, Object featureCallback, Object clientBackendLinkManager)
        {
            _FeatureEvents = featureEvents;
            _FeatureListener = featureCallback;
            _ClientCallBackLinkManager = clientBackendLinkManager;
        }

        /// <summary>
        /// Enables or disables Walk Away Lock
        /// </summary>
        /// <param name="value">Boolean value to enable or disable settings</param>
        public Result SetIsEnabled(bool value)
        {
            string action = value ? "Enabling" : "Disabling";

            try
            {
                if (!Settings.Settings.State.Value)
                {
                    return SettingsChangeResult.Fail(FailCode.ServiceUnavailable);
                }

                // When the option already has the requested value, nothing is sent and Success is
                // returned. An unrecognised status reads as false, so a request to disable is then
                // counted as done.
                if (GetIsEnabled() != value)
                {
                    Task task = _ClientCallBackLinkManager.SetOptionByFeature(
                        SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.LOCK),
                         SettingsWrapper.GetIntelFeatureProperty(SettingsWrapper.IntelFeatureProperty.FeatureEnabled),
                          value, SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL));

                    // A task that has already failed is reported as FailCode.Exception without
                    // waiting on it.
                    if (task.Status == TaskStatus.Faulted || task.Status == TaskStatus.Canceled)
                    {
                        return SettingsChangeResult.Fail(FailCode.Exception, new DisplayableValue<string>("Failed to set the value for Walk Away Lock."));
                    }

                    // Wait blocks with no timeout. A faulted or canceled task makes it throw
                    // AggregateException, which the catch below reports as ServiceNotResponding.
                    task.Wait();

                    if (task.Status == TaskStatus.RanToCompletion)
                    {
                        _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - {action} Walk Away Lock succeeded.");
                    } else
                    {
                        _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - {action} Walk Away Lock failed.");
                        return SettingsChangeResult.Fail(FailCode.Exception, new DisplayableValue<string>("Failed to set the value for Walk Away Lock."));
                    }
                }
            }
            catch (Exception e)
            {
                _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - {action} Walk Away Lock failed due to {Plugin<ProximitySensor>.Instance.ServiceFullName} exception", e);
                return SettingsChangeResult.Fail(FailCode.ServiceNotResponding, new DisplayableValue<string>("Failed to set the value for Walk Away Lock."));
            }

            return SettingsChangeResult.Success();
        }

        /// <summary>
        /// Gets current status of Walk Away Lock
        /// </summary>
        /// <returns>Boolean value of Walk Away Lock option</returns>
        public bool GetIsEnabled()
        {
            _FeatureListener.Reset();

            var lockResponse = _FeatureEvents.GetOptions(_ClientCallBackLinkManager, SettingsWrapper.GetIntelFeatureType(SettingsWrapper.IntelFeatureType.LOCK));

            // The response may come from any of three client libraries. Anything else, null
            // included, is treated as disabled.
            if (!(lockResponse is HumanPresenceServiceClient.LockFeatures) && !(lockResponse is ContextSensingClient.LockFeatures) 
                && !(lockResponse is Intel.Cst.Client.LockFeatures))
            {
                return false;
            }

            // The three types share no common type here, so WALEnabled is bound at runtime.
            // The cast to object keeps string.Format statically bound.
            _Logger.Info(string.Format("{0} - WAL Enabled: {1}", Plugin<ProximitySensor>.Instance.PluginIdentity, (object)lockResponse.WALEnabled));
            return lockResponse.WALEnabled;
        }
    }
}
