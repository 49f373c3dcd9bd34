namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Library
{
    /// <summary>
    /// The synchronous option reader of a client library (its FeatureEvents class). Each library
    /// reads with its own link manager and feature types, so the feature settings call GetOptions
    /// bound at runtime and this interface only names the role.
    /// </summary>
    public interface IFeatureEvents
    {
    }
}
