using System;
using System.Threading.Tasks;
using Torritix.Asimov.Logger;
using Torritix.Enterprise.Client.Framework.Contract;
using Torritix.Enterprise.Client.Framework.Contract.Settings;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Container;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Library;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.FeatureSettings
{
    /// <summary>
    /// Get/set of one on/off option of one feature on the global scope: what the Wake On Approach,
    /// Keep Alive, Adaptive Dimming, Onlooker Detection and application (privacy) settings have in
    /// common. The options are read straight from the link, since the third library's
    /// FeatureEvents reads only the lock and wake generation of features; Wake On Approach reads
    /// through FeatureEvents as LockSettings does.
    /// </summary>
    public abstract class FeatureEnabledSettings
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(FeatureEnabledSettings));

        /// <summary>
        /// Members on these fields are bound at runtime, as in LockSettings.
        /// </summary>
        private readonly dynamic _FeatureListener;
        private readonly dynamic _ClientCallBackLinkManager;

        private readonly SettingsWrapper.IntelFeatureType _FeatureType;
        private readonly SettingsWrapper.IntelFeatureProperty _Property;
        private readonly string _FeatureName;

        /// <param name="featureCallback">FeatureListener callback object to subscribe for and get callbacks informations</param>
        /// <param name="clientBackendLinkManager">ClientBackendLinkManager object reference to get and set values</param>
        /// <param name="featureType">The feature whose options are read and written</param>
        /// <param name="property">The on/off option of the feature</param>
        /// <param name="featureName">The feature's name in messages and the log</param>
        protected FeatureEnabledSettings(Object featureCallback, Object clientBackendLinkManager,
            SettingsWrapper.IntelFeatureType featureType, SettingsWrapper.IntelFeatureProperty property, string featureName)
        {
            _FeatureListener = featureCallback;
            _ClientCallBackLinkManager = clientBackendLinkManager;
            _FeatureType = featureType;
            _Property = property;
            _FeatureName = featureName;
        }

        /// <summary>
        /// The on/off option of the feature's options object, or null for anything else (null
        /// included), which reads as off.
        /// </summary>
        protected abstract bool? ReadEnabled(object options);

        /// <summary>
        /// Turns the option on or off; nothing is sent when it already has the value.
        /// </summary>
        /// <param name="value">Boolean value to enable or disable the option</param>
        /// <param name="action">The word for the change in the log, e.g. "Enabling"</param>
        protected Result SetEnabled(bool value, string action)
        {
            try
            {
                if (!Settings.Settings.State.Value)
                {
                    return SettingsChangeResult.Fail(FailCode.ServiceUnavailable);
                }

                if (GetEnabled() != value)
                {
                    Task task = _ClientCallBackLinkManager.SetOptionByFeature(
                        SettingsWrapper.GetIntelFeatureType(_FeatureType),
                        SettingsWrapper.GetIntelFeatureProperty(_Property),
                        value, SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL));

                    if (task.Status == TaskStatus.Faulted || task.Status == TaskStatus.Canceled)
                    {
                        return SettingsChangeResult.Fail(FailCode.Exception, new DisplayableValue<string>($"Failed to set the value for {_FeatureName}."));
                    }

                    task.Wait();

                    if (task.Status == TaskStatus.RanToCompletion)
                    {
                        _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - {action} {_FeatureName} succeeded.");
                    }
                    else
                    {
                        _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - {action} {_FeatureName} failed.");
                        return SettingsChangeResult.Fail(FailCode.Exception, new DisplayableValue<string>($"Failed to set the value for {_FeatureName}."));
                    }
                }
            }
            catch (Exception e)
            {
                _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - {action} {_FeatureName} failed due to {Plugin<ProximitySensor>.Instance.ServiceFullName} exception", e);
                return SettingsChangeResult.Fail(FailCode.ServiceNotResponding, new DisplayableValue<string>($"Failed to set the value for {_FeatureName}."));
            }

            return SettingsChangeResult.Success();
        }

        /// <summary>
        /// Gets the current value of the option; false when the service is stopped, the bound
        /// library lacks the feature or the read fails.
        /// </summary>
        protected bool GetEnabled()
        {
            _FeatureListener.Reset();
            bool? enabled = ReadEnabled(GetOptions());
            _Logger.Info(string.Format("{0} - {1} Enabled: {2}", Plugin<ProximitySensor>.Instance.PluginIdentity, _FeatureName, enabled));
            return enabled ?? false;
        }

        /// <summary>
        /// Reads the feature's global options object; null when the service is stopped or the
        /// read fails.
        /// </summary>
        protected virtual object GetOptions()
        {
            try
            {
                if (!ProximitySensorConfiguration.WindowsServiceManager.IsServiceRunning())
                {
                    return null;
                }

                var task = _ClientCallBackLinkManager.GetOptionsByFeature(
                    SettingsWrapper.GetIntelFeatureType(_FeatureType),
                    SettingsWrapper.GetIntelSettingAccessType(SettingsWrapper.IntelSettingsAccessType.GLOBAL));
                if (task.Status == TaskStatus.Faulted || task.Status == TaskStatus.Canceled)
                {
                    return null;
                }

                task.Wait();
                return task.Result;
            }
            catch (Exception e)
            {
                _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Reading {_FeatureName} options failed.", e);
                return null;
            }
        }
    }
}
