/*
 * Adds a TigerLake machine without its sensing service, and an AdlVision copy with a voice-call
 * application inserted before the closing machine tag.
 */
namespace ProximitySensor.Tests
{
    internal static partial class Machines
    {
        internal const string Voip = "<voip app='CallApp' />";

        internal static readonly string TigerLakeWithoutService = Make(User, Device(@"PCI\VEN_8086&DEV_A0FC"), Device(@"ACPI\INTC1040\0"), TofSensor, Monitors(1));
        internal static readonly string AdlVisionWithVoip = AdlVision.Replace("</machine>", Voip + "</machine>");
    }
}
