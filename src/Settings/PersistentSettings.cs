using System.Diagnostics.CodeAnalysis;
using Torritix.Asimov.Configuration;
using Torritix.Enterprise.Client.Framework.Configuration;
using Torritix.Enterprise.Client.Framework.Contract.ProximitySensor;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Settings
{
    /// <summary>
    /// The plugin's own state kept across runs. Built through Config&lt;PersistentSettings&gt;.Get
    /// like Settings, but none of these values is offered to the user: there is no metadata and no
    /// validator. ProximitySensor binds the class to its file with ConfigManager.Configure, so
    /// every value set here is written there and read back on the next start.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal sealed class PersistentSettings : Config<PersistentSettings>
    {
        /// <summary>
        /// Platform detected at start (SetPersistentSettings).
        /// </summary>
        public static ConfigValue<PlatformType> PlatformType
        {
            get => Get(Contract.ProximitySensor.PlatformType.NoSensor).Value;
            set => Get(Contract.ProximitySensor.PlatformType.NoSensor).Value = value;
        }

        /// <summary>
        /// Internal sensor detected at start.
        /// </summary>
        public static ConfigValue<SensorType> InternalSensorType
        {
            get => Get(SensorType.None).Value;
            set => Get(SensorType.None).Value = value;
        }

        /// <summary>
        /// Type of the connected external sensor, None without one.
        /// </summary>
        public static ConfigValue<SensorType> ExternalSensorType
        {
            get => Get(SensorType.None).Value;
            set => Get(SensorType.None).Value = value;
        }

        /// <summary>
        /// Sensing service bound for the platform.
        /// </summary>
        public static ConfigValue<ServiceType> ServiceType
        {
            get => Get(default(ServiceType)).Value;
            set => Get(default(ServiceType)).Value = value;
        }

        /// <summary>
        /// Which sensors the plugin works on: internal, external, both or none.
        /// </summary>
        public static ConfigValue<SensorCategory> SensoryCategory
        {
            get => Get(SensorCategory.None).Value;
            set => Get(SensorCategory.None).Value = value;
        }

        /// <summary>
        /// True on ADL with a sensor other than ToF; shows the onlooker settings.
        /// </summary>
        public static ConfigValue<bool> IsADLPlatformWithVisionSensor
        {
            get => Get(false).Value;
            set => Get(false).Value = value;
        }

        /// <summary>
        /// True once a vision sensor was found; shows the look-away-dim network settings.
        /// </summary>
        public static ConfigValue<bool> IsPlatformWithVisionSensor
        {
            get => Get(false).Value;
            set => Get(false).Value = value;
        }

        /// <summary>
        /// True until the first activation has written the default user settings.
        /// </summary>
        public static ConfigValue<bool> IsFirstLaunch
        {
            get => Get(true).Value;
            set => Get(true).Value = value;
        }

        /// <summary>
        /// True once the one-time privacy upgrade step ran.
        /// </summary>
        public static ConfigValue<bool> IsPrivacyEnabledUpdated
        {
            get => Get(false).Value;
            set => Get(false).Value = value;
        }

        /// <summary>
        /// True once the version-3 adaptive-dimming defaults were applied.
        /// </summary>
        public static ConfigValue<bool> IsAppliationUpgradedToVersion3
        {
            get => Get(false).Value;
            set => Get(false).Value = value;
        }

        /// <summary>
        /// True once the version-4.1 upgrade step ran.
        /// </summary>
        public static ConfigValue<bool> IsApplicationUpgradedToVersion4_1
        {
            get => Get(false).Value;
            set => Get(false).Value = value;
        }

        /// <summary>
        /// Privacy setting saved when the plugin State is turned off, restored when it is turned on.
        /// </summary>
        public static ConfigValue<SettingsValueType> PrivacyEnabled
        {
            get => Get(SettingsValueType.NotSet).Value;
            set => Get(SettingsValueType.NotSet).Value = value;
        }

        /// <summary>
        /// Privacy value kept for the upgrade step and for the switch to an external sensor.
        /// </summary>
        public static ConfigValue<bool> PrivacyEnabledCache
        {
            get => Get(true).Value;
            set => Get(true).Value = value;
        }

        /// <summary>
        /// Privacy value saved while an external sensor takes over; NotSet when none is saved.
        /// </summary>
        public static ConfigValue<SettingsValueType> PrivacyEnabledUserselection
        {
            get => Get(SettingsValueType.NotSet).Value;
            set => Get(SettingsValueType.NotSet).Value = value;
        }

        /// <summary>
        /// State chosen by the user on a machine without internal sensor; NotSet when never chosen.
        /// </summary>
        public static ConfigValue<SettingsValueType> PluginStateUserselection
        {
            get => Get(SettingsValueType.NotSet).Value;
            set => Get(SettingsValueType.NotSet).Value = value;
        }

        /// <summary>
        /// True only while the application itself writes State.
        /// </summary>
        public static ConfigValue<bool> IsStateSetThroughApplication
        {
            get => Get(false).Value;
            set => Get(false).Value = value;
        }

        /// <summary>
        /// Onlooker detection as the user chose it (snoozes and pauses aside).
        /// </summary>
        public static ConfigValue<bool> IsOnlookerEnabledByUser
        {
            get => Get(false).Value;
            set => Get(false).Value = value;
        }

        /// <summary>
        /// Onlooker choice saved while an external sensor takes over; NotSet when none is saved.
        /// </summary>
        public static ConfigValue<SettingsValueType> OnLookerUserselection
        {
            get => Get(SettingsValueType.NotSet).Value;
            set => Get(SettingsValueType.NotSet).Value = value;
        }

        /// <summary>
        /// Look-away dim as the user chose it (pauses aside).
        /// </summary>
        public static ConfigValue<bool> IsAdaptiveDimmingEnabledByUser
        {
            get => Get(false).Value;
            set => Get(false).Value = value;
        }

        /// <summary>
        /// Look-away-dim choice saved while an external sensor takes over; NotSet when none is saved.
        /// </summary>
        public static ConfigValue<SettingsValueType> AdaptiveDimmingUserselection
        {
            get => Get(SettingsValueType.NotSet).Value;
            set => Get(SettingsValueType.NotSet).Value = value;
        }

        /// <summary>
        /// True while an onlooker detection snooze runs.
        /// </summary>
        public static ConfigValue<bool> IsODSnoozeActive
        {
            get => Get(false).Value;
            set => Get(false).Value = value;
        }

        /// <summary>
        /// True when the plugin itself turned the privacy safe screen on.
        /// </summary>
        public static ConfigValue<bool> IsODNotificationThroughPlugin
        {
            get => Get(false).Value;
            set => Get(false).Value = value;
        }

        /// <summary>
        /// True when the safe screen was on before the plugin changed it.
        /// </summary>
        public static ConfigValue<bool> IsSafeScreenEnabledPreviously
        {
            get => Get(false).Value;
            set => Get(false).Value = value;
        }

        /// <summary>
        /// Per-network onlooker detection choices, as the XML ProximitySensor writes
        /// (&lt;settings&gt;&lt;net id="..."&gt;true&lt;/net&gt;&lt;/settings&gt;); none at first.
        /// </summary>
        public static ConfigValue<string> OnlookerNBCPActiveSettings
        {
            get => Get("<settings />").Value;
            set => Get("<settings />").Value = value;
        }

        /// <summary>
        /// Per-network look-away-dim choices, in the same XML; none at first.
        /// </summary>
        public static ConfigValue<string> AdaptiveDimmingNBCPActiveSettings
        {
            get => Get("<settings />").Value;
            set => Get("<settings />").Value = value;
        }

        /// <summary>
        /// User's EnableWithExternalMonitor value, kept while the setting is forced read-only.
        /// </summary>
        public static ConfigValue<bool> EnableWithExternalMonitorValue
        {
            get => Get(true).Value;
            set => Get(true).Value = value;
        }

        /// <summary>
        /// External-monitor toasts shown so far (at most three).
        /// </summary>
        public static ConfigValue<int> ExtMonitorConnectedCounter
        {
            get => Get(0).Value;
            set => Get(0).Value = value;
        }

        /// <summary>
        /// Times an external sensor was connected (toasts stop after three).
        /// </summary>
        public static ConfigValue<int> ExternalSensorConnectionCount
        {
            get => Get(0).Value;
            set => Get(0).Value = value;
        }

        /// <summary>
        /// True while the external ToF sensor is enabled.
        /// </summary>
        public static ConfigValue<bool> IsExternalSensorActive
        {
            get => Get(false).Value;
            set => Get(false).Value = value;
        }

        /// <summary>
        /// Walk-away lock events received from the service.
        /// </summary>
        public static ConfigValue<int> WALEventCount
        {
            get => Get(0).Value;
            set => Get(0).Value = value;
        }

        /// <summary>
        /// Wake-on-approach toasts shown so far.
        /// </summary>
        public static ConfigValue<int> WOAEventCount
        {
            get => Get(0).Value;
            set => Get(0).Value = value;
        }

        /// <summary>
        /// True until the first wake-on-approach toast was shown.
        /// </summary>
        public static ConfigValue<bool> IsFirstToast
        {
            get => Get(true).Value;
            set => Get(true).Value = value;
        }

        /// <summary>
        /// True once the user completed onboarding in the application.
        /// </summary>
        public static ConfigValue<bool> OnboardingCompletionStatus
        {
            get => Get(false).Value;
            set => Get(false).Value = value;
        }

        /// <summary>
        /// Time of the last look-away-dim record (sortable date and time); the telemetry report's date.
        /// </summary>
        public static ConfigValue<string> LADScreenDimmedLastTimeStamp
        {
            get => Get(string.Empty).Value;
            set => Get(string.Empty).Value = value;
        }

        /// <summary>
        /// Minutes the screen was dimmed by look-away dim since the last report.
        /// </summary>
        public static ConfigValue<int> LADScreenDimmedMinutes
        {
            get => Get(0).Value;
            set => Get(0).Value = value;
        }

        public PersistentSettings() { }
    }
}
