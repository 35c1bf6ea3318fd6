/*
 * Window that turns section guide input from its view model into a result, or null on cancel.
 * Enter and the create action build the result; Escape and the cancel action send null. If
 * anything has subscribed to RequestClose, the result goes to it and the window stays open for the
 * subscriber to handle; otherwise the window closes itself with the result.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class SectionGuideInputDialog : Window
{
    public SectionGuideInputDialog()
    {
        InitializeComponent();
    }

    public SectionGuideInputDialog(SectionGuideInputDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
    }

    public event Action<SectionGuideInputDialogResult?>? RequestClose;

    private SectionGuideInputDialogViewModel? ViewModel => DataContext as SectionGuideInputDialogViewModel;

    private void OnCreateGuide(object? sender, RoutedEventArgs e)
        => Apply();

    private void OnCancel(object? sender, RoutedEventArgs e)
        => RequestCloseWith(null);

    private void OnClose(object? sender, KeyEventArgs e)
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
        // A missing view model or a false TryBuildResult is treated like a cancel and sends null.
        if (ViewModel?.TryBuildResult(out var result) == true)
            RequestCloseWith(result);
        else
            RequestCloseWith(null);
    }

    private void RequestCloseWith(SectionGuideInputDialogResult? result)
    {
        // With no subscriber the window closes itself, and the result becomes the dialog result
        // for whoever awaits it.
        if (RequestClose is null)
        {
            Close(result);
            return;
        }

        RequestClose(result);
    }

    private void OnOpened(object? sender, EventArgs e)
        => Dispatcher.UIThread.Post(FocusPlotScaleComboBox);

    private void FocusPlotScaleComboBox()
        => PlotScaleComboBox.Focus();
}
