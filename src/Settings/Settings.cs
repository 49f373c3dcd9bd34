/*
 * Declares the proximity sensor plugin's settings as static typed config items on a
 * Config<Settings> subclass, plus string names for settings kept elsewhere. Each item is an
 * expression-bodied property, so every read calls Get again with a value, a SettingsMetadata
 * (description, listed string values, hidden flag) and usually a ConfigValidator. That validator
 * sends the proposed value to a SettingsHandler method. Onlooker items are hidden unless
 * IsADLPlatformWithVisionSensor holds, and the look-away network items unless
 * IsPlatformWithVisionSensor holds. Both flags come from PersistentSettings through the static
 * using.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Torritix.Asimov.Configuration;
using Torritix.Enterprise.Client.Framework.Configuration;
using Torritix.Enterprise.Client.Framework.Contract.ProximitySensor;
using Torritix.Enterprise.Client.Framework.Contract.Settings;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.WalkAwayMute;
using Torritix.Enterprise.Client.Framework.Settings;
using static Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Settings.PersistentSettings;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Settings
{
    /// <summary>
    /// The class holds only declarations and a trivial constructor, so it is left out of coverage
    /// measurement.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal sealed class Settings : Config<Settings>
    {
        /// <summary>
        /// Master switch, first value true. Its validator calls ValidateStateValue, a separate
        /// handler from the one the onlooker child settings share.
        /// </summary>
        public static ConfigItem<bool> State => Get(true, new SettingsMetadata("Enable / Disable all Presence Detection features", new[] { bool.TrueString, bool.FalseString }),
            new ConfigValidator<ConfigValue<bool>>(typeof(SuccessChangeResult), (value) => SettingsHandler.ValidateStateValue(value)));

        /// <summary>
        /// First value 0, and the listed values run from 0 to 120 in steps of 30, so 0 is offered
        /// here but not for ODSnoozeTimer below.
        /// </summary>
        public static ConfigItem<int> SnoozeTimer => Get(0, new SettingsMetadata("Configurable timer for snoozing Walk Away Lock", 
            new[] { "0", "30", "60",
            "90", "120" }), new ConfigValidator<ConfigValue<int>>(typeof(SuccessChangeResult), (value) => SettingsHandler.ValidateSnoozeValue(value)));

        /// <summary>
        /// First value 30, with 30, 60, 90 and 120 listed; no 0 entry. It shares
        /// ValidateODChildSettingChange with the other onlooker child settings.
        /// </summary>
        public static ConfigItem<int> ODSnoozeTimer => Get(30, new SettingsMetadata("Configurable timer for snoozing Onlooker Detection", 
            new[] { "30", "60",
            "90", "120" }, 
            hidden: !IsADLPlatformWithVisionSensor), new ConfigValidator<ConfigValue<int>>(typeof(SuccessChangeResult), (value) => SettingsHandler.ValidateODChildSettingChange(value)));

        /// <summary>
        /// The enum members are written with the namespace-qualified type because this property has
        /// the same name as the ODScreenEffect enum. The listed strings come from ToString on
        /// NoEffect, Darken and Blur.
        /// </summary>
        public static ConfigItem<ODScreenEffect> ODScreenEffect => Get(Contract.ProximitySensor.ODScreenEffect.NoEffect, 
            new SettingsMetadata("Applies specified screen effect to protect content", 
            new[] { Contract.ProximitySensor.ODScreenEffect.NoEffect.ToString(), Contract.ProximitySensor.ODScreenEffect.Darken.ToString(), 
                Contract.ProximitySensor.ODScreenEffect.Blur.ToString() }, hidden: !IsADLPlatformWithVisionSensor), new ConfigValidator<ConfigValue<ODScreenEffect>>(typeof(SuccessChangeResult), (value) => SettingsHandler.ValidateODChildSettingChange(value)));

        /// <summary>
        /// Shown only on the vision-sensor platform checked by IsADLPlatformWithVisionSensor; first
        /// value true.
        /// </summary>
        public static ConfigItem<bool> ODNotification => Get(true, new SettingsMetadata("Displays a message on the screen when an onlooker is detected", 
            new [] { bool.TrueString, bool.FalseString }, hidden: !IsADLPlatformWithVisionSensor), 
            new ConfigValidator<ConfigValue<bool>>(typeof(SuccessChangeResult), (value) => SettingsHandler.ValidateODChildSettingChange(value)));

        /// <summary>
        /// First value false, unlike the other onlooker booleans here, which start at true.
        /// </summary>
        public static ConfigItem<bool> ODPrompt => Get(false, new SettingsMetadata("Asks user before applying the specified screen effect", new[] { bool.TrueString, bool.FalseString }, hidden: !IsADLPlatformWithVisionSensor), 
            new ConfigValidator<ConfigValue<bool>>(typeof(SuccessChangeResult), (value) => SettingsHandler.ValidateODChildSettingChange(value)));

        /// <summary>
        /// Always hidden, has no listed values and no validator, so Get receives only the value 1
        /// and the metadata.
        /// </summary>
        public static ConfigItem<int> LADTelemetryTimerInDays => Get(1, new SettingsMetadata("This seeting is used to change the frequency of telemetry event for LAD", hidden: true));
        
        /// <summary>
        /// Always hidden and without a validator; listed values are the two boolean strings.
        /// </summary>
        public static ConfigItem<bool> LADTelemetryScreenDimmedState => Get(true, new SettingsMetadata("This seeting is used to toggle telemetry event for LAD", new[] { bool.TrueString, bool.FalseString }, hidden: true));

        /// <summary>
        /// Validated through the same onlooker child handler as the other OD settings.
        /// </summary>
        public static ConfigItem<bool> ODNotificationFrequent => Get(true, new SettingsMetadata("Notify me when frequent onlookers are detected and allow me to snooze if I'm collaborating in person", new[] { bool.TrueString, bool.FalseString }, hidden: !IsADLPlatformWithVisionSensor),
            new ConfigValidator<ConfigValue<bool>>(typeof(SuccessChangeResult), (value) => SettingsHandler.ValidateODChildSettingChange(value)));

        /// <summary>
        /// Uses ValidateNBCPSettingChange with the dependencies Network and OnlookerDetection.
        /// </summary>
        public static ConfigItem<bool> ODNetworkNotification => Get(true, new SettingsMetadata("Ask me if I want to pause or activate Onlooker Detection for different network connections", new[] { bool.TrueString, bool.FalseString }, hidden: !IsADLPlatformWithVisionSensor),
            new ConfigValidator<ConfigValue<bool>>(typeof(SuccessChangeResult), (value) => SettingsHandler.ValidateNBCPSettingChange(value, new List<SettingsHandler.DependencySettings> { SettingsHandler.DependencySettings.Network, SettingsHandler.DependencySettings.OnlookerDetection })));

        /// <summary>
        /// Its dependency list is the parent's list plus ODNetworkNotification, so the timing is
        /// checked against the notification setting it belongs to. Listed values come from the two
        /// NBCPNotificationMode names.
        /// </summary>
        public static ConfigItem<NBCPNotificationMode> ODNetworkNotificationTiming => Get(NBCPNotificationMode.OnConnection, 
            new SettingsMetadata("The user want to be notified for onlooker active setting on new network connection or connection changing",
            new[] { NBCPNotificationMode.OnConnection.ToString(), NBCPNotificationMode.OnConnectionChange.ToString() }, hidden: !IsADLPlatformWithVisionSensor), new ConfigValidator<ConfigValue<NBCPNotificationMode>>(
            typeof(SuccessChangeResult), (value) => SettingsHandler.ValidateNBCPSettingChange(value, new List<SettingsHandler.DependencySettings> { SettingsHandler.DependencySettings.Network, SettingsHandler.DependencySettings.OnlookerDetection, SettingsHandler.DependencySettings.ODNetworkNotification })));

        /// <summary>
        /// Mirrors ODNetworkNotification for look-away, but is gated by IsPlatformWithVisionSensor
        /// and depends on LookAwayDetect instead of OnlookerDetection.
        /// </summary>
        public static ConfigItem<bool> LADNetworkNotification => Get(true, new SettingsMetadata("Ask me if I want to pause or activate Look Away Dim for different network connections", new[] { bool.TrueString, bool.FalseString }, hidden: !IsPlatformWithVisionSensor),
            new ConfigValidator<ConfigValue<bool>>(typeof(SuccessChangeResult), (value) => SettingsHandler.ValidateNBCPSettingChange(value, new List<SettingsHandler.DependencySettings> { SettingsHandler.DependencySettings.Network, SettingsHandler.DependencySettings.LookAwayDetect })));

        /// <summary>
        /// Dependencies are Network, LookAwayDetect and LADNetworkNotification, matching the
        /// onlooker timing pattern.
        /// </summary>
        public static ConfigItem<NBCPNotificationMode> LADNetworkNotificationTiming => Get(NBCPNotificationMode.OnConnection, 
            new SettingsMetadata("The user want to be notified for onlooker active setting on new network connection or connection changeing",
            new[] { NBCPNotificationMode.OnConnection.ToString(), NBCPNotificationMode.OnConnectionChange.ToString() }, hidden: !IsPlatformWithVisionSensor), new ConfigValidator<ConfigValue<NBCPNotificationMode>>(
            typeof(SuccessChangeResult), (value) => SettingsHandler.ValidateNBCPSettingChange(value, new List<SettingsHandler.DependencySettings> { SettingsHandler.DependencySettings.Network, SettingsHandler.DependencySettings.LookAwayDetect, SettingsHandler.DependencySettings.LADNetworkNotification })));

        /// <summary>
        /// Hidden when WalkAwayMuteHandler.IsSupported is false; first value false.
        /// </summary>
        public static ConfigItem<bool> WalkAwayMute => Get(false, new SettingsMetadata("Enable / Disable WalkAwayMute", new[] { bool.TrueString, bool.FalseString }, hidden: !WalkAwayMuteHandler.IsSupported), 
            new ConfigValidator<ConfigValue<bool>>(typeof(SuccessChangeResult), (value) => SettingsHandler.ValidateWalkAwayMuteChange(value)));

        /// <summary>
        /// Always hidden and has no validator; first value false.
        /// </summary>
        public static ConfigItem<bool> ExternalSensorConnected => Get(false, new SettingsMetadata("The connection status of external sensor",
                        new[] { bool.TrueString, bool.FalseString }, hidden: true));

        /// <summary>
        /// Names of the proxy settings (ProxySettings), which the change handlers switch on with
        /// nameof alongside the static settings above.
        /// </summary>
        public const string WalkAwayLock = ProxySettings.WalkAwayLock;
        /// <summary>
        /// These first three take their values from ProxySettings, so their text can differ from
        /// the constant names.
        /// </summary>
        public const string WalkAwayLockTimer = ProxySettings.WalkAwayLockTimer;
        public const string EnableWithExternalMonitor = ProxySettings.EnableWithExternalMonitor;
        /// <summary>
        /// The rest are literals equal to their own names, so nameof(Settings.X) and the constant
        /// value give the same string.
        /// </summary>
        public const string WakeOnApproach = "WakeOnApproach";
        public const string KeepAlive = "KeepAlive";
        public const string CameraBasedDetection = "CameraBasedDetection";
        public const string LookAwayDetect = "LookAwayDetect";
        public const string OnlookerDetection = "OnlookerDetection";

        /// <summary>
        /// An explicit public parameterless constructor with no body. The class keeps no instance
        /// state, because every setting above is static.
        /// </summary>
        public Settings() { }
    }
}
