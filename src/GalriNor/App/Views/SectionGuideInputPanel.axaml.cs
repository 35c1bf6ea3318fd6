/*
 * Section guide input as a user control. Enter or the create action builds a result from the view
 * model, and Escape or the close action sends null. Either way the control only raises
 * RequestClose and leaves closing to its host.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class SectionGuideInputPanel : UserControl
{
    public const double PanelWidth = 540;
    public const double PanelHeight = 220;

    public event Action<SectionGuideInputDialogResult?>? RequestClose;

    public SectionGuideInputPanel()
    {
        InitializeComponent();
    }

    public SectionGuideInputPanel(SectionGuideInputDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
    }

    private SectionGuideInputDialogViewModel? ViewModel => DataContext as SectionGuideInputDialogViewModel;

    private void OnCreateGuide(object? sender, RoutedEventArgs e)
        => Apply();

    private void OnClose(object? sender, RoutedEventArgs e)
        => RequestCloseWith(null);

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            Apply();
            return;
        }

        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            RequestCloseWith(null);
        }
    }

    private void Apply()
    {
        // A null data context or a false TryBuildResult also sends null, so the host cannot tell a
        // failed build from a cancel.
        if (ViewModel?.TryBuildResult(out var result) == true)
            RequestCloseWith(result);
        else
            RequestCloseWith(null);
    }

    private void RequestCloseWith(SectionGuideInputDialogResult? result)
    {
        // If nothing has subscribed, the result is dropped and nothing closes.
        RequestClose?.Invoke(result);
    }

    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
        => Dispatcher.UIThread.Post(FocusPlotScaleComboBox);

    private void FocusPlotScaleComboBox()
        => PlotScaleComboBox.Focus();
}
