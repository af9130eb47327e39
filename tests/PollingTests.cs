/*
 * Moves the polling manager through each status by changing master.conf, the agent service, a
 * loopback connection and the master key. Every check reads a status from a poll that has just
 * finished.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace NationalInstruments.SystemsManagement.MinionConfigurator
{
    public class PollingTests : AgentFilesTest
    {
        [Fact]
        public async Task EachPollMapsTheAgentToItsStatus()
        {
            WriteFile(MasterConfPath, "master: host1\nmaster_type: str\n");
            var polling = new MinionStatusPollingManager(new MasterConfigurationModel(), new MinionDataModel());
            var changes = new List<string>();
            polling.PropertyChanged += (sender, e) => changes.Add(e.PropertyName);

            await polling.StartPollingAsync();
            Assert.True(polling.IsPolling);
            // The file names a master, but the service is still stopped, so the first poll gives
            // Disabled.
            Assert.Equal(MinionStatus.Disabled, polling.MinionStatus);
            Assert.Equal(new[] { nameof(MinionStatusPollingManager.MinionStatus) }, changes);

            SetAgentServiceRunning(true);
            Assert.Equal(MinionStatus.Disconnected, await PollAgainAsync(polling));

            // The client's connection ends at port 4506, which the data model counts as a master
            // port.
            var listener = new TcpListener(IPAddress.Loopback, 4506);
            listener.Start();
            try
            {
                using (var client = new TcpClient())
                {
                    await client.ConnectAsync(IPAddress.Loopback, 4506);
                    Assert.Equal(MinionStatus.NotApproved, await PollAgainAsync(polling));

                    WriteFile(MasterPubKeyPath, "master key");
                    Assert.Equal(MinionStatus.Connected, await PollAgainAsync(polling));
                }
            }
            finally
            {
                listener.Stop();
            }

            WriteFile(MasterConfPath, "master: [host1\n");
            // A configuration that does not parse gives Unknown, before the connection is looked
            // at.
            Assert.Equal(MinionStatus.Unknown, await PollAgainAsync(polling));

            await polling.StopPollingAsync();
            Assert.False(polling.IsPolling);
        }

        /// <summary>
        /// Stops polling and starts it again, which polls at once.
        /// </summary>
        private static async Task<MinionStatus> PollAgainAsync(MinionStatusPollingManager polling)
        {
            // Without the stop, StartPollingAsync would return at once, and the status could be up
            // to two seconds old.
            await polling.StopPollingAsync();
            Assert.False(polling.IsPolling);
            await polling.StartPollingAsync();
            return polling.MinionStatus;
        }
    }
}
