using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using Xunit;

// The tests share the agent's files and its service, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NationalInstruments.SystemsManagement.MinionConfigurator
{
    /// <summary>
    /// Lays out the agent's files where the model looks for them off Windows (the common
    /// application data folder) and removes them again; the agent service starts stopped.
    /// </summary>
    public abstract class AgentFilesTest : IDisposable
    {
        protected static readonly string DataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "National Instruments");
        protected static readonly string MasterConfPath = Path.Combine(DataPath, "salt", "conf", "minion.d", "master.conf");
        protected static readonly string MasterPubKeyPath = Path.Combine(DataPath, "salt", "conf", "pki", "minion", "minion_master.pub");
        protected static readonly string MinionPubKeyPath = Path.Combine(DataPath, "salt", "conf", "pki", "minion", "minion.pub");
        protected static readonly string RabbitConfigPath = Path.Combine(DataPath, "Skyline", "SkylineConfigurations", "skyline_master.json");
        protected static readonly string RabbitCertificatePath = Path.Combine(DataPath, "Skyline", "Certificates", "rabbitmq-client", "rabbitmq-client.cer");

        protected AgentFilesTest()
        {
            Dispose();
            SetAgentServiceRunning(false);
        }

        public void Dispose()
        {
            foreach (string folder in new[] { "salt", "Skyline" })
            {
                string path = Path.Combine(DataPath, folder);
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            if (Directory.Exists(DataPath) && !Directory.EnumerateFileSystemEntries(DataPath).Any())
            {
                Directory.Delete(DataPath);
            }
        }

        /// <summary>
        /// The kernel stamps files with a coarse clock, so a file written just after a read could
        /// look older than that read; the stamp is moved ahead to make the model read it again.
        /// </summary>
        protected static void WriteFile(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            File.SetLastWriteTime(path, DateTime.Now.AddSeconds(1));
        }

        protected static void SetAgentServiceRunning(bool running)
        {
            using (var service = new ServiceController("nisaltminion"))
            {
                if (running && service.Status != ServiceControllerStatus.Running)
                {
                    service.Start();
                }
                else if (!running && service.Status == ServiceControllerStatus.Running)
                {
                    service.Stop();
                }
            }
        }

        /// <summary>
        /// Loads the view model as MainWindow does: built on the model, then reverted to disk.
        /// </summary>
        protected static async Task<MasterConfigurationViewModel> LoadAsync(MasterConfigurationModel model)
        {
            var viewModel = new MasterConfigurationViewModel(model);
            await viewModel.RevertAsync();
            return viewModel;
        }
    }
}
