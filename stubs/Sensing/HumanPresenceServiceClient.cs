// Stand-in for HumanPresenceServiceClient, the first generation's client library of the sensing
// service (the InstantgoService Windows service): a thin face on the sensing service stand-in
// (Stubs.Sensing.SensingService) with the names its callers in the plugin use.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Stubs.Sensing;

namespace HumanPresenceServiceClient
{
    public enum FeatureType
    {
        LockOnLeave,
        WakeOnApproach,
        NoLockOnPresence,
        Application,
    }

    public enum FeatureProperty
    {
        FeatureEnabled,
        EnableWithExtMonitor,
        LockAfterDimInterval,
        PreDimInterval,
        NotPresentDimTarget,
        DimmingInterval,
        WaitInterval,
        ValidLidModeList,
        ValidHingeAngleRangeList,
        EnableAudioMode,
        WakeOnLowBattery,
        LowBatteryRemainingMinutesLimit,
        EnableOnBattery,
        AppName,
        MonitorApp,
        LaunchOnUserLogIn,
        EnabledEvents,
        PrivacyEnabled,
    }

    public enum SettingsAccessType
    {
        Global,
        Local,
    }

    public enum ResponseType
    {
        Enabled,
        Disabled,
    }

    public enum EventType
    {
        DisplayConnected,
        WalEvent,
        WoaEvent,
    }

    public enum ErrorType
    {
        ServiceUnavailable,
        InvalidArgument,
    }

    public class Error
    {
        public Error(ErrorType errorType, string description)
        {
            ErrorType = errorType;
            Description = description;
        }

        public ErrorType ErrorType { get; }

        public string Description { get; }
    }

    public class ErrorException : Exception
    {
        public ErrorException(ErrorType errorType, string message) : base(message)
        {
            this.errorType = errorType;
        }

        public ErrorType errorType { get; }
    }

    public interface IFeatureCallback
    {
        void OnSuccess(FeatureType featureType, ResponseType responseType);

        void OnEvent(FeatureType featureType, EventType eventType, object eventPayload);

        void OnError(FeatureType featureType, Error state);
    }

    public abstract class FeatureSetting : SensingOptions
    {
    }

    public class LockFeatures : FeatureSetting
    {
        [SensingOption("FeatureEnabled")]
        public bool WALEnabled { get; set; }
        [SensingOption("EnableWithExtMonitor")]
        public bool EnableLockWithExternalMonitor { get; set; }
        public int LockAfterDimInterval { get; set; } = 5000;
        public int PreDimInterval { get; set; } = 30000;
        public int NotPresentDimTarget { get; set; }
        public int DimmingInterval { get; set; }
        public int WaitInterval { get; set; }
        public List<string> ValidLidModeList { get; set; } = new List<string>();
        public List<string> ValidHingeAngleRangeList { get; set; } = new List<string>();
        public bool EnableAudioMode { get; set; }
    }

    public class WakeFeatures : FeatureSetting
    {
        [SensingOption("FeatureEnabled")]
        public bool WOAEnabled { get; set; }
        [SensingOption("EnableWithExtMonitor")]
        public bool EnableWakeWithExternalMonitor { get; set; }
        public bool WakeOnLowBattery { get; set; }
        public int LowBatteryRemainingMinutesLimit { get; set; }
        public List<string> ValidLidModeList { get; set; } = new List<string>();
        public List<string> ValidHingeAngleRangeList { get; set; } = new List<string>();
    }

    public class NoLockOnPresenceFeatures : FeatureSetting
    {
        [SensingOption("FeatureEnabled")]
        public bool NLoPEnabled { get; set; }
        public int WaitInterval { get; set; }
        public int LowBatteryRemainingMinutesLimit { get; set; }
        public bool EnableOnBattery { get; set; }
    }

