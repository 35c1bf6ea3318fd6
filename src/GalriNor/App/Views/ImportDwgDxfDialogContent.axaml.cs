/*
 * The user control form of the import dialog, which passes the view model's requests on to its
 * host. Browse requests go to delegate properties that the host sets, and the view model's
 * RequestClose is raised again as this control's own event. The control holds handlers on at most
 * one view model at a time, swapping them when the data context changes or when it is attached or
 * detached. Selecting a directory in the non-CAD explorer list enters that directory on a later
 * background dispatch.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using System;
using System.Threading.Tasks;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class ImportDwgDxfDialogContent : UserControl
{
    /// <summary>
    /// The view model that currently holds this control's handlers; while the control is detached,
    /// this can differ from DataContext.
    /// </summary>
    private ImportDwgDxfDialogViewModel? _viewModel;
    /// <summary>
    /// Set while a directory enter is queued, so selection changes raised before it runs do not
    /// queue another.
    /// </summary>
    private bool _isNormalizingDirectorySelection;

    public ImportDwgDxfDialogContent()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        // Dropping the view model when detached removes every handler, so a view model that
        // outlives this control does not keep it alive; attaching again takes it back.
        DetachedFromVisualTree += (_, _) => SwapViewModel(null);
        AttachedToVisualTree += (_, _) => SwapViewModel(DataContext as ImportDwgDxfDialogViewModel);
    }

    public event Action<ImportDwgDxfDialogResult>? RequestClose;

    public Func<string, Task<OpenScalcFolderSelection?>>? BrowseFolderAsync { get; set; }

    public Func<string, Task<ImportDwgDxfPickedFile?>>? BrowseCadFileAsync { get; set; }

    public Func<string, Task<string?>>? BrowseFileAsync { get; set; }

    private ImportDwgDxfDialogViewModel? ViewModel => DataContext as ImportDwgDxfDialogViewModel;

    private void OnDataContextChanged(object? sender, EventArgs e)
        => SwapViewModel(DataContext as ImportDwgDxfDialogViewModel);

    private void SwapViewModel(ImportDwgDxfDialogViewModel? viewModel)
    {
        // The same instance, including both being null, needs no work; adding the handlers again
        // would subscribe twice.
        if (ReferenceEquals(_viewModel, viewModel))
        {
            return;
        }

        if (_viewModel is not null)
        {
            _viewModel.BrowseFolderRequested -= HandleBrowseFolder;
            _viewModel.BrowseCadFileRequested -= HandleBrowseCadFile;
            _viewModel.BrowseFileRequested -= HandleBrowseFile;
            _viewModel.RequestClose -= HandleViewModelRequestClose;
        }

        _viewModel = viewModel;

        if (_viewModel is not null)
        {
            _viewModel.BrowseFolderRequested += HandleBrowseFolder;
            _viewModel.BrowseCadFileRequested += HandleBrowseCadFile;
            _viewModel.BrowseFileRequested += HandleBrowseFile;
            _viewModel.RequestClose += HandleViewModelRequestClose;
        }
    }

    private async Task<OpenScalcFolderSelection?> HandleBrowseFolder(string startFolder)
    {
        // If the host has set no delegate, a browse request yields null.
        if (BrowseFolderAsync is null)
        {
            return null;
        }

        return await BrowseFolderAsync(startFolder);
    }

    private async Task<ImportDwgDxfPickedFile?> HandleBrowseCadFile(string startFolder)
    {
        if (BrowseCadFileAsync is null)
        {
            return null;
        }

        return await BrowseCadFileAsync(startFolder);
    }

    private async Task<string?> HandleBrowseFile(string startFolder)
    {
        if (BrowseFileAsync is null)
        {
            return null;
        }

        return await BrowseFileAsync(startFolder);
    }

    private void HandleViewModelRequestClose(ImportDwgDxfDialogResult result)
    {
        RequestClose?.Invoke(result);
    }

    private void OnViewupTapped(object? sender, TappedEventArgs e)
    {
        var relativePath = ViewModel?.ResolveImportPath();
        if (!string.IsNullOrWhiteSpace(relativePath) && ViewModel is not null)
        {
            // Raises the control's own event directly, without going through the view model's
            // RequestClose.
            RequestClose?.Invoke(new ImportDwgDxfDialogResult(relativePath, ViewModel.IsOpenMode ? ImportDwgDxfDialogMode.Open : ImportDwgDxfDialogMode.AppFile));
        }
    }

    private void OnNonCadExplorerSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        var viewModel = ViewModel;
        // Only a selected directory goes on, and only when no enter is already pending.
        if (viewModel?.SelectedFile?.IsDirectory != true || _isNormalizingDirectorySelection)
        {
            return;
        }

        _isNormalizingDirectorySelection = true;
        // Posting at Background priority lets the current selection change finish before the view
        // model navigates.
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                ViewModel?.TryEnterSelectedDirectory();
            }
            catch
            {
                // Selection normalization failures should not break the picker.
            }
            finally
            {
                // Cleared in finally, so a failed enter still allows later directory selections.
                _isNormalizingDirectorySelection = false;
            }
        }, DispatcherPriority.Background);
    }
}
