/*
 * Hosts the map-data download panel and closes itself with a result that names the chosen action.
 * The Continue, Download and Cancel buttons and the Escape key each ask the view model first, and
 * may leave the dialog open. The private Close either raises RequestClose for a listening host or
 * closes the window itself, returning the result to whoever showed the dialog.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class MapDataDownloadDialog : Window
{
    public event Action<MapDataDownloadDialogResult>? RequestClose;

    public MapDataDownloadDialog()
    {
        InitializeComponent();
    }

    public MapDataDownloadDialog(MapDataDownloadDialogViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        PanelHost.Content = new MapDataDownloadPanel(vm);
        // The panel's own buttons close through its RequestClose, which this window answers.
        ((MapDataDownloadPanel)PanelHost.Content).RequestClose += Close;
    }

    /// <summary>
    /// This is null when the parameterless constructor was used; every handler then closes with a
    /// null result.
    /// </summary>
    private MapDataDownloadDialogViewModel? ViewModel => DataContext as MapDataDownloadDialogViewModel;

    private void Continue_Click(object? sender, RoutedEventArgs e)
    {
        Close(ViewModel?.ToDialogResult(MapDataDownloadDialogAction.Continue));
    }

    private async void Download_Click(object? sender, RoutedEventArgs e)
    {
        // A true result from the download keeps the dialog open; false, or no view model, closes
        // it with the Download action.
        if (await (ViewModel?.RunDownloadAsync() ?? Task.FromResult(false)))
        {
            return;
        }

        Close(ViewModel?.ToDialogResult(MapDataDownloadDialogAction.Download));
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        // A true answer from CancelDownload keeps the dialog open, so the same press does not also
        // dismiss it; only false closes with Cancel.
        if (ViewModel?.CancelDownload() ?? false)
        {
            return;
        }

        Close(ViewModel?.ToDialogResult(MapDataDownloadDialogAction.Cancel));
    }

    private void Input_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        // Escape is marked handled before anything else, so no other handler also reacts to it,
        // and it then behaves like the Cancel button.
        e.Handled = true;
        if (ViewModel?.CancelDownload() ?? false)
        {
            return;
        }

        Close(ViewModel?.ToDialogResult(MapDataDownloadDialogAction.Cancel));
    }

    /// <summary>
    /// With a subscriber present, closing is left to that subscriber and the window stays open.
    /// Otherwise the cast to object selects the Window overload rather than this method, so the
    /// call does not recurse.
    /// </summary>
    private void Close(MapDataDownloadDialogResult? result)
    {
        var closeAction = RequestClose;
        if (closeAction is not null)
        {
            closeAction(result!);
            return;
        }

        Close((object?)result);
    }
}
