/*
 * Window for the resultant-lot suggestion: when its view model raises RequestClose with a bool,
 * the window closes returning that value, and the subscription is removed once the window has
 * closed.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class ResultantLotSuggestionDialog : Window
{
    public ResultantLotSuggestionDialog()
    {
        InitializeComponent();
    }

    public ResultantLotSuggestionDialog(ResultantLotSuggestionDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += OnCloseRequested;
        Closed += (_, _) => viewModel.RequestClose -= OnCloseRequested;
    }

    private void OnCloseRequested(bool shouldUpdateLot)
    {
        Close(shouldUpdateLot);
    }
}
