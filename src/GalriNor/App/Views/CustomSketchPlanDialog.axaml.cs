/*
 * Window showing a CustomSketchPlanDialogViewModel that closes when the view model raises
 * RequestClose, returning the bool it passes as the dialog result.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class CustomSketchPlanDialog : Window
{
    public CustomSketchPlanDialog()
    {
        InitializeComponent();
    }

    public CustomSketchPlanDialog(CustomSketchPlanDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += Close;
        // Unhooks once the window is closed, so the view model keeps no reference to this window.
        Closed += (_, _) => viewModel.RequestClose -= Close;
    }

    private void Close(bool confirmed)
    {
        base.Close(confirmed);
    }
}
