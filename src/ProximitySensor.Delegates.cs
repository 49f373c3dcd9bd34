/*
 * Adds to the partial ProximitySensor plugin class a nested public delegate type for handlers that
 * take no arguments and return nothing.
 */
using System.ServiceProcess;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using System.Runtime.CompilerServices;

using Torritix.Enterprise.Client.Framework.Contract;
using Torritix.Enterprise.Client.Framework.Contract.ProximitySensor;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor
{
    #region Main Class
    public sealed partial class ProximitySensor : Plugin<ProximitySensor>, IProximitySensor, IContract
    {
        #region Internal Delegates

        /// <summary>
        /// Being nested, this type is referenced from outside the class as
        /// ProximitySensor.OnActivatedHandler.
        /// </summary>
        public delegate void OnActivatedHandler();
        #endregion
    }
    #endregion
}
