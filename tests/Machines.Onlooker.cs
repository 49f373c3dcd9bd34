namespace ProximitySensor.Tests
{
    internal static partial class Machines
    {
        /// <summary>
        /// An ADL machine with an internal vision sensor and one monitor, safe screen off. The
        /// network plugin is off unless <paramref name="network"/> names a connected network.
        /// </summary>
        internal static string AdlOnlooker(bool safeScreenSupported = true, string network = null, string cameraVisionSensing = "Enabled", bool biosReadOnly = false) =>
            Make(User, IpfInstalled, VisionSensor, Service("IntelCstService"), Service("IntelCstSupportService"), Monitors(1),
                Setting("INetwork.State", network == null ? "False" : "True"), network == null ? "" : $"<network id='{network}' />",
                Setting("IPrivacy.SafeScreen", "False"), Setting("IPrivacy.SetSafeScreenSupported", safeScreenSupported.ToString()),
                $"<setting name='IBiosAttributes.Settings.CameraVisionSensing' value='{cameraVisionSensing}' readonly='{biosReadOnly.ToString().ToLowerInvariant()}' />");
    }
}
