/*
 * Shows a CrossSectionSettingsDialogViewModel and closes with its bool apply flag as the dialog
 * result. The RequestClose handler is detached once the window has closed.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class CrossSectionSettingsDialog : Window
{
    public CrossSectionSettingsDialog()
    {
        InitializeComponent();
    }

    public CrossSectionSettingsDialog(CrossSectionSettingsDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += ViewModel_OnRequestClose;

        Closed += (_, _) =>
        {
            viewModel.RequestClose -= ViewModel_OnRequestClose;
        };
    }

    private void ViewModel_OnRequestClose(bool apply)
    {
        Close(apply);
    }
}
