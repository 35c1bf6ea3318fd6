/*
 * Shows license status and carries out the view model's requests for clipboard copy, closing and
 * opening the activation form.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

/// <summary>
/// License status dialog for the standalone app.
/// </summary>
public partial class StandaloneLicenseStatusDialog : Window
{
    public StandaloneLicenseStatusDialog()
    {
        InitializeComponent();
    }

    public StandaloneLicenseStatusDialog(StandaloneLicenseStatusDialogViewModel vm) : this()
    {
        DataContext = vm;
        vm.RequestCopy += CopyToClipboardAsync;
        vm.RequestClose += Close;
        vm.RequestOpenLicenseForm += OpenLicenseFormAsync;
    }

    private async void CopyToClipboardAsync(string text)
    {
        // Without a reachable top-level clipboard, the copy is dropped with no error.
        IClipboard? clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is not null)
            await clipboard.SetTextAsync(text);
    }

    private async void OpenLicenseFormAsync()
    {
        // Awaits the modal activation form, then refreshes the status view model so the summary
        // shows whatever was entered there.
        await new GalriNor.App.Views.StandaloneLicenseDialog(new StandaloneLicenseDialogViewModel(null, null, null, null))
            .ShowDialog(this);

        // Refreshes only if the data context is still a status view model.
        if (DataContext is StandaloneLicenseStatusDialogViewModel viewModel)
            await viewModel.RefreshAsync();
    }
}
