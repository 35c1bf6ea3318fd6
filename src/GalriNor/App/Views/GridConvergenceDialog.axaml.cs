/*
 * Hosts the grid convergence view model in a window: when the view model raises RequestClose, the
 * window drops its handler and closes with that result.
 */
using Avalonia.Controls;
using Avalonia.Input;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class GridConvergenceDialog : Window
{
    public GridConvergenceDialog()
    {
        InitializeComponent();
    }

    public GridConvergenceDialog(GridConvergenceDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += HandleDialogClosed;
    }

    private void HandleDialogClosed(GridConvergenceDialogResult result)
    {
        var viewModel = DataContext as GridConvergenceDialogViewModel;
        if (viewModel is not null)
        {
            // Unsubscribing first keeps the view model from calling back into a closed window.
            viewModel.RequestClose -= HandleDialogClosed;
        }

        Close(result);
    }
}
