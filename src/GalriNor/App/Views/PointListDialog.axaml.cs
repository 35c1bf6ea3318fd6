/*
 * Window for the point list view model; the flag it sends through RequestClose becomes the
 * window's dialog result, and the subscription is dropped when the window closes.
 */
using Avalonia;
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class PointListDialog : Window
{
    public PointListDialog()
    {
        InitializeComponent();
    }

    public PointListDialog(PointListDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += OnRequestClose;
        Closed += (_, _) => viewModel.RequestClose -= OnRequestClose;
    }

    private void OnRequestClose(bool apply)
    {
        Close(apply);
    }
}
