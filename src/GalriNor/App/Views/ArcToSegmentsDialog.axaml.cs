/*
 * Arc-to-segments dialog that closes when its view model raises RequestClose.
 */
using Avalonia.Controls;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class ArcToSegmentsDialog : Window
{
    public ArcToSegmentsDialog()
    {
        InitializeComponent();
    }

    public ArcToSegmentsDialog(ArcToSegmentsDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += OnRequestClose;
    }

    private void OnRequestClose(ArcToSegmentsDialogResult result)
    {
        // Passes the result object back as the value of the dialog's ShowDialog call.
        Close(result);
    }
}
