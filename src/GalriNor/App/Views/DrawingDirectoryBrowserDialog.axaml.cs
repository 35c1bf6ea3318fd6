/*
 * Window hosting the named browserContent control: it hands that control the view model and an
 * optional new-folder-name callback, and returns the browser's close result as the dialog result.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class DrawingDirectoryBrowserDialog : Window
{
    public DrawingDirectoryBrowserDialog()
    {
        InitializeComponent();
    }

    public DrawingDirectoryBrowserDialog(DrawingDirectoryBrowserViewModel viewModel, Func<string?, Task<string?>>? requestNewFolderNameAsync) : this()
    {
        DataContext = viewModel;
        // Setting the content's DataContext makes it subscribe to the view model; with
        // requestNewFolderNameAsync null, new folder requests get a null name.
        browserContent.DataContext = viewModel;
        browserContent.RequestNewFolderNameAsync = requestNewFolderNameAsync;
        // The browser's DrawingDirectoryBrowserResult becomes this window's dialog result.
        browserContent.RequestClose += Close;
        Closed += OnClosed;
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        browserContent.RequestClose -= Close;
    }
}
