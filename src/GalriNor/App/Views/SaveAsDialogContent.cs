/*
 * Presents the save-as folder browser and turns its view model's requests into dialogs. Whenever
 * DataContext changes, the control moves its subscriptions from the old SaveAsDialogViewModel to
 * the new one. Browse, new-folder-name and delete-confirmation requests then go to delegates the
 * hosting window may set, with CustomPickerPanelHost as the fallback for the last two. Save asks
 * the view model for a result, prompts before overwriting an existing file and raises RequestClose
 * with it, while Cancel raises RequestClose with null.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Platform;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class SaveAsDialogContent : UserControl
{
    /// <summary>
    /// The view model currently subscribed to, kept apart from DataContext so its handlers can
    /// still be detached after DataContext has already changed.
    /// </summary>
    private SaveAsDialogViewModel? _viewModel;

    public SaveAsDialogContent()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => AttachViewModel(DataContext as SaveAsDialogViewModel);
    }

    public event Action<SaveAsDialogResult?>? RequestClose;

    public Func<string, Task<SaveAsFolderSelection?>>? BrowseFolderAsync { get; set; }

    public Func<string, string, Task<string?>>? RequestNewFolderNameAsync { get; set; }

    public Func<string, Task<bool>>? ConfirmOverwriteAsync { get; set; }

    public Func<FolderInfo, Task<bool>>? ConfirmDeleteFolderAsync { get; set; }

    private SaveAsDialogViewModel? ViewModel => DataContext as SaveAsDialogViewModel;

    public void SetParentButtonVisible(bool visible)
    {
        parentButton.IsVisible = visible;
    }

    /// <summary>
    /// Fixes the control at 860 by 552: two grid columns of 188 and 552 plus 10 spacing take 750 of
    /// the width, and the path box and action panel are both pinned to the first column.
    /// </summary>
    public void ApplyLayout()
    {
        Classes.Add("devices-settings-dialog");
        Width = 860;
        Height = 552;
        rootGrid.RowDefinitions = new RowDefinitions("42,Auto,Auto,*");
        rootGrid.ColumnDefinitions = new ColumnDefinitions("188,552");
        rootGrid.ColumnSpacing = 10;
        rootGrid.RowSpacing = 8;
        pathTextBox.SetValue(Grid.ColumnProperty, 0);
        pathTextBox.SetValue(Grid.ColumnSpanProperty, 1);
        pathTextBox.MinHeight = 42;
        actionPanel.SetValue(Grid.RowProperty, 1);
        actionPanel.SetValue(Grid.ColumnProperty, 0);
        actionPanel.SetValue(Grid.ColumnSpanProperty, 1);
        actionPanel.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right;

        backButton.Width = 42;
        backButton.MinHeight = 42;
        parentButton.Width = 42;
        parentButton.MinHeight = 42;
        rootButton.Width = 42;
        rootButton.MinHeight = 42;
        refreshButton.Width = 42;
        refreshButton.MinHeight = 42;
        newFolderButton.Width = 104;
        newFolderButton.MinHeight = 42;
        footerGrid.ColumnDefinitions = new ColumnDefinitions("*,Auto,88,104");
        footerGrid.ColumnSpacing = 12;
        footerGrid.RowSpacing = 9;
        // Column widths are set only when the grid has at least five columns; with fewer, all
        // existing widths stay as they are.
        if (folderGrid.Columns.Count >= 5)
        {
            folderGrid.Columns[0].Width = new DataGridLength(74);
            folderGrid.Columns[1].Width = new DataGridLength(370);
            folderGrid.Columns[2].Width = new DataGridLength(176);
            folderGrid.Columns[3].Width = new DataGridLength(150);
            folderGrid.Columns[4].Width = new DataGridLength(90);
        }
    }

    private void AttachViewModel(SaveAsDialogViewModel? viewModel)
    {
        // Reassigning the same view model returns early so its handlers are not added a second
        // time.
        if (ReferenceEquals(_viewModel, viewModel))
        {
            return;
        }

        // Detaching from the previous view model stops its later requests from opening dialogs on
        // this control.
        if (_viewModel != null)
        {
            _viewModel.BrowseRequested -= OnBrowseRequested;
            _viewModel.NewFolderNameRequested -= OnNewFolderNameRequested;
            _viewModel.DeleteFolderConfirmationRequested -= OnDeleteFolderConfirmationRequested;
        }

        _viewModel = viewModel;
        if (_viewModel != null)
        {
            _viewModel.BrowseRequested += OnBrowseRequested;
            _viewModel.NewFolderNameRequested += OnNewFolderNameRequested;
            _viewModel.DeleteFolderConfirmationRequested += OnDeleteFolderConfirmationRequested;
        }
    }

    private async void OnBrowseRequested()
    {
        SaveAsDialogViewModel? viewModel = ViewModel;
        // Without a host-supplied picker the browse request is ignored.
        if (viewModel == null || BrowseFolderAsync == null)
        {
            return;
        }

        SaveAsFolderSelection? selection = await BrowseFolderAsync(viewModel.CurrentFolder);
        // A null selection means the pick was cancelled, so the current folder is left unchanged.
        if (selection != null)
        {
            viewModel.SetFolderFromPicker(selection.FolderPath, selection.Bookmark);
        }
    }

    private Task<string?> OnNewFolderNameRequested(string title, string initialValue)
    {
        return RequestNewFolderNameAsync != null
            ? RequestNewFolderNameAsync(title, initialValue)
            : CustomPickerPanelHost.ShowNewFolderNameDialogAsync(this, title, initialValue, 420, 178);
    }

    private Task<bool> OnDeleteFolderConfirmationRequested(FolderInfo entry)
    {
        return ConfirmDeleteFolderAsync != null
            ? ConfirmDeleteFolderAsync(entry)
            : CustomPickerPanelHost.ConfirmDeleteFolderAsync(this, entry);
    }

    private async void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        SaveAsDialogViewModel? viewModel = ViewModel;
        // TryCreateResult failing, or succeeding with a null result, leaves the dialog open.
        if (viewModel == null ||
            !viewModel.TryCreateResult(out SaveAsDialogResult? result) ||
            result == null)
        {
            return;
        }

        // The prompt runs only for an existing file and only when the host supplied
        // ConfirmOverwriteAsync; without the delegate an existing file's result closes the dialog
        // directly.
        if (File.Exists(result.FilePath) &&
            ConfirmOverwriteAsync != null &&
            !await ConfirmOverwriteAsync(result.FilePath))
        {
            return;
        }

        RequestClose?.Invoke(result);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        RequestClose?.Invoke(null);
    }

    private void OnUpTapped(object? sender, TappedEventArgs e)
    {
        // Does nothing while DataContext is not a SaveAsDialogViewModel.
        ViewModel?.GoUp();
    }
}
