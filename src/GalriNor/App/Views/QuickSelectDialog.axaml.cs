/*
 * Quick-select window whose view-model constructor binds it and hands the view model a callback
 * that closes it, ending ShowDialog with the result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views
{
    public partial class QuickSelectDialog : Window
    {
        public QuickSelectDialog()
        {
            InitializeComponent();
        }

        public QuickSelectDialog(QuickSelectDialogViewModel viewModel) : this()
        {
            DataContext = viewModel;
            // Assignment replaces any earlier callback rather than adding one.
            viewModel.RequestClose = OnDialogResult;
        }

        private void OnDialogResult(QuickSelectDialogResult result) => Close(result);
    }
}
