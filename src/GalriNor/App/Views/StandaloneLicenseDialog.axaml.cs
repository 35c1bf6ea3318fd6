/*
 * Shows the license activation form and carries out the view model's requests that need the
 * window: copying text to the clipboard, opening a status dialog owned by this window, and
 * closing.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

/// <summary>
/// License activation dialog for the standalone app.
/// </summary>
public partial class StandaloneLicenseDialog : Window
{
    public StandaloneLicenseDialog()
    {
        InitializeComponent();
    }

    public StandaloneLicenseDialog(StandaloneLicenseDialogViewModel vm) : this()
    {
        DataContext = vm;
        vm.RequestCopy += CopyToClipboardAsync;
        vm.RequestShowStatus += ShowStatusAsync;
        vm.RequestClose += Close;
    }

    private async void CopyToClipboardAsync(string text)
    {
        // The clipboard is reached through the top level that hosts this window; if none is found,
        // the copy is skipped.
        IClipboard? clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is not null)
            await clipboard.SetTextAsync(text);
    }

    private async void ShowStatusAsync()
    {
        await new GalriNor.App.Views.StandaloneLicenseStatusDialog(new StandaloneLicenseStatusDialogViewModel(null)).ShowDialog(this);
    }
}
