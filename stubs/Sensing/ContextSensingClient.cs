// Stand-in for ContextSensingClient, the second generation's client library of the sensing service
// (the SensingService Windows service): a thin face on the sensing service stand-in
// (Stubs.Sensing.SensingService) with the names its callers in the plugin use.
using System;
using System.Collections.Generic;
using Stubs.Sensing;

namespace ContextSensingClient
{
    public enum FeatureType
    {
        LockOnLeave,
        WakeOnApproach,
        NoLockOnPresence,
        AdaptiveDimming,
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
        Enable,
        Disable,
    }

    public enum EventType
    {
        SmartExternalMonitor,
        EventWAL,
        EventWOA,
    }

    public enum ErrorType
    {
        ServiceConnectionFailure,
        DTTSchemeDriverAccessError,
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
    public class ClientBackendLink : SensingLink<FeatureType, FeatureProperty, SettingsAccessType, FeatureSetting, ErrorType>
    {
        /// <summary>The service's event names (see SensingService.Raise) and this library's events for them.</summary>
        private static readonly Dictionary<string, (FeatureType Feature, EventType Event)> _Events = new Dictionary<string, (FeatureType, EventType)>
        {
            ["wal"] = (FeatureType.LockOnLeave, EventType.EventWAL),
            ["woa"] = (FeatureType.WakeOnApproach, EventType.EventWOA),
            ["display"] = (FeatureType.Application, EventType.SmartExternalMonitor),
        };

        private readonly IFeatureCallback _Callback;

        public ClientBackendLink(IFeatureCallback applicationCallback) : base("ICSS", "SensingService")
        {
            _Callback = applicationCallback;
            Open();
        }

        protected override (string Name, FeatureType Feature, Func<SensingOptions> Create)[] Features { get; } =
        {
            ("Lock", FeatureType.LockOnLeave, () => new LockFeatures()),
            ("Wake", FeatureType.WakeOnApproach, () => new WakeFeatures()),
            ("NoLockOnPresence", FeatureType.NoLockOnPresence, () => new NoLockOnPresenceFeatures()),
            ("AdaptiveDimming", FeatureType.AdaptiveDimming, () => new AdaptiveDimmingFeatures()),
            ("Application", FeatureType.Application, () => new ApplicationFeatures()),
        };

        public override bool DeliverEvent(string name)
        {
            if (!_Events.TryGetValue(name, out var e))
            {
                return false;
            }
            _Callback.OnEvent(e.Feature, e.Event, null);
            return true;
        }

        protected override ErrorType? ErrorOf(string kind)
        {
            // The service's own names for the errors this library reports under its names.
            if (string.Equals(kind, "ServiceUnavailable", StringComparison.OrdinalIgnoreCase))
            {
                return ErrorType.ServiceConnectionFailure;
            }
            if (string.Equals(kind, "DTTDriverError", StringComparison.OrdinalIgnoreCase))
            {
                return ErrorType.DTTSchemeDriverAccessError;
            }
            return base.ErrorOf(kind);
        }

        protected override void ReportSuccess(FeatureType feature, bool enabled)
        {
            _Callback.OnSuccess(feature, enabled ? ResponseType.Enable : ResponseType.Disable);
        }

        protected override void ReportError(FeatureType feature, ErrorType error, string description)
        {
            _Callback.OnError(feature, new Error(error, description));
        }

        protected override Exception ErrorFor(ErrorType error, string description)
        {
            return new ErrorException(error, description);
        }
    }
}
