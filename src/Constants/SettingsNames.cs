namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Constants
{
    /// <summary>
    /// Names of the plugin's settings as the settings requests carry them.
    /// </summary>
    internal static class SettingsNames
    {
        public const string ODScreenEffect = nameof(Settings.Settings.ODScreenEffect);
    }
}
