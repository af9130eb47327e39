// Test stand-in for Windows' service control manager: only the members MinionServiceHelper calls.
// Services live in this process; each name starts Stopped, and Start and Stop switch it.
using System;
using System.Collections.Generic;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4,
    }

    public class TimeoutException : SystemException
    {
    }

    public class ServiceController : IDisposable
    {
        private static readonly Dictionary<string, ServiceControllerStatus> Services = new Dictionary<string, ServiceControllerStatus>();

        private readonly string _name;

        public ServiceController(string name)
        {
            _name = name;
        }

        public ServiceControllerStatus Status
        {
            get
            {
                lock (Services)
                {
                    return Services.TryGetValue(_name, out var status) ? status : ServiceControllerStatus.Stopped;
                }
            }
        }

        public void Start()
        {
            Switch(ServiceControllerStatus.Stopped, ServiceControllerStatus.Running);
        }

        public void Stop()
        {
            Switch(ServiceControllerStatus.Running, ServiceControllerStatus.Stopped);
        }

        /// <summary>
        /// A switch is done at once, so a wait ends at once, or times out when it never comes.
        /// </summary>
        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            if (Status != desiredStatus)
            {
                throw new TimeoutException();
            }
        }

        public void Dispose()
        {
        }

        private void Switch(ServiceControllerStatus from, ServiceControllerStatus to)
        {
            lock (Services)
            {
                if (Status != from)
                {
                    throw new InvalidOperationException($"The service {_name} is not {from}.");
                }
                Services[_name] = to;
            }
        }
    }
}
