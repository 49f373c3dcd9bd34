/*
 * Reads and writes plugin setting values and metadata in the plugin's settings store, retrying
 * store calls that throw. All four methods share one per-thread counter: each sets it to 10,
 * sleeps one second and tries again after each thrown call while it is above zero, and clears it
 * to 0 once the store call returns, so later errors in that pass are not retried. When every call
 * throws, a method logs an error and returns default(T), false or null rather than throwing.
 */
using Torritix.Asimov.Logger;
using Torritix.Enterprise.Client.Framework.Contract;
using Torritix.Enterprise.Client.Framework.Contract.Settings;
using System;
using System.Threading;


namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Settings
{
    /// <summary>
    /// Manages getting and setting plugin settings
    /// </summary>
    internal static class SettingsManager
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(SettingsManager));

        /// <summary>
        /// setting retry count to retry if GetSettings call fails. Each thread has its own count.
        /// </summary>
        [ThreadStatic]
        private static int _RetryCount;

        /// <summary>
        /// Gets a setting value from the plugin settings.
        /// </summary>
        /// <typeparam name="T">The data type of the desired value.</typeparam>
        /// <param name="settingName">The name of the desired value.</param>
        /// <returns>The desired setting.</returns>
        internal static T GetSettingValue<T>(string settingName)
        {
            // The retry counter is per thread; each method sets it back to 10 on entry.
            _RetryCount = 10;
            // Worked count: failures with the counter at 10 through 1 each take the continue,
            // which jumps to the while test, so 10 becomes 9 and so on; the call made with the
            // counter at 0 fails into the error log, the test 0 > 0 is false and the loop exits,
            // giving 11 calls and 10 one-second sleeps.
            do
            {
                try
                {
                    object value = Plugin<ProximitySensor>.Instance.PluginSettings.GetValue(settingName);
                    // Cleared before the cast so that a conversion failure, such as a value that
                    // cannot become T, is logged at once and yields default(T) rather than being
                    // retried.
                    _RetryCount = 0;
                    return (T)Convert.ChangeType(value, typeof(T));
                }
                catch (Exception ex)
                {
                    if (_RetryCount > 0)
                    {
                        // The logged number runs from 0 on the first failure to 9 on the last
                        // retried one.
                        _Logger.Debug($"{10 - _RetryCount} Retry to GetSettingValue {settingName}");
                        Thread.Sleep(1000);
                        continue;
                    }
                    _Logger.Error(("Some error occurred while attempting to get a setting value.", ex));
                }
            } while (_RetryCount-- > 0);
            // Reached only after the final attempt failed, so a failed read and a stored default
            // value look the same to the caller.
            return default(T);
        }

        /// <summary>
        /// Sets the setting value.
        /// </summary>
        /// <typeparam name="T">The type of the new value.</typeparam>
        /// <param name="settingName">Name of the setting.</param>
        /// <param name="value">The new value of the setting.</param>
        internal static bool SetSetting<T>(string settingName, T value)
        {
            _RetryCount = 10;
            do
            {
                try
                {
                    Result result = Plugin<ProximitySensor>.Instance.PluginSettings.SetValue(settingName, value);
                    // Only a thrown SetValue is retried: once a result comes back the counter is
                    // 0, so a failed or cancelled result is logged, the while test ends the loop
                    // and false is returned.
                    _RetryCount = 0;
                    if (SettingsChangeResultEx.IsSucceeded(result))
                    {
                        _Logger.Info($"Attempt to set value {value} for {settingName} is successful.");
                        return true;
                    }
                    if (SettingsChangeResultEx.IsFailed(result, out var error))
                    {
                        _Logger.Error(("Some error occurred while attempting to set the value.", error));
                    }
                    else if (SettingsChangeResultEx.IsCancelled(result))
                    {
                        _Logger.Info($"Attempt to set value {value} for {settingName} is cancelled.");
                    }
                }
                catch (Exception ex)
                {
                    if (_RetryCount > 0)
                    {
                        _Logger.Debug($"{10 - _RetryCount} Retry to SetValue {settingName}");
                        Thread.Sleep(1000);
                        continue;
                    }
                    _Logger.Error(("Some error occurred while attempting to set a setting value.", ex));
                }
            } while (_RetryCount-- > 0);
            return false;
        }

        /// <summary>
        /// Gets the setting meta data.
        /// </summary>
        /// <param name="settingName">Name of the setting.</param>
        /// <returns></returns>
        internal static SettingsItemMetadata GetSettingsMetaData(string settingName)
        {
            _RetryCount = 10;
            do
            {
                try
                {
                    // A missing item gives null through the null-conditional access and is
                    // returned without retry, the same null returned after every attempt throws.
                    SettingsItemMetadata metadata = Plugin<ProximitySensor>.Instance.PluginSettings.GetItem(settingName)?.Metadata;
                    _RetryCount = 0;
                    return metadata;
                }
                catch (Exception ex)
                {
                    if (_RetryCount > 0)
                    {
                        _Logger.Debug($"{10 - _RetryCount} Retry to GetSettingsMetaData {settingName}");
                        Thread.Sleep(1000);
                        continue;
                    }
                    _Logger.Error(("Some error occurred while attempting to get meta data for a setting value.", ex));
                }
            } while (_RetryCount-- > 0);
            return null;
        }

        /// <summary>
        /// Sets the meta data value.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value">The value.</param>
        internal static bool SetMetaData<T>(string settingName, T value)
        {
            _RetryCount = 10;
            do
            {
                try
                {
                    // The conversion to the base metadata type runs before the counter is cleared,
                    // so a value it cannot convert throws and is retried like a store failure,
                    // eleven calls in all.
                    Result result = Plugin<ProximitySensor>.Instance.PluginSettings.SetMetadata(settingName,
                                    (SettingsBaseItemMetadata)Convert.ChangeType(value, typeof(SettingsBaseItemMetadata)));
                    _RetryCount = 0;
                    if (SettingsChangeResultEx.IsSucceeded(result))
                    {
                        _Logger.Info($"Attempt to set the meta data value {value} for {settingName} is successful.");
                        return true;
                    }
                    if (SettingsChangeResultEx.IsFailed(result, out var error))
                    {
                        _Logger.Error(("Some error occurred while attempting to set the meta data value.", error));
                    }
                    else if (SettingsChangeResultEx.IsCancelled(result))
                    {
                        _Logger.Info($"Attempt to set meta data value {value} for {settingName} is cancelled.");
                    }
                }
                catch (Exception ex)
                {
                    if (_RetryCount > 0)
                    {
                        _Logger.Debug($"{10 - _RetryCount} Retry to SetMetaData {settingName}");
                        Thread.Sleep(1000);
                        continue;
                    }
                    _Logger.Error(("Some error occurred while attempting to set meta data for a setting value.", ex));
                }
            } while (_RetryCount-- > 0);
            return false;
        }
    }
}
