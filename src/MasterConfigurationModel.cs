/*
 * Reads and writes a YAML master configuration file and reports whether the minion is enabled and
 * which masters it uses. The whole parsed file is kept in _parsedYaml. On a write only master,
 * master_type and retry_dns are replaced and master_finger is dropped, so other keys read earlier
 * are written back. RefreshMasterInfoAsync reparses on a worker thread only when the file is newer
 * than the last read, rebuilds _masters and the enabled flag, then raises change events.
 * ApplyChangesAsync edits the same dictionary, stops the service, writes the file, deletes stored
 * key files and restarts the service. Both report failure through ErrorStatus and a false return.
 */
using NationalInstruments.SystemsManagement.MinionConfigurator.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using YamlDotNet.Core;
using YamlDotNet.Serialization;
using Path = System.IO.Path;

namespace NationalInstruments.SystemsManagement.MinionConfigurator
{
    public class MasterConfigurationModel : INotifyPropertyChanged
    {
        private readonly string _masterConfigFileDir;
        private readonly string _masterConfigFilePath;
        private readonly string _minionMasterPubKeyFilePath;
        private readonly string _minionPubKeyFilePath;
        private readonly string _remoteRabbitConfigFilePath;
        private readonly string _remoteRabbitCertificateFilePath;

        /// <summary>
        /// MinValue marks "never read". RefreshMasterInfoAsync compares the file's last write time
        /// with this value to skip parsing an unchanged file.
        /// </summary>
        private DateTime _yamlLastReadTime = DateTime.MinValue;
        /// <summary>
        /// Holds every key of the last parsed file, not just the managed ones. It is empty until a
        /// read succeeds, so an apply before any refresh writes only the keys it sets.
        /// </summary>
        private Dictionary<string, object> _parsedYaml;

        private List<string> _masters;
        private string _errorStatus;
        private bool _isMinionServiceRunning;
        private bool _isMasterConfigFileEnabled;

        public MasterConfigurationModel()
        {
            _masters = new List<string>();
            _parsedYaml = new Dictionary<string, object>();
            string dataPath;
            // When the registry lookup fails, a subfolder of the common application data folder
            // becomes the root for every path built below.
            if (!Registry.TryGetKeyValue("SOFTWARE\\National Instruments\\Common\\Installer", "NIPUBAPPDATADIR", out dataPath))
            {
                dataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "National Instruments");
            }
            string saltConfFilePath = Path.Combine(dataPath, "salt", "conf");
            _masterConfigFileDir = Path.Combine(saltConfFilePath, "minion.d");
            _masterConfigFilePath = Path.Combine(_masterConfigFileDir, "master.conf");
            string saltKeyPath = Path.Combine(saltConfFilePath, "pki", "minion");
            _minionMasterPubKeyFilePath = Path.Combine(saltKeyPath, "minion_master.pub");
            _minionPubKeyFilePath = Path.Combine(saltKeyPath, "minion.pub");
            string skylineFolderPath= Path.Combine(dataPath, "Skyline");
            _remoteRabbitConfigFilePath = Path.Combine(skylineFolderPath, "SkylineConfigurations", "skyline_master.json");
            _remoteRabbitCertificateFilePath = Path.Combine(skylineFolderPath, "Certificates", 
                "rabbitmq-client", "rabbitmq-client.cer");
        }

        public IEnumerable<string> Masters => _masters;

        /// <summary>
        /// Both flags are set only by a refresh, so this value stays as of the last
        /// RefreshMasterInfoAsync even if the service stops later.
        /// </summary>
        public bool IsMinionEnabled => _isMinionServiceRunning && _isMasterConfigFileEnabled;

        /// <summary>
        /// The agent stores the master's key only once that master has accepted this minion's key.
        /// </summary>
        public bool IsMasterKeyAccepted => File.Exists(_minionMasterPubKeyFilePath);

        public string ErrorStatus
        {
            get { return _errorStatus; }
            private set
            {
                if (_errorStatus != value)
                {
                    _errorStatus = value;
                    OnPropertyChanged(nameof(ErrorStatus));
                }
            }
        }


