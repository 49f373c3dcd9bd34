// Stand-in for Intel.Cst.Client, the third generation's client library of the sensing service
// (the IntelCstService Windows service): a thin face on the sensing service stand-in
// (Stubs.Sensing.SensingService) with the names its callers in the plugin use.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Stubs.Sensing;

namespace Intel.Cst.Client
{
    public enum FeatureType
    {
        Presence,
        LockOnLeaveEx,
        WakeOnApproachEx,
        SleepOnLeave,
        DisableVisualFeedback,
        DetectSensorObstruction,
        NoLockOnPresence,
        AdaptiveDimming,
        OnlookerDetection,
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
        WakeOnLowBattery,
        LowBatteryRemainingMinutesLimit,
        EnableOnBattery,
        LowBatteryRemainingPercentageLimit,
        ExternalMonitor,
        EnableAdaptiveDimmingWithExternalMonitor,
        NotPresentDimWaitTime,
        MispredictionFaceDetection,
        MispredictionTimeWindow,
        Misprediction1DimWaitTime,
        Misprediction2DimWaitTime,
        Misprediction3DimWaitTime,
        Misprediction4DimWaitTime,
        DisengagedDimmingInterval,
        DisengagedDimTarget,
        DisengagedDimWaitTime,
        EnableOnlookerDetectionWithExternalMonitor,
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
        /// <summary>The settings in effect: the stand-in answers them from the global scope.</summary>
        Default,
    }

    public enum ResponseType
    {
        Enable,
        Disable,
    }

    public enum EventType
    {
        ExternalMonitor,
        WalkAwayLock,
        WakeOnApproach,
        ScreenDimmed,
        ScreenUndimmed,
        OnlookerDetected,
        FrequentOnlookerDetected,
        OnlookerLeft,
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
            ErrorType = errorType;
        }

        public ErrorType ErrorType { get; }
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
        [SensingOption("EnableWithExtMonitor")]
        public bool EnableNoLockOnPresenceWithExternalMonitor { get; set; }
        public int LowBatteryRemainingPercentageLimit { get; set; }
    }

    public class OnlookerDetectionFeatures : FeatureSetting
    {
        [SensingOption("FeatureEnabled")]
        public bool OnlookerDetectionEnabled { get; set; }
        public bool EnableOnlookerDetectionWithExternalMonitor { get; set; }
    }

    public class AdaptiveDimmingFeatures : FeatureSetting
    {
        [SensingOption("FeatureEnabled")]
        public bool AdaptiveDimmingEnabled { get; set; }
        public bool ExternalMonitor { get; set; }
        public bool EnableAdaptiveDimmingWithExternalMonitor { get; set; }
        public int NotPresentDimWaitTime { get; set; }
        public bool MispredictionFaceDetection { get; set; }
        public int MispredictionTimeWindow { get; set; }
        public int Misprediction1DimWaitTime { get; set; }
        public int Misprediction2DimWaitTime { get; set; }
        public int Misprediction3DimWaitTime { get; set; }
        public int Misprediction4DimWaitTime { get; set; }
        public int DisengagedDimmingInterval { get; set; }
        public int DisengagedDimTarget { get; set; }
        public int DisengagedDimWaitTime { get; set; }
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

        /// <param name="context">Not used by the stand-in; the plugin passes null.</param>
        public ClientBackendLink(IFeatureCallback applicationCallback, object context) : base("ICST", "IntelCstService")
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
                case FeatureType.LockOnLeaveEx: return "Lock";
                case FeatureType.WakeOnApproachEx: return "Wake";
                case FeatureType.NoLockOnPresence: return "NoLockOnPresence";
                case FeatureType.AdaptiveDimming: return "AdaptiveDimming";
                case FeatureType.OnlookerDetection: return "Onlooker";
                case FeatureType.Application: return "Application";
                default: return null;
            }
        }

        protected override FeatureType FeatureFor(string feature)
        {
            switch (feature)
            {
                case "Lock": return FeatureType.LockOnLeaveEx;
                case "Wake": return FeatureType.WakeOnApproachEx;
                case "NoLockOnPresence": return FeatureType.NoLockOnPresence;
                case "AdaptiveDimming": return FeatureType.AdaptiveDimming;
                case "Onlooker": return FeatureType.OnlookerDetection;
                default: return FeatureType.Application;
            }
        }

        protected override SensingScope ScopeOf(SettingsAccessType access)
        {
            // Default (the settings in effect) is answered from the global scope, where the
            // application writes its settings.
            return access == SettingsAccessType.Local ? SensingScope.Local : SensingScope.Global;
        }

        public override SensingOptions Create(string feature)
        {
            switch (feature)
            {
                case "Lock": return new LockFeatures();
                case "Wake": return new WakeFeatures();
                case "NoLockOnPresence": return new NoLockOnPresenceFeatures();
                case "AdaptiveDimming": return new AdaptiveDimmingFeatures();
                case "Onlooker": return new OnlookerDetectionFeatures();
                case "Application": return new ApplicationFeatures();
                default: return null;
            }
        }

        public override bool DeliverEvent(string name)
        {
            switch (name)
            {
                case "wal":
                    _Callback.OnEvent(FeatureType.LockOnLeaveEx, EventType.WalkAwayLock, null);
                    return true;
                case "woa":
                    _Callback.OnEvent(FeatureType.WakeOnApproachEx, EventType.WakeOnApproach, null);
                    return true;
                case "display":
                    _Callback.OnEvent(FeatureType.Application, EventType.ExternalMonitor, null);
                    return true;
                case "dimmed":
                    _Callback.OnEvent(FeatureType.AdaptiveDimming, EventType.ScreenDimmed, null);
                    return true;
                case "undimmed":
                    _Callback.OnEvent(FeatureType.AdaptiveDimming, EventType.ScreenUndimmed, null);
                    return true;
                case "onlooker":
                    _Callback.OnEvent(FeatureType.OnlookerDetection, EventType.OnlookerDetected, null);
                    return true;
                case "onlooker-frequent":
                    _Callback.OnEvent(FeatureType.OnlookerDetection, EventType.FrequentOnlookerDetected, null);
                    return true;
                case "onlooker-left":
                    _Callback.OnEvent(FeatureType.OnlookerDetection, EventType.OnlookerLeft, null);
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
            _Callback.OnSuccess(feature, enabled ? ResponseType.Enable : ResponseType.Disable);
        }
    }
}
