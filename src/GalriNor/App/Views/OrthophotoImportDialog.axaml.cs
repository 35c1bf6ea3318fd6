/*
 * Window for orthophoto import that closes when its view model asks, passing the view model's
 * success flag as the dialog result; the handler is removed once the window closes.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class OrthophotoImportDialog : Window
{
    public OrthophotoImportDialog()
    {
        InitializeComponent();
    }

    public OrthophotoImportDialog(OrthophotoImportDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += OnRequestClose;
        Closed += (_, _) => viewModel.RequestClose -= OnRequestClose;
    }

    private void OnRequestClose(bool success)
    {
        Close(success);
    }
}
