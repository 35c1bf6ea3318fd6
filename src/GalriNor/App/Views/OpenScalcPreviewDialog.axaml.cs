/*
 * Dialog window for OpenScalcPreviewDialogViewModel that supplies the UI the view model asks for
 * through events. These are a folder picker, a new-folder-name prompt and a delete confirmation,
 * each handed to CustomPickerPanelHost with this window as owner. The view model's RequestClose
 * closes the window, and all four subscriptions are removed once the window has closed. Tapping a
 * list item asks the view model to activate the selection, and the window closes with the returned
 * path when that path is not blank.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using CloudSync2;
using Platform;
using GalriNor.App.ViewModels;
using System;
using System.Threading.Tasks;

namespace GalriNor.App.Views;

public partial class OpenScalcPreviewDialog : Window
{
    public OpenScalcPreviewDialog()
    {
        InitializeComponent();
    }

    public OpenScalcPreviewDialog(OpenScalcPreviewDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        viewModel.BrowseFolderRequested += ViewModel_BrowseFolderRequested;
        viewModel.NewFolderNameRequested += ViewModel_NewFolderNameRequested;
        viewModel.DeleteFolderConfirmationRequested += ViewModel_DeleteFolderConfirmationRequested;
        viewModel.RequestClose += Close;
        Closed += delegate
        {
            viewModel.BrowseFolderRequested -= ViewModel_BrowseFolderRequested;
            viewModel.NewFolderNameRequested -= ViewModel_NewFolderNameRequested;
            viewModel.DeleteFolderConfirmationRequested -= ViewModel_DeleteFolderConfirmationRequested;
            viewModel.RequestClose -= Close;
        };
    }

    private OpenScalcPreviewDialogViewModel? ViewModel => DataContext as OpenScalcPreviewDialogViewModel;

    /// <summary>
    /// A blank or cancelled pick and any exception from the picker all return null, so the view
    /// model sees no selection. Errors are logged and not rethrown.
    /// </summary>
    private async Task<OpenScalcFolderSelection?> ViewModel_BrowseFolderRequested(string currentPath)
    {
        try
        {
            var selectedPath = await CustomPickerPanelHost.PickFolderByTitleAsync(
                this,
                "Select folder to open",
                currentPath,
                "",
                "",
                920,
                600);

            if (string.IsNullOrWhiteSpace(selectedPath))
            {
                return null;
            }

            AppLogger.WriteLog($"{selectedPath}\\SomeFile.css");
            // Only the path is filled in; the second member of the selection stays null.
            return new OpenScalcFolderSelection(selectedPath, null);
        }
        catch (Exception ex)
        {
            AppLogger.WriteLog($"Failed to browse folder '{currentPath}'. Error: {ex}");
            return null;
        }
    }

    private Task<string?> ViewModel_NewFolderNameRequested(string title, string initialValue)
    {
        return CustomPickerPanelHost.ShowNewFolderNameDialogAsync(this, title, initialValue, 420, 178);
    }

    private Task<bool> ViewModel_DeleteFolderConfirmationRequested(FolderInfo node)
    {
        return CustomPickerPanelHost.ConfirmDeleteFolderAsync(this, node);
    }

    private void ListViewItem_OnTapped(object? sender, TappedEventArgs e)
    {
        // A null view model or a blank result keeps the dialog open.
        var selectedPath = ViewModel?.ActivateSelection();
        if (!string.IsNullOrWhiteSpace(selectedPath))
        {
            Close(selectedPath);
        }
    }
}
