/*
 * Find-text view as a UserControl that another host can embed. It focuses the search box once
 * attached and runs a find on Enter, and it offers default size constants for the host.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class FindTextDialogContent : UserControl
{
    public const double DefaultWidth = 770;
    public const double DefaultHeight = 494;

    public FindTextDialogContent()
    {
        InitializeComponent();
        AttachedToVisualTree += OnAttachedToVisualTree;
    }

    public FindTextDialogContent(FindTextViewModel vm)
        : this()
    {
        DataContext = vm;
    }

    private FindTextViewModel? ViewModel => DataContext as FindTextViewModel;

    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Focus is posted at Background priority so it runs after pending higher-priority work,
        // such as layout, has finished.
        Dispatcher.UIThread.Post(FocusTextBox, DispatcherPriority.Background);
    }

    private void FocusTextBox()
    {
        FindTextBox.Focus();
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Only Enter is handled here, so Escape and other keys pass on to the host.
        if (e.Key == Key.Enter)
        {
            ViewModel?.RefreshFind();
            e.Handled = true;
        }
    }

    private void OnClick_Close(object? sender, RoutedEventArgs e)
    {
        ViewModel?.ZoomToSelected();
    }
}
