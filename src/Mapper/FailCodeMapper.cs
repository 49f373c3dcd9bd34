using System;
using System.Collections.Generic;
using Torritix.Asimov.Logger;
using Torritix.Enterprise.Client.Framework.Contract;
using Torritix.Enterprise.Client.Framework.Contract.Common;
using Torritix.Enterprise.Client.Framework.Contract.ProximitySensor;
using Torritix.Enterprise.Client.Framework.Contract.Settings;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Constants;
using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Extensions;

namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Mapper
{
    /// <summary>
    /// Turns a failure of the sensing service into what the framework understands: the plugin
    /// state (a soft dependency failure naming the service) or the fail result of a settings
    /// request (a fail code of the plugin with a message naming the service).
    /// </summary>
    internal static class FailCodeMapper
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(FailCodeMapper));

        /// <summary>
        /// The dependency each service type stands for; every failure to start, stop or reach it
        /// is a soft dependency failure on it, since the service can come back.
        /// </summary>
        private static readonly Dictionary<ServiceType, DependencyFailCode> _DependencyCodes =
            new Dictionary<ServiceType, DependencyFailCode>
            {
                { ServiceType.InstantgoService, DependencyFailCode.ContextSensingServiceUnavailable },
                { ServiceType.SensingService, DependencyFailCode.ProximitySensor_SoftDependency_NoICSS },
                { ServiceType.HumanPresenceAgent, DependencyFailCode.IntelSoftSensorSvcNotRunning }
            };

        /// <summary>
        /// Error names of the service libraries' error callbacks that mean the service cannot be
        /// reached; any other error is a failure to apply the option.
        /// </summary>
        private static readonly HashSet<string> _UnavailableErrors =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ServiceUnavailable", "ServiceConnectionFailure" };

        /// <summary>
        /// Sets the plugin state for a failure of the given service.
        /// </summary>
        internal static void ServiceFailCode(ServiceType service, FailReason reason)
        {
            if (!_DependencyCodes.TryGetValue(service, out DependencyFailCode code))
            {
                // No sensing service on this platform: nothing can bring the feature up.
                code = DependencyFailCode.SensorUnavailable;
            }

            _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - {reason} for service {service}; plugin state is set to soft dependency failure {code}.");
            Plugin<ProximitySensor>.Instance.ProximityPluginState = PluginStateInfo.SoftDependencyFailure(code);
        }

        /// <summary>
        /// Builds the fail result of a settings request refused because of the service.
        /// </summary>
        internal static Result ServiceFailResult(ServiceType service, ChangeResultFailReason reason, DisplayableValue<string>? message = null)
        {
            FailureCode code;
            switch (reason)
            {
                case ChangeResultFailReason.ServiceUnavailable:
                    code = FailureCode.ServiceUnavailable;
                    break;
                case ChangeResultFailReason.ServiceStopped:
                    code = FailureCode.ServiceStopped;
                    break;
                case ChangeResultFailReason.PresenceDetectionHasNoInternalSensor:
                    code = FailureCode.NoInternalSensor;
                    break;
                case ChangeResultFailReason.PresenceDetectionOperationFailed:
                    code = FailureCode.OperationFailed;
                    break;
                default:
                    code = FailureCode.SetOptionsError;
                    break;
            }

            return Fail(service, code, reason.ToString(), message);
        }

        /// <summary>
        /// Builds the fail result of a settings request for an error the service reported
        /// through its error callback (the error's name, e.g. "ServiceUnavailable").
        /// </summary>
        internal static Result ServiceFailResult(ServiceType service, string errorType, DisplayableValue<string>? message)
        {
            FailureCode code = errorType != null && _UnavailableErrors.Contains(errorType)
                ? FailureCode.ServiceUnavailable
                : FailureCode.SetOptionsError;

            return Fail(service, code, errorType, message);
        }

        private static Result Fail(ServiceType service, FailureCode code, string cause, DisplayableValue<string>? message)
        {
            DisplayableValue<string> text = message ?? new DisplayableValue<string>($"{EnumExtension.GetDescription(service)}: {cause}");

            _Logger.Error($"{Plugin<ProximitySensor>.Instance.PluginIdentity} - Settings request failed with {code} ({cause}) for service {service}.");
            return SettingsChangeResult.Fail((FailCode)code, text);
        }
    }
}
