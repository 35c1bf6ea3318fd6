/*
 * Drives a file-open dialog that lists one folder's subfolders and matching files, previews a
 * selected project drawing, and returns one path, several paths or a folder through the close
 * events. FolderPath is the hub. Its setter calls Reload, which normalizes the path, enumerates
 * the folder, rebuilds Files and restores the earlier selection by path. That selection in turn
 * starts a preview load. Preview loads run on the thread pool and carry an increasing request id,
 * so only the newest one may publish its drawing, message or busy state. Favorite folders and
 * per-key last folders live in the loaded AppSettings and are written back through the settings
 * store, while folder browsing, delete confirmation and new-folder names are delegated to the view
 * through events.
 */
using Avalonia.Styling;
using CadImport;
using CloudSync2;
using Platform;
using GalriNor.App.Helpers;
using GalriNor.App.Models;
using GalriNor.App.Services;
using GalriNor.App.Services.Project;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Input;

namespace GalriNor.App.ViewModels;

/// <summary>
/// View model behind the open dialog. Its mode (single file, multi-select, folder picker, preview
/// on or off, custom filter) comes only from the optional FilePickerOptions. Null options mean
/// single-select project files, with preview and external browsing shown.
/// </summary>
public sealed class OpenScalcPreviewDialogViewModel : ViewModelBase
{
    private readonly SeltaNoProjectService _projectService;
    private readonly SettingsStore _appStateService;
    private readonly IProjectStorageService _storageService;
    /// <summary>
    /// Loaded once in the constructor. Favorites and remembered folders are edited on this instance
    /// and written through PersistSettings.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Null in the default mode; every mode property below treats null as that default.
    /// </summary>
    private readonly FilePickerOptions? _options;
    /// <summary>
    /// Built once from the options; it decides which file names Reload keeps.
    /// </summary>
    private readonly FileFilter _fileFilter;
    /// <summary>
    /// Keyed by file path, ignoring case. Entries are never removed and hold the loaded drawing
    /// itself, so reselecting a file whose last write time is unchanged reuses the same CadDrawing
    /// instance.
    /// </summary>
    private readonly Dictionary<string, PreviewCacheEntry> _previewCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ordered, case-insensitively distinct paths of highlighted project rows. It is filled only in
    /// multi-select mode, by UpdateMultiSelection.
    /// </summary>
    private readonly List<string> _selectedFiles = [];
    private readonly ObservableCollection<OpenScalcFileItem> _files = [];
    private readonly ObservableCollection<OpenScalcFavoriteFolderItem> _favoriteFolders = [];
    private readonly ICommand _browseFolderCommand;
    private readonly ICommand _refreshCommand;
    private readonly ICommand _newFolderCommand;
    private readonly ICommand _upOneLevelCommand;
    private readonly ICommand _deleteFolderCommand;
    private readonly ICommand _addFavoriteFolderCommand;
    private readonly ICommand _openCommand;
    private readonly ICommand _cancelCommand;
    /// <summary>
    /// Used as the time limit for each preview load through CancelAfter: the load's token is
    /// canceled after 6 seconds.
    /// </summary>
    private static readonly TimeSpan PreviewMemoryCacheTimeout = TimeSpan.FromSeconds(6);
    private string _folderPath;
    private string _selectedFilePath = string.Empty;
    private OpenScalcFileItem? _selectedFile;
    private OpenScalcFavoriteFolderItem? _selectedFavoriteFolder;
    private CadDrawing? _previewEngine;
    private string _favoriteButtonText = Strings.OpenScalcPreview_AddToFavorites;
    private string _favoriteButtonToolTip = Strings.OpenScalcPreview_FavoriteAddTooltip;
    private string _folderListMessage = string.Empty;
    private string _previewMessage = SelectProjectPrompt;
    private bool _canFavoriteCurrentFolder;
    private bool _hasFavoriteFolders;
    private bool _isFolderListMessageVisible;
    private bool _isPreviewMessageVisible = true;
    private bool _isBusy;
    /// <summary>
    /// Bumped by every preview load and by every selection that abandons a preview. An async load
    /// compares its captured id with this field and publishes nothing once they differ.
    /// </summary>
    private int _previewRequestId;
    /// <summary>
    /// Source for the newest preview request; it is canceled and disposed when the next load
    /// starts.
    /// </summary>
    private CancellationTokenSource? _pendingPreviewRequestCts;
    /// <summary>
    /// 10 × 1024 × 1024 = 10,485,760 bytes; files of this size or larger skip the preview.
    /// </summary>
    private const long MaximumPreviewFileSizeBytes = 10L * 1024L * 1024L;
    private const string SelectProjectPrompt = "Select a SeltaNo (.scalc) project file to preview.";

    public OpenScalcPreviewDialogViewModel(
        string initialFolder,
        SeltaNoProjectService? projectService = null,
        SettingsStore? appStateService = null,
        IProjectStorageService? storageService = null,
        FilePickerOptions? options = null)
    {
        // Each service parameter left null is replaced with a new default instance.
        _projectService = projectService ?? new SeltaNoProjectService();
        _appStateService = appStateService ?? new SettingsStore();
        _storageService = storageService ?? new WindowsProjectStorageService();
        _options = options;
        _fileFilter = CreateFileFilter(options);
        // Settings are read before anything that consults favorites or remembered folders.
        _settings = _appStateService.Load();
        // If the loaded settings have no last-folder dictionary, an empty one is assigned, so
        // later TryGetValue and indexer calls can rely on it.
        _settings.FilePickerLastFolders ??= [];

        // Favorites are cleaned before the initial folder is resolved, because the options-free
        // ResolveInitialFolder returns the first favorite that exists. A save happens only if
        // cleaning changed the list.
        NormalizeAndPersistFavoriteFolders(persistSettings: true);
        // Replaces the field initializer with the mode-specific prompt; SelectPrompt reads
        // _options, which is already assigned above.
        _previewMessage = SelectPrompt;
        // With options, the remembered folder and StartFolder come first; without them, the
        // Android storage root and favorites lead. Both overloads fall back to Documents, then the
        // current directory.
        _folderPath = options is not null
            ? ResolveInitialFolder(initialFolder, options, _settings, _storageService)
            : ResolveInitialFolder(initialFolder, _settings, _storageService);

        // The commands are created before the first Reload, so the command-state notifications
        // raised while listing reach real command objects.
        _browseFolderCommand = new AsyncRelayCommand(
            _ => BrowseFolderAsync(),
            _ => IsExternalBrowseVisible);

        _refreshCommand = new RelayCommand(_ => Reload());

        _newFolderCommand = new AsyncRelayCommand(
            _ => CreateFolderAsync(),
            _ => CanCreateFolder);

        _upOneLevelCommand = new RelayCommand(
            _ => NavigateUp(),
            _ => CanNavigateUp);

        _deleteFolderCommand = new AsyncRelayCommand(
            _ => DeleteSelectedFolderAsync(),
            _ => CanDeleteSelectedEntry);

        _addFavoriteFolderCommand = new RelayCommand(
            _ => AddFavoriteFolder(),
            _ => CanFavoriteCurrentFolder);

        _openCommand = new RelayCommand(
            _ => ConfirmSelection(),
            _ => CanOpen);

        // Cancel closes through RequestClose with null instead of a path.
        _cancelCommand = new RelayCommand(_ => RequestClose?.Invoke(null));

        // Favorites and the favorite button are filled before the first Reload, which reads the
        // favorites to flag directory rows.
        RefreshFavoriteFolders();
        RefreshFavoritePresentation();
        Reload();
    }

