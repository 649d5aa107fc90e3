// Service Control Manager stand-in: Windows' service manager is not here, and Mono's
// System.ServiceProcess.ServiceController throws NotImplementedException on Linux. This plain
// stand-in keeps each service's status in this process (Stopped until started) and writes one
// trace line per Start and Stop. The service project compiles it only on non-Windows builds.
using System.Collections.Generic;
using System.Diagnostics;

namespace System.ServiceProcess
{
    public class ServiceController
    {
        private static readonly Dictionary<string, ServiceControllerStatus> states = new Dictionary<string, ServiceControllerStatus>();
        private readonly string name;

        public ServiceController(string name)
        {
            this.name = name;
        }

        public ServiceControllerStatus Status
        {
            get
            {
                lock (states)
                {
                    ServiceControllerStatus status;
                    return states.TryGetValue(name, out status) ? status : ServiceControllerStatus.Stopped;
                }
            }
        }

        public void Refresh() { }

        public void Close() { }

        public void Start()
        {
            SetStatus(ServiceControllerStatus.Running);
        }

        public void Stop()
        {
            SetStatus(ServiceControllerStatus.Stopped);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            if (Status != desiredStatus)
                throw new TimeoutException(name + " did not reach " + desiredStatus);
        }

        private void SetStatus(ServiceControllerStatus status)
        {
            lock (states) states[name] = status;
            Trace.WriteLine("ServiceController stand-in: " + name + " " + status);
        }
    }
}
