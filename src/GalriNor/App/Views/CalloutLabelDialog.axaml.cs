/*
 * Window whose view model decides when it closes: the view model's RequestClose event carries the
 * dialog result back to this window.
 */
using Avalonia.Controls;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class CalloutLabelDialog : Window
{
    public CalloutLabelDialog()
    {
        InitializeComponent();
    }

    public CalloutLabelDialog(CalloutLabelDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += OnRequestClose;
    }

    private void OnRequestClose(CalloutLabelDialogResult result)
    {
        // Close(result) hands the value to whoever awaited ShowDialog on this window.
        Close(result);
    }
}
