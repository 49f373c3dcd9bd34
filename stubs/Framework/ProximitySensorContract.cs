// Stand-in for the presence-detection plugin's contract (Torritix.Enterprise.Client.Framework.Contract.ProximitySensor):
// the IProximitySensor interface that other plugins and the GUI call, its enums and data types.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Torritix.Enterprise.Client.Framework.Contract.ProximitySensor
{
    /// <summary>What other plugins and the GUI may call on the presence-detection plugin.</summary>
    public interface IProximitySensor : IContract
    {
        void SetOnboardingCompletionStatus(bool value);
        SensorType GetSensorType();
        PlatformType GetPlatform();
        ServiceType GetService();
        SensorCategory GetSensorCategory();
        bool IsDPeMInstalled();
        string GetDPeMPath();
        bool IsODSnoozeEnabled();
        Task StopODSnooze();
        bool StartODSnooze();
        bool IsOnlookerPaused();
        bool IsAdaptiveDimmingPaused();
        Dictionary<string, bool> GetOnlookerNBCPActiveSettings();
        Dictionary<string, bool> GetAdaptiveDimmingNBCPActiveSettings();
        bool UpdateOnlookerNBCPActiveSetting(string ssid, bool activate);
        bool UpdateAdaptiveDimmingNBCPActiveSetting(string ssid, bool activate);
        SystemInfo GetSystemInfo();
        bool OnlookerLooksEnabled();
        bool AdaptiveDimmingLooksEnabled();
    }

    public enum SensorType
    {
        None,
        TofSensor,
        VisionSensor,
        TofAndVisionSensor,
        HumanPresenceDetection,
        InfraredSensor,
        IPF,
        OIF,
        NonOIF,
        Proto,
        Radar,
        DPP,
        TABLET_WMI,
        PMD_CA3v1,
        PMD_CA3v2,
    }

    public enum PlatformType
    {
        NoSensor,
        CometLake,
        WhiskeyLake,
        ComboLake,
        TigerLake,
        ADL,
        Compatible,
        NetworkMonitor,
        IPC3,
    }

    public enum ServiceType
    {
        InstantgoService,
        SensingService,
        HumanPresenceAgent,
    }

    public enum SensorCategory
    {
        None,
        Internal,
        External,
        Hybrid,
    }

    public enum ODScreenEffect
    {
        Off,
        NoEffect,
        SafeScreen,
        Darken,
        Blur,
        PauseVideo,
        Screen_Effect,
    }

    public enum SettingsValueType
    {
        NotSet,
        SetToTrue,
        SetToFalse,
    }

    public enum NBCPNotificationMode
    {
        OnConnection,
        OnConnectionChange,
    }

    /// <summary>Action names of the plugin's toast and overlay buttons.</summary>
    public enum PresenceDetectionToastAction
    {
        Close,
        ApplyScreenEffect,
        KeepDetection,
        Snooze,
        Gear,
        OnlookerNBCPActiveState,
        AdaptiveDimmingNBCPActiveState,
        LaunchProximityExternalMonitorCameraConnectedSetting,
        PresenceDetectionOverlayNotification,
        PresenceDetectionSafeScreenOverlayNotification,
        PresenceDetectionScreenEffect_Remove,
        PresenceDetectionTexturizeOverlayNotification,
        PresenceDetectionTexturizeOverlayNotification_Apply,
    }

    /// <summary>Why a settings change of the plugin failed.</summary>
    public enum ChangeResultFailReason
    {
        ServiceUnavailable,
        ServiceStopped,
        PresenceDetectionHasNoInternalSensor,
        PresenceDetectionOperationFailed,
        PresenceDetectionSetOptionsError,
    }

    /// <summary>Notification ids the plugin sends to other plugins.</summary>
    public static class ProximitySensorEvent
    {
        public static readonly Guid OnActivity = new Guid("5C1B8F3E-6A52-4E1D-9B57-2F0D4C6A9E31");
    }

    /// <summary>The sensors and sensing software versions of the machine.</summary>
    public class SystemInfo
    {
        public string IPFVersion { get; set; }
        public string ICSTVersion { get; set; }
        public List<SensorInfo> Sensors { get; set; }

        public override string ToString()
        {
            return $"IPF={IPFVersion} ICST={ICSTVersion} Sensors=[{string.Join(", ", Sensors ?? new List<SensorInfo>())}]";
        }
    }

    /// <summary>One sensor as reported to the GUI.</summary>
    public class SensorInfo
    {
        public Guid Id { get; set; }
        public SensorType Type { get; set; }
        public SensorCategory Category { get; set; }
        public int HidUsage { get; set; }
        public string DevicePath { get; set; }

        public override string ToString()
        {
            return $"{Id} {Type} {Category} usage={HidUsage} path={DevicePath}";
        }
    }
}
