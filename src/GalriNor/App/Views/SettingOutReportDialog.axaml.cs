/*
 * Dialog window for the setting-out report. It closes itself when its view model raises
 * RequestClose, and the result that comes with the event becomes the dialog's return value.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

/// <summary>Окно настройки отчёта выноса.</summary>
public partial class SettingOutReportDialog : Window
{
    public SettingOutReportDialog()
    {
        InitializeComponent();
    }

    public SettingOutReportDialog(SettingOutReportDialogViewModel vm)
        : this()
    {
        DataContext = vm;
        vm.RequestClose += OnRequestClose;
    }

    /// <summary>
    /// Detaches only while DataContext is still the same view model. The window closes with the
    /// result in every case.
    /// </summary>
    private void OnRequestClose(SettingOutReportDialogResult result)
    {
        if (DataContext is SettingOutReportDialogViewModel vm)
        {
            vm.RequestClose -= OnRequestClose;
        }

        Close(result);
    }
}