        public string GetMinionPublicKey()
        {
            var minionPublicKey = string.Empty;
            // FileNotFoundException and DirectoryNotFoundException derive from IOException, so a
            // missing key yields an empty string. UnauthorizedAccessException is not an
            // IOException and reaches the caller.
            try
            {
                minionPublicKey = File.ReadAllText(_minionPubKeyFilePath);
            }
            // If the file doesn't exist
            catch (IOException)
            {
            }

            return minionPublicKey;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Refreshes _isMinionServiceRunning, _isMasterConfigFileEnabled, _masters based on minion service and 
        /// config file state.
        /// Returns false if there were errors during the operation
        /// </summary>
        public async Task<bool> RefreshMasterInfoAsync()
        {
            string errorMessage = string.Empty;
            // Both values are captured before the worker runs so events fire only on real
            // differences. ToArray is needed because _masters is cleared and refilled in place,
            // and comparing against the live list would always match.
            bool wasMinionEnabled = IsMinionEnabled;
            string[] previousMasters = Masters.ToArray();
            await Task.Run(() =>
            {
                try
                {
                    _isMinionServiceRunning = MinionServiceHelper.IsMinionServiceRunning;

                    DateTime masterConfLastWriteTime = DateTime.MinValue;
                    bool masterConfigExists = File.Exists(_masterConfigFilePath);
                    if (masterConfigExists)
                    {
                        masterConfLastWriteTime = File.GetLastWriteTime(_masterConfigFilePath);
                    }

                    // Example: a missing file on the first call still goes through the read,
                    // leaving no masters and the file disabled. A missing file keeps its write
                    // time at MinValue, so after that first read it is never reparsed.
                    if (_yamlLastReadTime == DateTime.MinValue || masterConfLastWriteTime > _yamlLastReadTime)
                    {
                        errorMessage = ReadMasterInfoFromDisk(masterConfigExists);
                    }
                }
                // If the file doesn't exist
                catch (IOException)
                {
                    // ReadMasterInfoFromDisk catches only YamlException, so a read failure lands
                    // here. At that point _parsedYaml is already cleared, _masters is unchanged
                    // and _yamlLastReadTime has not advanced, so the next refresh tries again.
                    errorMessage = LocalizedStrings.ReadConfigurationError;
                }
                catch (SecurityException)
                {
                    errorMessage = $"{LocalizedStrings.ReadConfigurationError} {LocalizedStrings.FilePermissionsError}";
                }
                catch (UnauthorizedAccessException)
                {
                    errorMessage = $"{LocalizedStrings.ReadConfigurationError} {LocalizedStrings.FileAccessError}";
                }
            });

            if (wasMinionEnabled != IsMinionEnabled)
            {
                OnPropertyChanged(nameof(IsMinionEnabled));
            }
            if (!previousMasters.SequenceEqual(Masters))
            {
                OnPropertyChanged(nameof(Masters));
            }
            ErrorStatus = errorMessage;
            return string.IsNullOrEmpty(ErrorStatus);
        }

        /// <summary>
        /// Returns string.Empty if successful, or any errors as a string
        /// </summary>
        private string ReadMasterInfoFromDisk(bool masterConfigFileExists)
        {
            // Cleared first so a missing file leaves no earlier keys. A null deserialization
            // result is replaced by an empty dictionary.
            _parsedYaml.Clear();
            // Parse config file
            Deserializer deserializer = new Deserializer();
            string errorMessage = string.Empty;
            try
            {
                if (masterConfigFileExists)
                {
                    string configFileContents = File.ReadAllText(_masterConfigFilePath);
                    _parsedYaml = deserializer.Deserialize<Dictionary<string, object>>(configFileContents) ?? new Dictionary<string, object>();
                }
                // Not reached after a syntax error, so a broken file is reparsed on the next
                // refresh.
                _yamlLastReadTime = DateTime.Now;
            }
            catch (YamlException)
            {
                errorMessage = $"{LocalizedStrings.ReadConfigurationError} {LocalizedStrings.ConfigurationSyntaxError}";
            }

            if (string.IsNullOrEmpty(errorMessage))
            {
                _masters.Clear();

                ParseMaster();
                ParseMasterType();
            }
            else
            {
                _masters.Clear();
                // _parsedYaml is left empty here, so a later apply writes only the managed keys.
                _isMasterConfigFileEnabled = false;
            }

            return errorMessage;
        }

        private void ParseMaster()
        {
            object masterYaml;
            // A plain string becomes the only master. A YAML sequence, which the deserializer
            // yields as List<object>, adds each non-blank string element in order. Any other shape
            // adds nothing. ParseMaster must run before ParseMasterType, whose fallback reads
            // Masters.
            if (_parsedYaml.TryGetValue("master", out masterYaml))
            {
                if (!AddMasterIfValidString(masterYaml))
                {
                    var masterList = masterYaml as List<object>;
                    if (masterList != null)
                    {
                        foreach (object subMasterYaml in masterList)
                        {
                            AddMasterIfValidString(subMasterYaml);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Determines if config enabled and which type
        /// </summary>
        private void ParseMasterType()
        {
            object masterTypeObject;
            if (_parsedYaml.TryGetValue("master_type", out masterTypeObject) && masterTypeObject is string)
            {
                var masterTypeString = (string)masterTypeObject;
                // A master_type that is not a string falls to the else branch. Any string other
                // than these two, including the disable value written by
                // CopyMasterConfigurationToDictionary, turns the file off.
                switch (masterTypeString)
                {
                    // Choclate compat always uses str, we will use failover if there are multiple masters
                    case "str":
                    case "failover":
                        _isMasterConfigFileEnabled = true;
                        break;
                    default:
                        // With "disabled" it will ignore all masters
                        _isMasterConfigFileEnabled = false;
                        break;
                }
            }
            else
            {
                // In the case that master_type is not specified (also happens when is_master_enabled == false),
                // enable configuration based on the masters specified
                _isMasterConfigFileEnabled = Masters.Any();
            }
        }

        /// <summary>
        /// Returns true if the changes were applied successfully
        /// </summary>
        public async Task<bool> ApplyChangesAsync(bool shouldEnable, IEnumerable<string> newMasters)
        {
            // Runs on the caller's thread before the worker starts, so newMasters is enumerated
            // there. Changes go into the dictionary even if the write later fails.
            CopyMasterConfigurationToDictionary(shouldEnable, newMasters);

            string errorMessage = await Task.Run(() =>
            {
                string errorString = string.Empty;
                try
                {
                    // A failed stop returns without writing the file or starting the service.
                    if (!MinionServiceHelper.StopMinionService())
                    {
                        return LocalizedStrings.MinionServiceStopError;
                    }
                    if (!Directory.Exists(_masterConfigFileDir))
                    {
                        Directory.CreateDirectory(_masterConfigFileDir);
                    }

                    Serializer serializer = new Serializer();
                    // StreamWriter truncates an existing file, so the serialized dictionary
                    // replaces all of its content. A string array under master is written as a
                    // YAML sequence.
                    using (StreamWriter masterConfigFileWriter = new StreamWriter(_masterConfigFilePath))
                    {
                        serializer.Serialize(masterConfigFileWriter, _parsedYaml);
                        masterConfigFileWriter.Flush();
                        masterConfigFileWriter.Close();
                    }

                    // Once the write succeeds, the stored master key is deleted, so
                    // IsMasterKeyAccepted reads false until a key is stored again. The remote
                    // configuration and certificate are removed only when disabling.
                    DeleteFileIfExists(_minionMasterPubKeyFilePath);
                    if (shouldEnable == false)
                    {
                        DeleteFileIfExists(_remoteRabbitConfigFilePath);
                        DeleteFileIfExists(_remoteRabbitCertificateFilePath);
                    }
                }
                catch (IOException)
                {
                    errorString = LocalizedStrings.ApplyConfigurationError;
                }
                catch (SecurityException)
                {
                    errorString = $"{LocalizedStrings.ApplyConfigurationError} {LocalizedStrings.FilePermissionsError}";
                }
                catch (UnauthorizedAccessException)
                {
                    errorString = $"{LocalizedStrings.ApplyConfigurationError} {LocalizedStrings.FileAccessError}";
                }

                // Start service
                if (!MinionServiceHelper.StartMinionService() && string.IsNullOrEmpty(errorString))
                {
                    return LocalizedStrings.MinionServiceStartError;
                }

                // Return error string if there was one
                return errorString;
            });
            ErrorStatus = errorMessage;
            return string.IsNullOrEmpty(ErrorStatus);
        }

        private void DeleteFileIfExists(string filePath)
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }

        private void CopyMasterConfigurationToDictionary(bool shouldEnable, IEnumerable<string> newMasters)
        {
            // Disabling ignores newMasters. Examples: enabling with [a] writes master a with type
            // str. Enabling with [a, b] writes the array with type failover and retry_dns 0.
            // Disabling or an empty list writes an empty master with type disable. retry_dns is
            // set only in the multi-master branch and is not removed by the others.
            var newMasterList = shouldEnable ? newMasters.ToArray() : new string[0];
            // Empty list - switch to blank
            if (newMasterList.Length == 0)
            {
                _parsedYaml["master"] = string.Empty;
                _parsedYaml["master_type"] = "disable";
            }
            // Single master - enable with master
            else if (newMasterList.Length == 1)
            {
                _parsedYaml["master"] = newMasterList[0];
                _parsedYaml["master_type"] = "str";
            }
            else // Multiple masters - enable with all masters, failover = 0 (quickest - 1s)
            {
                _parsedYaml["master"] = newMasterList;
                _parsedYaml["master_type"] = "failover";
                _parsedYaml["retry_dns"] = 0; // Retry every 1s - non-configurable
            }
            // This old config entry causes a conflict in configuring SHA256 masters
            _parsedYaml.Remove("master_finger");
        }

        private bool AddMasterIfValidString(object masterObject)
        {
            // Rejects non-strings and blank or whitespace-only strings. Returning false lets
            // ParseMaster try the list form, so a blank single master yields no masters.
            if (masterObject is string masterString && !string.IsNullOrWhiteSpace(masterString))
            {
                _masters.Add(masterString);
                return true;
            }
            return false;
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
