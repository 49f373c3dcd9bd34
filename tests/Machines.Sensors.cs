namespace ProximitySensor.Tests
{
    /// <summary>Machines for the external sensor, monitor and sensing-service callback tests.</summary>
    internal static partial class Machines
    {
        /// <summary>Device path of an external ToF sensor the plugin takes (its vendor string 413C).</summary>
        internal const string ExternalToFPath = @"USB\VID_413C&amp;PID_B0A1\1";

        internal const string ExternalToF = "<sensor id='tof-external' usage='17' path='" + ExternalToFPath + "' connection='external' />";

        internal static readonly string CometLakeWithExternal = Make(User, Device(@"PCI\VEN_8086&DEV_02FC"), TofSensor, ExternalToF,
            Service("InstantgoService"), Monitors(1));

        /// <summary>An ADL machine whose only sensor is external.</summary>
        internal static readonly string ExternalOnly = Make(User, IpfInstalled, ExternalToF, Service("IntelCstService"), Service("IntelCstSupportService"), Monitors(2));

        /// <summary>A TigerLake machine with an internal vision sensor only.</summary>
        internal static readonly string TigerLakeVision = Make(User, Device(@"PCI\VEN_8086&DEV_A0FC"), Device(@"ACPI\INTC1040\0"), VisionSensor,
            Service("SensingService"), Monitors(1));

        /// <summary>AdlVision with a voice-call application that has a call in progress.</summary>
        internal static readonly string AdlVisionInCall = AdlVision.Replace("</machine>", "<voip app='CallApp' /><call app='CallApp' /></machine>");
    }
}
