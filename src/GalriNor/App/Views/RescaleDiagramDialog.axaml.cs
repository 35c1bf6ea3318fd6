/*
 * Dialog window for rescaling a diagram: Apply closes it with the RescaleDiagramDialogResult that
 * the view model builds, or shows the view model's error and stays open, and Cancel closes it with
 * null.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class RescaleDiagramDialog : Window
{
    public RescaleDiagramDialog()
    {
        InitializeComponent();
    }

    public RescaleDiagramDialog(RescaleDiagramDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        // The view model can also close the window through CloseRequested, and the handler is
        // removed on Closed so the view model keeps no reference to the closed window.
        viewModel.CloseRequested += OnCloseRequested;
        Closed += (_, _) => viewModel.CloseRequested -= OnCloseRequested;
    }

    private void OnApplyClick(object? sender, RoutedEventArgs e)
    {
        // Without the expected view model there is nothing to build, so the window closes with
        // null, as Cancel does.
        if (DataContext is not RescaleDiagramDialogViewModel viewModel)
        {
            Close(null);
            return;
        }

        if (viewModel.TryBuildResult(out var result, out var error))
        {
            Close(result);
            return;
        }

        viewModel.StatusText = error;
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Close(null);
    }

    private void OnCloseRequested(RescaleDiagramDialogResult? result)
    {
        Close(result);
    }
}
