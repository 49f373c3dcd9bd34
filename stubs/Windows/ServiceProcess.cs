// Stand-in for System.ServiceProcess (the Windows Service Control Manager), over the services of
// the machine file: starting and stopping a service really changes its status.
using System;
using Stubs;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4,
        Paused = 7,
    }

    public enum ServiceStartMode
    {
        Automatic = 2,
        Manual = 3,
        Disabled = 4,
    }

    /// <summary>Thrown when a service does not reach the wanted status in time.</summary>
    public class TimeoutException : Exception
    {
        public TimeoutException(string message) : base(message)
        {
        }
    }

    /// <summary>A Windows service of the machine file, by name.</summary>
    public class ServiceController : IDisposable
    {
        public ServiceController()
        {
        }

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; set; }

        private MachineService Find()
        {
            MachineService service = Machine.FindService(ServiceName);
            if (service == null)
            {
                throw new InvalidOperationException($"Service {ServiceName} was not found on computer.");
            }
            return service;
        }

        public ServiceControllerStatus Status
        {
            get { return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), Find().Status); }
        }

        public ServiceStartMode StartType
        {
            get { return (ServiceStartMode)Enum.Parse(typeof(ServiceStartMode), Find().StartMode); }
        }

        /// <summary>Starts the service; a disabled service cannot start.</summary>
        public void Start()
        {
            MachineService service = Find();
            if (service.StartMode == nameof(ServiceStartMode.Disabled))
            {
                throw new InvalidOperationException($"Cannot start service {ServiceName}: it is disabled.");
            }
            SetStatus(service, ServiceControllerStatus.Running);
        }

        public void Stop()
        {
            SetStatus(Find(), ServiceControllerStatus.Stopped);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            if (Status != desiredStatus)
            {
                throw new TimeoutException($"Service {ServiceName} did not reach {desiredStatus} in {timeout}.");
            }
        }

        /// <summary>Sets the start mode of the named service, as the SCM's configuration call does.</summary>
        public static void SetStartMode(string name, ServiceStartMode mode)
        {
            MachineService service = new ServiceController(name).Find();
            if (service.StartMode != mode.ToString())
            {
                service.StartMode = mode.ToString();
                Output.Print("service", $"{service.Name} start mode {mode}");
            }
        }

        private static void SetStatus(MachineService service, ServiceControllerStatus status)
        {
            if (service.Status != status.ToString())
            {
                service.Status = status.ToString();
                Output.Print("service", $"{service.Name} {status}");
                Machine.RaiseServiceChanged(service);
            }
        }

        public void Dispose()
        {
        }
    }
}
