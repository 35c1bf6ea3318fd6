/*
 * Shows a CreateTdTableComplexDialogViewModel and closes with its CreateTdTableComplexDialogResult
 * when it raises RequestClose. The handler is removed on Closed so the view model no longer refers
 * to this window.
 */
using Avalonia.Controls;
using GalriNor.App.Localization;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class CreateTdTableComplexDialog : Window
{
    public CreateTdTableComplexDialog()
    {
        InitializeComponent();
    }

    public CreateTdTableComplexDialog(CreateTdTableComplexDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += ViewModel_OnRequestClose;

        Closed += (_, _) =>
        {
            viewModel.RequestClose -= ViewModel_OnRequestClose;
        };
    }

    private void ViewModel_OnRequestClose(CreateTdTableComplexDialogResult result)
    {
        Close(result);
    }
}
