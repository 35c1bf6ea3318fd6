/*
 * Window for the parcel database that closes when its view model raises RequestClose, with the
 * view model's commit flag as the dialog result.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class ParcelDatabaseDialog : Window
{
    public ParcelDatabaseDialog()
    {
        InitializeComponent();
    }

    public ParcelDatabaseDialog(ParcelDatabaseDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += OnRequestClose;
    }

    private void OnRequestClose(bool commit)
    {
        Close(commit);
    }
}
