/*
 * Backs a permissions dialog that lists four permission rows from a fixed descriptor table and
 * decides the wording of its continue button. Every row reads its grant state from the shared
 * permissions service held here. A row's allow request goes through RequestPermissionAsync, which
 * then calls RefreshState to re-read all rows and re-announce the continue properties. Closing is
 * signalled through the RequestClose event, which ContinueCommand raises.
 */
using Platform;
using GalriNor.App.Helpers;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;

namespace GalriNor.App.ViewModels
{
    public sealed class PermissionsDialogViewModel : ViewModelBase
    {
        private readonly IPlatformPermissions service;
        private Action? requestClose;

        public PermissionsDialogViewModel(IPlatformPermissions? permissions = null)
        {
            // Assigned before the rows are built because each row's constructor reads Service.
            service = permissions ?? PermissionService.Current;

            foreach (var descriptor in Descriptors)
            {
                var kind = descriptor.Kind;
                var title = descriptor.Title;
                var description = descriptor.Description;
                var icon = descriptor.Icon;
                Permissions.Add(new PermissionRowViewModel(this, kind, title, description, icon));
            }

            // Continue can always execute; its wording changes when required permissions are missing.
            ContinueCommand = new RelayCommand(_ => requestClose?.Invoke(), _ => true);
            // Sets each row's initial granted state, which the row constructors do not set.
            RefreshState();
        }

        public event Action? RequestClose
        {
            add => requestClose += value;
            remove => requestClose -= value;
        }

        public ObservableCollection<PermissionRowViewModel> Permissions { get; } = new();

        public ICommand ContinueCommand { get; }

        /// <summary>
        /// Read live from the service, so views see changes only when RefreshState raises
        /// PropertyChanged.
        /// </summary>
        public bool CanContinue =>
            service.RequiredPermissionsGranted;

        public string ContinueButtonText =>
            CanContinue ? Strings.PermOpen : Strings.PermContinueAnyway;

        public string HeaderText =>
            Strings.PermTitle;

        public string IntroText =>
            Strings.PermIntro;

        internal IPlatformPermissions Service =>
            service;

        internal async Task RequestPermissionAsync(PermissionRowViewModel row)
        {
            await service.RequestPermissionAsync(row.Kind);
            // Skipped if the request throws; the row's own finally still clears its busy flag.
            RefreshState();
        }

        public void RefreshState()
        {
            foreach (var row in Permissions)
                row.UpdateGranted();

            OnPropertyChanged(nameof(CanContinue));
            OnPropertyChanged(nameof(ContinueButtonText));
            (ContinueCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Expression-bodied, so each access builds a new array; the constructor reads it once, and
        /// rows appear in this order.
        /// </summary>
        private static (PermissionPurpose Kind, string Title, string Description, string Icon)[] Descriptors =>
        [
            (PermissionPurpose.Denied, Strings.PermDrawing, Strings.PermDrawingDescription, Strings.PermDrawingIcon),
            (PermissionPurpose.Unknown, Strings.PermOutput, Strings.PermOutputDescription, Strings.PermOutputIcon),
            (PermissionPurpose.Granted, Strings.PermMultitasking, Strings.PermMultitaskingDescription, Strings.PermMultitaskingIcon),
            (PermissionPurpose.Restricted, Strings.PermTriangulation, Strings.PermTriangulationDescription, Strings.PermTriangulationIcon)
        ];
    }
}
