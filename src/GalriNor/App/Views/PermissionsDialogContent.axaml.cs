using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views
{
    /// <summary>
    /// Bare content for the permissions manager.
    /// </summary>
    public partial class PermissionsDialogContent : UserControl
    {
        public const double PreferredWidth  = 640;
        public const double PreferredHeight = 520;

        private PermissionsDialogViewModel? _attachedVm;

        /// <summary>
        /// Raised when the attached view model asks the host to dismiss this content.
        /// </summary>
        public event Action? RequestClose;

        public PermissionsDialogContent()
        {
            InitializeComponent();
            // Re-hooks on every DataContext change so only the current view model can raise
            // RequestClose.
            DataContextChanged += (_, _) => Hook(DataContext as PermissionsDialogViewModel);
        }

        private void Hook(PermissionsDialogViewModel? vm)
        {
            // Setting the same view model again would otherwise unhook and rehook it for no
            // effect.
            if (ReferenceEquals(_attachedVm, vm)) return;
            // Detaches the old view model first so a replaced one cannot close this content.
            if (_attachedVm != null) _attachedVm.RequestClose -= OnVmClose;
            _attachedVm = vm;
            if (_attachedVm != null) _attachedVm.RequestClose += OnVmClose;
        }

        /// <summary>
        /// Refreshes the state of the attached view model, if any.
        /// </summary>
        public void Refresh()
        {
            // Does nothing while no PermissionsDialogViewModel is attached.
            _attachedVm?.RefreshState();
        }

        private void OnVmClose() => RequestClose?.Invoke();
    }
}
