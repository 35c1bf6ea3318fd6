using Avalonia.Controls;
using Avalonia.Interactivity;

namespace GalriNor.App.Views;

public partial class PlotPreviewDialog : UserControl
{
    public event System.Action? RequestClose;

    public PlotPreviewDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Wired from XAML; turns a button click into a RequestClose event for the host.
    /// </summary>
    private void OnRequestClose(object? sender, RoutedEventArgs e)
    {
        RequestClose?.Invoke();
    }
}
