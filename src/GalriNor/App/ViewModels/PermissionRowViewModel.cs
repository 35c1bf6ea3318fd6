/*
 * Presents one permission as a dialog row: fixed labels and icon, plus a granted flag and a busy
 * flag that drive the status text, the allow button's visibility and whether the allow command can
 * run. Pressing allow sets busy and hands the row to its owning dialog view model, which requests
 * the permission and then refreshes every row through UpdateGranted, so the granted flag only
 * changes from the owner's service.
 */
using Platform;
using GalriNor.App.Helpers;
using System.Threading.Tasks;
using System.Windows.Input;

namespace GalriNor.App.ViewModels
{
    public sealed class PermissionRowViewModel : ViewModelBase
    {
        private readonly PermissionsDialogViewModel owner;
        private bool isGranted;
        private bool isBusy;
        private readonly PermissionPurpose kind;
        private readonly string title;
        private readonly string description;
        private readonly string icon;
        private readonly bool isRequired;
        private readonly ICommand allowCommand;

        public PermissionRowViewModel(PermissionsDialogViewModel owner, PermissionPurpose kind, string title, string description, string icon)
        {
            this.owner = owner;
            this.kind = kind;
            this.title = title;
            this.description = description;
            this.icon = icon;
            isRequired = owner.Service.HasPermissionAsync(kind);
            // The command is enabled only while the permission is not granted and no request is
            // running; both setters below re-raise CanExecuteChanged so bound buttons update.
            allowCommand = new AsyncRelayCommand(_ => AllowAsync(), _ => !IsGranted && !IsBusy);
        }

        public PermissionPurpose Kind => kind;
        public string Title => title;
        public string Description => description;
        public string Icon => icon;
        public bool IsRequired => isRequired;

        public ICommand AllowCommand => allowCommand;

        public bool IsGranted
        {
            get => isGranted;
            private set
            {
                if (SetProperty(ref isGranted, value))
                {
                    OnPropertyChanged(nameof(StatusText));
                    OnPropertyChanged(nameof(IsAllowVisible));
                    (AllowCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                }
            }
        }

        public bool IsBusy
        {
            get => isBusy;
            private set
            {
                if (SetProperty(ref isBusy, value))
                {
                    OnPropertyChanged(nameof(IsAllowVisible));
                    (AllowCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                }
            }
        }

        public string StatusText
        {
            get
            {
                if (IsGranted)
                    return "✓ Allowed";
                // Example: not granted with IsRequired true gives "Required"; once granted, the
                // text is the allowed label whatever IsRequired is.
                return IsRequired ? "Required" : "Optional";
            }
        }

        public bool IsAllowVisible => !IsGranted;

        public void UpdateGranted()
        {
            IsGranted = owner.Service.HasPermission(Kind);
        }

        private async Task AllowAsync()
        {
            // Guards against a second request if Execute is called even though CanExecute is
            // false.
            if (IsBusy) return;
            IsBusy = true;
            try
            {
                await owner.RequestPermissionAsync(this);
            }
            finally
            {
                // In finally so a failed request still re-enables the command.
                IsBusy = false;
            }
        }
    }
}
