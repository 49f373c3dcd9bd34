namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Constants
{
    /// <summary>
    /// The plugin's own fail codes, returned in a settings change result as a framework FailCode
    /// (cast). The values start above the framework's common codes so they never collide.
    /// </summary>
    internal enum FailureCode
    {
        /// <summary>The setting can change only while the plugin State is on.</summary>
        PluginStateDisabled = 1001,

        /// <summary>The sensing service is not installed or cannot be reached.</summary>
        ServiceUnavailable = 1002,

        /// <summary>The sensing service is installed but stopped.</summary>
        ServiceStopped = 1003,

        /// <summary>The machine has no internal presence sensor.</summary>
        NoInternalSensor = 1004,

        /// <summary>The sensing service did not complete the requested operation.</summary>
        OperationFailed = 1005,

        /// <summary>The sensing service refused or failed to apply an option.</summary>
        SetOptionsError = 1006
    }
}
