/*
 * Hosts the tie point database view model. A close request from the model closes the window with a
 * true or false result.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class TiePointDatabaseDialog : Window
{
    public TiePointDatabaseDialog()
    {
        InitializeComponent();
    }

    public TiePointDatabaseDialog(TiePointDatabaseDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += OnRequestClose;
        // Unhooking on Closed keeps the view model from holding this window's handler or calling
        // Close after the window has gone.
        Closed += (_, _) => viewModel.RequestClose -= OnRequestClose;
    }

    private void OnRequestClose(bool result)
    {
        Close(result);
    }
}
