/*
 * Hosts the geo-label dialog: it binds the supplied view model and closes with the view model's
 * result when that model raises RequestClose.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class GeoLabelDialog : Window
{
    public GeoLabelDialog()
    {
        InitializeComponent();
    }

    public GeoLabelDialog(GeoLabelDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += OnRequestClose;
    }

    private void OnRequestClose(Models.GeoLabelDialogResult result)
    {
        if (DataContext is GeoLabelDialogViewModel viewModel)
        {
            // Unsubscribing before closing stops the view model from keeping a reference to the
            // closed window.
            viewModel.RequestClose -= OnRequestClose;
        }

        Close(result);
    }
}
