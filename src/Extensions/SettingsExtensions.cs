using System;
using Torritix.Asimov.Logger;
using Torritix.Enterprise.Client.Framework.Contract;
using Torritix.Enterprise.Client.Framework.Contract.Settings;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Extensions
{
    /// <summary>
    /// Reads and writes a setting of any plugin by its full name (e.g. "INetwork.State" or
    /// "IPrivacy.SafeScreen") through the framework's settings router, the way another plugin or
    /// the GUI would.
    /// </summary>
    internal static class SettingsExtensions
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(SettingsExtensions));

        /// <summary>
        /// Returns the setting's value as text, or null when the router has no such setting or the
        /// request fails.
        /// </summary>
        internal static string GetSetting(string settingName)
        {
            try
            {
                object value = Plugin<ProximitySensor>.Instance.CommandRouter.Get<ISettings>().GetValue((SettingsName)settingName);
                _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Setting {settingName} read as {value}.");
                return value?.ToString();
            }
            catch (Exception ex)
            {
                _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Exception occurred while reading the setting {settingName}.", ex);
                return null;
            }
        }

        /// <summary>
        /// Asks the owner of the setting to change it and returns its result; a request that
        /// cannot be made is returned as a failure.
        /// </summary>
        internal static Result SetSetting(string settingName, object value)
        {
            try
            {
                Result result = Plugin<ProximitySensor>.Instance.CommandRouter.Get<ISettings>().SetValue((SettingsName)settingName, value);
                _Logger.Info($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Setting {settingName} to {value} returned {result}.");
                return result;
            }
            catch (Exception ex)
            {
                _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Exception occurred while setting {settingName} to {value}.", ex);
                return SettingsChangeResult.Fail(FailCode.Failed, new DisplayableValue<string>($"The setting {settingName} could not be changed: {ex.Message}"));
            }
        }
    }
}
