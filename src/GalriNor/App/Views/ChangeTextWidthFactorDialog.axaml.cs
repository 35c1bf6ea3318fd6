/*
 * Dialog window for a text width factor change: it binds the view model and closes with whatever
 * result the view model's RequestClose event supplies.
 */
using Avalonia.Controls;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class ChangeTextWidthFactorDialog : Window
{
    public ChangeTextWidthFactorDialog()
    {
        InitializeComponent();
    }

    public ChangeTextWidthFactorDialog(ChangeTextWidthFactorDialogViewModel viewModel)
        : this()
    {
        // this() has already run InitializeComponent, so the markup exists before its bindings
        // receive the view model.
        DataContext = viewModel;
        viewModel.RequestClose += OnRequestClose;
    }

    private void OnRequestClose(ChangeTextWidthFactorDialogResult result)
    {
        Close(result);
    }
}
