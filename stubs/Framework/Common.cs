// Stand-in for the framework's plugin state contract (Torritix.Enterprise.Client.Framework.Contract.Common):
// plugin states, dependency fail codes, the state-changed event args, and the debug trace provider.
using System;
using System.IO;
using Torritix.Asimov.Logger;

namespace Torritix.Enterprise.Client.Framework.Contract.Common
{
    public enum PluginState
    {
        NotInitialized,
        Enabled,
        Activating,
        Activated,
        Active,
        Deactivated,
        Disabled,
        Uninstalled,
        SoftDependencyFailure,
        HardDependencyFailure,
    }

    public enum DependencyFailCode
    {
        None,
        SensorUnavailable,
        DTTDriverMissing,
        IntelSoftSensorSvcNotRunning,
        ContextSensingServiceUnavailable,
        ProximitySensor_SoftDependency_NoDTTDriver,
        ProximitySensor_SoftDependency_NoICSS,
    }

    /// <summary>The state of a plugin, with the dependency that failed when it failed.</summary>
    public sealed class PluginStateInfo : IEquatable<PluginStateInfo>
    {
        public PluginStateInfo(PluginState state, DependencyFailCode failCode = DependencyFailCode.None)
        {
            State = state;
            FailCode = failCode;
        }

        public PluginState State { get; }

        public DependencyFailCode FailCode { get; }

        /// <summary>The plugin is active and doing its work.</summary>
        public static PluginStateInfo Busy { get; } = new PluginStateInfo(PluginState.Active);

        public static PluginStateInfo HardDependencyFailure(DependencyFailCode code)
        {
            return new PluginStateInfo(PluginState.HardDependencyFailure, code);
        }

        public static PluginStateInfo SoftDependencyFailure(DependencyFailCode code)
        {
            return new PluginStateInfo(PluginState.SoftDependencyFailure, code);
        }

        public bool Equals(PluginStateInfo other)
        {
            return !(other is null) && State == other.State && FailCode == other.FailCode;
        }

        public override bool Equals(object obj) => Equals(obj as PluginStateInfo);

        public override int GetHashCode() => ((int)State * 397) ^ (int)FailCode;

        public static bool operator ==(PluginStateInfo a, PluginStateInfo b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(PluginStateInfo a, PluginStateInfo b) => !(a == b);

        public override string ToString() => FailCode == DependencyFailCode.None ? State.ToString() : $"{State}({FailCode})";
    }

    public class PluginStateChangedEventArgs : EventArgs
    {
        public PluginStateChangedEventArgs(PluginStateInfo valueFrom, PluginStateInfo valueTo)
        {
            ValueFrom = valueFrom;
            ValueTo = valueTo;
        }

        public PluginStateInfo ValueFrom { get; }

        public PluginStateInfo ValueTo { get; }
    }

    /// <summary>
    /// Debug tracing on request: while started, every log line is also appended to a trace file in
    /// the data folder (Logs/debug-trace.log).
    /// </summary>
    public class DebugLogProvider
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(DebugLogProvider));

        private readonly string _TraceFile = Path.Combine(Stubs.Machine.DataFolder, "Logs", "debug-trace.log");

        public void Start()
        {
            if (LogManager.TraceFile == _TraceFile)
            {
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_TraceFile));
            LogManager.TraceFile = _TraceFile;
            _Logger.Info("Debug tracing started to " + _TraceFile);
        }

        public void Stop(bool flush)
        {
            if (LogManager.TraceFile == _TraceFile)
            {
                _Logger.Info("Debug tracing stopped.");
                LogManager.TraceFile = null;
            }
        }

        public void Delete()
        {
            Stop(true);
            if (File.Exists(_TraceFile))
            {
                File.Delete(_TraceFile);
            }
        }
    }
}
