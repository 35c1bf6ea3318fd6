/*
 * Backs a dialog that lists the DWG/DXF files and subfolders of one folder, previews the selected
 * drawing and returns the chosen path through RequestClose. Setting FolderPath or calling
 * LoadFolderContents rebuilds the list from a physical directory scan, merged with Android SAF
 * listings on Android or for content folders. Picking a file row starts LoadPreviewAsync, which
 * may first copy a SAF file to a local path, then renders a PNG and caches it by path and last
 * write time. Favorite folders live in the loaded AppSettings and are saved through SettingsStore.
 * A version counter plus a cancellation source make sure only the newest preview request changes
 * the visible state.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Windows.Input;
using Avalonia.Media.Imaging;
using CadImport;
using CloudSync2;
using Collections;
using Platform;
using GalriNor.App.CAD.Services;
using GalriNor.App.Helpers;
using GalriNor.App.Models;
using GalriNor.App.Services.Project;

namespace GalriNor.App.ViewModels;

/// <summary>
/// Owns the shared DWG/DXF open/import dialog state while the XAML view owns layout and dialog events.
/// </summary>
public sealed class ImportDwgDxfDialogViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Largest input, 20 * 1024 * 1024 = 20,971,520 bytes, that is still rendered off Android;
    /// ShouldSkipPreview postpones files at or above this size.
    /// </summary>
    private const long MaxPreviewInputBytes = 20L * 1024L * 1024L;
    private readonly CadEntityImporter interopService;
    private readonly SettingsStore settingsService;
    private readonly IProjectStorageService projectStorageService;
    private readonly AppSettings settings;
    private readonly Action<string>? diagnosticMessage;

    private string folderPath;
    private OpenScalcFileItem? selectedFile;
    private OpenScalcFavoriteFolderItem? selectedFavoriteFolder;
    private string selectedFilePath = string.Empty;
    private string selectedFileDisplayText = string.Empty;
    private string selectedOriginalDisplayName = string.Empty;
    private string selectedSourceUri = string.Empty;
    private bool canFavoriteCurrentFolder;
    private bool hasFavoriteFolders;
    private Bitmap? previewImage;
    private bool isPreviewBusy;
    private CancellationTokenSource? previewCancellationTokenSource;
    /// <summary>
    /// Holds rendered previews keyed by file path, ignoring case. CleanupImageCache empties it
    /// before each new entry is added, so it never keeps more than one entry.
    /// </summary>
    private readonly Dictionary<string, PreviewCacheEntry> previewCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a listed file's path to its SAF source URI. Cleared and refilled on each
    /// LoadFolderContents; GetCachedPreviewPathAsync uses it to decide whether a local copy must be
    /// fetched first.
    /// </summary>
    private readonly Dictionary<string, string> sourceUrisByFullPath = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a listed file's path to the name shown in the list, so display text still has a
    /// readable name after a cached copy replaces the path.
    /// </summary>
    private readonly Dictionary<string, string> originalDisplayNamesByFullPath = new(StringComparer.OrdinalIgnoreCase);
    private string windowTitle = "CAD Files";
    private string statusText = "Choose a DWG or DXF file or folder.";
    private string importSummary = "No CAD file selected.";
    private string previewMessage = "Select a DWG or DXF file to preview it before importing.";
    private bool isPreviewMessageVisible = true;
    private string folderListMessage = string.Empty;
    private bool isFolderListMessageVisible;
    private string favoriteButtonText = "Favorite";
    private string favoriteButtonToolTip = "Add the current folder to open project favorites.";
    private bool canImport;
    private bool isOpenMode = true;
    /// <summary>
    /// Bumped for each new preview request, for each directory selection and on confirm. An async
    /// preview that finds a different value when it resumes drops its result.
    /// </summary>
    private int previewSelectionVersion;
    private int cadFileCount;
    /// <summary>
    /// Set by EnterFolder when the user enters an "MT Scalc" folder. It stops
    /// EnsureInitialProjectFolder from redirecting that folder to a Projects folder during the
    /// reload that follows.
    /// </summary>
    private bool keepScalcRootSelection;

    /// <summary>
    /// Indicates whether the shared CAD dialog is in open-project mode.
    /// </summary>
    public bool IsOpenMode
    {
        get => isOpenMode;
        set
        {
            // IsImportMode and ActionButtonText are computed from this field, so their change
            // events are raised here only when the mode really changes.
            if (SetProperty(ref isOpenMode, value))
            {
                OnPropertyChanged(nameof(IsImportMode));
                OnPropertyChanged(nameof(ActionButtonText));
            }
        }
    }

    /// <summary>
    /// Indicates whether the shared CAD dialog is in import-project mode.
    /// </summary>
    public bool IsImportMode
    {
        get => !isOpenMode;
        // Assigning false to IsImportMode selects open mode, and the reverse.
        set => IsOpenMode = !value;
    }

    /// <summary>
    /// Gets primary action button text for the active CAD dialog mode.
    /// </summary>
    public string ActionButtonText => IsOpenMode
        ? "Open"
        : "Import";

    /// <summary>
    /// Gets the number of DWG/DXF files currently found in the scoped folder.
    /// </summary>
    public int CadFileCount
    {
        get => cadFileCount;
        private set => SetProperty(ref cadFileCount, value);
    }

    /// <summary>
    /// Gets the files and parent folder entries exposed by the CAD dialog list.
    /// </summary>
    public ObservableCollection<OpenScalcFileItem> Files { get; } = [];

    /// <summary>
    /// Gets favorite folders shown for quick scoped navigation.
    /// </summary>
    public ObservableCollection<OpenScalcFavoriteFolderItem> FavoriteFolders { get; } = [];

    /// <summary>
    /// Gets the command that opens the folder or CAD file picker.
    /// </summary>
    public ICommand BrowseFolderCommand { get; }

    /// <summary>
    /// Gets the command that refreshes the currently scoped CAD file list.
    /// </summary>
    public ICommand RefreshCommand { get; }

    /// <summary>
    /// Gets the command that marks the current folder as a favorite.
    /// </summary>
    public ICommand AddFavoriteFolderCommand { get; }

    /// <summary>
    /// Gets the command that confirms the selected CAD file.
    /// </summary>
    public ICommand ImportCommand { get; }

    /// <summary>
    /// Gets the command that cancels the dialog without selecting a CAD file.
    /// </summary>
    public ICommand CancelCommand { get; }

    /// <summary>
    /// Gets the currently scoped folder path shown in the picker and passed to .NET enumeration.
    /// </summary>
    public string FolderPath
    {
        get => folderPath;
        set
        {
            // Null is stored as an empty string, so later path checks never see null.
            var normalizedValue = value ?? string.Empty;
            // An unchanged value returns early, so assigning the current folder again does not
            // rescan it; RefreshCommand handles forced rescans.
            if (!SetProperty(ref folderPath, normalizedValue))
            {
                return;
            }

            OnPropertyChanged(nameof(FolderPathDisplay));
            UpdateFavoriteButtonState();
            // The list is rebuilt synchronously inside the setter, so every assignment of a new
            // folder costs a full directory scan.
            LoadFolderContents();
        }
    }

    /// <summary>
    /// Gets the folder text shown to the user.
    /// </summary>
    public string FolderPathDisplay => projectStorageService.GetProjectPath(FolderPath);

    /// <summary>
    /// Gets or sets the selected CAD file row in the picker.
    /// </summary>
    public OpenScalcFileItem? SelectedFile
    {
        get => selectedFile;
        set
        {
            // Nothing is reset when the same row is selected again, so an unchanged selection
            // never restarts a preview.
            if (!SetProperty(ref selectedFile, value))
            {
                return;
            }

            // Clearing these drops any SAF name and URI left by TrySelectPickedFile; for a listed
            // file, LoadPreviewAsync looks them up again by path.
            selectedOriginalDisplayName = string.Empty;
            selectedSourceUri = string.Empty;
            SelectedFilePath = value?.FullPath ?? string.Empty;
            SelectedFileDisplayText = SelectedFilePath;
            if (value?.IsDirectory == true)
            {
                // Bumping the version makes any preview still rendering for the previous file
                // discard its result, so it cannot overwrite this folder summary.
                previewSelectionVersion++;
                PreviewImage = null;
                PreviewMessage = value.IsParentDirectory
                    ? "Double-click to open the parent folder."
                    : value.GetSummary();
                IsPreviewMessageVisible = true;
                ImportSummary = value.GetSummary();
                StatusText = value.IsParentDirectory
                    ? "Double-click to open the parent folder."
                    : "Double-click to open this folder.";
                CanImport = false;
                return;
            }

            // Runs without being awaited; LoadPreviewAsync catches its own render failures and
            // uses the version counter to ignore results that arrive too late.
            _ = LoadPreviewAsync(SelectedFilePath);
        }
    }

    /// <summary>
    /// Gets or sets favorite folder currently chosen in the left favorites list.
    /// </summary>
    public OpenScalcFavoriteFolderItem? SelectedFavoriteFolder
    {
        get => selectedFavoriteFolder;
        set
        {
            // A null value comes from the reset below; it is ignored so the reset does not trigger
            // another navigation.
            if (!SetProperty(ref selectedFavoriteFolder, value) || value == null)
            {
                return;
            }

            WriteDiagnostic("Open project dialog select favorite folder: " + value.FullPath);
            EnterFolder(value.FullPath, false);
            // The field is put back to null and the change announced, so the list shows no
            // selection and picking the same favorite again still raises a change.
            selectedFavoriteFolder = null;
            OnPropertyChanged(nameof(SelectedFavoriteFolder));
        }
    }

    /// <summary>
    /// Gets the selected CAD file path.
    /// </summary>
    public string SelectedFilePath
    {
        get => selectedFilePath;
        private set
        {
            // CanImport's change event and the Import command state are refreshed only when the
            // path really changes.
            if (SetProperty(ref selectedFilePath, value ?? string.Empty))
            {
                RefreshImportCommandState();
            }
        }
    }

    /// <summary>
    /// Gets the selected CAD file text shown to the user.
    /// </summary>
    public string SelectedFileDisplayText
    {
        get => selectedFileDisplayText;
        private set => SetProperty(ref selectedFileDisplayText, value ?? string.Empty);
    }

    /// <summary>
    /// Gets the dialog/window title showing the active CAD file when one is selected.
    /// </summary>
    public string WindowTitle
    {
        get => windowTitle;
        private set => SetProperty(ref windowTitle, value);
    }

    /// <summary>
    /// Gets status line summarizing current folder scan or selected CAD file state.
    /// </summary>
    public string StatusText
    {
        get => statusText;
        private set => SetProperty(ref statusText, value);
    }

    /// <summary>
    /// Gets compact selected-file summary shown in the info panel.
    /// </summary>
    public string ImportSummary
    {
        get => importSummary;
        private set => SetProperty(ref importSummary, value);
    }

    /// <summary>
    /// Gets preview failure or empty-state text shown over the preview area.
    /// </summary>
    public string PreviewMessage
    {
        get => previewMessage;
        private set => SetProperty(ref previewMessage, value);
    }

    /// <summary>
    /// Gets whether preview failure or empty-state text is currently visible.
    /// </summary>
    public bool IsPreviewMessageVisible
    {
        get => isPreviewMessageVisible;
        private set => SetProperty(ref isPreviewMessageVisible, value);
    }

    /// <summary>
    /// Gets a subdued message shown over the middle CAD list, such as an empty folder message.
    /// </summary>
    public string FolderListMessage
    {
        get => folderListMessage;
        private set => SetProperty(ref folderListMessage, value);
    }

    /// <summary>
    /// Gets whether the middle CAD list should render its folder message centered over the list.
    /// </summary>
    public bool IsFolderListMessageVisible
    {
        get => isFolderListMessageVisible;
        private set => SetProperty(ref isFolderListMessageVisible, value);
    }

    /// <summary>
    /// Gets the footer favorite button text.
    /// </summary>
    public string FavoriteButtonText
    {
        get => favoriteButtonText;
        private set => SetProperty(ref favoriteButtonText, value);
    }

    /// <summary>
    /// Gets the footer favorite button tooltip text for the current favorite state.
    /// </summary>
    public string FavoriteButtonToolTip
    {
        get => favoriteButtonToolTip;
        private set => SetProperty(ref favoriteButtonToolTip, value);
    }

    /// <summary>
    /// Gets whether current folder can be added to open project favorites.
    /// </summary>
    public bool CanFavoriteCurrentFolder
    {
        get => canFavoriteCurrentFolder;
        private set
        {
            // AddFavoriteFolderCommand is still null while the constructor runs, so the type check
            // also skips the notification until the command exists.
            if (SetProperty(ref canFavoriteCurrentFolder, value)
                && AddFavoriteFolderCommand is RelayCommand command)
            {
                command.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Gets whether left favorites group should be shown.
    /// </summary>
    public bool HasFavoriteFolders
    {
        get => hasFavoriteFolders;
        private set => SetProperty(ref hasFavoriteFolders, value);
    }

    /// <summary>
    /// Gets decoded preview image for selected CAD file.
    /// </summary>
    public Bitmap? PreviewImage
    {
        get => previewImage;
        private set => SetProperty(ref previewImage, value);
    }

    /// <summary>
    /// Gets whether background CAD preview render is currently active.
    /// </summary>
    public bool IsPreviewBusy
    {
        get => isPreviewBusy;
        private set
        {
            // The Import command state is refreshed whenever the render starts or finishes.
            if (SetProperty(ref isPreviewBusy, value))
            {
                RefreshImportCommandState();
            }
        }
    }

    /// <summary>
    /// Gets whether selected CAD file can be confirmed.
    /// </summary>
    public bool CanImport
    {
        get => canImport;
        private set
        {
            if (SetProperty(ref canImport, value))
            {
                RefreshImportCommandState();
            }
        }
    }

    /// <summary>
    /// Initializes the shared CAD dialog state with the CAD importer.
    /// </summary>
    public ImportDwgDxfDialogViewModel(
        CadEntityImporter interopService,
        Func<Task<string?>> browseFileAsync)
        : this(interopService, (string?)null, null, null, null)
    {
        // This shorter overload ignores the folder argument the event passes and only calls the
        // supplied picker.
        BrowseFileRequested += _ => browseFileAsync();
    }

    /// <summary>
    /// Initializes the shared CAD dialog state with explicit settings and initial folder.
    /// </summary>
    public ImportDwgDxfDialogViewModel(
        CadEntityImporter interopService,
        Func<string, Task<string?>> browseFileAsync,
        string? initialFolder = null,
        SettingsStore? settingsService = null,
        IProjectStorageService? projectStorageService = null)
        : this(interopService, initialFolder, settingsService, projectStorageService, null)
    {
        BrowseFileRequested += browseFileAsync;
    }

    /// <summary>
    /// Initializes the shared CAD dialog state with explicit settings, initial folder, and diagnostic callback.
    /// </summary>
    public ImportDwgDxfDialogViewModel(
        CadEntityImporter interopService,
        string? initialFolder = null,
        SettingsStore? settingsService = null,
        IProjectStorageService? projectStorageService = null,
        Action<string>? diagnosticMessage = null)
    {
        // Settings are loaded before the storage service is built, because
        // ProjectStorageServiceFactory.Create needs them when no service is passed in.
        this.interopService = interopService;
        this.settingsService = settingsService ?? new SettingsStore();
        this.diagnosticMessage = diagnosticMessage;
        settings = this.settingsService.Load();
        this.projectStorageService = projectStorageService ?? ProjectStorageServiceFactory.Create(settings, this.settingsService);
        // Favorites are cleaned up and saved before ResolveInitialFolder reads them, so a stale
        // favorite cannot become the start folder.
        NormalizeFavoriteFolders(saveChanges: true);
        // Assigning the field directly skips the FolderPath setter, so no scan runs before the
        // commands below exist.
        folderPath = ResolveInitialFolder(initialFolder, settings, this.projectStorageService);
        BrowseFolderCommand = new AsyncRelayCommand(_ => BrowseForProjectAsync());
        RefreshCommand = new RelayCommand(_ => LoadFolderContents());
        // Commands are created before RefreshFavoriteFolders and UpdateFavoriteButtonState run, so
        // the CanFavoriteCurrentFolder setter can already raise CanExecuteChanged on the favorite
        // command.
        AddFavoriteFolderCommand = new RelayCommand(_ => AddCurrentFolderToFavorites(), _ => CanFavoriteCurrentFolder);
        ImportCommand = new RelayCommand(_ => ConfirmOpenSelection(), _ => CanImport);
        CancelCommand = new RelayCommand(_ => RequestClose?.Invoke(null));
        RefreshFavoriteFolders();
        UpdateFavoriteButtonState();
        // The first scan runs last, once folder, favorites and commands are all ready.
        LoadFolderContents();
    }

    /// <summary>
    /// Raised when the Avalonia dialog window should show the dedicated CAD folder picker.
    /// </summary>
    public event Func<string, Task<OpenScalcFolderSelection?>>? BrowseFolderRequested;

    /// <summary>
    /// Raised when the dialog should show the CAD file picker and return the picked file.
    /// </summary>
    public event Func<string, Task<ImportDwgDxfPickedFile?>>? BrowseCadFileRequested;

    /// <summary>
    /// Raised when the Avalonia dialog window should show the DWG/DXF file picker.
    /// </summary>
    public event Func<string, Task<string?>>? BrowseFileRequested;

    /// <summary>
    /// Raised when the shared dialog should close with immediate open command or canceled state.
    /// </summary>
    public event Action<ImportDwgDxfDialogResult?>? RequestClose;

    /// <summary>
    /// Refreshes visible CAD file list and preview for current folder scope.
    /// </summary>
    public void LoadFolderContents()
    {
        // The current selection is saved before the list is cleared, so the same file can be
        // selected again once the rows are rebuilt.
        var selectedPath = SelectedFilePath;
        WriteDiagnostic("Open project dialog refresh CAD file list: " + FolderPath);
        Files.Clear();
        sourceUrisByFullPath.Clear();
        originalDisplayNamesByFullPath.Clear();
        FolderListMessage = string.Empty;
        IsFolderListMessageVisible = false;
        CadFileCount = 0;
        // On Android this may swap FolderPath for its Projects folder before anything is read,
        // which is why FolderPath is read only after this call.
        EnsureInitialProjectFolder();
        EnsureProjectsFolderExists();

        if (!TryGetDirectoryAvailability(FolderPath, out var availabilityMessage))
        {
            // A blank message means the folder simply does not exist, shown as unavailable; a
            // message means an access exception was caught, shown as unreadable.
            ShowUnavailableFolderState(
                string.IsNullOrWhiteSpace(availabilityMessage)
                    ? "Selected folder is unavailable."
                    : "Could not read the selected folder.",
                availabilityMessage);
            return;
        }

        if (!TryGetDirectorySnapshot(
            FolderPath,
            out var directories,
            out var files,
            out var enumerationMessage))
        {
            ShowUnavailableFolderState(
                "Could not read the selected folder.",
                enumerationMessage);
            return;
        }

        // Only CAD files count here; subfolders and the parent row are not included.
        CadFileCount = files.Count;
        WriteDiagnostic("Open project folder scan: " + FolderPath);
        WriteDiagnostic($"Open project folder found CAD count: {CadFileCount}");

        // A blank path or a filesystem root yields no parent, so no parent row is added; a parent
        // lookup that fails is only logged and the listing continues.
        if (TryGetParentDirectory(FolderPath, out var parentFolder, out var parentMessage))
        {
            if (!string.IsNullOrWhiteSpace(parentFolder))
            {
                Files.Add(OpenScalcFileItem.ForParentDirectory(parentFolder));
            }
        }
        else
        {
            WriteDiagnostic("Open project parent folder check failed: " + parentMessage);
        }

        // Subfolders come after the parent row and before the files, in the name order
        // TryGetDirectorySnapshot already sorted them into.
        foreach (var directory in directories)
        {
            Files.Add(OpenScalcFileItem.FromEntry(
                directory.FullPath,
                directory.DisplayName,
                IsFavoriteFolder(directory.FullPath),
                directory.LastModified));
        }

        foreach (var file in files)
        {
            Files.Add(OpenScalcFileItem.FromFile(
                file.FullPath,
                file.DisplayName,
                file.SizeBytes,
                file.LastModified));
            // Names and source URIs are stored for each listed file so a later preview or cached
            // copy can still show the list name.
            originalDisplayNamesByFullPath[file.FullPath] = file.DisplayName;
            if (!string.IsNullOrWhiteSpace(file.SourceUri))
            {
                sourceUrisByFullPath[file.FullPath] = file.SourceUri;
            }
        }

        if (files.Count == 0)
        {
            FolderListMessage = "No DWG/DXF files found in this folder.";
            IsFolderListMessageVisible = true;
        }

        // Selects the previously chosen file again if it is still in the folder, or clears the
        // selection. A different row starts a new preview through the SelectedFile setter.
        SelectedFile = Files.FirstOrDefault(item => item.FullPath.Equals(
            selectedPath,
            StringComparison.OrdinalIgnoreCase));

        // No rows at all, not even a parent row, happens only when the folder has no parent and no
        // entries.
        if (Files.Count == 0)
        {
            PreviewImage = null;
            PreviewMessage = "No CAD file selected.";
            IsPreviewMessageVisible = true;
            ImportSummary = "No CAD file selected.";
            StatusText = "This folder is empty.";
            SelectedFilePath = string.Empty;
            CanImport = false;
            return;
        }

        // The folder has a parent row or subfolders but no drawings, so the status points the user
        // at choosing a folder.
        if (files.Count == 0)
        {
            PreviewImage = null;
            PreviewMessage = "No DWG/DXF files found in this folder.";
            IsPreviewMessageVisible = true;
            ImportSummary = "No DWG/DXF files found in this folder.";
            StatusText = "Choose a DWG or DXF file or folder.";
            SelectedFilePath = string.Empty;
            CanImport = false;
            return;
        }

        // Files exist but the earlier selection is gone, so the preview and summary go back to
        // their empty state.
        if (SelectedFile is null)
        {
            PreviewImage = null;
            PreviewMessage = "Select a DWG or DXF file to preview it before importing.";
            IsPreviewMessageVisible = true;
            ImportSummary = "No CAD file selected.";
            StatusText = "Choose a DWG or DXF file or folder.";
            SelectedFilePath = string.Empty;
            CanImport = false;
        }
    }

    /// <summary>
    /// Returns the selected CAD file path, or opens the selected folder entry.
    /// </summary>
    public string? ResolveImportPath()
    {
        // Returns null for no selection, for folder rows (which are entered instead) and for file
        // rows that cannot be imported yet. ConfirmOpenSelection then tries SelectedFilePath on
        // its own.
        if (SelectedFile is null)
        {
            return null;
        }

        if (SelectedFile.IsDirectory)
        {
            EnterFolder(SelectedFile.FullPath, SelectedFile.IsParentDirectory);
            return null;
        }

        // Rows whose IsProject is false are refused, as is any selection that CanImport has not
        // enabled.
        if (!SelectedFile.IsProject || !CanImport)
        {
            return null;
        }

        return SelectedFilePath;
    }

    /// <summary>
    /// Opens selected folder entry inside the picker.
    /// </summary>
    public bool TryEnterSelectedDirectory()
    {
        // Returns false unless a folder row is selected, so the caller can handle a double-click
        // on a file row differently.
        if (SelectedFile?.IsDirectory != true)
        {
            return false;
        }

        return EnterFolder(SelectedFile.FullPath, SelectedFile.IsParentDirectory);
    }

    /// <summary>
    /// Loads and caches the preview for the given CAD file.
    /// </summary>
    public async Task LoadPreviewAsync(string selectedPath)
    {
        // Taking a fresh version and cancelling the previous token first means only the most
        // recent call may write results. Example: select A, then B; A's render resumes with
        // version 1 while the counter is 2, so A returns without touching the UI.
        var previewVersion = ++previewSelectionVersion;
        previewCancellationTokenSource?.Cancel();
        previewCancellationTokenSource?.Dispose();
        previewCancellationTokenSource = new CancellationTokenSource();
        var cancellationToken = previewCancellationTokenSource.Token;

        // The old bitmap is cleared at once so the preview area never shows the previously
        // selected drawing.
        PreviewImage = null;

        // For a SAF-backed entry this returns a path from
        // AndroidSafProjectFileService.ReadFileAsync, or the original path when that comes back
        // blank; for other files it returns the path unchanged.
        var previewSelectedPath = await GetCachedPreviewPathAsync(selectedPath, cancellationToken);

        // Checked after each await, because the user may have selected another file while the copy
        // was running.
        if (previewVersion != previewSelectionVersion || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        if (!ValidateCadFile(previewSelectedPath, out var availabilityMessage))
        {
            WindowTitle = "CAD Files";
            ImportSummary = availabilityMessage;
            StatusText = availabilityMessage;
            PreviewMessage = "Select a DWG or DXF file to preview it before importing.";
            IsPreviewMessageVisible = true;
            CanImport = false;
            return;
        }

        // When a cached copy is used, the selected path becomes the copy while the display text
        // keeps the list name and source URI. Example: list row "/saf/plan.dxf" copied to
        // "/cache/plan.dxf" shows "plan.dxf cached /cache/plan.dxf".
        if (!previewSelectedPath.Equals(selectedPath, StringComparison.OrdinalIgnoreCase))
        {
            SelectedFilePath = previewSelectedPath;
            SelectedFileDisplayText = GetSelectedFileDisplayText(
                previewSelectedPath,
                originalDisplayNamesByFullPath.TryGetValue(selectedPath, out var originalDisplayName) ? originalDisplayName : Path.GetFileName(selectedPath),
                sourceUrisByFullPath.TryGetValue(selectedPath, out var sourceUri) ? sourceUri : selectedPath);
            WriteDiagnostic("Open project preview selected cached CAD: " + previewSelectedPath);
        }

        // Import is enabled before any render, so a slow, skipped or failed preview never blocks
        // confirming a valid file.
        CanImport = true;

        WindowTitle = CadEntityImporter.TryGetFormatFromPath(previewSelectedPath, out var selectedFileFormat)
            ? "CAD Project - " + selectedFileFormat
            : "CAD Files";

        DateTime lastWriteUtc;
        try
        {
            // The last write time is both the cache key check and the value stored with a new
            // entry, so an edited file is rendered again.
            lastWriteUtc = File.GetLastWriteTimeUtc(previewSelectedPath);
        }
        catch (Exception ex) when (IsRecoverableScopedAccessFailure(ex))
        {
            WindowTitle = "CAD Files";
            ImportSummary = "Could not read selected CAD file.";
            StatusText = "Could not read selected CAD file.";
            PreviewMessage = "Select a DWG or DXF file to preview it before importing.";
            IsPreviewMessageVisible = true;
            CanImport = false;
            WriteDiagnostic("Open project preview cache file access failed: " + ex.GetType().Name + ": " + ex.Message);
            return;
        }

        // A hit applies the stored bitmap and all texts without rendering; a time mismatch falls
        // through to a new render.
        if (previewCache.TryGetValue(previewSelectedPath, out var cachedPreview)
            && cachedPreview.LastWriteUtc == lastWriteUtc)
        {
            PreviewImage = cachedPreview.Image;
            ImportSummary = cachedPreview.Summary;
            StatusText = cachedPreview.Status;
            PreviewMessage = cachedPreview.Message;
            IsPreviewMessageVisible = cachedPreview.IsMessageVisible;
            return;
        }

        // GetFileSizeBytes returns 0 when the size cannot be read, and ShouldSkipPreview never
        // counts 0 as large, so such files still render off Android.
        var inputSizeBytes = GetFileSizeBytes(previewSelectedPath);
        if (ShouldSkipPreview(inputSizeBytes))
        {
            // Android always takes this path. Elsewhere a 25,165,824-byte file is at least
            // 20,971,520, so the message reads "Selected DWG/DXF file is 24 MB; preview is
            // postponed…".
            var fileSizeMessage = OperatingSystem.IsAndroid()
                ? "Preview is postponed on this device. Use " + ActionButtonText + " to continue."
                : $"Selected DWG/DXF file is {FormatSize(inputSizeBytes)}; preview is postponed for large files. Use {ActionButtonText} to continue.";
            PreviewImage = null;
            ImportSummary = fileSizeMessage;
            StatusText = fileSizeMessage;
            PreviewMessage = fileSizeMessage;
            IsPreviewMessageVisible = true;
            IsPreviewBusy = false;
            CanImport = true;
            WriteDiagnostic($"Open project preview skipped for file {previewSelectedPath} bytes={inputSizeBytes} android={OperatingSystem.IsAndroid()}");
            return;
        }

        ImportSummary = "Generating preview...";
        StatusText = "Generating preview...";
        PreviewMessage = "Generating preview...";
        IsPreviewMessageVisible = true;
        // The busy flag is cleared in the finally block below, but only by the call that is still
        // current.
        IsPreviewBusy = true;

        try
        {
            // The path and the two fixed values 520 and 300 go to the importer, and the token lets
            // a newer selection cancel this render.
            CadDwgDxfPreviewResult renderResult = await interopService.RenderPreviewResultAsync(previewSelectedPath, 520, 300, cancellationToken);
            if (previewVersion != previewSelectionVersion || cancellationToken.IsCancellationRequested)
            {
                return;
            }

            Bitmap? previewBitmap = null;
            // An empty PNG array means the importer produced no image; the bitmap stays null and
            // the status says the preview is unavailable.
            if (renderResult.PngBytes.Length != 0)
            {
                // The bitmap is built from the stream here, and the stream is released when this
                // block ends.
                using var imageStream = new MemoryStream(renderResult.PngBytes);
                previewBitmap = new Bitmap(imageStream);
            }

            PreviewImage = previewBitmap;
            ImportSummary = renderResult.Summary;
            StatusText = previewBitmap is null ? "CAD preview unavailable." : "Preview ready.";
            PreviewMessage = previewBitmap is null
                ? "Select a DWG or DXF file to preview it before importing."
                : string.Empty;
            IsPreviewMessageVisible = previewBitmap is null;
            // Earlier bitmaps are disposed and the cache emptied before this result is stored, so
            // the cache only ever holds the preview just shown.
            CleanupImageCache();
            previewCache[previewSelectedPath] = new PreviewCacheEntry(
                previewBitmap,
                lastWriteUtc,
                ImportSummary,
                StatusText,
                PreviewMessage,
                IsPreviewMessageVisible);
        }
        catch (Exception ex)
        {
            // A render cancelled or outdated by a newer selection ends here quietly, leaving the
            // newer request's state alone.
            if (previewVersion != previewSelectionVersion)
            {
                return;
            }

            PreviewImage = null;
            ImportSummary = "Select a DWG or DXF file to preview it before importing.";
            StatusText = "CAD preview unavailable.";
            PreviewMessage = "Select a DWG or DXF file to preview it before importing.";
            IsPreviewMessageVisible = true;
            // A failed render still allows import, because ValidateCadFile already passed for this
            // path.
            CanImport = true;
            WriteDiagnostic("Open project preview failed: " + ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            // Only the current request clears the busy flag; an outdated one must not hide the
            // indicator of the render that replaced it.
            if (previewVersion == previewSelectionVersion)
            {
                IsPreviewBusy = false;
            }
        }
    }

    private void ConfirmOpenSelection()
    {
        // For a folder row this navigates into the folder and returns null. The fallback below
        // then covers selections that are not list rows, such as a picked file whose cached path
        // is not listed.
        var selectedPath = ResolveImportPath();
        if (string.IsNullOrWhiteSpace(selectedPath) && IsValidCadFile(SelectedFilePath))
        {
            selectedPath = SelectedFilePath;
        }

        var availabilityMessage = string.Empty;
        if (!string.IsNullOrWhiteSpace(selectedPath)
            && ValidateCadFile(selectedPath, out availabilityMessage))
        {
            WriteDiagnostic("Open project dialog confirm selected file " + selectedPath + " mode " + (IsOpenMode ? "Open" : "Import"));
            // Bumping the version and cancelling stops a running preview from changing state after
            // the dialog has been asked to close.
            previewSelectionVersion++;
            previewCancellationTokenSource?.Cancel();
            // The result carries the validated path and the current mode, so the caller knows
            // whether to open or import it.
            RequestClose?.Invoke(new ImportDwgDxfDialogResult(selectedPath, IsOpenMode ? ImportDwgDxfDialogMode.Open : ImportDwgDxfDialogMode.Import));
            return;
        }

        // With no path at all, for example after entering a folder, nothing is shown; only a path
        // that fails validation reports why.
        if (!string.IsNullOrWhiteSpace(selectedPath))
        {
            StatusText = availabilityMessage;
            ImportSummary = availabilityMessage;
            PreviewMessage = availabilityMessage;
            IsPreviewMessageVisible = true;
            CanImport = false;
            WriteDiagnostic("Open project dialog reject selection " + availabilityMessage + " -> " + selectedPath);
        }
    }

    private async Task BrowseForProjectAsync()
    {
        WriteDiagnostic("Open project dialog summon browse folder request.");

        // On Android, or for Android storage or content folders, the folder picker is tried first.
        // It returns true when a folder was chosen or the picker failed; on cancel the file
        // pickers below are tried.
        if (CanUseFolderPicker() && await BrowseFolderAsync())
        {
            return;
        }

        // The richer picker that returns display name and source URI is preferred over the plain
        // path picker below.
        if (BrowseCadFileRequested != null)
        {
            try
            {
                var pickedFile = await BrowseCadFileRequested(FolderPath);
                if (!TrySelectPickedFile(pickedFile))
                {
                    WriteDiagnostic("Open project dialog browse file request canceled by user.");
                }

                return;
            }
            catch (Exception ex) when (IsRecoverableScopedAccessFailure(ex))
            {
                ShowPreviewFailure(ex);
                return;
            }
        }

        if (BrowseFileRequested != null)
        {
            try
            {
                var pickedPath = await BrowseFileRequested(FolderPath);
                if (!TrySelectPath(pickedPath))
                {
                    WriteDiagnostic("Open project dialog browse file request canceled by user.");
                }

                return;
            }
            catch (Exception ex) when (IsRecoverableScopedAccessFailure(ex))
            {
                ShowPreviewFailure(ex);
                return;
            }
        }

        // Off Android, the folder picker is used only when neither file picker event has a
        // handler.
        if (BrowseFolderRequested == null)
        {
            return;
        }

        await BrowseFolderAsync();
    }

    private bool CanUseFolderPicker()
    {
        return BrowseFolderRequested != null
            && (projectStorageService.IsAndroidPublicStorage || OperatingSystem.IsAndroid() || IsAndroidContentFolder(FolderPath));
    }

    private async Task<bool> BrowseFolderAsync()
    {
        if (BrowseFolderRequested == null)
        {
            return false;
        }

        OpenScalcFolderSelection? folder;
        try
        {
            folder = await BrowseFolderRequested(FolderPath);
        }
        catch (Exception ex) when (IsRecoverableScopedAccessFailure(ex))
        {
            PreviewImage = null;
            PreviewMessage = "Could not open the CAD folder picker.";
            IsPreviewMessageVisible = true;
            ImportSummary = "Could not browse for a CAD folder.";
            StatusText = "Could not browse for a CAD folder.";
            WriteDiagnostic("Open project folder picker failed: " + ex.GetType().Name + ": " + ex.Message);
            // Returns true even on failure so BrowseForProjectAsync stops instead of opening a
            // file picker on top of the error message.
            return true;
        }

        if (folder != null && !string.IsNullOrWhiteSpace(folder.Path))
        {
            // The chosen folder and its bookmark are handed to the storage service before
            // navigating; the service decides how it persists them.
            projectStorageService.SaveProjectFolder(folder.Path, true, folder.Bookmark);
            WriteDiagnostic("Open project dialog user selected browse folder: " + folder.Path);
            EnterFolder(folder.Path, false);
            return true;
        }

        WriteDiagnostic("Open project dialog browse folder request canceled by user.");
        return false;
    }

    /// <summary>
    /// Applies a native CAD file selection and switches scope to its folder while preserving the file selection.
    /// </summary>
    public bool TrySelectPath(string? currentPath)
    {
        if (string.IsNullOrWhiteSpace(currentPath))
        {
            return false;
        }

        // A plain path is wrapped as a picked file whose display name is the file name and whose
        // source URI is the path, so GetSelectedFileDisplayText shows just the path.
        return TrySelectPickedFile(new ImportDwgDxfPickedFile(currentPath, Path.GetFileName(currentPath), currentPath));
    }

    /// <summary>
    /// Applies a picked CAD file, scoping the list to its folder and loading its preview.
    /// </summary>
    public bool TrySelectPickedFile(ImportDwgDxfPickedFile? pickedFile)
    {
        var localPath = pickedFile?.LocalPath ?? string.Empty;
        // A blank, unknown-format, missing, empty or folder path is refused before any state
        // changes; only a non-blank refused path is logged.
        if (!ValidateCadFile(localPath, out var validationMessage))
        {
            if (!string.IsNullOrWhiteSpace(localPath))
            {
                WriteDiagnostic("Open project CAD file reject " + localPath + ": " + validationMessage);
            }

            return false;
        }

        var originalDisplayName = pickedFile?.OriginalDisplayName ?? Path.GetFileName(localPath);
        var sourceUri = pickedFile?.SourceUri ?? localPath;
        selectedOriginalDisplayName = originalDisplayName;
        selectedSourceUri = sourceUri;
        SelectedFileDisplayText = GetSelectedFileDisplayText(localPath, selectedOriginalDisplayName, selectedSourceUri);
        WriteDiagnostic("Open project DWG/DXF file selected: " + selectedSourceUri + ": " + selectedOriginalDisplayName);
        WriteDiagnostic("Open project selected CAD file source: " + localPath);
        var parentFolder = Path.GetDirectoryName(localPath);
        // When the file's folder exists, the list is scoped to it so the picked file appears
        // selected. The field is set directly and LoadFolderContents is called once, as the
        // FolderPath setter would also run that reload.
        if (!string.IsNullOrWhiteSpace(parentFolder)
            && TryGetDirectoryAvailability(parentFolder, out _))
        {
            if (!AreSamePath(FolderPath, parentFolder))
            {
                folderPath = NormalizeFolderPath(parentFolder);
                OnPropertyChanged(nameof(FolderPath));
                OnPropertyChanged(nameof(FolderPathDisplay));
                UpdateFavoriteButtonState();
                LoadFolderContents();
            }

            // Selecting the row clears the stored name and URI and may start a preview, which is
            // why the values are assigned again below.
            SelectedFile = Files.FirstOrDefault(file => file.FullPath.Equals(localPath, StringComparison.OrdinalIgnoreCase));
        }

        // These values are written again after the list reload and row selection, which cleared
        // them, so the picked file's name and URI win.
        selectedOriginalDisplayName = originalDisplayName;
        selectedSourceUri = sourceUri;
        SelectedFilePath = localPath;
        SelectedFileDisplayText = GetSelectedFileDisplayText(localPath, originalDisplayName, sourceUri);
        // The preview is started for the picked path even when it is not in the list, for example
        // when its folder is not reachable as a directory.
        _ = LoadPreviewAsync(localPath);
        return true;
    }

    private void AddCurrentFolderToFavorites()
    {
        // Unreadable folders and folders that are already favorites are ignored, matching the
        // command's CanExecute.
        if (!TryGetDirectoryAvailability(FolderPath, out _) || IsFavoriteFolder(FolderPath))
        {
            return;
        }

        // The new folder is put first. NormalizeFavoriteFolders then rebuilds the list with
        // Android runtime favorites ahead of it; off Android that list is empty, so the new folder
        // stays first.
        settings.OpenProjectFavoriteFolders.Insert(0, NormalizeFolderPath(FolderPath));
        NormalizeFavoriteFolders(saveChanges: false);
        SaveSettingsNoThrow();
        RefreshFavoriteFolders();
        UpdateFavoriteButtonState();
        LoadFolderContents();
    }

    private void UpdateFavoriteButtonState()
    {
        // Favoriting is enabled only for a folder that exists and is not already a favorite.
        var favoriteState = TryGetDirectoryAvailability(FolderPath, out _);
        var currentFolderFavorite = favoriteState && IsFavoriteFolder(FolderPath);

        CanFavoriteCurrentFolder = favoriteState && !currentFolderFavorite;
        // The label is always "Favorite"; only the tooltip changes with the favorite state.
        FavoriteButtonText = "Favorite";
        FavoriteButtonToolTip = currentFolderFavorite
            ? "Remove the current folder from open project favorites."
            : "Add the current folder to open project favorites.";
    }

    private void RefreshFavoriteFolders()
    {
        FavoriteFolders.Clear();
        // Runtime favorites are merged into the settings first, so the loop below lists them
        // together with the saved ones.
        MergeRuntimeFavoriteFolders();

        foreach (var favoritePath in settings.OpenProjectFavoriteFolders)
        {
            // Favorites whose folders are missing are left in the settings but not shown.
            if (TryGetDirectoryAvailability(favoritePath, out _))
            {
                FavoriteFolders.Add(new OpenScalcFavoriteFolderItem(favoritePath));
            }
        }

        HasFavoriteFolders = FavoriteFolders.Count > 0;
    }

    private bool IsFavoriteFolder(string currentPath)
    {
        // The comparison normalizes both paths and ignores case, so "C:\A\" and "c:\a" count as
        // the same favorite.
        return settings.OpenProjectFavoriteFolders.Any(favoritePath => AreSamePath(favoritePath, currentPath));
    }

    private void NormalizeFavoriteFolders(bool saveChanges)
    {
        var normalizedFavorites = new List<string>();
        // Runtime favorites (Android only) come first and are created on disk when missing; any
        // that cannot be created are dropped.
        foreach (var favoritePath in GetCachedRuntimeFavoriteFolders(projectStorageService))
        {
            if (string.IsNullOrWhiteSpace(favoritePath)
                || !TryMakeExistingOrCreatableFolder(favoritePath))
            {
                continue;
            }

            var normalizedPath = NormalizeFolderPath(favoritePath);
            if (!normalizedFavorites.Any(currentPath => AreSamePath(currentPath, normalizedPath)))
            {
                normalizedFavorites.Add(normalizedPath);
            }
        }

        // Saved favorites follow, kept only when they currently exist. Example: saved ["/a",
        // "/A/", "/gone"] with "/a" existing and "/gone" missing becomes ["/a"].
        foreach (var favoritePath in settings.OpenProjectFavoriteFolders)
        {
            if (string.IsNullOrWhiteSpace(favoritePath)
                || !TryGetDirectoryAvailability(favoritePath, out _))
            {
                continue;
            }

            var normalizedPath = NormalizeFolderPath(favoritePath);
            if (!normalizedFavorites.Any(currentPath => AreSamePath(currentPath, normalizedPath)))
            {
                normalizedFavorites.Add(normalizedPath);
            }
        }

        // A changed count or any pair that differs after normalization counts as a change, so a
        // reordered list is also saved.
        var hasChanged = settings.OpenProjectFavoriteFolders.Count != normalizedFavorites.Count
            || settings.OpenProjectFavoriteFolders.Zip(normalizedFavorites).Any(pair => !AreSamePath(pair.First, pair.Second));
        // The list is replaced even when nothing changed, so later code always works on the
        // normalized copy.
        settings.OpenProjectFavoriteFolders = normalizedFavorites;
        if (hasChanged && saveChanges)
        {
            SaveSettingsNoThrow();
        }
    }

    private void MergeRuntimeFavoriteFolders()
    {
        var persistedFavoriteChange = false;
        // Each runtime favorite missing from the settings is appended and then saved, so it stays
        // in the list across sessions.
        foreach (var runtimeFavorite in GetCachedRuntimeFavoriteFolders(projectStorageService))
        {
            if (string.IsNullOrWhiteSpace(runtimeFavorite)
                || !TryMakeExistingOrCreatableFolder(runtimeFavorite))
            {
                continue;
            }

            var normalizedPath = NormalizeFolderPath(runtimeFavorite);
            var alreadyPersisted = settings
                .OpenProjectFavoriteFolders
                .Any(currentFavorite => AreSamePath(currentFavorite, normalizedPath));
            if (!alreadyPersisted)
            {
                settings.OpenProjectFavoriteFolders.Add(normalizedPath);
                persistedFavoriteChange = true;
            }
        }

        if (persistedFavoriteChange)
        {
            // Runs only when something was added, to remove duplicates and order runtime favorites
            // first before saving.
            NormalizeFavoriteFolders(saveChanges: false);
            SaveSettingsNoThrow();
        }
    }

    private void SaveSettingsNoThrow()
    {
        try
        {
            settingsService.Save(settings);
        }
        catch
        {
            // WHY: The file picker should not fail because favorite folder state could not be persisted.
        }
    }

    private void RefreshImportCommandState()
    {
        // CanImport is announced here as well as in its own setter, because both the selected path
        // and the busy flag feed this refresh.
        OnPropertyChanged(nameof(CanImport));
        if (ImportCommand is RelayCommand importCommand)
        {
            importCommand.RaiseCanExecuteChanged();
        }
    }

    private void ScanDialogPhysicalFolders(
        string currentPath,
        List<OpenScalcDirectoryMetadata> directories,
        List<OpenScalcFileMetadata> files,
        ref int skippedFileCount,
        out int foldersFound,
        out int filesFound,
        out int cadFilesFound)
    {
        foldersFound = 0;
        filesFound = 0;
        cadFilesFound = 0;
        // Only the immediate children are read; the scan never goes into subfolders.
        foreach (var directoryPath in Directory.EnumerateDirectories(currentPath, "*", SearchOption.TopDirectoryOnly))
        {
            foldersFound++;
            var directory = OpenScalcDirectoryMetadata.FromPath(directoryPath);
            AddDirectoryIfMissing(directories, directory);
            AddDialogFolderEntryDiagnostic("Physical folder find", directory.DisplayName, directory.FullPath, true, "Folder");
        }

        foreach (var filePath in Directory.EnumerateFiles(currentPath, "*", SearchOption.TopDirectoryOnly))
        {
            filesFound++;
            // Files are kept or skipped by their .dwg or .dxf extension, ignoring case; every
            // other file only raises the shared skipped count.
            if (IsCadFile(filePath))
            {
                cadFilesFound++;
                var file = OpenScalcFileMetadata.FromPath(filePath);
                AddFileIfMissing(files, file);
                AddDialogFileEntryDiagnostic("Physical folder find", file.DisplayName, file.FullPath, true, "File");
            }
            else
            {
                skippedFileCount++;
                AddDialogFileEntryDiagnostic(
                    "Physical folder find",
                    Path.GetFileName(filePath),
                    filePath,
                    false,
                    "Other file");
            }
        }
    }

    private static bool IsValidCadFile(string currentPath)
    {
        return ValidateCadFile(currentPath, out _);
    }

    /// <summary>
    /// Checks that the path names an existing, non-empty DWG/DXF file.
    /// </summary>
    public static bool ValidateCadFile(string currentPath, out string message)
    {
        // A blank path, or one the importer gets no format from, is refused before the file system
        // is touched.
        if (string.IsNullOrWhiteSpace(currentPath) || !CadEntityImporter.TryGetFormatFromPath(currentPath, out _))
        {
            message = "Selected file marked unavailable.";
            return false;
        }

        try
        {
            if (Directory.Exists(currentPath))
            {
                message = "Selected item is a folder.";
                return false;
            }

            if (!File.Exists(currentPath))
            {
                message = "Selected file no longer exists.";
                return false;
            }

            var info = new FileInfo(currentPath);
            // A zero-length file is refused, so a file that exists but holds no data cannot be
            // confirmed.
            if (info.Length <= 0)
            {
                message = "Selected file does not contain readable data.";
                return false;
            }

            message = string.Empty;
            return true;
        }
        catch (Exception ex) when (IsRecoverableScopedAccessFailure(ex))
        {
            message = "Selected file is unavailable: " + ex.GetType().Name + ": " + ex.Message;
            return false;
        }
    }

    private static bool AreSamePath(string left, string right)
    {
        return string.Equals(NormalizeFolderPath(left), NormalizeFolderPath(right), StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeFolderPath(string path)
    {
        try
        {
            // Makes relative paths absolute so comparisons work; a path GetFullPath cannot handle
            // is only trimmed, which leaves values such as content URIs comparable.
            return Path.GetFullPath(path);
        }
        catch
        {
            return path.Trim();
        }
    }

    private static string GetSelectedFileDisplayText(string selectedFilePath, string originalDisplayName, string sourceUri)
    {
        // When the source URI is blank or equals the local path, only the path is shown; otherwise
        // "name cached path", falling back to the file name when the name is blank.
        if (string.IsNullOrWhiteSpace(sourceUri) || sourceUri.Equals(selectedFilePath, StringComparison.OrdinalIgnoreCase))
        {
            return selectedFilePath;
        }

        var displayName = string.IsNullOrWhiteSpace(originalDisplayName)
            ? Path.GetFileName(selectedFilePath)
            : originalDisplayName;
        return displayName + " cached " + selectedFilePath;
    }

    private static string ResolveInitialFolder(
        string? initialFolder,
        AppSettings settings,
        IProjectStorageService projectStorageService)
    {
        // On Android, each candidate is first mapped to an enclosing "MT Scalc" folder and the
        // first one that exists wins; next each is mapped to a Projects folder, which is created
        // when missing.
        if (projectStorageService.IsAndroidPublicStorage || OperatingSystem.IsAndroid())
        {
            foreach (var folderCandidate in new[]
            {
                initialFolder ?? string.Empty,
                projectStorageService.GetStorageRoot(),
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            })
            {
                var folder = TryMakeScalcFolder(folderCandidate);
                if (!string.IsNullOrWhiteSpace(folder)
                    && TryGetDirectoryAvailability(folder, out _))
                {
                    return folder;
                }
            }

            foreach (var folderCandidate in new[]
            {
                projectStorageService.GetStorageRoot(),
                initialFolder ?? string.Empty,
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            })
            {
                var folder = TryMakeProjectsFolder(folderCandidate);
                if (!string.IsNullOrWhiteSpace(folder)
                    && TryMakeExistingOrCreatableFolder(folder))
                {
                    return folder;
                }
            }
        }

        // Elsewhere the first existing favorite wins, then an existing initialFolder, then the
        // documents folder, and finally the process working directory.
        foreach (var candidate in settings.OpenProjectFavoriteFolders)
        {
            if (!string.IsNullOrWhiteSpace(candidate)
                && TryGetDirectoryAvailability(candidate, out _))
            {
                return candidate;
            }
        }

        var explicitFolder = initialFolder;
        if (!string.IsNullOrWhiteSpace(explicitFolder)
            && TryGetDirectoryAvailability(explicitFolder, out _))
        {
            return explicitFolder;
        }

        var appPrivateDefault = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (!TryGetDirectoryAvailability(appPrivateDefault, out _))
        {
            return Environment.CurrentDirectory;
        }

        return appPrivateDefault;
    }

    private void EnsureInitialProjectFolder()
    {
        // Runs only for Android storage or content folders; on other platforms the folder is used
        // as given.
        if (!projectStorageService.IsAndroidPublicStorage && !OperatingSystem.IsAndroid() && !IsAndroidContentFolder(FolderPath))
        {
            return;
        }

        // An "MT Scalc" folder entered on purpose is left alone; any other folder clears the flag
        // so later reloads may redirect again.
        if (keepScalcRootSelection && IsScalcFolder(FolderPath))
        {
            return;
        }

        keepScalcRootSelection = false;

        // Only alias names change here. Example: "/x/Jobs" or "/x/Project" becomes "/x/Projects",
        // which is then created; "/x/Projects" or any other name stays put.
        var projectsFolder = TryMakeProjectsFolder(FolderPath);
        if (string.IsNullOrWhiteSpace(projectsFolder) || AreSamePath(projectsFolder, FolderPath))
        {
            return;
        }

        if (!TryMakeExistingOrCreatableFolder(projectsFolder))
        {
            return;
        }

        // The field is set directly because the FolderPath setter would start another
        // LoadFolderContents from inside the one running now.
        folderPath = projectsFolder;
        OnPropertyChanged(nameof(FolderPath));
        OnPropertyChanged(nameof(FolderPathDisplay));
        UpdateFavoriteButtonState();
    }

    private bool EnterFolder(string targetFolder, bool isParentDirectory)
    {
        if (isParentDirectory)
        {
            WriteDiagnostic("Open project dialog refresh CAD file list: " + FolderPath);
            WriteDiagnostic("Open project dialog open parent folder: " + targetFolder);
        }

        if (string.IsNullOrWhiteSpace(targetFolder))
        {
            StatusText = "No folder selected.";
            WriteDiagnostic("Open project dialog folder navigation skipped: empty path.");
            return false;
        }

        // On Android, going up from an "MT Scalc" folder is blocked, so that folder acts as the
        // top of the navigable tree.
        if (isParentDirectory && IsScopedRootFolder(FolderPath))
        {
            StatusText = "This is the top project folder.";
            WriteDiagnostic("Open project dialog parent navigation blocked at project root.");
            return false;
        }

        if (!TryGetDirectoryAvailability(targetFolder, out var availabilityMessage))
        {
            StatusText = "Could not read the selected folder.";
            WriteDiagnostic(string.IsNullOrWhiteSpace(availabilityMessage)
                ? "Open project folder access rejected: " + targetFolder
                : "Open project folder access rejected: " + targetFolder + ": " + availabilityMessage);
            return false;
        }

        WriteDiagnostic("Open project dialog enter folder: " + targetFolder);
        // Set before FolderPath, whose setter reloads the list at once, so
        // EnsureInitialProjectFolder in that reload already sees the flag.
        keepScalcRootSelection = IsScalcFolder(targetFolder);
        FolderPath = targetFolder;
        return true;
    }

    private void EnsureProjectsFolderExists()
    {
        // Opening a Projects folder on Android public storage creates it when missing, so the scan
        // that follows can read it.
        if (projectStorageService.IsAndroidPublicStorage && IsProjectsFolder(FolderPath))
        {
            TryMakeExistingOrCreatableFolder(FolderPath);
        }
    }

    private static string TryMakeProjectsFolder(string? currentPath)
    {
        if (string.IsNullOrWhiteSpace(currentPath))
        {
            return string.Empty;
        }

        var normalizedPath = NormalizeFolderPath(currentPath);
        if (IsProjectsFolder(normalizedPath))
        {
            return normalizedPath;
        }

        // The trailing separator is trimmed first so "/x/Jobs/" still gives the name "Jobs" and
        // the parent "/x".
        var currentFolderName = Path.GetFileName(Path.TrimEndingDirectorySeparator(normalizedPath));
        if (TryGetParentDirectory(Path.TrimEndingDirectorySeparator(normalizedPath), out var parentPath, out _)
            && !string.IsNullOrWhiteSpace(parentPath)
            && IsProjectsAliasFolderName(currentFolderName))
        {
            return Path.Combine(parentPath, "Projects");
        }

        return normalizedPath;
    }

    private static string TryMakeScalcFolder(string? currentPath)
    {
        if (string.IsNullOrWhiteSpace(currentPath))
        {
            return string.Empty;
        }

        var normalizedPath = NormalizeFolderPath(currentPath);
        // A path inside a projects tree under an "MT Scalc" ancestor maps to that ancestor.
        // Example: "/a/MT Scalc/Projects/p1" becomes "/a/MT Scalc".
        var scalcAncestor = FindScalcAncestor(normalizedPath);
        if (!string.IsNullOrWhiteSpace(scalcAncestor) && IsInsideProjectsTree(normalizedPath, scalcAncestor))
        {
            return scalcAncestor;
        }

        // A Projects folder, or an alias such as "Jobs", whose parent is named "MT Scalc" maps to
        // that parent; any other path comes back normalized but unchanged.
        if (IsProjectsFolder(normalizedPath)
            || IsProjectsAliasFolderName(Path.GetFileName(Path.TrimEndingDirectorySeparator(normalizedPath))))
        {
            if (TryGetParentDirectory(Path.TrimEndingDirectorySeparator(normalizedPath), out var parentPath, out _)
                && !string.IsNullOrWhiteSpace(parentPath)
                && IsScalcFolder(parentPath))
            {
                return parentPath;
            }
        }

        return normalizedPath;
    }

    private static bool IsInsideProjectsTree(string currentPath, string rootPath)
    {
        var normalizedPath = Path.TrimEndingDirectorySeparator(NormalizeFolderPath(currentPath));
        var normalizedRoot = Path.TrimEndingDirectorySeparator(NormalizeFolderPath(rootPath));
        // The root itself is not inside its own projects tree.
        if (AreSamePath(normalizedPath, normalizedRoot))
        {
            return false;
        }

        var candidate = normalizedPath;
        // Walks up from the path, stopping at the root, and returns true as soon as a folder named
        // "Projects", "Project" or "Jobs" appears on the way. Example: "/a/MT Scalc/Projects/p1"
        // with root "/a/MT Scalc" is true at "/a/MT Scalc/Projects".
        while (!string.IsNullOrWhiteSpace(candidate) && !AreSamePath(candidate, normalizedRoot))
        {
            var candidateName = Path.GetFileName(Path.TrimEndingDirectorySeparator(candidate));
            if (IsProjectsFolder(candidate)
                || IsProjectsAliasFolderName(candidateName)
                || candidateName.Equals("Jobs", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // The walk stops at the filesystem root, where there is no parent or the parent equals
            // the path, so the loop always ends.
            if (!TryGetParentDirectory(candidate, out var parentPath, out _)
                || string.IsNullOrWhiteSpace(parentPath)
                || AreSamePath(parentPath, candidate))
            {
                break;
            }

            candidate = Path.TrimEndingDirectorySeparator(parentPath);
        }

        return false;
    }

    private static string FindScalcAncestor(string currentPath)
    {
        var candidate = Path.TrimEndingDirectorySeparator(currentPath);
        // Checks the path itself first, then each parent, and returns the nearest folder named "MT
        // Scalc", or an empty string when none exists.
        while (!string.IsNullOrWhiteSpace(candidate))
        {
            if (IsScalcFolder(candidate))
            {
                return candidate;
            }

            if (!TryGetParentDirectory(candidate, out var parentPath, out _)
                || string.IsNullOrWhiteSpace(parentPath)
                || AreSamePath(parentPath, candidate))
            {
                break;
            }

            candidate = Path.TrimEndingDirectorySeparator(parentPath);
        }

        return string.Empty;
    }

    private static IReadOnlyList<string> GetCachedRuntimeFavoriteFolders(
        IProjectStorageService projectStorageService)
    {
        // Off Android there are no runtime favorites, so only saved favorites appear there.
        if (!projectStorageService.IsAndroidPublicStorage && !OperatingSystem.IsAndroid())
        {
            return Array.Empty<string>();
        }

        var runtimeFavorites = new List<string>();
        var storageRoot = projectStorageService.GetStorageRoot();
        var documentsFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (!string.IsNullOrWhiteSpace(storageRoot))
        {
            // The storage root goes in mapped by TryMakeProjectsFolder, so a "Jobs" root is listed
            // as its sibling "Projects".
            runtimeFavorites.Add(TryMakeProjectsFolder(storageRoot));
        }

        if (!string.IsNullOrWhiteSpace(documentsFolder))
        {
            runtimeFavorites.Add(StorageBootstrapper.DefaultProjectsRoot);
        }

        var homeFolder = GetAndroidHomeFolder();
        if (!string.IsNullOrWhiteSpace(homeFolder))
        {
            runtimeFavorites.Add(homeFolder);
        }

        var runtimeFavoriteFolders = new List<string>();
        // Blank entries are dropped and duplicates removed ignoring case, keeping first-seen
        // order: storage projects, default projects root, home folder.
        runtimeFavoriteFolders.AddRange(runtimeFavorites
            .Where(favoritePath => !string.IsNullOrWhiteSpace(favoritePath))
            .Distinct(StringComparer.OrdinalIgnoreCase));
        return new ListReadOnlyWrapper<string>(runtimeFavoriteFolders);
    }

    private static string GetAndroidHomeFolder()
    {
        var publicDocuments = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(publicDocuments))
        {
            // The folder under the user profile is preferred; failing that, an "MT Scalc" folder
            // next to the documents folder is tried. Either must already exist.
            var preferredHome = Path.Combine(publicDocuments, "MT Scalc");
            if (TryGetDirectoryAvailability(preferredHome, out _))
            {
                return preferredHome;
            }
        }

        var appPrivateDocuments = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (!string.IsNullOrWhiteSpace(appPrivateDocuments))
        {
            var appPrivateParent = Directory.GetParent(Path.TrimEndingDirectorySeparator(appPrivateDocuments))?.FullName;
            if (!string.IsNullOrWhiteSpace(appPrivateParent))
            {
                var compatibilityHome = Path.Combine(appPrivateParent, "MT Scalc");
                if (TryGetDirectoryAvailability(compatibilityHome, out _))
                {
                    return compatibilityHome;
                }
            }
        }

        return string.Empty;
    }

    private static bool IsAndroidContentFolder(string? currentPath)
    {
        // Backslashes become slashes first, so "tree\…" is recognized like "tree/…".
        var normalizedPath = (currentPath ?? string.Empty).Replace('\\', '/');
        return normalizedPath.StartsWith("content://", StringComparison.OrdinalIgnoreCase)
            || normalizedPath.StartsWith("tree/", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsProjectsFolder(string? currentPath)
    {
        if (string.IsNullOrWhiteSpace(currentPath))
        {
            return false;
        }

        return Path.GetFileName(Path.TrimEndingDirectorySeparator(currentPath))
            .Equals("Projects", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsScalcFolder(string? currentPath)
    {
        if (string.IsNullOrWhiteSpace(currentPath))
        {
            return false;
        }

        return Path.GetFileName(Path.TrimEndingDirectorySeparator(currentPath))
            .Equals("MT Scalc", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsProjectsAliasFolderName(string currentFolderName)
    {
        // Trimming the trailing "s" gives "Project", so "Project" and "Jobs" count as alias names
        // while "Projects" itself is matched by IsProjectsFolder.
        var singularProjectsName = "Projects".TrimEnd('s');
        return currentFolderName.Equals(singularProjectsName, StringComparison.OrdinalIgnoreCase)
            || currentFolderName.Equals("Jobs", StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryMakeExistingOrCreatableFolder(string currentPath)
    {
        try
        {
            // Creates the folder as a side effect, so every caller that only checks a favorite or
            // candidate may also create it on disk.
            Directory.CreateDirectory(currentPath);
            return Directory.Exists(currentPath);
        }
        catch
        {
            return false;
        }
    }

    private bool TryGetDirectorySnapshot(
        string currentPath,
        out IReadOnlyList<OpenScalcDirectoryMetadata> directories,
        out IReadOnlyList<OpenScalcFileMetadata> files,
        out string availabilityMessage)
    {
        var collectedDirectories = new List<OpenScalcDirectoryMetadata>();
        var collectedFiles = new List<OpenScalcFileMetadata>();
        directories = collectedDirectories;
        files = collectedFiles;
        availabilityMessage = string.Empty;
        var skippedFileCount = 0;
        var physicalRootScanned = false;
        var safFolderExists = false;
        var safTreeRootExists = false;
        var physicalRootExists = false;
        var physicalFolderCount = 0;
        var physicalFileCount = 0;
        var physicalCadFileCount = 0;
        var safPrimaryFileCount = 0;
        var safFolderChildFileCount = 0;
        var safTreeChildFileCount = 0;
        try
        {
            // The physical scan runs first, so when a SAF listing has an entry with the same path
            // or name, the physical entry is the one kept.
            if (Directory.Exists(currentPath))
            {
                physicalRootExists = true;
                physicalRootScanned = true;
                ScanDialogPhysicalFolders(
                    currentPath,
                    collectedDirectories,
                    collectedFiles,
                    ref skippedFileCount,
                    out physicalFolderCount,
                    out physicalFileCount,
                    out physicalCadFileCount);
            }
        }
        catch (Exception ex) when (IsRecoverableScopedAccessFailure(ex))
        {
            // A caught access error is recorded but the SAF listings below still run and may
            // supply the folder's contents.
            availabilityMessage = ex.Message;
            WriteDiagnostic($"Open project folder access rejected: {currentPath}: {ex.GetType().Name}: {ex.Message}");
        }

        if (projectStorageService.IsAndroidPublicStorage || OperatingSystem.IsAndroid() || IsAndroidContentFolder(currentPath))
        {
            // The SAF children listing is consulted only when the physical scan found no files,
            // including when the folder could not be read.
            if (physicalFileCount == 0)
            {
                foreach (var safChild in AndroidSafProjectFileService.ListChildren(currentPath))
                {
                    if (!safChild.IsDirectory)
                    {
                        safPrimaryFileCount++;
                    }

                    AddSafDialogFolderEntry(
                        "Android SAF primary source",
                        safChild,
                        collectedDirectories,
                        collectedFiles,
                        ref skippedFileCount);
                }
            }
        }

        // The folder-level and tree listings run on every platform and are added to any physical
        // results; duplicates are dropped by AddFileIfMissing and AddDirectoryIfMissing.
        foreach (var safChild in AndroidSafProjectFileService.ListDirectory(currentPath))
        {
            safFolderExists = true;
            if (!safChild.IsDirectory)
            {
                safFolderChildFileCount++;
            }

            AddSafDialogFolderEntry(
                "Android SAF folder-level",
                safChild,
                collectedDirectories,
                collectedFiles,
                ref skippedFileCount);
        }

        foreach (var safChild in AndroidSafProjectFileService.ListTree(currentPath))
        {
            safTreeRootExists = true;
            if (!safChild.IsDirectory)
            {
                safTreeChildFileCount++;
            }

            AddSafDialogFolderEntry(
                "Android SAF tree-uri",
                safChild,
                collectedDirectories,
                collectedFiles,
                ref skippedFileCount);
        }

        // Both lists are sorted by display name, ignoring case, so entries from different sources
        // end up mixed in one alphabetical order.
        directories = new ListReadOnlyWrapper<OpenScalcDirectoryMetadata>(collectedDirectories
            .OrderBy(directory => directory.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList());
        files = new ListReadOnlyWrapper<OpenScalcFileMetadata>(collectedFiles
            .OrderBy(file => file.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList());
        WriteDiagnostic(
            $"Open project CAD folder snapshot: {currentPath}"
            + $" physicalRootExists={physicalRootExists}"
            + $" physicalFolders={physicalFolderCount}"
            + $" physicalFiles={physicalFileCount}"
            + $" physicalCadFiles={physicalCadFileCount}"
            + $" safPrimaryFiles={safPrimaryFileCount}"
            + $" safFolderFileChildren={safFolderChildFileCount}"
            + $" safTreeFileChildren={safTreeChildFileCount}"
            + $" entries={directories.Count + files.Count}"
            + $" physicalRootScanned={physicalRootScanned}"
            + $" safFolderExists={safFolderExists}"
            + $" safTreeExists={safTreeRootExists}"
            + $" files={files.Count}"
            + $" folders={directories.Count}"
            + $" skippedFiles={skippedFileCount}");
        // Reports success when any source produced a folder or no error was recorded, so a missing
        // folder with no exception still counts as readable but empty.
        return physicalRootScanned || safFolderExists || safTreeRootExists || string.IsNullOrWhiteSpace(availabilityMessage);
    }

    private void AddSafDialogFolderEntry(
        string source,
        AndroidSafProjectFileService.SafChild safChild,
        List<OpenScalcDirectoryMetadata> directories,
        List<OpenScalcFileMetadata> files,
        ref int skippedFileCount)
    {
        if (safChild.IsDirectory)
        {
            AddDirectoryIfMissing(
                directories,
                new OpenScalcDirectoryMetadata(
                    safChild.LocalPath,
                    safChild.DisplayName,
                    safChild.LastModified));
            AddDialogFolderEntryDiagnostic(source, safChild.DisplayName, safChild.LocalPath, true, "Folder");
            return;
        }

        // For SAF entries the CAD check uses the extension of the display name rather than the
        // local path.
        if (IsCadExtension(GetExtension(safChild.DisplayName)))
        {
            AddFileIfMissing(
                files,
                new OpenScalcFileMetadata(
                    safChild.LocalPath,
                    safChild.DisplayName,
                    safChild.SizeBytes,
                    safChild.LastModified,
                    safChild.SourceUri));
            AddDialogFileEntryDiagnostic(source, safChild.DisplayName, safChild.LocalPath, true, "File");
            if (!string.IsNullOrWhiteSpace(safChild.SourceUri))
            {
                WriteDiagnostic($"Open project CAD file source URI: {safChild.DisplayName} -> {safChild.LocalPath} uri={safChild.SourceUri}");
            }

            return;
        }

        skippedFileCount++;
        AddDialogFileEntryDiagnostic(source, safChild.DisplayName, safChild.LocalPath, false, "Other file");
    }

    private static void AddDirectoryIfMissing(
        List<OpenScalcDirectoryMetadata> directories,
        OpenScalcDirectoryMetadata directory)
    {
        if (!directories.Any(item => item.FullPath.Equals(directory.FullPath, StringComparison.OrdinalIgnoreCase)))
        {
            directories.Add(directory);
        }
    }

    private static void AddFileIfMissing(
        List<OpenScalcFileMetadata> files,
        OpenScalcFileMetadata file)
    {
        // A file is dropped when its path or its display name is already present, so two sources
        // that list the same drawing under different paths give one row.
        if (!files.Any(item => item.FullPath.Equals(file.FullPath, StringComparison.OrdinalIgnoreCase)
            || item.DisplayName.Equals(file.DisplayName, StringComparison.OrdinalIgnoreCase)))
        {
            files.Add(file);
        }
    }

    private void AddDialogFolderEntryDiagnostic(
        string source,
        string displayName,
        string fullPath,
        bool includedInList,
        string entryType)
    {
        WriteDiagnostic(
            $"Open project CAD folder entry source={source}"
            + $" visibleName={displayName}"
            + $" included={includedInList}"
            + $" type={entryType}"
            + $" -> {fullPath}");
    }

    private void AddDialogFileEntryDiagnostic(
        string source,
        string displayName,
        string fullPath,
        bool includedInList,
        string entryType)
    {
        WriteDiagnostic(
            $"Open project CAD folder entry source={source}"
            + $" visibleName={displayName}"
            + $" extension={GetExtension(displayName)}"
            + $" included={includedInList}"
            + $" type={entryType}"
            + $" -> {fullPath}");
    }

    private async Task<string> GetCachedPreviewPathAsync(string sourcePath, CancellationToken cancellationToken)
    {
        // Entries without a stored source URI are read straight from their listed path.
        if (!sourceUrisByFullPath.TryGetValue(sourcePath, out var sourceUri) || string.IsNullOrWhiteSpace(sourceUri))
        {
            return sourcePath;
        }

        var sourceName = originalDisplayNamesByFullPath.TryGetValue(sourcePath, out var displayName)
            ? displayName
            : Path.GetFileName(sourcePath);

        WriteDiagnostic($"Open project cache SAF file uri={sourceUri} name={sourceName} fallback={sourcePath}");
        var cachedPath = await AndroidSafProjectFileService.ReadFileAsync(
            sourceUri,
            sourceName,
            "DXF DWG_Toy",
            cancellationToken);
        // A blank result from the SAF copy falls back to the listed path, which ValidateCadFile
        // then checks.
        return string.IsNullOrWhiteSpace(cachedPath) ? sourcePath : cachedPath;
    }

    private static bool IsCadExtension(string extension)
        => extension.Equals(".dwg", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".dxf", StringComparison.OrdinalIgnoreCase);

    private static bool IsCadFile(string path)
    {
        return IsCadExtension(GetExtension(path));
    }

    private static bool ShouldSkipPreview(long sizeBytes)
    {
        // Android always skips. Elsewhere a positive size at or above the limit skips, while 0
        // (unknown) does not: 20,971,519 renders and 20,971,520 is skipped.
        return OperatingSystem.IsAndroid() || sizeBytes > 0 && sizeBytes >= MaxPreviewInputBytes;
    }

    private static long GetFileSizeBytes(string path)
    {
        try
        {
            return new FileInfo(path).Length;
        }
        catch
        {
            return 0;
        }
    }

    private static string FormatSize(long sizeBytes)
    {
        if (sizeBytes <= 0)
        {
            return "Unknown size";
        }

        string[] units =
        [
            "B",
            "KB",
            "MB",
            "GB"
        ];
        double value = sizeBytes;
        var unitIndex = 0;
        // Divides by 1024 until the value is under 1024 or GB is reached. Example: 1,536 bytes
        // gives 1.5, printed "1.5 KB"; 5,368,709,120 gives "5 GB".
        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        return $"{value:0.#} {units[unitIndex]}";
    }

    private static string GetExtension(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        try
        {
            return Path.GetExtension(path) ?? string.Empty;
        }
        catch (Exception ex) when (IsRecoverableScopedAccessFailure(ex))
        {
            return string.Empty;
        }
    }

    private void ShowUnavailableFolderState(string message, string? exceptionMessage)
    {
        PreviewImage = null;
        PreviewMessage = message;
        IsPreviewMessageVisible = true;
        ImportSummary = message;
        StatusText = message;
        // Clearing the selection and path here keeps Import disabled while the folder cannot be
        // read.
        SelectedFile = null;
        SelectedFilePath = string.Empty;
        CanImport = false;
        WriteDiagnostic(string.IsNullOrWhiteSpace(exceptionMessage)
            ? "Open project folder access rejected: " + FolderPath
            : "Open project folder access rejected: " + FolderPath + ": " + exceptionMessage);
        WriteDiagnostic("Open project dialog refresh after folder access rejection");
    }

    private void CleanupImageCache()
    {
        // The set makes sure a bitmap shared by several entries is disposed only once.
        var duplicateStopper = new HashSet<Bitmap>();
        foreach (var cacheEntry in previewCache.Values)
        {
            if (cacheEntry.Image is not null && duplicateStopper.Add(cacheEntry.Image))
            {
                cacheEntry.Image.Dispose();
            }
        }

        previewCache.Clear();
    }

    private bool IsScopedRootFolder(string currentPath)
    {
        // Only on Android, or for content folders, is an "MT Scalc" folder treated as the root
        // that parent navigation cannot leave.
        return (projectStorageService.IsAndroidPublicStorage || OperatingSystem.IsAndroid() || IsAndroidContentFolder(currentPath))
            && IsScalcFolder(currentPath);
    }

    private void WriteDiagnostic(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        // Every message goes to the app log and, when a callback was supplied, to that callback as
        // well.
        AppLogger.WriteLog(message);
        diagnosticMessage?.Invoke(message);
    }

    private void ShowPreviewFailure(Exception ex)
    {
        PreviewImage = null;
        PreviewMessage = "Could not refresh the CAD file folder.";
        IsPreviewMessageVisible = true;
        ImportSummary = "Could not refresh CAD file list.";
        StatusText = "Could not refresh CAD file list.";
        WriteDiagnostic("Open project file picker failed: " + ex.GetType().Name + ": " + ex.Message);
    }

    private static bool TryGetDirectoryAvailability(string currentPath, out string availabilityMessage)
    {
        availabilityMessage = string.Empty;
        if (string.IsNullOrWhiteSpace(currentPath))
        {
            return false;
        }

        try
        {
            return Directory.Exists(currentPath);
        }
        catch (Exception ex) when (IsRecoverableScopedAccessFailure(ex))
        {
            availabilityMessage = ex.Message;
            return false;
        }
    }

    private static bool TryGetParentDirectory(string currentPath, out string? parentPath, out string availabilityMessage)
    {
        parentPath = null;
        availabilityMessage = string.Empty;
        if (string.IsNullOrWhiteSpace(currentPath))
        {
            // A blank path counts as success with a null parent, so callers simply add no parent
            // row.
            return true;
        }

        try
        {
            // Trimming the separator first makes "/a/b/" give "/a" rather than "/a/b"; a root
            // gives null.
            parentPath = Directory.GetParent(Path.TrimEndingDirectorySeparator(currentPath))?.FullName;
            return true;
        }
        catch (Exception ex) when (IsRecoverableScopedAccessFailure(ex))
        {
            availabilityMessage = ex.Message;
            return false;
        }
    }

    private static bool IsRecoverableScopedAccessFailure(Exception ex)
    {
        // The exception types callers treat as unreadable paths or storage; any other type is left
        // to propagate.
        return ex is IOException
            or UnauthorizedAccessException
            or NotSupportedException
            or ArgumentException
            or NullReferenceException
            or System.Security.SecurityException;
    }

    /// <summary>
    /// Cancels the pending preview and releases cached preview images.
    /// </summary>
    public void Dispose()
    {
        // The pending render is cancelled before its token source is released, and cached bitmaps
        // are disposed after it.
        previewCancellationTokenSource?.Cancel();
        previewCancellationTokenSource?.Dispose();
        previewCancellationTokenSource = null;
        CleanupImageCache();
        PreviewImage = null;
    }

    /// <summary>
    /// The bitmap and all preview texts as they stood after one render, with the file's last write
    /// time used to check whether the entry still applies.
    /// </summary>
    private sealed record PreviewCacheEntry(
        Bitmap? Image,
        DateTime LastWriteUtc,
        string Summary,
        string Status,
        string Message,
        bool IsMessageVisible);
}
