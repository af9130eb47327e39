/*
 * Checks the configuration model and its view model against real files and the agent service. Each
 * test starts from empty folders and a stopped service. Tests write master.conf and key or broker
 * files, load the view model the way the window does, and edit the failover rows. They then apply
 * or revert, and read master.conf back to see what was written.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.SystemsManagement.MinionConfigurator.Properties;
using Xunit;
using YamlDotNet.Serialization;

namespace NationalInstruments.SystemsManagement.MinionConfigurator
{
    public class ConfigurationTests : AgentFilesTest
    {
        private const string TwoMasters = "master: [host1, host2]\nmaster_type: failover\n";

        [Fact]
        public async Task LoadShowsTheMastersInOrderAndAnAddNewRow()
        {
            WriteFile(MasterConfPath, TwoMasters);
            SetAgentServiceRunning(true);

            var viewModel = await LoadAsync(new MasterConfigurationModel());

            Assert.Equal(new[] { "host1", "host2", "" }, Names(viewModel));
            // A failover file, with the service running, loads as an enabled agent.
            Assert.True(viewModel.ShouldEnableMinion);
            Assert.False(viewModel.IsDirty);
        }

        [Fact]
        public async Task UpdatingRowsToTheirOwnNamesIsNoEdit()
        {
            WriteFile(MasterConfPath, TwoMasters);
            var viewModel = await LoadAsync(new MasterConfigurationModel());
            var manager = viewModel.FailoverManager;

            manager.UpdateMasterName(manager.Masters[0], "host1");
            // Giving the add-new row an empty name, like giving host1 back to its own row, changes
            // nothing and counts as no edit.
            manager.UpdateMasterName(manager.Masters[2], "");

            Assert.Equal(new[] { "host1", "host2", "" }, Names(viewModel));
            Assert.False(viewModel.IsDirty);
        }

        [Fact]
        public async Task EditsKeepOneFirstRowAndOneAddNewRow()
        {
            WriteFile(MasterConfPath, TwoMasters);
            var viewModel = await LoadAsync(new MasterConfigurationModel());
            var manager = viewModel.FailoverManager;
            // masters is the manager's own list, so after each edit its indexes name the rows as
            // they stand then.
            var masters = manager.Masters;

            // Naming the add-new row makes it a master and appends a fresh empty row after it.
            manager.UpdateMasterName(masters[2], "host3");
            Assert.Equal(new[] { "host1", "host2", "host3", "" }, Names(viewModel));
            Assert.True(viewModel.IsDirty);

            // Removing host1 leaves host2, host3 and the add-new row. host2 is now first, so it
            // cannot move up.
            manager.RemoveMaster(masters[0]);
            Assert.False(masters[0].CanMoveUp);

            manager.MoveMasterUp(masters[1]);
            Assert.Equal(new[] { "host3", "host2", "" }, Names(viewModel));
            Assert.False(masters[0].CanMoveUp);
            Assert.True(masters[1].CanMoveUp);

            // The add-new row can be neither removed nor moved, so both calls leave the list as it
            // was.
            var addNewRow = masters[2];
            manager.RemoveMaster(addNewRow);
            manager.MoveMasterUp(addNewRow);
            Assert.Equal(new[] { "host3", "host2", "" }, Names(viewModel));
        }

        [Fact]
        public async Task ApplyWritesAListInFailoverOrderThenAPlainString()
        {
            // A single master written as a plain string, with a fingerprint, an id and a master
            // key file, shows what apply keeps and what it drops.
            WriteFile(MasterConfPath, "master: host1\nmaster_finger: 'ab:cd'\nid: testpc\n");
            WriteFile(MasterPubKeyPath, "master key");
            SetAgentServiceRunning(true);
            var viewModel = await LoadAsync(new MasterConfigurationModel());
            var manager = viewModel.FailoverManager;
            // The spaces are trimmed on apply. Naming row 1 appends a new empty row, so Masters[1]
            // is still host2, and moving it up puts it first.
            manager.UpdateMasterName(manager.Masters[1], " host2 ");
            manager.MoveMasterUp(manager.Masters[1]);

            Assert.True(await viewModel.ApplyChangesAsync());

            var conf = ReadMasterConf();
            // Read into an object dictionary, a YAML sequence comes back as List<object> and each
            // scalar comes back as a string, so retry_dns reads as "0".
            Assert.Equal(new object[] { "host2", "host1" }, (List<object>)conf["master"]);
            Assert.Equal("failover", conf["master_type"]);
            Assert.Equal("0", conf["retry_dns"]);
            Assert.Equal("testpc", conf["id"]);
            // Changing the masters drops the old fingerprint and deletes the master key file,
            // while id survives.
            Assert.False(conf.ContainsKey("master_finger"));
            Assert.False(File.Exists(MasterPubKeyPath));
            Assert.True(MinionServiceHelper.IsMinionServiceRunning);

            // With one master left, apply writes it as a plain string with master_type str instead
            // of a list.
            manager.RemoveMaster(manager.Masters[0]);
            Assert.True(await viewModel.ApplyChangesAsync());

            conf = ReadMasterConf();
            Assert.Equal("host1", conf["master"]);
            Assert.Equal("str", conf["master_type"]);
        }

        [Fact]
        public async Task DisablingBlanksTheMasterAndDeletesTheBrokerFiles()
        {
            WriteFile(MasterConfPath, TwoMasters);
            WriteFile(RabbitConfigPath, "{}");
            WriteFile(RabbitCertificatePath, "certificate");
            SetAgentServiceRunning(true);
            var viewModel = await LoadAsync(new MasterConfigurationModel());

            viewModel.ShouldEnableMinion = false;
            Assert.True(await viewModel.ApplyChangesAsync());

            var conf = ReadMasterConf();
            // Disabling writes an empty master, whatever masters were listed, and removes both
            // broker files.
            Assert.Equal("", conf["master"]);
            Assert.Equal("disable", conf["master_type"]);
            Assert.False(File.Exists(RabbitConfigPath));
            Assert.False(File.Exists(RabbitCertificatePath));
        }

        [Fact]
        public async Task EnablingAStoppedAgentWritesItsMasterAndStartsIt()
        {
            // master_type disable turns the agent off although a master is named. The service is
            // stopped at this point.
            WriteFile(MasterConfPath, "master: host1\nmaster_type: disable\n");
            var viewModel = await LoadAsync(new MasterConfigurationModel());
            Assert.False(viewModel.ShouldEnableMinion);

            viewModel.ShouldEnableMinion = true;
            Assert.True(await viewModel.ApplyChangesAsync());

            Assert.Equal("str", ReadMasterConf()["master_type"]);
            Assert.True(MinionServiceHelper.IsMinionServiceRunning);
        }

        [Fact]
        public async Task AnApplyThatCannotWriteFailsAndStartsTheServiceAgain()
        {
            // A folder at master.conf's path makes writing the file fail.
            Directory.CreateDirectory(MasterConfPath);
            SetAgentServiceRunning(true);
            var model = new MasterConfigurationModel();
            var viewModel = await LoadAsync(model);

            Assert.False(await viewModel.ApplyChangesAsync());

            Assert.StartsWith(LocalizedStrings.ApplyConfigurationError, model.ErrorStatus);
            // Only the start of the error text is checked. The service that ran before the apply
            // is running after the failure too.
            Assert.True(MinionServiceHelper.IsMinionServiceRunning);
        }

        [Fact]
        public async Task RevertDropsEditsAndShowsTheRowsOnDisk()
        {
            WriteFile(MasterConfPath, TwoMasters);
            var viewModel = await LoadAsync(new MasterConfigurationModel());
            var manager = viewModel.FailoverManager;
            manager.RemoveMaster(manager.Masters[0]);
            manager.UpdateMasterName(manager.Masters[0], "host9");

            Assert.True(await viewModel.RevertAsync());

            Assert.Equal(new[] { "host1", "host2", "" }, Names(viewModel));
            Assert.False(viewModel.IsDirty);
        }

        [Fact]
        public async Task AConfigurationThatIsNotYamlGivesNoMastersAndNotEnabled()
        {
            WriteFile(MasterConfPath, TwoMasters);
            SetAgentServiceRunning(true);
            var model = new MasterConfigurationModel();
            // A good first read gives the model masters and an enabled state, so the empty list
            // and false afterwards show that a failed read clears them.
            Assert.True(await model.RefreshMasterInfoAsync());

            WriteFile(MasterConfPath, "master: [host1\n");

            Assert.False(await model.RefreshMasterInfoAsync());
            // The read message and the syntax message are joined by one space.
            Assert.Equal($"{LocalizedStrings.ReadConfigurationError} {LocalizedStrings.ConfigurationSyntaxError}", model.ErrorStatus);
            Assert.Empty(model.Masters);
            Assert.False(model.IsMinionEnabled);
        }

        [Fact]
        public void ThePublicKeyIsTheKeyFileOrEmpty()
        {
            var model = new MasterConfigurationModel();
            Assert.Equal(string.Empty, model.GetMinionPublicKey());

            WriteFile(MinionPubKeyPath, "-----BEGIN PUBLIC KEY-----\nMIIB\n");
            // The file's text comes back exactly, line breaks included.
            Assert.Equal("-----BEGIN PUBLIC KEY-----\nMIIB\n", model.GetMinionPublicKey());
        }

        private static IEnumerable<string> Names(MasterConfigurationViewModel viewModel)
        {
            return viewModel.FailoverManager.Masters.Select(x => x.Name);
        }

        private static Dictionary<string, object> ReadMasterConf()
        {
            // master.conf is read fresh on each call, so each check sees what the last apply
            // wrote.
            return new Deserializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(MasterConfPath));
        }
    }
}
