/*
 * Window for the coordinates view model that closes with the PolyDirCoordinatesDialogResult the
 * view model hands to RequestClose, making it the dialog's return value.
 */
using Avalonia;
using Avalonia.Controls;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class PolyDirCoordinatesDialog : Window
{
    public PolyDirCoordinatesDialog()
    {
        InitializeComponent();
    }

    public PolyDirCoordinatesDialog(PolyDirCoordinatesDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += OnRequestClose;
    }

    private void OnRequestClose(PolyDirCoordinatesDialogResult result)
    {
        Close(result);
    }
}