    /// <summary>
    /// Called with the current folder; the handler returns the chosen folder with an optional
    /// bookmark, or null when nothing was chosen. BrowseFolderAsync catches exceptions it throws.
    /// </summary>
    public event Func<string, Task<OpenScalcFolderSelection?>>? BrowseFolderRequested;
    /// <summary>
    /// Receives the current folder and a suggested unique name, and returns the typed name or null
    /// to cancel.
    /// </summary>
    public event Func<string, string, Task<string?>>? NewFolderNameRequested;
    /// <summary>
    /// Receives the target's state from BuildFolderState and returns whether the user confirmed.
    /// With no handler attached, delete is refused with a message.
    /// </summary>
    public event Func<FolderInfo, Task<bool>>? DeleteFolderConfirmationRequested;
    /// <summary>
    /// Raised with one path for single-file and folder-picker results, and with null on cancel.
    /// </summary>
    public event Action<string?>? RequestClose;
    /// <summary>
    /// Raised in multi-select mode with a copy of the selected paths.
    /// </summary>
    public event Action<IReadOnlyList<string>>? RequestCloseFiles;

    public ObservableCollection<OpenScalcFileItem> Files => _files;
    public ObservableCollection<OpenScalcFavoriteFolderItem> FavoriteFolders => _favoriteFolders;

    public string FolderPath
    {
        get => _folderPath;
        set
        {
            // Null becomes empty. An unchanged value stops here, so assigning the same path again
            // does not reload.
            if (!SetProperty(ref _folderPath, value ?? string.Empty))
            {
                return;
            }

            // FolderPathDisplay and CanOpen depend on the folder, so they are notified before the
            // reload.
            OnPropertyChanged(nameof(FolderPathDisplay));
            OnPropertyChanged(nameof(CanOpen));
            RefreshFavoritePresentation();
            // Reload may assign the normalized form of the path back to FolderPath. That re-enters
            // this setter and lists the folder there, and the outer Reload then returns without
            // listing.
            Reload();
            RaiseCommandStates();
        }
    }

    /// <summary>
    /// The storage service's display form of the path; SelectionSummary shows this instead of the
    /// raw folder.
    /// </summary>
    public string FolderPathDisplay => _storageService.GetProjectPath(FolderPath);

    public OpenScalcFileItem? SelectedFile
    {
        get => _selectedFile;
        set
        {
            if (!SetProperty(ref _selectedFile, value))
            {
                return;
            }

            // The path is set first, so CanOpen and the command states are current before any
            // preview starts.
            SelectedFilePath = value?.FullPath ?? string.Empty;

            // Selecting a folder cancels any pending preview by bumping the request id, clears the
            // busy flag that the superseded load no longer clears, and shows the browse hint instead.
            if (value?.IsDirectory == true)
            {
                _previewRequestId++;
                IsBusy = false;
                PreviewEngine = null;
                PreviewMessage = value.GetSummary();
                IsPreviewMessageVisible = true;
                RaiseCommandStates();
                return;
            }

            // With previews turned off in the options, any pending load is abandoned and nothing
            // new is loaded.
            if (!IsPreviewVisible)
            {
                _previewRequestId++;
                IsBusy = false;
                PreviewEngine = null;
                RaiseCommandStates();
                return;
            }

            // The task is discarded. Results reach the view only through properties, and the
            // request id keeps an older load from overwriting a newer one.
            _ = LoadPreviewAsync(SelectedFilePath);
        }
    }

    public OpenScalcFavoriteFolderItem? SelectedFavoriteFolder
    {
        get => _selectedFavoriteFolder;
        set
        {
            // Null assignments do nothing, including the reset below, which writes the field
            // directly.
            if (!SetProperty(ref _selectedFavoriteFolder, value) || value is null)
            {
                return;
            }

            // Navigates, then clears the backing field and notifies. The list then shows no
            // selection, and picking the same favorite again counts as a change.
            FolderPath = value.FullPath;
            _selectedFavoriteFolder = null;
            OnPropertyChanged(nameof(SelectedFavoriteFolder));
        }
    }

    public string SelectedFilePath
    {
        get => _selectedFilePath;
        private set
        {
            // Only a real change refreshes CanOpen and the command states.
            if (SetProperty(ref _selectedFilePath, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(CanOpen));
                RaiseCommandStates();
            }
        }
    }

    /// <summary>
    /// The drawing bound by the preview control; it may be an instance shared with the preview
    /// cache.
    /// </summary>
    public CadDrawing? PreviewEngine
    {
        get => _previewEngine;
        private set => SetProperty(ref _previewEngine, value);
    }

    public string PreviewMessage
    {
        get => _previewMessage;
        private set => SetProperty(ref _previewMessage, value ?? string.Empty);
    }

    public bool IsPreviewMessageVisible
    {
        get => _isPreviewMessageVisible;
        private set => SetProperty(ref _isPreviewMessageVisible, value);
    }

