using System;
using System.ServiceProcess;

namespace NationalInstruments.SystemsManagement.MinionConfigurator
{
    /// <summary>
    /// Stops, starts and queries the agent's Windows service.
    /// </summary>
    public static class MinionServiceHelper
    {
        private const string MinionServiceName = "nisaltminion";
        private static readonly TimeSpan ServiceStatusTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// A service that is not installed counts as not running.
        /// </summary>
        public static bool IsMinionServiceRunning
        {
            get
            {
                try
                {
                    using (var service = new ServiceController(MinionServiceName))
                    {
                        return service.Status == ServiceControllerStatus.Running;
                    }
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns true once the service is stopped, also when it already was.
        /// </summary>
        public static bool StopMinionService()
        {
            return SetMinionServiceStatus(ServiceControllerStatus.Stopped);
        }

        /// <summary>
        /// Returns true once the service is running, also when it already was.
        /// </summary>
        public static bool StartMinionService()
        {
            return SetMinionServiceStatus(ServiceControllerStatus.Running);
        }

        /// <summary>
        /// Returns false when the service is missing, refuses the request or does not reach the
        /// status in time.
        /// </summary>
        private static bool SetMinionServiceStatus(ServiceControllerStatus status)
        {
            try
            {
                using (var service = new ServiceController(MinionServiceName))
                {
                    if (service.Status != status)
                    {
                        if (status == ServiceControllerStatus.Running)
                        {
                            service.Start();
                        }
                        else
                        {
                            service.Stop();
                        }
                        service.WaitForStatus(status, ServiceStatusTimeout);
                    }
                    return true;
                }
            }
            catch (InvalidOperationException)
            {
                return false;
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                return false;
            }
        }
    }
}
