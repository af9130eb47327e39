using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using NationalInstruments.SystemsManagement.MinionConfigurator.Properties;
using System.Windows.Controls;
using System.ServiceProcess;
using System.Management;

namespace NationalInstruments.SystemsManagement.MinionConfigurator
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        private bool _isBusy = false;
        private bool _canSaveRevert = false;
        private bool _displayingSaveFailedError = false;
        private string _busyText = null;
        private string _statusString = null;
        private string _errorMessage = null;
        private MinionStatusPollingManager _pollingManager;
        private MasterConfigurationModel _masterConfigModel;

        /// <summary>
        /// Constructor for the main window
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            
            // Connect the grid component of the main window to this class
            MainGrid.DataContext = this;

            // Initialize the data binding for the Minion status
            StatusString = LocalizedStrings.Unknown;
            
            // Initialize the master configuration models
            _masterConfigModel = new MasterConfigurationModel();
            _masterConfigModel.PropertyChanged += MasterConfigModel_PropertyChanged;
            MasterConfigViewModel = new MasterConfigurationViewModel(_masterConfigModel);
            MasterConfigViewModel.PropertyChanged += MasterConfigViewModel_PropertyChanged;
            
            // Initialize the Minion data model for polling
            MinionData = new MinionDataModel();
            
            // Initialize the Minion polling manager
            _pollingManager = new MinionStatusPollingManager(_masterConfigModel, MinionData);
            
            // Listen for changes in the Minion status from the polling manager
            _pollingManager.PropertyChanged += PollingManager_PropertyChanged;            
            
            // Get the master info for the currently approved master (if any),
            // and then start polling for Minion status.
            AsyncHelpers.IgnoreAwait(RefreshMasterInfoAsync());
        }

        /// <summary>
        /// This event fires when a value changes on the UI.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Master configuration view model
        /// </summary>
        public MasterConfigurationViewModel MasterConfigViewModel { get; }
        
        public MinionDataModel MinionData { get; }

        public bool IsBusy
        {
            get { return _isBusy; }
            private set
            {
                if (_isBusy != value)
                {
                    _isBusy = value;
                    OnPropertyChanged(nameof(IsBusy));
                    // ShowBottomStatusBar and ShowErrorMessage are computed from IsBusy, so
                    // bindings must be told they changed too.
                    OnPropertyChanged(nameof(ShowBottomStatusBar));
                    OnPropertyChanged(nameof(ShowErrorMessage));
                }
            }
        }

        public string BusyText
        {
            get { return _busyText; }
            private set
            {
                if (_busyText != value)
                {
                    _busyText = value;
                    // IsBusy follows BusyText: null or empty means not busy, any other text means
                    // busy. For example, string.Empty after an apply hides the busy state.
                    IsBusy = !string.IsNullOrEmpty(_busyText);
                    OnPropertyChanged(nameof(BusyText));
                }
            }
        }

        public string StatusString
        {
            get { return _statusString; }
            private set
            {
                if (_statusString != value)
                {
                    _statusString = value;
                    OnPropertyChanged(nameof(StatusString));
                    // ShowStatusWarning is computed from StatusString and needs its own
                    // notification.
                    OnPropertyChanged(nameof(ShowStatusWarning));
                }
            }
        }

        /// <summary>
        /// This compares against the localized text, so it depends on StatusString being set only
        /// from LocalizedStrings values.
        /// </summary>
        public bool ShowStatusWarning => StatusString == LocalizedStrings.NotApproved;

        public bool DisplayingSaveFailedError
        {
            get { return _displayingSaveFailedError; }
            private set
            {
                if (_displayingSaveFailedError != value)
                {
                    _displayingSaveFailedError = value;
                    if (!_displayingSaveFailedError)
                    {
                        // When the save-failure hold is released, ErrorMessage picks up the
                        // model's current ErrorStatus, since any changes during the hold were
                        // dropped.
                        ErrorMessage = _masterConfigModel.ErrorStatus;
                    }
                }
            }
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
            private set
            {
                // While a save failure is on display, ErrorMessage ignores new values, so the
                // failure text stays visible even when the model later reports a different
                // ErrorStatus.
                if (!DisplayingSaveFailedError && _errorMessage != value)
                {
                    _errorMessage = value;
                    OnPropertyChanged(nameof(ErrorMessage));
                    OnPropertyChanged(nameof(ShowErrorMessage));
                }
            }
        }

        /// <summary>
        /// Errors are hidden while busy and return once busy text is cleared.
        /// </summary>
        public bool ShowErrorMessage => !IsBusy && !string.IsNullOrEmpty(ErrorMessage);

        public bool CanSaveRevert
        {
            get { return _canSaveRevert; }
            private set
            {
                if (_canSaveRevert != value)
                {
                    _canSaveRevert = value;
                    OnPropertyChanged(nameof(CanSaveRevert));
                    OnPropertyChanged(nameof(ShowBottomStatusBar));
                }
            }
        }

        /// <summary>
        /// The bottom bar holds Apply and Revert plus the busy text, so it shows when there are
        /// edits or work in progress.
        /// </summary>
        public bool ShowBottomStatusBar => CanSaveRevert || IsBusy;

        protected void OnPropertyChanged(string propertyName)
        {
            //Notify any listeners that the property has changed
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /* UI event handlers */
        private void ViewKey_Click(object sender, RoutedEventArgs e)
        {
            ViewKeyDialog viewKeyDialog = new ViewKeyDialog
            {
                Owner = this,
                PublicKey = _masterConfigModel.GetMinionPublicKey()
            };

            viewKeyDialog.ShowDialog();
        }

        private void RemoveMaster_Click(object sender, RoutedEventArgs e)
        {
            Button obj = sender as Button;
            if (obj != null)
            {
                // Tag is bound to the item in the list template, so it carries the failover option
                // this button belongs to.
                IMasterFailoverOption option = obj.Tag as IMasterFailoverOption;
                MasterConfigViewModel.FailoverManager.RemoveMaster(option);
            }
        }

        private void MoveUp_Click(object sender, RoutedEventArgs e)
        {
            Button obj = sender as Button;
            if (obj != null)
            {
                IMasterFailoverOption option = obj.Tag as IMasterFailoverOption;
                MasterConfigViewModel.FailoverManager.MoveMasterUp(option);
            }
        }

        private async void Apply_Click(object sender, RoutedEventArgs e)
        {
            // Clear the save-failure hold first so the model's error updates reach ErrorMessage
            // again during this apply.
            DisplayingSaveFailedError = false;
            BusyText = LocalizedStrings.ApplyingStatus;

            // Polling is stopped before applying so status updates cannot replace the Restarting
            // text while the agent is being reconfigured.
            await _pollingManager.StopPollingAsync();

            // At this point, the status will be visible in the status bar, so let's just set the Busy status text
            // to something generic for now, and the MinionStatus will update once the status polling kicks in again.
            StatusString = LocalizedStrings.Restarting;

            // Call the ApplyChangesAsync task and wait 
            bool success = await MasterConfigViewModel.ApplyChangesAsync();

            if (success)
            {
                // On success the saved configuration is reloaded; this also clears the busy text
                // and restarts polling.
                await RefreshMasterInfoAsync();
            }
            else
            {
                // Hold the current error text so the apply failure is not overwritten while
                // polling restarts.
                DisplayingSaveFailedError = true;

                /* the save failed, so the configuration has not been updated. The IsDirty flag should
                 * still be true. We need to clear the busy text, and restart the Minion status polling
                 * so that the status bar at the bottom is re-enabled. */
                BusyText = string.Empty;

                // start polling again after the status has been restored
                await _pollingManager.StartPollingAsync();
            }
        }

        private async void Revert_Click(object sender, RoutedEventArgs e)
        {
            // There are no changes to save, so this will have the effect of restoring the last
            // saved master configuration. Just in case the user was trying to save the master, but it
            // failed validation, this will reset the error message.
            DisplayingSaveFailedError = false;
            await RefreshMasterInfoAsync();
        }

        /// <summary>
        /// Steps run in order: stop polling, show busy text, reload, clear busy text, restart
        /// polling, so the status bar never shows polled status while data is being reloaded.
        /// </summary>
        private async Task RefreshMasterInfoAsync()
        {
            // Stop polling the Minion status
            await _pollingManager.StopPollingAsync();

            // Revert any changes
            BusyText = LocalizedStrings.LoadingMinionInfo;

            await MasterConfigViewModel.RevertAsync();

            // Restart polling of the Minion status
            BusyText = string.Empty;

            await _pollingManager.StartPollingAsync();
        }

        private void FailoverOption_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // A direct cast is used because this handler is wired only to the TextBox in the item
            // template.
            TextBox textbox = (TextBox)sender;
            IMasterFailoverOption option = textbox.Tag as IMasterFailoverOption;
            MasterConfigViewModel.FailoverManager.UpdateMasterName(option, textbox.Text);
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            //If we currently are polling don't close the window, cancel close until the polling is done and closed
            if (_pollingManager.IsPolling)
            {
                e.Cancel = true;
                // Closing is cancelled while polling runs; once polling stops, Close is called
                // again on the UI thread, which raises Closing again and goes through only when
                // IsPolling is false.
                _pollingManager.StopPollingAsync().ContinueWith(t => { Close(); }, TaskScheduler.FromCurrentSynchronizationContext());
            }
        }

        private void MasterConfigViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MasterConfigurationViewModel.IsDirty))
            {
                // Apply and Revert are enabled only while the view model has unsaved edits.
                CanSaveRevert = MasterConfigViewModel.IsDirty;
            }
        }

        private void MasterConfigModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MasterConfigurationModel.ErrorStatus))
            {
                ErrorMessage = _masterConfigModel.ErrorStatus;
            }
        }

        private void PollingManager_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Update the Minion status string when the status changes
            if (e.PropertyName == nameof(MinionStatusPollingManager.MinionStatus))
            {
                // A status with no case here leaves StatusString unchanged.
                switch (_pollingManager.MinionStatus)
                {
                    case MinionStatus.Unknown:
                        StatusString = LocalizedStrings.Unknown;
                        break;
                    case MinionStatus.Disabled:
                        StatusString = LocalizedStrings.Disabled;
                        break;
                    case MinionStatus.Disconnected:
                        StatusString = LocalizedStrings.Disconnected;
                        break;
                    case MinionStatus.Connected:
                        StatusString = LocalizedStrings.Connected;
                        break;
                    case MinionStatus.NotApproved:
                        StatusString = LocalizedStrings.NotApproved;
                        break;
                    case MinionStatus.Enabled:
                        StatusString = LocalizedStrings.Enabled;
                        break;
                }
            }
        }
    }
}
