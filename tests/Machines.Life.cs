/*
 * Builds the machines of the lifecycle and retention tests by handing XML fragments to Make.
 * AdlOneMonitor is the full ADL machine; AdlServiceMissing and AdlNoUser each leave out one part
 * of it, and AdlTofAndVision adds the ToF sensor. The two TigerLake variants give the sensing
 * service a Stopped and Disabled status or a Paused status.
 */
namespace ProximitySensor.Tests
{
    /// <summary>Machines of the lifecycle and settings-retention tests.</summary>
    internal static partial class Machines
    {
        /// <summary>
        /// Written pre-escaped with &amp;amp;, since constants do not pass through Device.
        /// </summary>
        internal const string TigerLakeDevices = "<device id='PCI\\VEN_8086&amp;DEV_A0FC' /><device id='ACPI\\INTC1040\\0' />";
        internal const string IcstVersion = "<registry key='HKEY_LOCAL_MACHINE\\SOFTWARE\\Intel\\ICST' name='Version' value='3.1.3.0' />";
        internal const string DPeM = "<registry key='HKEY_LOCAL_MACHINE\\SOFTWARE\\Torritix\\DPeM' name='InstallPath' value='C:\\DPeM' />";
        /// <summary>
        /// The two ADL services as one fragment, which AdlServiceMissing leaves out as a whole.
        /// </summary>
        internal static readonly string AdlServices = Service("IntelCstService") + Service("IntelCstSupportService");

        internal static readonly string AdlOneMonitor = Make(User, IpfInstalled, VisionSensor, AdlServices, Monitors(1));
        internal static readonly string AdlServiceMissing = Make(User, IpfInstalled, VisionSensor, Monitors(1));
        internal static readonly string AdlNoUser = Make(IpfInstalled, VisionSensor, AdlServices, Monitors(1));
        internal static readonly string AdlTofAndVision = Make(User, IpfInstalled, TofSensor, VisionSensor, AdlServices, Monitors(1));
        internal static readonly string TigerLakeServiceDisabled = Make(User, TigerLakeDevices, TofSensor, Service("SensingService", "Stopped", "Disabled"), Monitors(1));
        internal static readonly string TigerLakeServicePaused = Make(User, TigerLakeDevices, TofSensor, Service("SensingService", "Paused"), Monitors(1));
    }
}
