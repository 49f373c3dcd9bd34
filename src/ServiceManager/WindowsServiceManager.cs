using Torritix.Asimov.Logger;
using Torritix.Client.Framework.Helper;
using System;
using System.Diagnostics.CodeAnalysis;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.ServiceManager
{
    /// <summary>
    /// Wrapper class for Torritix Client Framework windows Service manager
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class WindowsServiceManager
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(WindowsServiceManager));

        /// <summary>
        /// The instance of windows service manager.
        /// </summary>
        private readonly IWindowsServiceManager _WindowsServiceManager;

        /// <summary>
        /// Service name.
        /// </summary>
        private const string ICST_ServiceName = "IntelCstService";

        private const string ICST_SupportServiceName = "IntelCstSupportService";

        /// <summary>
        /// Gets or sets windows Service that needs to be started or stopped.
        /// </summary>
        public ServiceController ServiceController { get; set; }

        /// <summary>
        /// Creates an instance of the service manager with the specified windows service manager.
        /// </summary>
        /// <param name="windowsServiceManager">The windows service manager.</param>
        public WindowsServiceManager(IWindowsServiceManager windowsServiceManager)
        {
            _WindowsServiceManager = windowsServiceManager;
            // The controller is taken once at construction; later calls use its ServiceName, and a
            // null controller passes a null name to every wrapped call.
            ServiceController = _WindowsServiceManager.Service;
        }

        /// <summary>
        /// This will provide's current status of the service.
        /// </summary>
        /// <returns>Returns the current status of the windows service.</returns>
        public ServiceControllerStatus GetCurrentServiceStatus()
        {
            try
            {
                _Logger.Debug($@"GetCurrentServiceStatus method - Current Instance Service Name: {ServiceController?.ServiceName}");
                // A fresh controller is built so Status is read from the service now, not from the
                // cached state of the shared instance. It is disposed once read.
                using (var controller = new ServiceController() { ServiceName = ServiceController?.ServiceName })
                {
                    return controller.Status;
                }
            }
            catch (Exception ex)
            {
                _Logger.Error($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Error occurred while trying to get the current status of service.", ex);
                // Unlike the boolean queries, which return false on error, status and start mode
                // rethrow so callers never get a guessed status.
                throw;
            }
        }

        /// <summary>
        /// Checks if service is available 
        /// </summary>
        /// <returns>Returns if a windows service is available and is not disabled</returns>
        public bool IsServiceAvailable()
        {
            try
            {
                _Logger.Info($@"Current Instance Service Name: {ServiceController?.ServiceName}");
                return _WindowsServiceManager.Exists(ServiceController?.ServiceName);
            }
            catch (Exception ex)
            {
                _Logger.Error($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Error occurred while validating IsServiceAvailable().", ex);
                return false;
            }
        }

        /// <summary>
        /// Enables windows service if disabled
        /// </summary>
        /// <returns>Returns if enabling service is successful</returns>
        public bool EnableService()
        {
            try
            {
                _Logger.Debug($@"Current Instance Service Name: {ServiceController?.ServiceName}");
                return _WindowsServiceManager.EnableService(ServiceController?.ServiceName);
            }
            catch (Exception ex)
            {
                _Logger.Error($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Error occurred while enabling the service.", ex);
                return false;
            }
        }

        /// <summary>
        /// Disables a windows service
        /// </summary>
        /// <returns>Returns if disabling service is successful</returns>
        public bool DisableService()
        {
            try
            {
                _Logger.Debug($@"Current Instance Service Name: {ServiceController?.ServiceName}");
                return _WindowsServiceManager.DisableService(ServiceController?.ServiceName);
            }
            catch (Exception ex)
            {
                _Logger.Error($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Error occurred while disabling the service.", ex);
                return false;
            }
        }

        /// <summary>
        /// Starts a windows service
        /// </summary>
        /// <returns>Returns if starting service is successful</returns>
        public Task<bool> StartService()
        {
            try
            {
                // The comparison is case-insensitive through ToUpper; if ServiceName is null,
                // ToUpper throws and the outer catch returns false.
                if (ServiceController?.ServiceName.ToUpper() == ICST_ServiceName.ToUpper())
                {
                    try
                    {
                        // The support service is started first and synchronously; its failure is
                        // only logged so the main service still starts when the helper is absent.
                        _WindowsServiceManager.StartService(ICST_SupportServiceName, 10);
                    }
                    catch (Exception ex)
                    {
                        _Logger.Error("Exception occurred in StartService() method.", ex);
                        _Logger.Info($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - ICST helper service not found on the device.");
                    }
                }
                // Exceptions raised inside the returned task are not caught here; only synchronous
                // failures become a false result.
                return _WindowsServiceManager.StartServiceAsync(ServiceController?.ServiceName, 10);
            }
            catch (Exception ex)
            {
                _Logger.Error($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Error occurred while starting the service.", ex);
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// Stops a windows service
        /// </summary>
        /// <returns>Returns if stopping service is successful</returns>
        public Task<bool> StopService()
        {
            try
            {
                _Logger.Debug($@"Current Instance Service Name: {ServiceController?.ServiceName}");
                if (ServiceController?.ServiceName.ToUpper() == ICST_ServiceName.ToUpper())
                {
                    try
                    {
                        // The support service is stopped before the main one, and a failure is
                        // only logged.
                        _WindowsServiceManager.StopService(ICST_SupportServiceName, 10);
                    }
                    catch (Exception ex)
                    {
                        _Logger.Error("Exception occurred in StopService() method.",ex);
                        _Logger.Info($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - ICST helper service not found on the device.");
                    }

                    // Marks the stop as requested by the user even if the helper stop failed or
                    // the main stop later fails.
                    Plugin<ProximitySensor>.Instance.IsServiceStoppedByUser = true;
                }

                return _WindowsServiceManager.StopServiceAsync(ServiceController?.ServiceName, 10);
            }
            catch (Exception ex)
            {
                _Logger.Error($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Error occurred while stopping the service.", ex);
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// Checks if a windows service is disabled
        /// </summary>
        /// <returns>Returns if a windows service is disabled</returns>
        public bool IsServiceDisabled()
        {
            try
            {
                _Logger.Debug($@"Current Instance Service Name: {ServiceController?.ServiceName}");
                return _WindowsServiceManager.IsServiceDisabled(ServiceController?.ServiceName);
            }
            catch (Exception ex)
            {
                _Logger.Error($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Error occurred while validating if the service is disabled.", ex);
                return false;
            }
        }

        /// <summary>
        /// Checks the status of windows service is stated
        /// </summary>
        /// <returns>Returns if the service is started</returns>
        public bool IsServiceRunning()
        {
            try
            {
                _Logger.Debug($@"Current Instance Service Name: {ServiceController?.ServiceName}");
                return _WindowsServiceManager.IsServiceRunning(ServiceController?.ServiceName);
            }
            catch (Exception ex)
            {
                _Logger.Error($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Error occurred while validating IsServiceRunning().", ex);
                return false;
            }
        }

        /// <summary>
        /// Sets the windows service start mode to the specified service start mode.
        /// </summary>
        /// <param name="serviceStartMode">The service start mode.</param>
        /// <returns>Returns whether the service start mode is set or not</returns>
        public bool SetServiceStartMode(ServiceStartMode serviceStartMode)
        {
            try
            {
                _Logger.Debug($@"Current Instance Service Name: {ServiceController?.ServiceName}");
                if (ServiceController?.ServiceName.ToUpper() == ICST_ServiceName.ToUpper())
                {
                    try
                    {
                        // A false result for the support service aborts without touching the main
                        // service, whereas an exception here is logged and the main service is
                        // still set.
                        if (!_WindowsServiceManager.SetServiceStartMode(ICST_SupportServiceName, serviceStartMode))
                            return false;
                    }
                    catch (Exception ex)
                    {
                        _Logger.Error("Exception occurred in SetServiceStartMode() method.",ex);
                        _Logger.Info($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - ICST helper service not found on the device.");
                    }
                }
                return _WindowsServiceManager.SetServiceStartMode(ServiceController?.ServiceName, serviceStartMode);
            }
            catch (Exception ex)
            {
                _Logger.Error($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Error occurred while trying to set the service start type.", ex);
                return false;
            }
        }

        /// <summary>
        /// Gets the windows service start mode
        /// </summary>
        /// <returns>Returns the service start mode</returns>
        public ServiceStartMode GetServiceStartMode()
        {
            try
            {
                _Logger.Debug($@"Current Instance Service Name: {ServiceController?.ServiceName}");
                return _WindowsServiceManager.GetServiceStartMode(ServiceController?.ServiceName);
            }
            catch (Exception ex)
            {
                _Logger.Error($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Error occurred while trying to get the service start type.", ex);
                throw;
            }
        }

        /// <summary>
        /// Reads the support service start mode directly, whatever service this instance wraps;
        /// errors are rethrown.
        /// </summary>
        public ServiceStartMode GetHelperServiceStartMode()
        {
            try
            {
                return _WindowsServiceManager.GetServiceStartMode(ICST_SupportServiceName);
            }
            catch (Exception ex)
            {
                _Logger.Error($@"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Error occurred while trying to get the helper service start type.", ex);
                throw;
            }
        }
    }
}
