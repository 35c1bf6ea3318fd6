/*
 * Window bound to the point group selector view model that closes with the string, possibly null,
 * that the view model sends through RequestClose; the handler is detached once the window closes.
 */
using Avalonia;
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class PointGroupSelectorDialog : Window
{
    public PointGroupSelectorDialog()
    {
        InitializeComponent();
    }

    public PointGroupSelectorDialog(PointGroupSelectorDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += OnRequestClose;
        Closed += (_, _) => viewModel.RequestClose -= OnRequestClose;
    }

    private void OnRequestClose(string? result)
    {
        Close(result);
    }
}
