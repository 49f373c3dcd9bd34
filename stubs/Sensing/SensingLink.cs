// Stand-in plumbing shared by the three client library stand-ins (HumanPresenceServiceClient,
// ContextSensingClient, Intel.Cst.Client): the part of a library's ClientBackendLink that is the
// same in all three. One open link of a library to the sensing service stand-in, with the link's
// requests (GetOptions, SetOption, Enable, Disable), turning the library's feature, property and
// scope values into the service's names and the service's faults into the library's errors
// (callback first, then a faulted task).
using System;
using System.Threading.Tasks;

namespace Stubs.Sensing
{
    public abstract class SensingLink<TFeature, TProperty, TAccess, TSetting, TError> : ISensingLink, IDisposable
        where TFeature : struct
        where TProperty : struct
        where TAccess : struct
        where TSetting : SensingOptions
        where TError : struct
    {
        private bool _Closed;

        protected SensingLink(string face, string serviceName)
        {
            Face = face;
            ServiceName = serviceName;
        }

        public string Face { get; }

        public string ServiceName { get; }

        /// <summary>
        /// The face's features the service keeps options for: the canonical feature name, the face's
        /// feature value and the maker of the feature's first option object. One is "Application".
        /// </summary>
        protected abstract (string Name, TFeature Feature, Func<SensingOptions> Create)[] Features { get; }

        public abstract bool DeliverEvent(string name);

        /// <summary>Calls the callback's success method for an enabled or disabled feature.</summary>
        protected abstract void ReportSuccess(TFeature feature, bool enabled);

        /// <summary>Calls the callback's error method.</summary>
        protected abstract void ReportError(TFeature feature, TError error, string description);

        /// <summary>The exception a failed request's task carries.</summary>
        protected abstract Exception ErrorFor(TError error, string description);

        /// <summary>The face's error for a kind of the service (its own name, case-insensitive), or null.</summary>
        protected virtual TError? ErrorOf(string kind)
        {
            return Enum.TryParse(kind, true, out TError error) ? error : (TError?)null;
        }

        /// <summary>Opens the link on the service; called by the face once its callback is set.</summary>
        protected void Open()
        {
            SensingService.Open(this);
        }

        /// <summary>Closes the link: no more callbacks, and requests fail as for an unavailable service.</summary>
        public void Dispose()
        {
            _Closed = true;
            SensingService.Close(this);
        }

        public SensingOptions Create(string feature)
        {
            return Array.Find(Features, f => f.Name == feature).Create?.Invoke();
        }

        public bool DeliverError(string kind, string description)
        {
            return Report(Array.Find(Features, f => f.Name == "Application").Feature, kind, description);
        }

        public Task<TSetting> GetOptions(TFeature featureType, TAccess settingsAccessType)
        {
            return Read(featureType, ScopeOf(settingsAccessType));
        }

        /// <summary>Reads the global options.</summary>
        public Task<TSetting> GetOptions(TFeature featureType)
        {
            return Read(featureType, SensingScope.Global);
        }

        protected Task SetOption(TFeature featureType, TProperty property, object propertyValue, TAccess settingsAccessType)
        {
            try
            {
                string name = Check(featureType);
                SensingService.Write(Face, ScopeOf(settingsAccessType), name, property.ToString(), propertyValue, () => Create(name));
                return Task.FromResult(true);
            }
            catch (SensingFault fault)
            {
                return Failed<bool>(featureType, fault);
            }
        }

        protected void Enable(TFeature featureType)
        {
            SetEnabled(featureType, true);
        }

        protected void Disable(TFeature featureType)
        {
            SetEnabled(featureType, false);
        }

        /// <summary>
        /// Local is the local scope; any other access (Global, and the third library's Default, the
        /// settings in effect) is answered from the global scope, where the application writes.
        /// </summary>
        private static SensingScope ScopeOf(TAccess access)
        {
            return access.ToString() == nameof(SensingScope.Local) ? SensingScope.Local : SensingScope.Global;
        }

        /// <summary>Calls the callback's error method; false when the face has no error of this kind.</summary>
        private bool Report(TFeature feature, string kind, string description)
        {
            TError? error = ErrorOf(kind);
            if (error == null)
            {
                return false;
            }
            ReportError(feature, error.Value, description);
            return true;
        }

        private string Check(TFeature feature)
        {
            if (_Closed)
            {
                throw new SensingFault("ServiceUnavailable", $"The link to {ServiceName} is closed.");
            }
            if (!SensingService.IsReachable(ServiceName))
            {
                throw new SensingFault("ServiceUnavailable", $"{ServiceName} is not running.");
            }
            return Array.Find(Features, f => f.Feature.Equals(feature)).Name
                ?? throw new SensingFault("InvalidArgument", $"{Face} keeps no options for {feature}.");
        }

        private Task<T> Failed<T>(TFeature feature, SensingFault fault)
        {
            Report(feature, fault.Kind, fault.Message);
            var source = new TaskCompletionSource<T>();
            source.SetException(ErrorFor(ErrorOf(fault.Kind) ?? ErrorOf("InvalidArgument").Value, fault.Message));
            return source.Task;
        }

        private Task<TSetting> Read(TFeature feature, SensingScope scope)
        {
            try
            {
                string name = Check(feature);
                return Task.FromResult((TSetting)SensingService.Read(Face, scope, name, () => Create(name)));
            }
            catch (SensingFault fault)
            {
                return Failed<TSetting>(feature, fault);
            }
        }

        private void SetEnabled(TFeature feature, bool enabled)
        {
            try
            {
                string name = Check(feature);
                SensingService.SetEnabled(Face, name, enabled, () => Create(name));
                ReportSuccess(feature, enabled);
            }
            catch (SensingFault fault)
            {
                Report(feature, fault.Kind, fault.Message);
            }
        }
    }
}
