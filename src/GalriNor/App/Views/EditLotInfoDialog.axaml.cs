/*
 * Binds the lot-info view model to a window and closes it with the EditLotInfoDialogResult, or
 * null, that the view model raises through RequestClose.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class EditLotInfoDialog : Window
{
    public EditLotInfoDialog()
    {
        InitializeComponent();
    }

    public EditLotInfoDialog(EditLotInfoDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;

        viewModel.RequestClose += OnRequestClose;
        // Unsubscribing on Closed stops a later RequestClose from the same view model from calling
        // Close on this window.
        Closed += (_, _) => viewModel.RequestClose -= OnRequestClose;
    }

    private void OnRequestClose(EditLotInfoDialogResult? result)
    {
        Close(result);
    }
}
