/*
 * Drives a dialog that edits one geodetic-engineer profile and keeps a shared ProfileStore in step
 * with it. ProfileNames mirrors the store as sorted, de-duplicated names. Selecting a name loads a
 * clone of that stored profile into Current, while Add, Update and Remove write a clone of Current
 * back and then rebuild the list. The _isRefreshing flag stops the rebuild from loading a profile
 * twice, and _originalProfileName remembers which stored name an update replaces after a rename.
 * OK and Cancel only raise RequestClose with true or false.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using App.Validation;
using Localization;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.ViewModels
{
    /// <summary>MVVM state for managing shared geodetic-engineer profiles.</summary>
    public sealed class GeodeticEngineerInfoDialogViewModel : ViewModelBase
    {
        private readonly ProfileStore _profileStore;
        private string _selectedProfileName;
        /// <summary>
        /// The name selected in the list, kept so that UpdateProfile can replace that stored entry
        /// even after the user edits Current.Name.
        /// </summary>
        private string _originalProfileName = string.Empty;
        private string _statusMessage = string.Empty;
        /// <summary>
        /// True only while RefreshProfileNames assigns SelectedProfileName, so the setter skips its
        /// own load.
        /// </summary>
        private bool _isRefreshing;
        private Action<bool> _requestClose;
        private readonly ObservableCollection<string> _profileNames;
        private readonly ICommand _addCommand;
        private readonly ICommand _updateCommand;
        private readonly ICommand _removeCommand;
        private readonly ICommand _okCommand;
        private readonly ICommand _cancelCommand;

        public GeodeticEngineerInfoDialogViewModel(
            ProfileStore profiles,
            GeodeticEngineerProfile initialProfile)
        {
            _profileStore = profiles;
            // Current starts as the Clone of the passed profile rather than the passed instance.
            Current = initialProfile.Clone();
            _profileNames = new ObservableCollection<string>();
            _addCommand = new RelayCommand(OnAdd);
            _updateCommand = new RelayCommand(OnUpdate, CanUpdate);
            _removeCommand = new RelayCommand(OnRemove, CanRemove);
            _okCommand = new RelayCommand(OnOk);
            _cancelCommand = new RelayCommand(OnCancel);
            // If the initial profile has a name missing from the store, the selection is cleared
            // so Current keeps the passed data. If the name is blank, the first stored name is
            // selected and loaded into Current instead.
            RefreshProfileNames(Current.Name, !string.IsNullOrWhiteSpace(Current.Name));
        }

        public event Action<bool> RequestClose
        {
            add => _requestClose += value;
            remove => _requestClose -= value;
        }

        public ObservableCollection<string> ProfileNames => _profileNames;

        public GeodeticEngineerProfile Current { get; private set; }

        public ICommand AddCommand => _addCommand;
        public ICommand UpdateCommand => _updateCommand;
        public ICommand RemoveCommand => _removeCommand;
        public ICommand OkCommand => _okCommand;
        public ICommand CancelCommand => _cancelCommand;

        public string SelectedProfileName
        {
            get => _selectedProfileName;
            set
            {
                // An unchanged value returns early, so re-selecting the same name neither reloads
                // Current nor resets _originalProfileName.
                if (!SetProperty(ref _selectedProfileName, value, nameof(SelectedProfileName)))
                {
                    return;
                }

                _originalProfileName = value ?? string.Empty;
                UpdateCommandStates();
                if (!_isRefreshing)
                {
                    LoadSelectedProfile();
                }
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            private set
            {
                // HasStatusMessage is derived from StatusMessage, so it is notified only when the
                // message actually changes.
                if (SetProperty(ref _statusMessage, value, nameof(StatusMessage)))
                {
                    OnPropertyChanged(nameof(HasStatusMessage));
                }
            }
        }

        public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

        public GeodeticEngineerProfile CopyCurrentProfile()
        {
            return Current.Clone();
        }

        private void AddProfile()
        {
            if (!ValidateCurrentProfile())
            {
                return;
            }

            GeodeticEngineerProfile profile = Current.Clone();
            // A false return from Add keeps the list and selection as they were and reports the
            // string-table message.
            if (!_profileStore.Add(profile))
            {
                StatusMessage = StringTable.duQ();
                return;
            }

            RefreshProfileNames(profile.Name, false);
            StatusMessage = StringTable.duq();
        }

        private void UpdateProfile()
        {
            if (!ValidateCurrentProfile())
            {
                return;
            }

            // Falls back to the edited name when nothing is selected. For example, selecting "A"
            // and renaming Current to "B" calls Replace("A", …), and the refresh then selects "B".
            string originalName = string.IsNullOrWhiteSpace(_originalProfileName) ? Current.Name : _originalProfileName;
            GeodeticEngineerProfile profile = Current.Clone();
            if (!_profileStore.Replace(originalName, profile))
            {
                StatusMessage = StringTable.duR();
                return;
            }

            RefreshProfileNames(profile.Name, false);
            StatusMessage = StringTable.dur();
        }

        private void RemoveProfile()
        {
            if (string.IsNullOrWhiteSpace(SelectedProfileName))
            {
                StatusMessage = StringTable.duS();
                return;
            }

            string name = SelectedProfileName;
            if (!_profileStore.Remove(name))
            {
                StatusMessage = StringTable.dus();
                return;
            }

            // A null preference selects and loads the first remaining name. When no names remain,
            // Current is reset to a new, empty profile.
            RefreshProfileNames(null, false);
            if (ProfileNames.Count == 0)
            {
                SetCurrent(new GeodeticEngineerProfile());
            }

            StatusMessage = name + StringTable.duT();
        }

        private bool ValidateCurrentProfile()
        {
            if (!string.IsNullOrWhiteSpace(Current.Name))
            {
                StatusMessage = string.Empty;
                return true;
            }

            StatusMessage = StringTable.dut();
            return false;
        }

        private void RefreshProfileNames(string preferredName = null, bool clearSelectionIfMissing = false)
        {
            // Blank names are dropped, and names that differ only in case appear once, sorted
            // without regard to case.
            var profiles = _profileStore.Load().ToList();
            ProfileNames.Clear();
            foreach (string name in profiles
                .Select(profile => profile.Name)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase))
            {
                ProfileNames.Add(name);
            }

            // The preferred name is matched without regard to case but taken in the list's own
            // casing. Without a match, clearSelectionIfMissing chooses between no selection and
            // the first name.
            string selection = !string.IsNullOrWhiteSpace(preferredName)
                && ProfileNames.Any(name => name.Equals(preferredName, StringComparison.OrdinalIgnoreCase))
                    ? ProfileNames.First(name => name.Equals(preferredName, StringComparison.OrdinalIgnoreCase))
                    : clearSelectionIfMissing ? null : ProfileNames.FirstOrDefault();

            _isRefreshing = true;
            SelectedProfileName = selection;
            _isRefreshing = false;
            // Set after the setter call so that it matches the final selection even when the
            // setter returned early.
            _originalProfileName = selection ?? string.Empty;

            // Loads explicitly because the setter skipped loading during the refresh, and it also
            // skips when the selection did not change.
            if (!string.IsNullOrWhiteSpace(selection))
            {
                LoadSelectedProfile();
                return;
            }

            UpdateCommandStates();
        }

        private void LoadSelectedProfile()
        {
            if (string.IsNullOrWhiteSpace(SelectedProfileName))
            {
                return;
            }

            // Reloads from the store rather than reading the list, so Current reflects the stored
            // data at this moment.
            GeodeticEngineerProfile profile = _profileStore.Load()
                .FirstOrDefault(p => p.Name.Equals(SelectedProfileName, StringComparison.OrdinalIgnoreCase));
            if (profile == null)
            {
                return;
            }

            SetCurrent(profile.Clone());
            StatusMessage = string.Empty;
        }

        private void SetCurrent(GeodeticEngineerProfile profile)
        {
            Current = profile;
            OnPropertyChanged(nameof(Current));
        }

        private void UpdateCommandStates()
        {
            (UpdateCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (RemoveCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }

        private void OnAdd(object obj)
        {
            AddProfile();
        }

        private void OnUpdate(object obj)
        {
            UpdateProfile();
        }

        private bool CanUpdate(object obj)
        {
            return !string.IsNullOrWhiteSpace(SelectedProfileName);
        }

        private void OnRemove(object obj)
        {
            RemoveProfile();
        }

        private bool CanRemove(object obj)
        {
            return !string.IsNullOrWhiteSpace(SelectedProfileName);
        }

        private void OnOk(object obj)
        {
            // The event carries only the bool; Current is read separately, for example through
            // CopyCurrentProfile.
            _requestClose?.Invoke(true);
        }

        private void OnCancel(object obj)
        {
            _requestClose?.Invoke(false);
        }
    }
}
