/*
 * Wraps the dialog content in a window that closes when the content reports a choice.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views
{
    public partial class ProjectNotInSyncFolderDialog : Window
    {
        public ProjectNotInSyncFolderDialog()
        {
            InitializeComponent();
            // Passing the reported result to Close makes it the value that ShowDialog returns.
            DialogContent.RequestClose += OnDialogResult;
        }

        private void OnDialogResult(ProjectNotInSyncFolderDialogResult result) => Close(result);
    }
}
