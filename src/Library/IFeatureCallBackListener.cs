namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Library
{
    /// <summary>
    /// What the feature settings read from the callback listener of whichever client library is
    /// bound: the last error the service reported.
    /// </summary>
    public interface IFeatureCallBackListener
    {
        string ErrorType { get; set; }

        string ErrorDescription { get; set; }

        /// <summary>
        /// Clears the response state before a new request.
        /// </summary>
        void Reset();
    }
}
