/*
 * Closes itself when the view model raises RequestClose.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class MoreSettingsLauncherDialog : Window
{
    public MoreSettingsLauncherDialog()
    {
        InitializeComponent();
    }

    public MoreSettingsLauncherDialog(MoreSettingsLauncherDialogViewModel vm) : this()
    {
        DataContext = vm;

        vm.RequestClose += Close;
        // Removing the handler once the window has closed means the view model's event no longer
        // holds a reference to this window.
        Closed += (_, _) => vm.RequestClose -= Close;
    }
}
