namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Constants
{
    /// <summary>
    /// Features whose network-based privacy state is reported to telemetry; the member name forms
    /// the event tag (e.g. "UPD-NBCP-LAD").
    /// </summary>
    public enum SettingName
    {
        /// <summary>Onlooker detection.</summary>
        OD,

        /// <summary>Look-away dim (adaptive dimming).</summary>
        LAD
    }
}
