/*
 * Window for LDC reconstruction that closes itself with whatever result its view model sends
 * through RequestClose.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.Views
{
public partial class LdcReconstructionDialog : Window
    {
        public LdcReconstructionDialog()
        {
            // The markup is loaded directly through AvaloniaXamlLoader instead of a generated
            // InitializeComponent.
            AvaloniaXamlLoader.Load(this);
        }

        public LdcReconstructionDialog(global::GalriNor.App.ViewModels.LdcReconstructionDialogViewModel viewModel) : this()
        {
            DataContext = viewModel;
            viewModel.RequestClose += OnRequestClose;
            // Unsubscribing on Closed drops the view model's reference to this window, so a view
            // model that outlives the dialog no longer calls into it.
            Closed += (_, _) => viewModel.RequestClose -= OnRequestClose;
        }

        private void OnRequestClose(LdcReconstructionDialogResult? result)
        {
            Close(result);
        }
    }
}
