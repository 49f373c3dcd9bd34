/*
 * Translates the plugin's own names for sensing features, properties and setting scopes into enum
 * values of the client library that matches PersistentSettings.ServiceType. There are three such
 * libraries: HPDClient, CS and CST. Each method reads the stored service type again on every call,
 * so changing it redirects all later calls. The values come back as dynamic, which makes the
 * callers' service calls bind at run time against that library's types. Features are mapped case
 * by case, properties by member name, and scopes by a Local/Global choice.
 */
using System;
using Torritix.Asimov.Logger;
using Torritix.Enterprise.Client.Framework.Contract.ProximitySensor;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Settings;
using HPDClient = HumanPresenceServiceClient;
using CS = ContextSensingClient;
using CST = Intel.Cst.Client;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Library
{
    /// <summary>
    /// Names the features, properties and scopes of the sensing service once, and maps them onto
    /// the types of the client library bound for the stored service type.
    /// </summary>
    public static class SettingsWrapper
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(SettingsWrapper));

        /// <summary>
        /// Members are matched by switch rather than by name, so they can map onto differently
        /// named library members: LOCK becomes LockOnLeaveEx under HumanPresenceAgent but
        /// LockOnLeave elsewhere. A new member needs a case under every service that has it, or
        /// GetIntelFeatureType throws for it.
        /// </summary>
        public enum IntelFeatureType
        {
            LOCK,
            WAKE,
            NOLOCKONPRESENCE,
            APPLICATION,
            ADAPTIVEDIMMING,
            ONLOOKERDETECTION,
        }

        /// <summary>
        /// Property names; each maps onto the library's FeatureProperty of the same name.
        /// </summary>
        public enum IntelFeatureProperty
        {
            /// <summary>
            /// Names here must equal the library members exactly, because GetIntelFeatureProperty
            /// maps them with a case-sensitive Enum.Parse of ToString(). Renaming a member still
            /// compiles, but every later lookup of it fails at run time.
            /// </summary>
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
            LowBatteryRemainingPercentageLimit,
            EnableOnBattery,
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

        /// <summary>
        /// GetIntelSettingAccessType checks only for LOCAL; every other value maps to the library's
        /// Global scope.
        /// </summary>
        public enum IntelSettingsAccessType
        {
            GLOBAL,
            LOCAL,
        }

        /// <summary>
        /// Not cached: a change to the stored service type takes effect on the next lookup, even
        /// between the three lookups one service call makes.
        /// </summary>
        private static ServiceType Service
        {
            get { return PersistentSettings.ServiceType; }
        }

        /// <summary>
        /// The library's feature type; throws NotSupportedException for a feature the bound
        /// library does not have (the first library has no adaptive dimming, only the third has
        /// onlooker detection).
        /// </summary>
        public static dynamic GetIntelFeatureType(IntelFeatureType featureType)
        {
            // A stored ServiceType outside these three cases matches nothing and falls through to
            // the log and throw below.
            switch (Service)
            {
                case ServiceType.InstantgoService:
                    switch (featureType)
                    {
                        case IntelFeatureType.LOCK: return HPDClient.FeatureType.LockOnLeave;
                        case IntelFeatureType.WAKE: return HPDClient.FeatureType.WakeOnApproach;
                        case IntelFeatureType.NOLOCKONPRESENCE: return HPDClient.FeatureType.NoLockOnPresence;
                        case IntelFeatureType.APPLICATION: return HPDClient.FeatureType.Application;
                    }
                    break;
                case ServiceType.SensingService:
                    switch (featureType)
                    {
                        case IntelFeatureType.LOCK: return CS.FeatureType.LockOnLeave;
                        case IntelFeatureType.WAKE: return CS.FeatureType.WakeOnApproach;
                        case IntelFeatureType.NOLOCKONPRESENCE: return CS.FeatureType.NoLockOnPresence;
                        case IntelFeatureType.APPLICATION: return CS.FeatureType.Application;
                        case IntelFeatureType.ADAPTIVEDIMMING: return CS.FeatureType.AdaptiveDimming;
                    }
                    break;
                case ServiceType.HumanPresenceAgent:
                    switch (featureType)
                    {
                        case IntelFeatureType.LOCK: return CST.FeatureType.LockOnLeaveEx;
                        case IntelFeatureType.WAKE: return CST.FeatureType.WakeOnApproachEx;
                        case IntelFeatureType.NOLOCKONPRESENCE: return CST.FeatureType.NoLockOnPresence;
                        case IntelFeatureType.APPLICATION: return CST.FeatureType.Application;
                        case IntelFeatureType.ADAPTIVEDIMMING: return CST.FeatureType.AdaptiveDimming;
                        case IntelFeatureType.ONLOOKERDETECTION: return CST.FeatureType.OnlookerDetection;
                    }
                    break;
            }

            // Reached after an inner switch breaks without a return. For example,
            // ONLOOKERDETECTION under SensingService has no case, so the method logs this error
            // and throws.
            _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Feature {featureType} is not supported by the client library of {Service}.");
            throw new NotSupportedException($"Feature {featureType} is not supported by the client library of {Service}.");
        }

        /// <summary>
        /// The library's feature property of the same name; throws ArgumentException for a name
        /// the bound library does not have.
        /// </summary>
        public static dynamic GetIntelFeatureProperty(IntelFeatureProperty featureProperty)
        {
            switch (Service)
            {
                case ServiceType.InstantgoService:
                    return (HPDClient.FeatureProperty)Enum.Parse(typeof(HPDClient.FeatureProperty), featureProperty.ToString());
                case ServiceType.SensingService:
                    return (CS.FeatureProperty)Enum.Parse(typeof(CS.FeatureProperty), featureProperty.ToString());
                // The default arm covers HumanPresenceAgent and any other stored service type, so
                // unlike GetIntelFeatureType this never fails for an unknown service. For example,
                // WaitInterval becomes the string "WaitInterval" and then
                // CST.FeatureProperty.WaitInterval.
                default:
                    return (CST.FeatureProperty)Enum.Parse(typeof(CST.FeatureProperty), featureProperty.ToString());
            }
        }

        public static dynamic GetIntelSettingAccessType(IntelSettingsAccessType settingsAccessType)
        {
            // LOCAL gives Local; GLOBAL gives Global in each library.
            bool local = settingsAccessType == IntelSettingsAccessType.LOCAL;
            switch (Service)
            {
                case ServiceType.InstantgoService:
                    return local ? HPDClient.SettingsAccessType.Local : HPDClient.SettingsAccessType.Global;
                case ServiceType.SensingService:
                    return local ? CS.SettingsAccessType.Local : CS.SettingsAccessType.Global;
                default:
                    return local ? CST.SettingsAccessType.Local : CST.SettingsAccessType.Global;
            }
        }
    }
}
