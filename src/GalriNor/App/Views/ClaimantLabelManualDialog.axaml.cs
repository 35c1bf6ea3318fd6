/*
 * Manual claimant label dialog: the view model is set as DataContext and, through RequestClose,
 * chooses when the window closes and what result it returns.
 */
using Avalonia.Controls;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class ClaimantLabelManualDialog : Window
{
    public ClaimantLabelManualDialog()
    {
        InitializeComponent();
    }

    public ClaimantLabelManualDialog(ClaimantLabelManualViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += OnRequestClose;
    }

    /// <summary>
    /// The event's result goes straight to Close, becoming the ShowDialog return value.
    /// </summary>
    private void OnRequestClose(ClaimantLabelDialogResult result)
    {
        Close(result);
    }
}
