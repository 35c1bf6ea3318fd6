/*
 * Hosts a file list with a drawing preview inside a larger dialog and connects it to its view
 * model. When DataContext changes, the control moves its subscriptions to the new view model,
 * redraws the preview and sets the layout and list selection mode from the view model's flags. The
 * view model's folder, naming, deletion and close requests are answered by delegates the host
 * assigns, or by built-in dialogs when a delegate is unset. List selection changes and double taps
 * are turned into view model calls or close events, and paths leave only through RequestClose or
 * RequestCloseImages.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Localization;
using Platform;
using GalriNor.App.Services.Plotting;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class OpenScalcPreviewDialogContent : UserControl
{
    /// <summary>
    /// Kept apart from DataContext so the previously attached view model can still be unsubscribed
    /// after DataContext has already moved on.
    /// </summary>
    private OpenScalcPreviewDialogViewModel? _viewModel;

    public event Action<string>? RequestClose;

    public event Action<IReadOnlyList<string>>? RequestCloseImages;

    /// <summary>
    /// When unset, browse requests complete with null, meaning no folder was chosen.
    /// </summary>
    public Func<string, Task<OpenScalcFolderSelection?>>? BrowseFolderAsync { get; set; }
    /// <summary>
    /// When these two are unset, requests fall back to CustomPickerPanelHost's built-in dialogs,
    /// owned by this control.
    /// </summary>
    public Func<string, string, Task<string?>>? RequestNewFolderNameAsync { get; set; }
    public Func<FolderInfo, Task<bool>>? ConfirmDeleteFolderAsync { get; set; }

    public OpenScalcPreviewDialogContent()
    {
        InitializeComponent(); 

        // 當 DataContext 確定後，手動掛載事件與初始化
        DataContextChanged += (_, _) =>
        {
            // Attaching comes first because it also redraws the preview; the two Apply calls then
            // read the same view model's flags.
            AttachViewModel(DataContext as OpenScalcPreviewDialogViewModel);
            ApplyPreviewVisibility();
            ApplySelectionMode();
        };
    }

    private void ApplySelectionMode()
    {
        // Multiple with Toggle lets each click add or remove an item; a null view model gives
        // single selection.
        FileListBox.SelectionMode = (DataContext as OpenScalcPreviewDialogViewModel)?.IsMultiSelect == true
            ? SelectionMode.Multiple | SelectionMode.Toggle
            : SelectionMode.Single;
    }

    private void ApplyPreviewVisibility()
    {
        // The pane is hidden only when a view model exists and explicitly reports false; null or
        // true leaves the layout unchanged.
        if ((DataContext as OpenScalcPreviewDialogViewModel)?.IsPreviewVisible != false)
        {
            return;
        }

        PreviewBorder.IsVisible = false;
        ContentGrid.ColumnSpacing = 0;

        // Guards the index below when the grid has fewer than two columns.
        if (ContentGrid.ColumnDefinitions.Count <= 1)
        {
            return;
        }

        // Zeroing both Width and MinWidth keeps the emptied column from taking any space.
        ContentGrid.ColumnDefinitions[1].Width = new GridLength(0);
        ContentGrid.ColumnDefinitions[1].MinWidth = 0;
    }

    private OpenScalcPreviewDialogViewModel? ViewModel => DataContext as OpenScalcPreviewDialogViewModel;

    private void AttachViewModel(OpenScalcPreviewDialogViewModel? viewModel)
    {
        // Re-attaching the same instance would add every handler a second time, so each event
        // would fire twice.
        if (ReferenceEquals(_viewModel, viewModel))
        {
            return;
        }

        if (_viewModel != null)
        {
            _viewModel.BrowseFolderRequested -= OnBrowseFolderRequestedAsync;
            _viewModel.NewFolderNameRequested -= OnNewFolderNameRequestedAsync;
            _viewModel.DeleteFolderConfirmationRequested -= OnDeleteFolderConfirmationRequestedAsync;
            _viewModel.RequestClose -= OnRequestClose;
            _viewModel.RequestCloseFiles -= OnRequestCloseFiles;
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        _viewModel = viewModel;
        // Runs after the swap, so a null view model clears the preview pane.
        RenderPreview();

        if (_viewModel != null)
        {
            _viewModel.BrowseFolderRequested += OnBrowseFolderRequestedAsync;
            _viewModel.NewFolderNameRequested += OnNewFolderNameRequestedAsync;
            _viewModel.DeleteFolderConfirmationRequested += OnDeleteFolderConfirmationRequestedAsync;
            _viewModel.RequestClose += OnRequestClose;
            _viewModel.RequestCloseFiles += OnRequestCloseFiles;
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change of the preview drawing triggers a redraw; other property changes are
        // ignored here.
        if (e.PropertyName == nameof(OpenScalcPreviewDialogViewModel.PreviewEngine))
        {
            RenderPreview();
        }
    }

    /// <summary>
    /// Draws the previewed drawing's extents with the plot preview renderer into the preview pane;
    /// no drawing clears the pane.
    /// </summary>
    private void RenderPreview()
    {
        if (_viewModel?.PreviewEngine is not { } drawing)
        {
            PreviewImage.Source = null;
            return;
        }

        PreviewImage.Source = PlotPreviewDialog.Draw(drawing, new PlotSettings { PlotStyleTableName = StringTable.ip() });
    }

    private Task<OpenScalcFolderSelection?> OnBrowseFolderRequestedAsync(string? currentFolderPath)
    {
        if (BrowseFolderAsync is not null)
        {
            return BrowseFolderAsync(currentFolderPath);
        }

        return Task.FromResult<OpenScalcFolderSelection?>(null);
    }

    private Task<string?> OnNewFolderNameRequestedAsync(string title, string initialValue)
    {
        return RequestNewFolderNameAsync is null
            ? CustomPickerPanelHost.ShowNewFolderNameDialogAsync(this, title, initialValue, 420, 178)
            : RequestNewFolderNameAsync(title, initialValue);
    }

    private Task<bool> OnDeleteFolderConfirmationRequestedAsync(FolderInfo item)
    {
        return ConfirmDeleteFolderAsync is null
            ? CustomPickerPanelHost.ConfirmDeleteFolderAsync(this, item)
            : ConfirmDeleteFolderAsync(item);
    }

    private void OnRequestClose(string? selectedFilePath)
    {
        // In multi-select mode a single path is wrapped in a one-element list and a null stays
        // null; RequestClose is not raised at all.
        if (ViewModel?.IsMultiSelect == true)
        {
            RequestCloseImages?.Invoke(selectedFilePath is null ? null : new[] { selectedFilePath });
            return;
        }

        RequestClose?.Invoke(selectedFilePath);
    }

    private void OnRequestCloseFiles(IReadOnlyList<string> selectedFilePaths)
    {
        RequestCloseImages?.Invoke(selectedFilePaths);
    }

    private void OnFileListBoxSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // In single-select mode this handler does nothing.
        if (ViewModel?.IsMultiSelect != true)
        {
            return;
        }

        // A null SelectedItems becomes an empty sequence, and items that are not OpenScalcFileItem
        // are skipped.
        ViewModel.UpdateMultiSelection(FileListBox.SelectedItems?.OfType<OpenScalcFileItem>() ?? Array.Empty<OpenScalcFileItem>());
    }

    private void OnFileListBoxDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        if (ViewModel.IsMultiSelect)
        {
            // A folder is opened through ActivateSelection; any other item confirms the whole
            // current selection instead.
            if (ViewModel.SelectedFile?.IsDirectory == true)
            {
                ViewModel.ActivateSelection();
                return;
            }

            ViewModel.ConfirmSelection();
            return;
        }

        var selectedPath = ViewModel.ActivateSelection();
        // A null or blank path from ActivateSelection leaves the dialog open.
        if (!string.IsNullOrWhiteSpace(selectedPath))
        {
            RequestClose?.Invoke(selectedPath);
        }
    }
}
