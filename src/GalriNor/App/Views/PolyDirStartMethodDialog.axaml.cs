/*
 * Window for the start-method view model; its RequestClose value, a PolylineByDirectionStartMethod
 * or null, is passed to Close as the dialog result.
 */
using Avalonia;
using Avalonia.Controls;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class PolyDirStartMethodDialog : Window
{
    public PolyDirStartMethodDialog()
    {
        InitializeComponent();
    }

    public PolyDirStartMethodDialog(PolyDirStartMethodDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += OnRequestClose;
    }

    private void OnRequestClose(PolylineByDirectionStartMethod? result)
    {
        Close(result);
    }
}
