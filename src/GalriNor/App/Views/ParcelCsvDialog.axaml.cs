/*
 * Window for parcel CSV that closes with the view model's ParcelCsvDialogResult as its dialog
 * result when the view model raises RequestClose; that handler is removed once the window closes.
 */
using Avalonia.Controls;
using GalriNor.App.Models.Parcel;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class ParcelCsvDialog : Window
{
    public ParcelCsvDialog()
    {
        InitializeComponent();
    }

    public ParcelCsvDialog(ParcelCsvDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += OnRequestClose;
        Closed += (_, _) => viewModel.RequestClose -= OnRequestClose;
    }

    private void OnRequestClose(ParcelCsvDialogResult result)
    {
        Close(result);
    }
}
