/*
 * Holds the XML pieces every test machine is assembled from. Make wraps any number of fragments in
 * one machine element, and the helpers emit user, device, service, sensor, setting and monitor
 * elements with their values inserted as given.
 */
namespace ProximitySensor.Tests
{
    /// <summary>Machine files for the tests (the format is in README.md).</summary>
    internal static partial class Machines
    {
        internal const string User = "<user name='alice' />";

        internal static string Make(params string[] parts) => "<machine>" + string.Concat(parts) + "</machine>";

        /// <summary>
        /// Device is the helper that escapes '&amp;' as &amp;amp;, so ids such as
        /// PCI\VEN_8086&amp;DEV_02FC can be passed raw.
        /// </summary>
        internal static string Device(string id) => $"<device id='{id.Replace("&", "&amp;")}' />";

        /// <summary>
        /// The defaults describe a running service with a Manual start mode;
        /// TigerLakeServiceDisabled overrides both.
        /// </summary>
        internal static string Service(string name, string status = "Running", string startMode = "Manual") =>
            $"<service name='{name}' status='{status}' startMode='{startMode}' />";

        internal static string Sensor(string id, int usage, bool external = false, string path = "HID#INTERNAL") =>
            $"<sensor id='{id}' usage='{usage}' path='{path}' connection='{(external ? "external" : "internal")}' />";

        internal static string Setting(string name, string value) => $"<setting name='{name}' value='{value}' />";

        /// <summary>
        /// Monitors(2) gives two empty monitor elements, and Monitors(0) gives an empty string.
        /// </summary>
        internal static string Monitors(int count) => string.Concat(System.Linq.Enumerable.Repeat("<monitor />", count));

        internal const string TofSensor = "<sensor id='tof' usage='17' path='HID#INT33D6' connection='internal' />";
        internal const string VisionSensor = "<sensor id='vision' usage='551' path='HID#INTC1061' connection='internal' />";
        internal const string IpfInstalled = "<registry key='HKEY_LOCAL_MACHINE\\SOFTWARE\\Intel\\IPF' name='SdkVersion' value='1.2.0.0' />";

        internal static readonly string TigerLake = Make(User, Device(@"PCI\VEN_8086&DEV_A0FC"), Device(@"ACPI\INTC1040\0"), TofSensor, Service("SensingService"), Monitors(1));
        internal static readonly string CometLake = Make(User, Device(@"PCI\VEN_8086&DEV_02FC"), TofSensor, Service("InstantgoService"), Monitors(1));
        /// <summary>
        /// Unlike AdlOneMonitor, AdlVision has two monitors, the network plugin setting on, a Home
        /// network and the privacy settings.
        /// </summary>
        internal static readonly string AdlVision = Make(User, IpfInstalled, VisionSensor, Service("IntelCstService"), Service("IntelCstSupportService"),
            Setting("INetwork.State", "True"), Setting("IPrivacy.SafeScreen", "False"), Setting("IPrivacy.SetSafeScreenSupported", "True"),
            "<network id='Home' />", Monitors(2));
    }
}
