/*
 * Exposes the inherited settings calls of ClientBackendLink as overridable public methods, and
 * reads the current settings of one presence-sensing feature at a time. FeatureEvents.GetOptions
 * first checks that the Windows service reported by ProximitySensorConfiguration is running. It
 * then asks the manager for the feature's default-access settings and blocks until the returned
 * task finishes. A stopped service or a failed task yields null, while an unsupported feature type
 * is logged and rethrown.
 */
using System;
using System.ServiceProcess;
using System.Threading.Tasks;
using Torritix.Asimov.Logger;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Container;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Library.IUASLibrary;
using Intel.Cst.Client;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Library.ICSTLibrary
{
    /// <summary>
    /// Each method forwards its arguments unchanged to the matching base-class call and returns
    /// that call's task, so a derived class can override any one of them.
    /// </summary>
    public class ClientBackendLinkManager : ClientBackendLink
    {
        public ClientBackendLinkManager(IFeatureCallback applicationCallback) : base(applicationCallback, null)
        {
        }

        public virtual System.Threading.Tasks.Task<FeatureSetting> GetOptionsByFeature(FeatureType featureType, SettingsAccessType settingsAccessType)
        {
            return GetOptions(featureType, settingsAccessType);
        }

        public virtual System.Threading.Tasks.Task SetOptionByFeature(FeatureType featureType, FeatureProperty property, object propertyValue, SettingsAccessType settingsAccessType)
        {
            return SetOption(featureType, property, propertyValue, settingsAccessType);
        }

        public virtual void DisableFeature(FeatureType featureType)
        {
            Disable(featureType);
        }

        public virtual void EnableFeature(FeatureType featureType)
        {
            Enable(featureType);
        }
    }

    public class FeatureEvents : IFeatureEvents
    {
        /// <summary>
        /// Static and shared by all instances; it is written to only from the
        /// NotImplementedException handler in GetOptions.
        /// </summary>
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(FeatureEvents));

        /// <summary>
        /// Returns the feature's default-access settings, or null when the service is not running,
        /// the task faults or is canceled, or any other exception is raised; only
        /// NotImplementedException escapes. Every supported case follows the same request, status
        /// check, wait and result steps, so another feature type needs its own case here.
        /// </summary>
        public FeatureSetting GetOptions(ClientBackendLinkManager clientCallBack, FeatureType featureType)
        {
            try
            {
                // Checked before any request, so no settings call is made while the service is
                // stopped and the caller sees null rather than an exception.
                if (!ProximitySensorConfiguration.WindowsServiceManager.IsServiceRunning())
                {
                    return null;
                }

                switch (featureType)
                {

                    case FeatureType.Presence:
                        {
                            // For example, Presence requests FeatureType.Presence with
                            // SettingsAccessType.Default; if that task later faults inside Wait,
                            // the AggregateException lands in the general catch and the method
                            // returns null.
                            Task<FeatureSetting> presenceTask = clientCallBack.GetOptionsByFeature(FeatureType.Presence, SettingsAccessType.Default);
                            // Only catches a failure that has already happened when the task is
                            // returned; a task that is still running passes this check.
                            if (presenceTask.Status == TaskStatus.Faulted || presenceTask.Status == TaskStatus.Canceled)
                            {
                                return null;
                            }

                            // Blocks the calling thread until the task completes, so Result below
                            // is read from a finished task.
                            presenceTask.Wait();
                            return presenceTask.Result;
                        }

                    case FeatureType.LockOnLeaveEx:
                        {
                            Task<FeatureSetting> lockOnLeaveExTask = clientCallBack.GetOptionsByFeature(FeatureType.LockOnLeaveEx, SettingsAccessType.Default);
                            if (lockOnLeaveExTask.Status == TaskStatus.Faulted || lockOnLeaveExTask.Status == TaskStatus.Canceled)
                            {
                                return null;
                            }

                            lockOnLeaveExTask.Wait();
                            return lockOnLeaveExTask.Result;
                        }

                    case FeatureType.WakeOnApproachEx:
                        {
                            Task<FeatureSetting> wakeOnApproachExTask = clientCallBack.GetOptionsByFeature(FeatureType.WakeOnApproachEx, SettingsAccessType.Default);
                            if (wakeOnApproachExTask.Status == TaskStatus.Faulted || wakeOnApproachExTask.Status == TaskStatus.Canceled)
                            {
                                return null;
                            }

                            wakeOnApproachExTask.Wait();
                            return wakeOnApproachExTask.Result;
                        }

                    case FeatureType.SleepOnLeave:
                        {
                            Task<FeatureSetting> sleepOnLeaveTask = clientCallBack.GetOptionsByFeature(FeatureType.SleepOnLeave, SettingsAccessType.Default);
                            if (sleepOnLeaveTask.Status == TaskStatus.Faulted || sleepOnLeaveTask.Status == TaskStatus.Canceled)
                            {
                                return null;
                            }

                            sleepOnLeaveTask.Wait();
                            return sleepOnLeaveTask.Result;
                        }

                    case FeatureType.DisableVisualFeedback:
                        {
                            Task<FeatureSetting> disableVisualFeedbackTask = clientCallBack.GetOptionsByFeature(FeatureType.DisableVisualFeedback, SettingsAccessType.Default);
                            if (disableVisualFeedbackTask.Status == TaskStatus.Faulted || disableVisualFeedbackTask.Status == TaskStatus.Canceled)
                            {
                                return null;
                            }

                            disableVisualFeedbackTask.Wait();
                            return disableVisualFeedbackTask.Result;
                        }

                    case FeatureType.DetectSensorObstruction:
                        {
                            Task<FeatureSetting> detectSensorObstructionTask = clientCallBack.GetOptionsByFeature(FeatureType.DetectSensorObstruction, SettingsAccessType.Default);
                            if (detectSensorObstructionTask.Status == TaskStatus.Faulted || detectSensorObstructionTask.Status == TaskStatus.Canceled)
                            {
                                return null;
                            }

                            detectSensorObstructionTask.Wait();
                            return detectSensorObstructionTask.Result;
                        }
                    // Any other FeatureType value ends here and is logged and rethrown by the
                    // handler below.
                    default:
                        throw new NotImplementedException("Trying to access new setting which was not implemented");
                }
            }
            catch (NotImplementedException ex)
            {
                // Logs the plugin's identity and the requested feature type before rethrowing, so
                // the caller still receives the exception with its original stack trace.
                _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Exception occurred while accessing {featureType} in GetOptions() method.", ex);
                throw;
            }
            catch (Exception)
            {
                // Every other exception, including failures thrown by Wait or by the service
                // check, is turned into null.
                return null;
            }
        }
    }
}
