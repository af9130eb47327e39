/*
 * Connects the model to editable view state. It loads ShouldEnableMinion and the failover list
 * from the model, sets IsDirty on any toggle or list edit, and passes trimmed non-blank names to
 * the model on apply. Model change events reload the view only while IsDirty is false, so a
 * refresh does not overwrite unsaved edits.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace NationalInstruments.SystemsManagement.MinionConfigurator
{
    public class MasterConfigurationViewModel : INotifyPropertyChanged
    {
        private bool _shouldEnableMinion;
        private bool _isDirty;

        private readonly MasterConfigurationModel _model;

        public MasterConfigurationViewModel(MasterConfigurationModel model)
        {
            _model = model;
            _model.PropertyChanged += Model_PropertyChanged;
            FailoverManager = new MasterFailoverManager();
            FailoverManager.MasterFailoverListModified += FailoverManager_MasterFailoverListModified;
            // Before any refresh the model holds no masters and reports disabled, so the view
            // starts that way.
            UpdateViewModelFromModel();
        }

        public MasterFailoverManager FailoverManager { get; private set; }

        public bool ShouldEnableMinion
        {
            get
            {
                return _shouldEnableMinion;
            }
            set
            {
                if (_shouldEnableMinion != value)
                {
                    _shouldEnableMinion = value;
                    OnPropertyChanged(nameof(ShouldEnableMinion));
                    // Any change marks the view dirty, including one made while loading from the
                    // model.
                    IsDirty = true;
                }
            }
        }

        public bool IsDirty
        {
            get { return _isDirty; }
            private set
            {
                if (_isDirty != value)
                {
                    _isDirty = value;
                    OnPropertyChanged(nameof(IsDirty));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Updates the view with the values read from the system and returns if it was successful
        /// </summary>
        public async Task<bool> RevertAsync()
        {
            bool success = await _model.RefreshMasterInfoAsync();
            UpdateViewModelFromModel();
            return success;
        }

        /// <summary>
        /// Applies changes from the view; returns if it was successful
        /// </summary>
        public Task<bool> ApplyChangesAsync()
        {
            // Blank names are dropped before trimming. IsDirty is not cleared here, so after an
            // apply model events are ignored until RevertAsync runs.
            return _model.ApplyChangesAsync(ShouldEnableMinion, FailoverManager.GetNonEmptyMasters().Select(x => x.Name.Trim()));
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void UpdateViewModelFromModel()
        {
            ShouldEnableMinion = _model.IsMinionEnabled;
            FailoverManager.ResetMasters(_model.Masters);
            // Must come last, because setting ShouldEnableMinion above sets IsDirty. ResetMasters
            // raises no modified event.
            IsDirty = false;
        }

        private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // nameof(_model.Masters) yields "Masters", matching the names the model raises.
            if (!IsDirty && (e.PropertyName == nameof(_model.Masters) || e.PropertyName == nameof(_model.IsMinionEnabled)))
            {
                UpdateViewModelFromModel();
            }
        }

        private void FailoverManager_MasterFailoverListModified(object sender, EventArgs e)
        {
            IsDirty = true;
        }
    }
}
