/*
 * Hosts the raindrop view model and closes with the result it raises.
 */
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;
using Avalonia.Controls;

namespace GalriNor.App.Views
{
    public partial class RaindropDialog : Window
    {
        public RaindropDialog()
        {
            InitializeComponent();
        }

        public RaindropDialog(RaindropDialogViewModel viewModel)
            : this()
        {
            DataContext = viewModel;
            viewModel.RequestClose += OnDialogResult;
            // Unsubscribing on close stops the view model from keeping a reference to the window
            // and calling Close on it again.
            Closed += (_, _) => viewModel.RequestClose -= OnDialogResult;
        }

        private void OnDialogResult(RaindropDialogResult result) => Close(result);
    }
}