    public class ApplicationFeatures : FeatureSetting, IEnabledEvents
    {
        public string AppName { get; set; } = string.Empty;
        public bool MonitorApp { get; set; }
        public bool LaunchOnUserLogIn { get; set; }
        public List<string> EnabledEvents { get; set; } = new List<string>();
        public bool PrivacyEnabled { get; set; }
    }

    /// <summary>A link of the application to the service; the callback gets responses, events and errors.</summary>
    public class ClientBackendLink : SensingLink<FeatureType, FeatureProperty, SettingsAccessType, FeatureSetting>
    {
        private readonly IFeatureCallback _Callback;

        public ClientBackendLink(IFeatureCallback applicationCallback) : base("IUAS", "InstantgoService")
        {
            _Callback = applicationCallback;
            Open();
        }

        public Task<FeatureSetting> GetOptions(FeatureType featureType, SettingsAccessType settingsAccessType)
        {
            return ReadOptions(featureType, settingsAccessType);
        }

        /// <summary>Reads the global options.</summary>
        public Task<FeatureSetting> GetOptions(FeatureType featureType)
        {
            return ReadOptions(featureType, SettingsAccessType.Global);
        }

        protected Task SetOption(FeatureType featureType, FeatureProperty property, object propertyValue, SettingsAccessType settingsAccessType)
        {
            return WriteOption(featureType, property, propertyValue, settingsAccessType);
        }

        protected void Enable(FeatureType featureType)
        {
            SetFeature(featureType, true);
        }

        protected void Disable(FeatureType featureType)
        {
            SetFeature(featureType, false);
        }

        protected override string FeatureOf(FeatureType feature)
        {
            switch (feature)
            {
                case FeatureType.LockOnLeave: return "Lock";
                case FeatureType.WakeOnApproach: return "Wake";
                case FeatureType.NoLockOnPresence: return "NoLockOnPresence";
                case FeatureType.Application: return "Application";
                default: return null;
            }
        }

        protected override FeatureType FeatureFor(string feature)
        {
            switch (feature)
            {
                case "Lock": return FeatureType.LockOnLeave;
                case "Wake": return FeatureType.WakeOnApproach;
                case "NoLockOnPresence": return FeatureType.NoLockOnPresence;
                default: return FeatureType.Application;
            }
        }

        protected override SensingScope ScopeOf(SettingsAccessType access)
        {
            return access == SettingsAccessType.Local ? SensingScope.Local : SensingScope.Global;
        }

        public override SensingOptions Create(string feature)
        {
            switch (feature)
            {
                case "Lock": return new LockFeatures();
                case "Wake": return new WakeFeatures();
                case "NoLockOnPresence": return new NoLockOnPresenceFeatures();
                case "Application": return new ApplicationFeatures();
                default: return null;
            }
        }

        public override bool DeliverEvent(string name)
        {
            switch (name)
            {
                case "wal":
                    _Callback.OnEvent(FeatureType.LockOnLeave, EventType.WalEvent, null);
                    return true;
                case "woa":
                    _Callback.OnEvent(FeatureType.WakeOnApproach, EventType.WoaEvent, null);
                    return true;
                case "display":
                    _Callback.OnEvent(FeatureType.Application, EventType.DisplayConnected, null);
                    return true;
                default:
                    return false;
            }
        }

        private static ErrorType? ErrorOf(string kind)
        {
            if (Enum.TryParse(kind, true, out ErrorType errorType))
            {
                return errorType;
            }
            return null;
        }

        protected override bool ReportError(FeatureType feature, string kind, string description)
        {
            ErrorType? errorType = ErrorOf(kind);
            if (errorType == null)
            {
                return false;
            }
            _Callback.OnError(feature, new Error(errorType.Value, description));
            return true;
        }

        protected override Exception ErrorFor(string kind, string description)
        {
            return new ErrorException(ErrorOf(kind) ?? ErrorType.InvalidArgument, description);
        }

        protected override void ReportSuccess(FeatureType feature, bool enabled)
        {
            _Callback.OnSuccess(feature, enabled ? ResponseType.Enabled : ResponseType.Disabled);
        }
    }
}
