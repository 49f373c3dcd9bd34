/*
 * Gives the partial LockSettings class one static logger, created for its type and shared by all
 * instances.
 */
using Torritix.Asimov.Configuration;
using Torritix.Asimov.Logger;
using File = System.IO.File;
using Torritix.Enterprise.Client.Framework.Contract.ProximitySensor;
using Torritix.Enterprise.Client.Framework.Contract;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.FeatureSettings
{
    public partial class LockSettings
    {
        /// <summary>
        /// Static readonly, so it is set once at type initialization and used by every part of this
        /// partial class.
        /// </summary>
        static readonly ILog _Logger = LogManager.GetLogger(typeof(LockSettings));
    }
}
