/*
 * Turns each of three buttons into a RequestClose event carrying its own result: allow all, this
 * time only, or cancel. A hosting window listens and closes with that result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using GalriNor.App.ViewModels;
using System;

namespace GalriNor.App.Views
{
    public partial class ProjectNotInSyncFolderDialogContent : UserControl
    {
        public const double ContentWidth = 560;
        public const double ContentHeight = 360;

        /// <summary>
        /// The invoke is null-conditional, so a click with no subscriber does nothing.
        /// </summary>
        public event Action<ProjectNotInSyncFolderDialogResult>? RequestClose;

        public ProjectNotInSyncFolderDialogContent()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each handler maps one button to a fixed result and sends it with the same event.
        /// </summary>
        private void OnAllowAllClick(object? sender, RoutedEventArgs e) => RequestClose?.Invoke(ProjectNotInSyncFolderDialogResult.AllowAll);
        private void OnThisTimeOnlyClick(object? sender, RoutedEventArgs e) => RequestClose?.Invoke(ProjectNotInSyncFolderDialogResult.ThisTime);
        private void OnCancelClick(object? sender, RoutedEventArgs e) => RequestClose?.Invoke(ProjectNotInSyncFolderDialogResult.Cancel);
    }
}
