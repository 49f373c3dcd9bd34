// Stand-in plumbing shared by the three client library stand-ins (HumanPresenceServiceClient,
// ContextSensingClient, Intel.Cst.Client): one open link of a library to the sensing service
// stand-in, turning the library's feature, property and scope values into the service's names and
// the service's faults into the library's errors (callback first, then a faulted task).
using System;
using System.Threading.Tasks;

namespace Stubs.Sensing
{
    public abstract class SensingLink<TFeature, TProperty, TAccess, TSetting> : ISensingLink, IDisposable
        where TFeature : struct
        where TProperty : struct
        where TAccess : struct
        where TSetting : SensingOptions
    {
        private bool _Closed;

        protected SensingLink(string face, string serviceName)
        {
            Face = face;
            ServiceName = serviceName;
        }

        public string Face { get; }

        public string ServiceName { get; }

        /// <summary>The canonical feature name of a feature of the face, or null for one the service keeps nothing for.</summary>
        protected abstract string FeatureOf(TFeature feature);

        protected abstract TFeature FeatureFor(string feature);

        protected abstract SensingScope ScopeOf(TAccess access);

        public abstract SensingOptions Create(string feature);

        public abstract bool DeliverEvent(string name);

        /// <summary>Calls the callback's error method; false when the face has no error of this kind.</summary>
        protected abstract bool ReportError(TFeature feature, string kind, string description);

        /// <summary>The exception a failed request's task carries.</summary>
        protected abstract Exception ErrorFor(string kind, string description);

        protected abstract void ReportSuccess(TFeature feature, bool enabled);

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

        public bool DeliverError(string kind, string description)
        {
            return ReportError(FeatureFor("Application"), kind, description);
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
            return FeatureOf(feature) ?? throw new SensingFault("InvalidArgument", $"{Face} keeps no options for {feature}.");
        }

        private Task<T> Failed<T>(TFeature feature, SensingFault fault)
        {
            ReportError(feature, fault.Kind, fault.Message);
            var source = new TaskCompletionSource<T>();
            source.SetException(ErrorFor(fault.Kind, fault.Message));
            return source.Task;
        }

        protected Task<TSetting> ReadOptions(TFeature feature, TAccess access)
        {
            try
            {
                string name = Check(feature);
                return Task.FromResult((TSetting)SensingService.Read(Face, ScopeOf(access), name, () => Create(name)));
            }
            catch (SensingFault fault)
            {
                return Failed<TSetting>(feature, fault);
            }
        }

        protected Task WriteOption(TFeature feature, TProperty property, object value, TAccess access)
        {
            try
            {
                string name = Check(feature);
                SensingService.Write(Face, ScopeOf(access), name, property.ToString(), value, () => Create(name));
                return Task.FromResult(true);
            }
            catch (SensingFault fault)
            {
                return Failed<bool>(feature, fault);
            }
        }

        protected void SetFeature(TFeature feature, bool enabled)
        {
            try
            {
                string name = Check(feature);
                SensingService.SetEnabled(Face, name, enabled, () => Create(name));
                ReportSuccess(feature, enabled);
            }
            catch (SensingFault fault)
            {
                ReportError(feature, fault.Kind, fault.Message);
            }
        }
    }
}
