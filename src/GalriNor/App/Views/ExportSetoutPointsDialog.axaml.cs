/*
 * Binds the setout-points export view model to a window and closes it with the
 * ExportSetoutPointsDialogResult, or null, that the view model sends through RequestClose.
 */
using Avalonia.Controls;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class ExportSetoutPointsDialog : Window
{
    public ExportSetoutPointsDialog()
    {
        InitializeComponent();
    }

    public ExportSetoutPointsDialog(ExportSetoutPointsDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += OnRequestClose;
    }

    private void OnRequestClose(ExportSetoutPointsDialogResult? result)
    {
        Close(result);
    }
}
