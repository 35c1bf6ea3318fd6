/*
 * Settings form that reports its outcome through RequestClose. OK passes the settings only when
 * the view model produces them, and Cancel passes null.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class AppSettingsView : UserControl
{
    public AppSettingsView()
    {
        InitializeComponent();
    }

    public event Action<AppSettings?>? RequestClose;

    private void OnOkClick(object? sender, RoutedEventArgs e)
    {
        // If DataContext is not a SettingsDialogViewModel or TryGetSettings fails, no event is
        // raised and the form stays open.
        if (DataContext is SettingsDialogViewModel vm && vm.TryGetSettings(out var value))
        {
            RequestClose?.Invoke(value);
        }
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        RequestClose?.Invoke(null);
    }
}
