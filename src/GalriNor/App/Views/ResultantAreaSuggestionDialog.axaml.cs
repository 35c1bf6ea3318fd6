/*
 * Window for the resultant-area suggestion: when its view model raises RequestClose with an
 * AdjustmentSuggestion, the window closes returning it, and the subscription is dropped once the
 * window has closed.
 */
using Avalonia.Controls;
using ParcelImport;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class ResultantAreaSuggestionDialog : Window
{
    public ResultantAreaSuggestionDialog()
    {
        InitializeComponent();
    }

    public ResultantAreaSuggestionDialog(ResultantAreaSuggestionDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += OnRequestClose;
        Closed += (_, _) => viewModel.RequestClose -= OnRequestClose;
    }

    private void OnRequestClose(AdjustmentSuggestion action)
    {
        Close(action);
    }
}
