namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Constants
{
    /// <summary>
    /// Why the sensing service could not be brought into the state the plugin needs; mapped onto
    /// the plugin state by FailCodeMapper.ServiceFailCode.
    /// </summary>
    internal enum FailReason
    {
        ServiceStartFailed,
        ServiceStopFailed,
        ServiceNotRunning,
        ServiceUnavailable
    }
}
