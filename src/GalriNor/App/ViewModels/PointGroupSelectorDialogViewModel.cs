/*
 * Shows a sorted list of non-blank point group names and reports the chosen name through
 * RequestClose, or null on cancel. The first group is preselected. The OK command is enabled only
 * while a non-blank group is selected, and selection changes re-evaluate it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

using GalriNor.App.Helpers;
using Localization;

namespace GalriNor.App.ViewModels
{
    public sealed class PointGroupSelectorDialogViewModel : ViewModelBase
    {
        private readonly ObservableCollection<string> groups = new ObservableCollection<string>();
        private string selectedGroup;
        private readonly ICommand okCommand;
        private readonly ICommand cancelCommand;

        public PointGroupSelectorDialogViewModel(IEnumerable<string> pointGroups)
        {
            // Blank names are dropped and the rest are sorted case-insensitively. Duplicates are
            // not removed.
            foreach (string item in pointGroups
                         .Where(group => !string.IsNullOrWhiteSpace(group))
                         .OrderBy(group => group, StringComparer.OrdinalIgnoreCase))
            {
                Groups.Add(item);
            }

            // With no groups this is null, which leaves OK disabled from the start.
            SelectedGroup = Groups.FirstOrDefault();
            okCommand = new RelayCommand(ExecuteOk, CanExecuteOk);
            cancelCommand = new RelayCommand(ExecuteCancel, null);
        }

        public event Action<string> RequestClose;

        public ObservableCollection<string> Groups => groups;

        /// <summary>
        /// Chooses between two localized messages depending on whether any group is available.
        /// </summary>
        public string InfoText => Groups.Count > 0
            ? StringTable.EPI()
            : StringTable.EPi();

        public string SelectedGroup
        {
            get => selectedGroup;
            set
            {
                // OK's availability depends on the selection, so the command is re-queried only
                // when the value actually changes.
                if (SetProperty(ref selectedGroup, value))
                {
                    (OkCommand as RelayCommand)?.RaiseCanExecuteChanged();
                }
            }
        }

        public ICommand OkCommand => okCommand;
        public ICommand CancelCommand => cancelCommand;

        private void ExecuteOk(object parameter)
        {
            RequestClose?.Invoke(SelectedGroup);
        }

        private bool CanExecuteOk(object parameter)
        {
            return !string.IsNullOrWhiteSpace(SelectedGroup);
        }

        private void ExecuteCancel(object parameter)
        {
            RequestClose?.Invoke(null);
        }
    }
}
