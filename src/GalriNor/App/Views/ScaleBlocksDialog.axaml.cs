/*
 * Window bound to a view model that closes when the view model raises RequestClose, and hands back
 * the raised bool as the dialog result.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class ScaleBlocksDialog : Window
{
    public ScaleBlocksDialog()
    {
        InitializeComponent();
    }

    public ScaleBlocksDialog(ScaleBlocksDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += CloseWithResult;
        Closed += (_, _) => viewModel.RequestClose -= CloseWithResult;
    }

    private void CloseWithResult(bool converted)
    {
        Close(converted);
    }
}
