/*
 * Keeps an ordered list of failover options that ends with a blank placeholder. Typing into the
 * placeholder turns it into a real entry and appends a new one. IsFirstOption marks index 0 so
 * that entry cannot move up. MasterFailoverListModified is raised for renames, removals and moves,
 * but not for ResetMasters. The casts to MasterFailoverOption expect items created by this class.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace NationalInstruments.SystemsManagement.MinionConfigurator
{
    public class MasterFailoverManager
    {
        public MasterFailoverManager()
        {
            Masters = new ObservableCollection<IMasterFailoverOption>();
        }

        public ObservableCollection<IMasterFailoverOption> Masters { get; private set; }

        public event EventHandler MasterFailoverListModified;

        public void ResetMasters(IEnumerable<string> masters)
        {
            Masters.Clear();
            // Only the first loaded master is flagged first. With no masters, the placeholder
            // added next takes that flag.
            bool first = true;
            foreach (string master in masters)
            {
                Masters.Add(new MasterFailoverOption
                {
                    Name = master,
                    IsFirstOption = first,
                });
                first = false;
            }

            AddNewMasterOption();
        }

        public void UpdateMasterName(IMasterFailoverOption master, string newName)
        {
            var masterOption = (MasterFailoverOption)master;
            // WPF raises TextChanged when a binding first fills the box, which is no edit.
            if (masterOption.Name == newName)
            {
                // Returning before raising the event keeps such a fill from marking the view
                // dirty.
                return;
            }
            masterOption.Name = newName;

            // If this is the "Add New" option then convert it to a regular one and add a new "Add New" one
            if (masterOption.IsAddNewOption)
            {
                masterOption.IsAddNewOption = false;
                AddNewMasterOption();
            }

            OnMasterFailoverListModified();
        }

        public IEnumerable<IMasterFailoverOption> GetNonEmptyMasters()
        {
            // Evaluated lazily, so it sees the list as it is when enumerated. A master renamed to
            // blank stays in Masters but is dropped here.
            return Masters.Where(x => !string.IsNullOrWhiteSpace(x.Name));
        }

        public void RemoveMaster(IMasterFailoverOption masterToRemove)
        {
            // The placeholder reports CanDelete false and is not removed.
            if (!masterToRemove.CanDelete)
            {
                return;
            }

            Masters.Remove(masterToRemove);
            // Re-flags whatever is now at index 0. Removing the first master promotes the next
            // one, or the placeholder if none remain.
            if (Masters.Any())
            {
                var firstMaster = (MasterFailoverOption)Masters[0];
                firstMaster.IsFirstOption = true;
            }
            OnMasterFailoverListModified();
        }

        public void MoveMasterUp(IMasterFailoverOption master)
        {
            int index = Masters.IndexOf(master);
            if (!master.CanMoveUp || index == 0 || index == -1)
            {
                return;
            }

            // Moving from index 1 swaps the first flags. Example: with [A, B, placeholder], moving
            // B up gives B first and lets A move up.
            if (index == 1)
            {
                var firstMaster = (MasterFailoverOption)Masters[0];
                firstMaster.IsFirstOption = false;
                var secondMaster = (MasterFailoverOption)Masters[1];
                secondMaster.IsFirstOption = true;
            }

            Masters.Move(index, index - 1);
            OnMasterFailoverListModified();
        }

        private void AddNewMasterOption()
        {
            Masters.Add(new MasterFailoverOption
            {
                Name = string.Empty,
                IsFirstOption = !Masters.Any(),
                IsAddNewOption = true,
            });
        }

        private void OnMasterFailoverListModified()
        {
            MasterFailoverListModified?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The flag setters raise events for the derived CanMoveUp and CanDelete rather than for
        /// the flags themselves, so controls bound to those values refresh.
        /// </summary>
        private class MasterFailoverOption : IMasterFailoverOption, INotifyPropertyChanged
        {
            private bool _isFirstOption;
            private bool _isAddNewOption;
            private string _name;

            public event PropertyChangedEventHandler PropertyChanged;

            public bool IsFirstOption
            {
                get { return _isFirstOption; }
                set
                {
                    if (_isFirstOption != value)
                    {
                        _isFirstOption = value;
                        OnPropertyChanged(nameof(CanMoveUp));
                    }
                }
            }

            public bool IsAddNewOption
            {
                get { return _isAddNewOption; }
                set
                {
                    if (_isAddNewOption != value)
                    {
                        _isAddNewOption = value;
                        OnPropertyChanged(nameof(CanMoveUp));
                        OnPropertyChanged(nameof(CanDelete));
                    }
                }
            }

            public bool CanDelete => !IsAddNewOption;

            public bool CanMoveUp => !IsFirstOption && !IsAddNewOption;

            public string Name
            {
                get { return _name; }
                set
                {
                    if (_name != value)
                    {
                        _name = value;
                        OnPropertyChanged(nameof(Name));
                    }
                }
            }

            private void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
