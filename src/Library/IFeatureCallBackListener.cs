namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Library
{
    /// <summary>
    /// What the feature settings read from the callback listener of whichever client library is
    /// bound: the outcome of the last request and the last error the service reported.
    /// </summary>
    public interface IFeatureCallBackListener
    {
        bool Success { get; set; }

        string ErrorType { get; set; }

        string ErrorDescription { get; set; }

        /// <summary>
        /// Clears the response state before a new request.
        /// </summary>
        void Reset();
    }
}
