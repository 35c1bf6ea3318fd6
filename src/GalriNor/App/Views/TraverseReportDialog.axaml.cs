/*
 * Traverse report window that closes with the view model's result when the view model raises
 * RequestClose.
 */
using Avalonia.Controls;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class TraverseReportDialog : Window
{
    public TraverseReportDialog()
    {
        InitializeComponent();
    }

    public TraverseReportDialog(TraverseReportDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += OnRequestClose;
    }

    private void OnRequestClose(TraverseReportDialogResult result)
    {
        // The handler is removed only on this path. Closing the window another way leaves it
        // attached.
        if (DataContext is TraverseReportDialogViewModel viewModel)
        {
            viewModel.RequestClose -= OnRequestClose;
        }

        Close(result);
    }
}
