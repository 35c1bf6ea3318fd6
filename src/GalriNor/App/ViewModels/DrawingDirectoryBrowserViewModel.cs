/*
 * Drives a browser dialog for drawings: it lists the entries of a current folder through a file
 * locator, tracks one selected entry and closes with a result that pairs a chosen file with a load
 * action. Every navigation step sets CurrentFolder, which normalises the path, and then calls
 * Refresh, which rebuilds Items and restores the selection by a case-insensitive path match.
 * Picking a folder, naming a new folder and confirming a delete are handed to the view through
 * events. If no handler is subscribed, the step stops with a status message. Deleting re-checks
 * the entry on disk, asks for confirmation, deletes, waits for removal and then refreshes.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using App.BluetoothTransfer;
using CadImport;
using CloudSync2;
using Platform;
using GalriNor.App.Helpers;
using GalriNor.App.Localization;
using GalriNor.App.Services;
using GalriNor.App.Services.Project;
using TiePoints;
using Workflows;
using Path = System.IO.Path;

namespace GalriNor.App.ViewModels;

public sealed class DrawingDirectoryBrowserViewModel : ViewModelBase
{
    private readonly IFileLocator _fileService;
    private string _currentFolder;
    private string _selectedPath = string.Empty;
    private string _statusMessage = string.Empty;
    private DrawingDirectoryBrowserItemViewModel? _selectedItem;
    private Action<DrawingDirectoryBrowserResult?>? _closeAction;
    private Func<string, Task<string?>>? _newFolderNameRequested;
    private Func<string, Task<OpenScalcFolderSelection?>>? _browseFolderRequested;
    private Func<FolderInfo, Task<bool>>? _deleteFolderConfirmationRequested;
    private readonly ICommand _browseCommand;
    private readonly ICommand _upCommand;
    private readonly ICommand _refreshCommand;
    private readonly ICommand _newFolderCommand;
    private readonly ICommand _deleteFolderCommand;
    private readonly ICommand _openCommand;
    private readonly ICommand _cancelCommand;

    public DrawingDirectoryBrowserViewModel(
        string? initialDirectory,
        IFileLocator? fileService = null)
    {
        // The platform storage service is built in every case, but it only reaches
        // ProjectFileBrowser when no file locator is passed in.
        IProjectStorageService projectStorageService = OperatingSystem.IsAndroid()
            ? new AndroidProjectStorageService(new SettingsStore().Load(), new SettingsStore(), null)
            : new WindowsProjectStorageService();

        _fileService = fileService ?? new ProjectFileBrowser(projectStorageService);
        // Writes the backing field directly, so no change notifications fire during construction.
        // The Refresh at the end of the constructor fills Items for this folder.
        _currentFolder = _fileService.ResolvePath(initialDirectory);

        _browseCommand = new AsyncRelayCommand(_ => BrowseAsync());
        // Up is enabled only while CanNavigateUp holds, and the CurrentFolder setter raises
        // CanExecuteChanged whenever the folder changes.
        _upCommand = new RelayCommand(_ => NavigateUp(), _ => CanNavigateUp);
        _refreshCommand = new RelayCommand(_ => Refresh());
        _newFolderCommand = new AsyncRelayCommand(_ => CreateFolderAsync());
        // Enablement depends on checks against the disk, which RefreshSelectionCommands
        // re-evaluates on each selection change.
        _deleteFolderCommand = new AsyncRelayCommand(_ => DeleteFolderAsync(), _ => CanDeleteSelectedEntry);
        _openCommand = new RelayCommand(_ => OpenSelection(), _ => SelectedItem is not null);
        // A null result tells the subscriber that the dialog closed without a choice.
        _cancelCommand = new RelayCommand(_ => _closeAction?.Invoke(null));

        Refresh();
    }

    public ObservableCollection<DrawingDirectoryBrowserItemViewModel> Items { get; } =
        new ObservableCollection<DrawingDirectoryBrowserItemViewModel>();

    /// <summary>
    /// Handlers are stored in private fields so the class can invoke them itself, and
    /// Delegate.Combine lets several subscribers stack.
    /// </summary>
    public event Action<DrawingDirectoryBrowserResult?>? RequestClose
    {
        add => _closeAction = (Action<DrawingDirectoryBrowserResult?>?)Delegate.Combine(_closeAction, value);
        remove => _closeAction = (Action<DrawingDirectoryBrowserResult?>?)Delegate.Remove(_closeAction, value);
    }

    /// <summary>
    /// With more than one subscriber, invoking a Func delegate returns only the last handler's
    /// result, so one handler per request is what the methods below rely on.
    /// </summary>
    public event Func<string, Task<string?>>? NewFolderNameRequested
    {
        add => _newFolderNameRequested = (Func<string, Task<string?>>?)Delegate.Combine(_newFolderNameRequested, value);
        remove => _newFolderNameRequested = (Func<string, Task<string?>>?)Delegate.Remove(_newFolderNameRequested, value);
    }

    public event Func<string, Task<OpenScalcFolderSelection?>>? BrowseFolderRequested
    {
        add => _browseFolderRequested = (Func<string, Task<OpenScalcFolderSelection?>>?)Delegate.Combine(_browseFolderRequested, value);
        remove => _browseFolderRequested = (Func<string, Task<OpenScalcFolderSelection?>>?)Delegate.Remove(_browseFolderRequested, value);
    }

    public event Func<FolderInfo, Task<bool>>? DeleteFolderConfirmationRequested
    {
        add => _deleteFolderConfirmationRequested = (Func<FolderInfo, Task<bool>>?)Delegate.Combine(_deleteFolderConfirmationRequested, value);
        remove => _deleteFolderConfirmationRequested = (Func<FolderInfo, Task<bool>>?)Delegate.Remove(_deleteFolderConfirmationRequested, value);
    }

    public string CurrentFolder
    {
        get => _currentFolder;
        private set
        {
            // Incoming paths pass through ResolvePath first. Dependent notifications fire only
            // when the normalised value actually differs.
            var normalized = _fileService.ResolvePath(value);
            if (SetProperty(ref _currentFolder, normalized))
            {
                OnPropertyChanged(nameof(CurrentFolderDisplay));
                OnPropertyChanged(nameof(CanNavigateUp));
                ((RelayCommand?)UpCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Shows CurrentFolder mapped through ResolveRemotePath rather than the raw local path.
    /// </summary>
    public string CurrentFolderDisplay => _fileService.ResolveRemotePath(CurrentFolder);

    public DrawingDirectoryBrowserItemViewModel? SelectedItem
    {
        get => _selectedItem;
        set
        {
            // A null selection clears SelectedPath to empty. Any change re-evaluates the Open and
            // Delete commands.
            if (SetProperty(ref _selectedItem, value))
            {
                SelectedPath = value?.FullPath ?? string.Empty;
                RefreshSelectionCommands();
            }
        }
    }

    public string SelectedPath
    {
        get => _selectedPath;
        private set => SetProperty(ref _selectedPath, value ?? string.Empty);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value ?? string.Empty);
    }

    /// <summary>
    /// NormalizePath of the current folder is treated as its parent, the same call NavigateUp uses,
    /// and a blank result means the top level has been reached.
    /// </summary>
    public bool CanNavigateUp => !string.IsNullOrWhiteSpace(_fileService.NormalizePath(CurrentFolder));

    /// <summary>
    /// Queries the file system on every read, so the answer can change without a selection change.
    /// </summary>
    public bool CanDeleteSelectedEntry
    {
        get
        {
            var item = SelectedItem;
            if (item is null)
            {
                return false;
            }

            if (item.IsDirectory)
            {
                // A directory must exist and must not be a protected path, while a file only has
                // to exist.
                return System.IO.Directory.Exists(item.FullPath) &&
                       !FileSystemHelper.IsProtectedPath(item.FullPath);
            }

            return System.IO.File.Exists(item.FullPath);
        }
    }

    public ICommand BrowseCommand => _browseCommand;
    public ICommand UpCommand => _upCommand;
    public ICommand RefreshCommand => _refreshCommand;
    public ICommand NewFolderCommand => _newFolderCommand;
    public ICommand DeleteFolderCommand => _deleteFolderCommand;
    public ICommand OpenCommand => _openCommand;
    public ICommand CancelCommand => _cancelCommand;

    public void Refresh()
    {
        // Refresh replaces every item object, so the old selection is captured by path and matched
        // again after the rebuild. If nothing matches, SelectedItem becomes null and SelectedPath
        // becomes empty.
        var previousSelectedPath = SelectedPath;
        Items.Clear();

        foreach (var fileSystemEntry in _fileService.ListEntries(CurrentFolder))
        {
            Items.Add(DrawingDirectoryBrowserItemViewModel.FromEntry(fileSystemEntry));
        }

        SelectedItem = Items.FirstOrDefault(x =>
            string.Equals(x.FullPath, previousSelectedPath, StringComparison.OrdinalIgnoreCase));

        // For example, three entries give "3 " followed by the visible-entries text and a full
        // stop.
        StatusMessage = Items.Count == 0
            ? AppStrings.DrawingBrowserNoItems
            : $"{Items.Count} {AppStrings.DrawingBrowserVisibleEntries}.";
    }

    /// <summary>
    /// Unlike OpenCommand, this skips the CanExecute check, which is harmless because OpenSelection
    /// reports a missing selection itself.
    /// </summary>
    public void ActivateSelectedItem()
    {
        OpenSelection();
    }

    private async Task BrowseAsync()
    {
        if (_browseFolderRequested is null)
        {
            StatusMessage = AppStrings.OpenScalcBrowseNotAvailable;
            return;
        }

        OpenScalcFolderSelection? selection;
        try
        {
            // Exceptions from the view's folder picker are logged together with the current folder
            // and shown as a status instead of propagating.
            selection = await _browseFolderRequested(CurrentFolder);
        }
        catch (Exception ex)
        {
            AppLogger.LogException(
                ex,
                AppStrings.DrawingBrowserDesktopPickerFailed + CurrentFolder);
            StatusMessage = AppStrings.DrawingBrowserBrowseFailed;
            return;
        }

        // A null or blank selection is taken as a cancelled picker and changes nothing.
        if (selection is null || string.IsNullOrWhiteSpace(selection.Path))
        {
            return;
        }

        NavigateTo(selection.Path);
    }

    private void NavigateTo(string path)
    {
        // Blank paths are rejected here. Anything else goes through the CurrentFolder setter's
        // normalisation before the listing is rebuilt.
        if (string.IsNullOrWhiteSpace(path))
        {
            StatusMessage = AppStrings.DrawingInvalidFolder;
            return;
        }

        CurrentFolder = path;
        Refresh();
    }

    private void NavigateUp()
    {
        // NormalizePath yields the parent folder, and a blank result means there is nothing above.
        var parent = _fileService.NormalizePath(CurrentFolder);
        if (string.IsNullOrWhiteSpace(parent))
        {
            StatusMessage = AppStrings.DrawingAlreadyTopLevel;
            return;
        }

        NavigateTo(parent);
    }

    private async Task CreateFolderAsync()
    {
        if (_newFolderNameRequested is null)
        {
            StatusMessage = AppStrings.BrandNewDialogNewFolder;
            return;
        }

        // The handler receives a name suggested by GenerateUniqueName for the current folder, and
        // a blank answer means the user cancelled.
        var folderName = await _newFolderNameRequested(FileSystemHelper.GenerateUniqueName(CurrentFolder));
        if (string.IsNullOrWhiteSpace(folderName))
        {
            return;
        }

        // The locator's message is shown on failure as well as on success. After a successful
        // creation, the new folder is selected by a case-insensitive path match.
        if (!_fileService.TryCreateTargetDirectory(CurrentFolder, folderName, out var createdPath, out var message))
        {
            StatusMessage = message;
            return;
        }

        StatusMessage = message;
        Refresh();
        SelectedItem = Items.FirstOrDefault(x =>
            string.Equals(x.FullPath, createdPath, StringComparison.OrdinalIgnoreCase));
    }

    private async Task DeleteFolderAsync()
    {
        var item = SelectedItem;
        if (item is null)
        {
            StatusMessage = AppStrings.DrawingSelectedItemToDelete;
            return;
        }

        // Path and kind are copied before any await, because the selection can change while the
        // confirmation dialog is open.
        var targetPath = item.FullPath;
        var isDirectory = item.IsDirectory;

        try
        {
            var exists = isDirectory
                ? System.IO.Directory.Exists(targetPath)
                : System.IO.File.Exists(targetPath);

            // An entry that vanished is handled by refreshing to drop its stale row, then
            // reporting that it is already gone.
            if (!exists)
            {
                Refresh();
                StatusMessage = isDirectory
                    ? AppStrings.DrawingFolderAlreadyGone
                    : AppStrings.DrawingFileAlreadyGone;
                return;
            }

            // Protected directories are refused here too, matching CanDeleteSelectedEntry, in case
            // the command runs without its CanExecute check.
            if (isDirectory
                && FileSystemHelper.IsProtectedPath(targetPath))
            {
                StatusMessage = AppStrings.DrawingCannotDeleteInstallFolder;
                return;
            }

            if (_deleteFolderConfirmationRequested is null)
            {
                StatusMessage = AppStrings.DrawingDeleteConfirmUnavailable;
                return;
            }

            var entry = FileSystemHelper.BuildFolderState(targetPath, isDirectory);
            // A false answer from the confirmation handler cancels silently.
            if (!await _deleteFolderConfirmationRequested(entry))
            {
                return;
            }

            var deleteResult = FileSystemHelper.DeleteFileOrFolder(
                targetPath,
                isDirectory);

            if (deleteResult.Succeeded)
            {
                // Waiting until the path is really gone keeps the following Refresh from listing
                // the deleted entry again.
                await FileSystemHelper.WaitUntilRemovedAsync(
                    targetPath,
                    isDirectory,
                    null);
            }

            Refresh();
            if (deleteResult.Succeeded)
            {
                // Removes any row that still matches the deleted path case-insensitively after the
                // refresh.
                SelectPathAfterDelete(targetPath);
            }
            // Set after Refresh so the delete message replaces the item-count text that Refresh
            // writes.
            StatusMessage = deleteResult.Message;
        }
        catch (Exception ex)
        {
            // Any failure during checking or deleting is logged with the target path. The view is
            // refreshed and the exception message is appended to the status.
            AppLogger.LogException(
                ex,
                AppStrings.DrawingBrowserDeleteFailed + targetPath);
            Refresh();
            StatusMessage = $"{AppStrings.DrawingBrowserDeleteFailed}{ex.Message}";
        }
    }

    private void SelectPathAfterDelete(string deletedPath)
    {
        // ToList copies the matches first, so removing them does not alter Items while it is being
        // enumerated.
        foreach (var item in Items.Where(x =>
            string.Equals(x.FullPath, deletedPath, StringComparison.OrdinalIgnoreCase)).ToList())
        {
            Items.Remove(item);
        }
    }

    /// <summary>
    /// The commands are cast to their concrete types because ICommand exposes no way to raise
    /// CanExecuteChanged.
    /// </summary>
    private void RefreshSelectionCommands()
    {
        ((RelayCommand?)OpenCommand)?.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(CanDeleteSelectedEntry));
        ((AsyncRelayCommand?)DeleteFolderCommand)?.RaiseCanExecuteChanged();
    }

    private void OpenSelection()
    {
        if (SelectedItem is null)
        {
            StatusMessage = AppStrings.DrawingSelectedFolderOrFile;
            return;
        }

        // Opening a directory navigates into it and keeps the dialog open. Only a file closes it
        // with a result.
        if (SelectedItem.IsDirectory)
        {
            NavigateTo(SelectedItem.FullPath);
            return;
        }

        var action = ResolveAction(SelectedItem.FullPath);
        _closeAction?.Invoke(new DrawingDirectoryBrowserResult(action, SelectedItem.FullPath));
    }

    private static DrawingDirectoryBrowserAction ResolveAction(string filePath)
    {
        // The checks run in order: "plan.SCALC1" gives LoadScalc1 because the comparison ignores
        // case. Any other path CadEntityImporter recognises gives LoadScalc1ViaImport, and
        // everything else falls back to OpenCad.
        var extension = Path.GetExtension(filePath);

        if (extension.Equals(".scalc1", StringComparison.OrdinalIgnoreCase))
        {
            return DrawingDirectoryBrowserAction.LoadScalc1;
        }

        if (CadEntityImporter.TryGetFormatFromPath(filePath, out _))
        {
            return DrawingDirectoryBrowserAction.LoadScalc1ViaImport;
        }

        return DrawingDirectoryBrowserAction.OpenCad;
    }
}
