using System.Linq;
using System.Net.NetworkInformation;

namespace NationalInstruments.SystemsManagement.MinionConfigurator
{
    /// <summary>
    /// The facts about the agent that are read from this machine rather than from its files.
    /// </summary>
    public class MinionDataModel
    {
        /// <summary>
        /// The master's publish and request ports.
        /// </summary>
        private static readonly int[] MasterPorts = { 4505, 4506 };

        public bool IsConnectedToMaster => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
            .Any(x => x.State == TcpState.Established && MasterPorts.Contains(x.RemoteEndPoint.Port));
    }
}