    /// <summary>
    /// True only while a preview of a project file is being loaded; each change refreshes the
    /// command states.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                RaiseCommandStates();
            }
        }
    }

    public string FavoriteButtonText
    {
        get => _favoriteButtonText;
        private set => SetProperty(ref _favoriteButtonText, value);
    }

    public string FavoriteButtonToolTip
    {
        get => _favoriteButtonToolTip;
        private set => SetProperty(ref _favoriteButtonToolTip, value);
    }

    public bool CanFavoriteCurrentFolder
    {
        get => _canFavoriteCurrentFolder;
        private set
        {
            // The add-favorite command is refreshed here because RaiseCommandStates does not
            // include it.
            if (SetProperty(ref _canFavoriteCurrentFolder, value))
            {
                (AddFavoriteFolderCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    public bool HasFavoriteFolders
    {
        get => _hasFavoriteFolders;
        private set => SetProperty(ref _hasFavoriteFolders, value);
    }

    public string FolderListMessage
    {
        get => _folderListMessage;
        private set => SetProperty(ref _folderListMessage, value ?? string.Empty);
    }

    public bool IsFolderListMessageVisible
    {
        get => _isFolderListMessageVisible;
        private set => SetProperty(ref _isFolderListMessageVisible, value);
    }

    /// <summary>
    /// Folder picker: a non-blank folder that exists on disk, or any non-blank folder on Android
    /// public storage. Multi-select: at least one highlighted project. Otherwise: a highlighted
    /// project row with a non-blank path.
    /// </summary>
    public bool CanOpen =>
        IsFolderPicker
            ? !string.IsNullOrWhiteSpace(FolderPath) && (_storageService.IsAndroidPublicStorage || Directory.Exists(FolderPath))
            : IsMultiSelect
                ? _selectedFiles.Count > 0
        : SelectedFile?.IsProject == true && !string.IsNullOrWhiteSpace(SelectedFilePath);

    /// <summary>
    /// Multi-select is ignored in folder-picker mode even when AllowMultiple is set.
    /// </summary>
    public bool IsMultiSelect => _options?.AllowMultiple == true && !IsFolderPicker;

    public bool IsFolderPicker => _options?.IsFolderPicker == true;

    /// <summary>
    /// Only an explicit false in the options hides external browsing; null options show it.
    /// </summary>
    public bool IsExternalBrowseVisible => _options?.AllowExternalFolderBrowse != false;

    /// <summary>
    /// Requires the current folder to exist on disk; unlike CanOpen, it makes no exception for
    /// Android public storage.
    /// </summary>
    public bool CanCreateFolder =>
        !string.IsNullOrWhiteSpace(FolderPath) &&
        Directory.Exists(FolderPath);

    public bool CanNavigateUp =>
        FileSystemHelper.TryGetParentPath(FolderPath, out _);

    /// <summary>
    /// Deletable means it is not the parent row; a directory must exist and not be a protected
    /// path, and a file must exist.
    /// </summary>
    public bool CanDeleteSelectedEntry
    {
        get
        {
            var selectedFile = SelectedFile;
            return selectedFile is not null
                && !selectedFile.IsParentDirectory
                && (selectedFile.IsDirectory
                    ? Directory.Exists(selectedFile.FullPath) && !FileSystemHelper.IsProtectedPath(selectedFile.FullPath)
                    : File.Exists(selectedFile.FullPath));
        }
    }

    /// <summary>
    /// The new-folder button appears only with a custom filter or in folder-picker mode.
    /// </summary>
    public bool IsNewFolderVisible => HasCustomFilter || IsFolderPicker;

    public IReadOnlyList<string> SelectedFiles => _selectedFiles;

    /// <summary>
    /// Example: in multi-select with three files highlighted, this is the Open text followed by "3
    /// files"; with one file it is the plain Open text.
    /// </summary>
    public string OpenButtonText =>
        IsFolderPicker
            ? string.IsNullOrWhiteSpace(_options?.FolderSelectionButtonText)
                ? Strings.OpenScalcPreview_SelectFolder
                : _options.FolderSelectionButtonText
            : IsMultiSelect && _selectedFiles.Count > 1
            ? $"{Strings.OpenScalcPreview_Open} {_selectedFiles.Count} files"
            : Strings.OpenScalcPreview_Open;

    public string SelectedPathLabel => IsFolderPicker
        ? Strings.OpenScalcPreview_SelectedFolder
        : Strings.OpenScalcPreview_SelectedFile;

    /// <summary>
    /// Example: five selected files give "5 files selected: " followed by the first three file
    /// names and ", ..."; a single selected file shows its full path.
    /// </summary>
    public string SelectionSummary
    {
        get
        {
            if (IsMultiSelect && _selectedFiles.Count > 0)
            {
                return _selectedFiles.Count == 1
                    ? _selectedFiles[0]
                    : $"{_selectedFiles.Count} files selected: {string.Join(", ", _selectedFiles.Take(3).Select(Path.GetFileName))}{(_selectedFiles.Count > 3 ? ", ..." : string.Empty)}";
            }

            // A highlighted real subfolder is what ConfirmSelection returns in this mode, so it is
            // shown; otherwise the current folder is shown.
            if (IsFolderPicker)
            {
                return SelectedFile is not null
                    && SelectedFile.IsDirectory
                    && !SelectedFile.IsParentDirectory
                    ? _storageService.GetProjectPath(SelectedFile.FullPath)
                    : FolderPathDisplay;
            }

            return SelectedFilePath;
        }
    }

    /// <summary>
    /// Previews are on unless the options explicitly turn them off.
    /// </summary>
    public bool IsPreviewVisible => _options?.ShowPreview != false;

    private bool HasCustomFilter => _options?.HasCustomFilter == true;
    private string FilterDisplayName => string.IsNullOrWhiteSpace(_options?.FileTypeDisplayName) ? Strings.OpenScalcPreview_Drawings : _options.FileTypeDisplayName;

    /// <summary>
    /// Mode-specific prompt; for example, a custom filter named "DXF Drawings" gives "Select a dxf
    /// drawings file to preview."
    /// </summary>
    private string SelectPrompt => IsFolderPicker
        ? Strings.OpenScalcPreview_ChooseFolder
        : HasCustomFilter
            ? $"Select a {FilterDisplayName.ToLowerInvariant()} file to preview."
            : SelectProjectPrompt;

    /// <summary>
    /// Shown when nothing matched; the custom-filter text uses the lower-cased display name, like
    /// SelectPrompt.
    /// </summary>
    private string NoMatchesMessage => IsFolderPicker
        ? "No matching folders were found here."
        : HasCustomFilter
            ? $"No {FilterDisplayName.ToLowerInvariant()} files were found here."
            : Strings.OpenScalcPreview_NoProjects;

    public ICommand BrowseFolderCommand => _browseFolderCommand;
    public ICommand RefreshCommand => _refreshCommand;
    public ICommand NewFolderCommand => _newFolderCommand;
    public ICommand UpOneLevelCommand => _upOneLevelCommand;
    public ICommand DeleteFolderCommand => _deleteFolderCommand;
    public ICommand AddFavoriteFolderCommand => _addFavoriteFolderCommand;
    public ICommand OpenCommand => _openCommand;
    public ICommand CancelCommand => _cancelCommand;

    public void Reload()
    {
        // The raw folder is kept only for the log lines.
        var requestedFolder = FolderPath;
        var normalizedFolder = NormalizeStoragePath(FolderPath);
        // A path whose normalized form differs (ignoring case) is assigned back instead, and the
        // setter lists the normalized folder, so this pass stops. Example: "Documents/Plans" on a
        // desktop becomes the Documents special folder combined with "Plans".
        if (!string.Equals(normalizedFolder, FolderPath, StringComparison.OrdinalIgnoreCase))
        {
            FolderPath = normalizedFolder;
            return;
        }

        // Captured before Files is cleared, so the same path can be selected again once the list
        // is rebuilt.
        var previousSelectedPath = SelectedFilePath;

        Files.Clear();
        FolderListMessage = string.Empty;
        IsFolderListMessageVisible = false;
        AppLogger.WriteLog(
            $"Refresh requested. RequestedRawFolder: '{requestedFolder}', Folder: '{FolderPath}', Display: '{FolderPathDisplay}', Mode: {GetOpenPickerSummary()}, RequestedFilter: {_fileFilter.RequestedFilterSummary}, NormalizedFilter: {_fileFilter.NormalizedFilterSummary}");
        var directories = new List<OpenScalcDirectoryMetadata>();
        var files = new List<OpenScalcFileMetadata>();
        var unsupportedEntryCount = 0;
        // The Android public-storage flag is passed to the enumerator; the result returns
        // directories and files together.
        var enumerationResult = FileEnumerator.EnumerateDirectory(FolderPath, _storageService.IsAndroidPublicStorage);

        foreach (var entry in enumerationResult.Entries)
        {
            // Directories are kept in every mode, minus blank and duplicate paths.
            if (entry.IsDirectory)
            {
                AddDirectory(directories, new OpenScalcDirectoryMetadata(entry.FullPath, entry.DisplayName, entry.LastModified));
                continue;
            }

            // Files are kept only outside folder-picker mode and only when the filter accepts the
            // name. Every other entry is counted and logged as skipped.
            if (!IsFolderPicker && MatchesPreferredExtension(entry.DisplayName))
            {
                AddFile(files, new OpenScalcFileMetadata(entry.FullPath, entry.DisplayName, entry.SizeBytes, entry.LastModified, null));
                continue;
            }

            unsupportedEntryCount++;
            AppLogger.WriteLog(
                $"Skip entry. Path: {entry.FullPath}, Name: {entry.DisplayName}, Reason: {(IsFolderPicker ? "Not a directory" : "Unsupported extension")}");
        }

        // Both groups are sorted by display name, ignoring case, so the list order does not depend
        // on enumeration order.
        directories = directories.OrderBy(i => i.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
        files = files.OrderBy(i => i.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();

        // The parent row comes first whenever the folder has a parent; a root or an unparsable
        // path gets none.
        var parentDirectory = GetParentDirectory(FolderPath);
        if (parentDirectory is not null)
        {
            Files.Add(OpenScalcFileItem.ForParentDirectory(parentDirectory.FullName));
        }

        foreach (var directory in directories)
        {
            Files.Add(
                OpenScalcFileItem.FromEntry(
                    directory.FullPath,
                    directory.DisplayName,
                    IsFavoriteFolderPath(directory.FullPath),
                    directory.LastModified));
        }

        foreach (var file in files)
        {
            // Row type: with a custom filter, rows carry the filter's display name as their type
            // text; otherwise a name with a recognized CAD import format uses FromFile, and the
            // rest are typed by extension.
            if (HasCustomFilter)
            {
                Files.Add(OpenScalcFileItem.FromFileWithTypeText(
                    file.FullPath,
                    file.DisplayName,
                    _options!.FileTypeDisplayName,
                    file.SizeBytes,
                    file.LastModified));
            }
            else if (CadEntityImporter.TryGetFormatFromPath(file.FullPath, out _))
            {
                Files.Add(OpenScalcFileItem.FromFile(file.FullPath, file.DisplayName, file.SizeBytes, file.LastModified));
            }
            else
            {
                Files.Add(OpenScalcFileItem.FromFileByExtension(file.FullPath, file.DisplayName, file.SizeBytes, file.LastModified));
            }
        }

        AppLogger.WriteLog(
            $"Refresh folder. RequestedRawFolder: '{requestedFolder}', Folder: '{FolderPath}', Mode: {GetOpenPickerSummary()}, ListedEntries: {enumerationResult.Entries.Count}, Directories: {directories.Count}, Filter: {_fileFilter.NormalizedFilterSummary}, FilteredFiles: {files.Count}, SkippedFiles: {unsupportedEntryCount}, VisibleItems: {Files.Count}");

        // A folder that does not exist on disk and gave no entries through any listing is treated
        // as a read failure rather than an empty folder. The selection is cleared.
        if (enumerationResult.Entries.Count == 0 && !Directory.Exists(FolderPath))
        {
            PreviewEngine = null;
            PreviewMessage = Strings.OpenScalcPreview_FolderReadFailed;
            IsPreviewMessageVisible = true;
            SelectedFile = null;
            return;
        }

        // Subfolders count as matches in folder-picker mode, so the message appears there only
        // when there are no subfolders; in file modes it appears whenever no file matched.
        if (files.Count == 0 && (!IsFolderPicker || directories.Count == 0))
        {
            // The Android hint replaces the no-matches text only in the default project mode and
            // only when nothing at all was listed.
            FolderListMessage = (!IsFolderPicker && !HasCustomFilter && ShouldShowAndroidSafNoProjectHint(enumerationResult.Entries.Count > 0))
                ? Strings.OpenScalcPreview_ChooseOuterFolderHint
                : NoMatchesMessage;
            IsFolderListMessageVisible = true;
        }

        // The rows are new objects after the rebuild, so the old selection is found again by path,
        // ignoring case. Assigning it reruns the SelectedFile setter, which restarts the preview
        // (often from the cache), or assigns null when the path is gone.
        var selectedPreviewTarget = Files.FirstOrDefault(item => item.FullPath.Equals(previousSelectedPath, StringComparison.OrdinalIgnoreCase));
        SelectedFile = selectedPreviewTarget;

        // Files is empty only when there is no parent row and no entry was kept.
        if (Files.Count == 0)
        {
            PreviewEngine = null;
            PreviewMessage = HasCustomFilter ? NoMatchesMessage : Strings.OpenScalcPreview_NoProjects;
            IsPreviewMessageVisible = true;
            SelectedFilePath = string.Empty;
        }
        else if (!IsFolderPicker && !Files.Any(item => item.IsProject))
        {
            PreviewEngine = null;
            PreviewMessage = NoMatchesMessage;
            IsPreviewMessageVisible = true;
            SelectedFilePath = string.Empty;
        }
        else if (selectedPreviewTarget is null)
        {
            PreviewEngine = null;
            PreviewMessage = SelectPrompt;
            IsPreviewMessageVisible = true;
            SelectedFilePath = string.Empty;
        }
    }

    /// <summary>
    /// Serves double-click style activation and ConfirmSelection. A directory row navigates into it
    /// and returns null, and a project row returns its path after remembering the folder. Anything
    /// else returns null.
    /// </summary>
    public string? ActivateSelection()
    {
        if (SelectedFile is null)
        {
            return null;
        }

        if (SelectedFile.IsDirectory)
        {
            FolderPath = SelectedFile.FullPath;
            return null;
        }

        if (SelectedFile.IsProject && CanOpen)
        {
            PersistLastFolder();
            return SelectedFilePath;
        }

        return null;
    }

    private void PersistLastFolder()
    {
        // Writes only when the options name a RememberFolderSettingKey and the stored folder
        // differs (ignoring case), so closing in the same folder does not save again.
        var rememberFolderSettingKey = _options?.RememberFolderSettingKey;
        if (string.IsNullOrWhiteSpace(rememberFolderSettingKey) || string.IsNullOrWhiteSpace(FolderPath))
        {
            return;
        }

        if (_settings.FilePickerLastFolders.TryGetValue(rememberFolderSettingKey, out var existingFolder) &&
            string.Equals(existingFolder, FolderPath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _settings.FilePickerLastFolders[rememberFolderSettingKey] = FolderPath;
        PersistSettings();
    }

    public void ConfirmSelection()
    {
        if (IsFolderPicker)
        {
            PersistLastFolder();
            // A highlighted real subfolder wins over the current folder; the parent row never
            // counts.
            var chosenPath = SelectedFile is { IsDirectory: true, IsParentDirectory: false }
                ? SelectedFile.FullPath
                : FolderPath;
            RequestClose?.Invoke(chosenPath);
            return;
        }

        if (IsMultiSelect)
        {
            if (_selectedFiles.Count == 0)
            {
                return;
            }

            PersistLastFolder();
            // The spread builds a new list, so the receiver is not affected by later selection
            // changes.
            RequestCloseFiles?.Invoke([.. _selectedFiles]);
            return;
        }

        // Single-file mode: a directory selection navigates instead of closing; only a project
        // path closes the dialog.
        var result = ActivateSelection();
        if (!string.IsNullOrWhiteSpace(result))
        {
            RequestClose?.Invoke(result);
        }
    }

    public void UpdateMultiSelection(IEnumerable<OpenScalcFileItem> selectedItems)
    {
        // Outside multi-select mode the view's highlights are ignored.
        if (!IsMultiSelect)
        {
            return;
        }

        // The selection is rebuilt from scratch in the given order, dropping non-project rows,
        // blank paths and case-insensitive duplicates.
        _selectedFiles.Clear();
        foreach (var item in selectedItems)
        {
            if (!item.IsProject || string.IsNullOrWhiteSpace(item.FullPath))
            {
                continue;
            }

            if (_selectedFiles.Contains(item.FullPath, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            _selectedFiles.Add(item.FullPath);
        }

        // The button text, CanOpen and the summary all depend on the count, so each is notified.
        OnPropertyChanged(nameof(OpenButtonText));
        OnPropertyChanged(nameof(CanOpen));
        OnPropertyChanged(nameof(SelectionSummary));
        RaiseCommandStates();
    }

    private async Task BrowseFolderAsync()
    {
        if (BrowseFolderRequested is null || !IsExternalBrowseVisible)
        {
            return;
        }

        OpenScalcFolderSelection? selection;
        try
        {
            // Any exception from the handler becomes the cannot-open message instead of escaping
            // the command.
            selection = await BrowseFolderRequested.Invoke(FolderPath);
        }
        catch (Exception ex)
        {
            AppLogger.WriteLog($"External folder browse failed. RequestedPath: '{FolderPath}'. {ex}");
            FolderListMessage = Strings.OpenScalcPreview_CannotOpenFolder;
            IsFolderListMessageVisible = true;
            return;
        }

        if (selection is null || string.IsNullOrWhiteSpace(selection.Path))
        {
            return;
        }

        // The chosen path is normalized before it is saved and before navigating, so the stored
        // folder and FolderPath agree.
        var normalizedPath = NormalizeStoragePath(selection.Path);
        AppLogger.WriteLog(
            $"External folder selected. Provider: '{normalizedPath}', Bookmark: {(string.IsNullOrWhiteSpace(selection.Bookmark) ? "<none>" : "<saved>")}");
        // The bookmark is saved with the folder only when the handler returned one.
        _storageService.SaveProjectFolder(normalizedPath, true, selection.Bookmark);
        // Assigning the folder reloads the list through the setter.
        FolderPath = normalizedPath;
    }

    private async Task CreateFolderAsync()
    {
        // Folder creation needs a folder that exists on disk; Android public-storage paths that
        // fail this check are refused with a message.
        if (!Directory.Exists(FolderPath))
        {
            FolderListMessage = Strings.OpenScalcPreview_FolderNotFound;
            IsFolderListMessageVisible = true;
            return;
        }

        if (NewFolderNameRequested is null)
        {
            FolderListMessage = Strings.OpenScalcPreview_UnableCreateFolder;
            IsFolderListMessageVisible = true;
            return;
        }

        // The handler gets a suggested unique name for the current folder as its default.
        var suggestedName = FileSystemHelper.GenerateUniqueName(FolderPath);
        var requestedName = await NewFolderNameRequested.Invoke(FolderPath, suggestedName);
        if (requestedName is null)
        {
            return;
        }

        // Validation yields the normalized name, the full target path and an error text. On
        // failure, only the error is shown and nothing is created.
        if (!FolderNameValidator.TryValidateChildFolderName(FolderPath, requestedName, out var normalizedName, out var targetFolderPath, out var errorMessage))
        {
            FolderListMessage = errorMessage;
            IsFolderListMessageVisible = true;
            return;
        }

        try
        {
            Directory.CreateDirectory(targetFolderPath!);
            FolderListMessage = $"Created folder '{normalizedName}'.";
            IsFolderListMessageVisible = true;
            // The list is rebuilt so the new folder appears. The folder is then selected by path,
            // which shows its summary instead of a preview.
            Reload();
            SelectedFile = Files.FirstOrDefault(item =>
                item.IsDirectory &&
                !item.IsParentDirectory &&
                item.FullPath.Equals(targetFolderPath, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or System.Security.SecurityException)
        {
            FolderListMessage = $"{Strings.OpenScalcPreview_CreateFolderFailed}{ex.Message}";
            IsFolderListMessageVisible = true;
        }
    }

    private void NavigateUp()
    {
        // Navigation is refused with a message when no parent path can be derived.
        if (FileSystemHelper.TryGetParentPath(FolderPath, out var parentFolderPath))
        {
            FolderPath = parentFolderPath;
            return;
        }

        FolderListMessage = Strings.OpenScalcPreview_CannotNavigateUp;
        IsFolderListMessageVisible = true;
    }

    private async Task DeleteSelectedFolderAsync()
    {
        // The row is captured once, so the checks and the delete all act on the same target even
        // if the selection changes while the confirmation is awaited.
        var selectedFile = SelectedFile;
        if (selectedFile is null || selectedFile.IsParentDirectory)
        {
            FolderListMessage = Strings.OpenScalcPreview_SelectToDelete;
            IsFolderListMessageVisible = true;
            return;
        }

        var targetPath = selectedFile.FullPath;
        var isDirectory = selectedFile.IsDirectory;

        try
        {
            // When the target is already gone, the list is reloaded first and the message is set
            // afterward, because Reload clears the folder-list message.
            if (isDirectory ? !Directory.Exists(targetPath) : !File.Exists(targetPath))
            {
                Reload();
                FolderListMessage = isDirectory
                    ? "The selected folder no longer exists."
                    : "The selected file no longer exists.";
                IsFolderListMessageVisible = true;
                return;
            }

            // Protected folders are checked here as well as in the command guard, before any
            // confirmation is shown.
            if (isDirectory && FileSystemHelper.IsProtectedPath(targetPath))
            {
                FolderListMessage = Strings.OpenScalcPreview_CannotDeleteSystemFolder;
                IsFolderListMessageVisible = true;
                return;
            }

            if (DeleteFolderConfirmationRequested is null)
            {
                FolderListMessage = Strings.OpenScalcPreview_DeleteNotAvailable;
                IsFolderListMessageVisible = true;
                return;
            }

            // The folder state, including whether it is non-empty and whether the delete is
            // permanent, goes to the confirmation and to the log.
            var deleteOptions = FileSystemHelper.BuildFolderState(targetPath, isDirectory);
            var confirmed = await DeleteFolderConfirmationRequested(deleteOptions);
            if (!confirmed)
            {
                return;
            }

            AppLogger.WriteLog(
                $"User confirmed delete. Path: '{targetPath}', IsDirectory: {isDirectory}, Recursive: {deleteOptions.IsNonEmpty}, PermanentDelete: {deleteOptions.IsPermanentDelete}");

            var result = FileSystemHelper.DeleteFileOrFolder(targetPath, isDirectory);
            AppLogger.WriteLog(
                $"Delete operation finished. Path: '{targetPath}', Succeeded: {result.Succeeded}, Message: {result.Message}");

            if (result.Succeeded)
            {
                // Waiting for the path to disappear before Reload keeps a just-deleted entry out
                // of the new listing.
                await FileSystemHelper.WaitUntilRemovedAsync(targetPath, isDirectory, null);
            }

            Reload();

            if (result.Succeeded)
            {
                // Any row still matching the deleted path is then removed from Files.
                RemoveFavoriteFolderByPath(targetPath);
            }

            // The result message is set after Reload so the reload does not clear it.
            FolderListMessage = result.Message;
            IsFolderListMessageVisible = true;
        }
        catch (Exception ex)
        {
            // Any failure is logged and the list reloaded, so the view reflects what is on disk
            // before the error is shown.
            AppLogger.LogException(ex, "Delete failed. Path: " + targetPath);
            Reload();
            FolderListMessage = "Unable to delete: " + ex.Message;
            IsFolderListMessageVisible = true;
        }
    }

    private void RemoveFavoriteFolderByPath(string path)
    {
        // Removes each non-parent row whose path equals the given path, ignoring case; ToList
        // copies the matches first so Files is not changed while it is enumerated.
        foreach (var existing in Files.Where(item => !item.IsParentDirectory && string.Equals(item.FullPath, path, StringComparison.OrdinalIgnoreCase)).ToList())
        {
            Files.Remove(existing);
        }
    }

    private void AddFavoriteFolder()
    {
        // Ignored when the folder is missing (except on Android public storage) or is already a
        // favorite by normalized comparison.
        if ((!_storageService.IsAndroidPublicStorage && !Directory.Exists(FolderPath)) ||
            IsFavoriteFolderPath(FolderPath))
        {
            return;
        }

        // Inserted first, so it leads the favorites and becomes the first candidate for the
        // options-free initial folder; normalization then drops any later duplicate.
        _settings.OpenProjectFavoriteFolders.Insert(0, NormalizePathForComparison(FolderPath));
        // Normalization is told not to save, and the save follows unconditionally, since the
        // insertion has already changed the list.
        NormalizeAndPersistFavoriteFolders(persistSettings: false);
        PersistSettings();
        RefreshFavoriteFolders();
        RefreshFavoritePresentation();
        // Reload refreshes the directory rows so their favorite flag reflects the new entry.
        Reload();
    }

    private async Task LoadPreviewAsync(string filePath)
    {
        // Claims a new request id before anything else, so every earlier load sees a mismatch from
        // here on.
        var requestId = ++_previewRequestId;
        // The previous request's source is canceled and disposed, so its linked token reports
        // cancellation to an awaiting load.
        _pendingPreviewRequestCts?.Cancel();
        _pendingPreviewRequestCts?.Dispose();
        _pendingPreviewRequestCts = new CancellationTokenSource();
        // The per-request token fires on either that cancellation or the 6-second limit; it is
        // disposed when this method returns.
        using var requestCts = CancellationTokenSource.CreateLinkedTokenSource(_pendingPreviewRequestCts.Token);
        requestCts.CancelAfter(PreviewMemoryCacheTimeout);
        var cancellationToken = requestCts.Token;

        // A superseded load no longer clears IsBusy, so each new request starts from not busy.
        IsBusy = false;
        PreviewEngine = null;

        // An empty path, as when Reload assigns a null selection, just restores the default
        // project prompt.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            PreviewMessage = SelectProjectPrompt;
            IsPreviewMessageVisible = true;
            return;
        }

        // Paths with a recognized CAD import format get a text message and are not loaded by this
        // preview.
        if (CadEntityImporter.TryGetFormatFromPath(filePath, out var importFormat))
        {
            PreviewMessage = $"{importFormat} Preview will refresh automatically when the file is complete.";
            IsPreviewMessageVisible = true;
            RaiseCommandStates();
            return;
        }

        IsBusy = true;
        PreviewMessage = Strings.OpenScalcPreview_LoadingPreview;
        IsPreviewMessageVisible = true;

        AppLogger.WriteLog($"Loading project preview. Path: {filePath}");

        try
        {
            // Uses the selected row's size and falls back to measuring the file when no size comes
            // from the row. A null size fails the comparison and proceeds to loading. Example: a
            // 12,000,000-byte file is at least 10,485,760 bytes and is skipped.
            var knownFileSizeBytes = SelectedFile?.SizeBytes ?? TryGetFileSizeBytes(filePath);
            if (knownFileSizeBytes >= MaximumPreviewFileSizeBytes)
            {
                // The short delay can be canceled, so a quickly superseded selection ends here
                // through the cancellation handler without publishing the skip message.
                await Task.Delay(150, cancellationToken);
                if (requestId != _previewRequestId)
                {
                    return;
                }

                PreviewEngine = null;
                PreviewMessage = "Preview is skipped for large files. Use Open to load this file.";
                IsPreviewMessageVisible = true;
                AppLogger.WriteLog($"Preview skipped for large file. Path: '{filePath}', Size: {knownFileSizeBytes.Value} bytes.");
                return;
            }

            var previewLastWriteUtc = TryGetLastWriteUtc(filePath);
            // A cache hit needs the same last write time. A missing or unreadable file reads as
            // DateTime.MinValue, which matches only an entry stored with that value.
            if (_previewCache.TryGetValue(filePath, out var cachedPreview) &&
                cachedPreview.LastWriteUtc == previewLastWriteUtc)
            {
                if (requestId != _previewRequestId)
                {
                    return;
                }

                PreviewEngine = cachedPreview.Engine;
                PreviewMessage = cachedPreview.Message;
                IsPreviewMessageVisible = cachedPreview.IsMessageVisible;
                return;
            }

            // The document is loaded and applied to a fresh drawing on the thread pool. The id
            // check below drops the result if a newer request started in the meantime.
            var engine = await Task.Run(async () =>
            {
                var drawing = new CadDrawing();
                var document = await _projectService.LoadDrawingAsync(filePath);
                _projectService.ApplyDocument(drawing, document);
                return drawing;
            }, cancellationToken);

            if (requestId != _previewRequestId)
            {
                return;
            }

            PreviewEngine = engine;
            // An empty drawing keeps a visible message; otherwise the message is hidden. The
            // published state is cached with the write time read before loading.
            PreviewMessage = engine.Entities.Count == 0
                ? Strings.OpenScalcPreview_NoEntities
                : string.Empty;
            IsPreviewMessageVisible = engine.Entities.Count == 0;
            _previewCache[filePath] = new PreviewCacheEntry(engine, previewLastWriteUtc, PreviewMessage, IsPreviewMessageVisible);

            AppLogger.WriteLog($"Preview loaded. Path: '{filePath}', Entities: {engine.Entities.Count}");
        }
        catch (OperationCanceledException)
        {
            // Cancellation and other failures publish the same text, and only for the current
            // request.
            if (requestId != _previewRequestId)
            {
                return;
            }

            PreviewEngine = null;
            PreviewMessage = "Preview is skipped for large files. Use Open to load this file.";
            IsPreviewMessageVisible = true;
            AppLogger.WriteLog($"Preview load canceled. Path: {filePath}");
        }
        catch (Exception ex)
        {
            if (requestId != _previewRequestId)
            {
                return;
            }

            PreviewEngine = null;
            PreviewMessage = "Preview is skipped for large files. Use Open to load this file.";
            IsPreviewMessageVisible = true;
            AppLogger.LogException(ex, $"Preview failed. Path: {filePath}");
        }
        finally
        {
            // Only the current request may clear IsBusy; a superseded load leaves it to the
            // request that replaced it.
            if (requestId == _previewRequestId)
            {
                IsBusy = false;
            }
        }
    }

    /// <summary>
    /// Everything needed to republish a preview without loading: the drawing, the write time it was
    /// loaded at, and the message state shown with it.
    /// </summary>
    private sealed record PreviewCacheEntry(
        CadDrawing Engine,
        DateTime LastWriteUtc,
        string Message,
        bool IsMessageVisible);

    /// <summary>
    /// Refreshes each bound derived property and the CanExecute state of Open, New folder, Up and
    /// Delete; the favorite and browse commands are not refreshed here.
    /// </summary>
    private void RaiseCommandStates()
    {
        OnPropertyChanged(nameof(CanDeleteSelectedEntry));
        OnPropertyChanged(nameof(CanCreateFolder));
        OnPropertyChanged(nameof(CanNavigateUp));
        OnPropertyChanged(nameof(SelectionSummary));
        OnPropertyChanged(nameof(SelectedFiles));
        (OpenCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (NewFolderCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (UpOneLevelCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (DeleteFolderCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }

    private bool IsFavoriteFolderPath(string path)
    {
        // Both sides are normalized before comparing, so differing case or relative forms of one
        // folder still match.
        return _settings.OpenProjectFavoriteFolders.Any(favorite =>
            PathsEqual(favorite, path));
    }

    /// <summary>
    /// Rebuilds the visible favorites from settings, hiding folders that no longer exist; on
    /// Android public storage every entry is shown.
    /// </summary>
    private void RefreshFavoriteFolders()
    {
        FavoriteFolders.Clear();

        foreach (var path in _settings.OpenProjectFavoriteFolders)
        {
            if (_storageService.IsAndroidPublicStorage || Directory.Exists(path))
            {
                FavoriteFolders.Add(new OpenScalcFavoriteFolderItem(path));
            }
        }

        HasFavoriteFolders = FavoriteFolders.Count > 0;
    }

    private void RefreshFavoritePresentation()
    {
        // The favorite button text is the add label in both states; only the tooltip and
        // CanFavoriteCurrentFolder show that a folder is already a favorite.
        var canFavorite = _storageService.IsAndroidPublicStorage || Directory.Exists(FolderPath);
        var isFavorite = canFavorite && IsFavoriteFolderPath(FolderPath);

        CanFavoriteCurrentFolder = canFavorite && !isFavorite;
        FavoriteButtonText = Strings.OpenScalcPreview_AddToFavorites;
        FavoriteButtonToolTip = isFavorite
            ? Strings.OpenScalcPreview_FavoriteAlreadyExistsTooltip
            : Strings.OpenScalcPreview_FavoriteAddTooltip;
    }

    /// <summary>
    /// Cleans the favorites: drops blanks and, off Android public storage, missing folders;
    /// normalizes each entry and keeps the first of any duplicates. Example: C:\A, c:\A and D:\Gone
    /// with D:\Gone missing become just C:\A, a change that triggers a save when persistSettings is
    /// true.
    /// </summary>
    private void NormalizeAndPersistFavoriteFolders(bool persistSettings)
    {
        var normalizedFolders = new List<string>();

        foreach (var folder in _settings.OpenProjectFavoriteFolders)
        {
            if (string.IsNullOrWhiteSpace(folder) ||
                (!_storageService.IsAndroidPublicStorage && !Directory.Exists(folder)))
            {
                continue;
            }

            var normalizedFolder = NormalizePathForComparison(folder);
            if (normalizedFolders.Any(existing => PathsEqual(existing, normalizedFolder)))
            {
                continue;
            }

            normalizedFolders.Add(normalizedFolder);
        }

        // The pairwise check catches reordering and rewritten forms; the count check catches
        // removals, which Zip alone misses because it stops at the shorter list.
        var orderChanged = _settings.OpenProjectFavoriteFolders.Count != normalizedFolders.Count ||
                           _settings.OpenProjectFavoriteFolders.Zip(normalizedFolders)
                               .Any(pair => !PathsEqual(pair.First, pair.Second));

        // The cleaned list replaces the stored one even when nothing changed.
        _settings.OpenProjectFavoriteFolders = normalizedFolders;

        if (orderChanged && persistSettings)
        {
            PersistSettings();
        }
    }

    private void PersistSettings()
    {
        // Save errors are swallowed; the in-memory settings keep the change.
        try
        {
            _appStateService.Save(_settings);
        }
        catch
        {
        }
    }

    private static bool PathsEqual(string left, string right)
    {
        return string.Equals(
            NormalizePathForComparison(left),
            NormalizePathForComparison(right),
            StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizePathForComparison(string path)
    {
        try
        {
            // This checks the operating system, while NormalizeStoragePath checks the storage
            // service flag. Off Android, Path.GetFullPath resolves relative paths against the
            // current directory. If normalization throws, the trimmed input is compared instead.
            return OperatingSystem.IsAndroid()
                ? AndroidProjectStorageService.NormalizeProjectPath(path)
                : Path.GetFullPath(path);
        }
        catch
        {
            return path.Trim();
        }
    }

    private bool MatchesPreferredExtension(string path)
    {
        // Folder pickers match no file; otherwise the filter decides.
        if (IsFolderPicker)
        {
            return false;
        }

        return _fileFilter.Matches(path);
    }

    private string GetOpenPickerSummary()
    {
        // The text is used only in the refresh log lines.
        return IsFolderPicker
            ? "Double-click or highlight a folder to select it."
            : IsMultiSelect
            ? "Click Open when you have highlighted one or more drawings."
            : "Click Open when you have highlighted a drawing you want to open.";
    }

    /// <summary>
    /// Without a custom filter the dialog lists only SeltaNo project files.
    /// </summary>
    private static FileFilter CreateFileFilter(FilePickerOptions? options)
    {
        // A custom filter passes both the type filter and the name patterns from the options; the
        // default passes no name patterns.
        return options?.HasCustomFilter == true
            ? FileFilter.Create(options.FileTypeFilter, options.FileNamePatterns)
            : FileFilter.Create([ScalcProjectService.FileExtension], null);
    }

    private static void AddDirectory(List<OpenScalcDirectoryMetadata> directories, OpenScalcDirectoryMetadata directory)
    {
        // Skips blank paths and any path equal to one already added, after normalization and
        // ignoring case; each check scans the whole list.
        if (string.IsNullOrWhiteSpace(directory.FullPath))
        {
            return;
        }

        if (directories.Any(existing => PathsEqual(existing.FullPath, directory.FullPath)))
        {
            return;
        }

        directories.Add(directory);
    }

    private static void AddFile(List<OpenScalcFileMetadata> files, OpenScalcFileMetadata file)
    {
        // Same rules as AddDirectory, applied to files.
        if (string.IsNullOrWhiteSpace(file.FullPath))
        {
            return;
        }

        if (files.Any(existing => PathsEqual(existing.FullPath, file.FullPath)))
        {
            return;
        }

        files.Add(file);
    }

    private string NormalizeStoragePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        // Android public-storage paths go through that storage's own normalizer.
        if (_storageService.IsAndroidPublicStorage)
        {
            return AndroidProjectStorageService.NormalizeProjectPath(path);
        }

        // On other storage, fully qualified paths come back trimmed; relative ones are rewritten
        // only when their first segment is Documents.
        var trimmed = path.Trim();
        if (Path.IsPathFullyQualified(trimmed))
        {
            return trimmed;
        }

        // Example: \Documents\Plans\Site becomes Documents/Plans/Site, so the sub-path is
        // Plans/Site. A name such as DocumentsArchive does not match and is returned trimmed.
        var normalizedSeparators = trimmed.Replace('\\', '/').TrimStart('/');
        if (!normalizedSeparators.Equals("Documents", StringComparison.OrdinalIgnoreCase) &&
            !normalizedSeparators.StartsWith("Documents/", StringComparison.OrdinalIgnoreCase))
        {
            return trimmed;
        }

        var documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // Without a Documents special folder, the trimmed text is returned unchanged.
        if (string.IsNullOrWhiteSpace(documentsPath))
        {
            return trimmed;
        }

        // Documents alone yields an empty sub-path and maps to the Documents folder itself.
        var relativeSubPath = normalizedSeparators.Length == "Documents".Length
            ? string.Empty
            : normalizedSeparators["Documents/".Length..];

        if (string.IsNullOrWhiteSpace(relativeSubPath))
        {
            return documentsPath;
        }

        // Empty segments from doubled slashes are dropped before combining.
        var segments = relativeSubPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return Path.Combine([documentsPath, .. segments]);
    }

    private bool ShouldShowAndroidSafNoProjectHint(bool anyEntryListed)
    {
        // The hint applies only on Android public storage, when nothing at all was listed, and
        // when the folder path contains the quoted text.
        return _storageService.IsAndroidPublicStorage &&
               !anyEntryListed &&
               FolderPath.Replace('\\', '/').Contains("Android/file", StringComparison.OrdinalIgnoreCase);
    }

    private static string ResolveInitialFolder(string? initialFolder, AppSettings settings, IProjectStorageService storageService)
    {
        // Order: Android storage root, then the first favorite that exists on disk, then the
        // caller's folder, then Documents, then the current directory.
        if (storageService.IsAndroidPublicStorage)
        {
            var androidDefaultFolder = storageService.GetStorageRoot();
            if (!string.IsNullOrWhiteSpace(androidDefaultFolder))
            {
                return androidDefaultFolder;
            }
        }

        foreach (var favoriteFolder in settings.OpenProjectFavoriteFolders)
        {
            if (!string.IsNullOrWhiteSpace(favoriteFolder) &&
                Directory.Exists(favoriteFolder))
            {
                return favoriteFolder;
            }
        }

        if (!string.IsNullOrWhiteSpace(initialFolder) &&
            Directory.Exists(initialFolder))
        {
            return initialFolder;
        }

        var documentsFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        return Directory.Exists(documentsFolder) ? documentsFolder : Environment.CurrentDirectory;
    }

    private static string ResolveInitialFolder(
        string? initialFolder,
        FilePickerOptions options,
        AppSettings settings,
        IProjectStorageService storageService)
    {
        // Order: folder remembered for the option key, StartFolder, the caller's folder, Android
        // storage root, Documents, current directory. On Android public storage FolderExists
        // accepts any non-blank path, so the first non-blank candidate wins.
        if (!string.IsNullOrWhiteSpace(options.RememberFolderSettingKey) &&
            settings.FilePickerLastFolders.TryGetValue(options.RememberFolderSettingKey, out var rememberedFolder) &&
            FolderExists(rememberedFolder, storageService))
        {
            return rememberedFolder;
        }

        if (FolderExists(options.StartFolder, storageService))
        {
            return options.StartFolder;
        }

        if (FolderExists(initialFolder, storageService))
        {
            return initialFolder!;
        }

        if (storageService.IsAndroidPublicStorage)
        {
            var androidDefaultFolder = storageService.GetStorageRoot();
            if (!string.IsNullOrWhiteSpace(androidDefaultFolder))
            {
                return androidDefaultFolder;
            }
        }

        var documentsFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        return Directory.Exists(documentsFolder) ? documentsFolder : Environment.CurrentDirectory;
    }

    private static bool FolderExists(string? folder, IProjectStorageService storageService)
    {
        // On Android public storage this does not check the disk; only blank paths fail.
        return !string.IsNullOrWhiteSpace(folder) &&
               (storageService.IsAndroidPublicStorage || Directory.Exists(folder));
    }

    private static DirectoryInfo? GetParentDirectory(string path)
    {
        // Null for a root path or a path that cannot be parsed; Reload then adds no parent row.
        try
        {
            return Directory.GetParent(path);
        }
        catch
        {
            return null;
        }
    }

    private static long? TryGetFileSizeBytes(string path)
    {
        // Null when the file is missing or cannot be read, so the large-file check is skipped.
        try
        {
            return File.Exists(path) ? new FileInfo(path).Length : null;
        }
        catch
        {
            return null;
        }
    }

    private static DateTime TryGetLastWriteUtc(string path)
    {
        // Returns DateTime.MinValue when the file is missing or unreadable; the preview cache
        // compares this value like any other write time.
        try
        {
            return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
        }
        catch
        {
            return DateTime.MinValue;
        }
    }
}
