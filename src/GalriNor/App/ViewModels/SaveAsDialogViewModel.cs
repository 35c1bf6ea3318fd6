using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using GalriNor.App.Helpers;
using GalriNor.App.Services;
using GalriNor.App.Services.Project;
using Platform;

namespace GalriNor.App.ViewModels;

/// <summary>
/// One row of the Save As folder list: a sub-folder, or a file already in the current folder.
/// </summary>
public sealed class SaveAsFolderEntry
{
    public SaveAsFolderEntry(string fullPath, string name, bool isDirectory, long? sizeBytes, DateTimeOffset? lastModified)
    {
        FullPath = fullPath;
        Name = name;
        IsDirectory = isDirectory;
        SizeBytes = sizeBytes;
        LastModified = lastModified;
    }

    public string FullPath { get; }

    public string Name { get; }

    public bool IsDirectory { get; }

    public long? SizeBytes { get; }

    public DateTimeOffset? LastModified { get; }

    /// <summary>
    /// The upper-cased extension without its dot; "plan.dxf" gives "DXF", and a name without an
    /// extension gives an empty string.
    /// </summary>
    public string Kind => IsDirectory ? "DIR" : Path.GetExtension(Name).TrimStart('.').ToUpperInvariant();

    /// <summary>
    /// Shown in local time.
    /// </summary>
    public string ModifiedText => LastModified?.LocalDateTime.ToString("yyyy-MM-dd HH:mm") ?? string.Empty;

    public string SizeText => IsDirectory || SizeBytes is null ? string.Empty : FormatSize(SizeBytes.Value);

    /// <summary>
    /// 1023 gives "1023 B", 1536 gives "1.5 KB" and 5242880 gives "5 MB". The decimal mark follows
    /// the current culture.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes < 1024)
            return $"{bytes} B";
        if (bytes < 1024 * 1024)
            return $"{bytes / 1024.0:0.#} KB";
        return $"{bytes / (1024.0 * 1024.0):0.#} MB";
    }
}

/// <summary>
/// Save As dialog: a folder browser over the project storage plus a file name and a file type.
/// The view asks the host for folder pickers, new-folder names and delete confirmations through
/// the Requested events; TryCreateResult builds the chosen path.
/// </summary>
public sealed class SaveAsDialogViewModel : ViewModelBase
{
    private const string EnterFileName = nameof(EnterFileName);
    private readonly IProjectStorageService _storageService;
    private readonly Stack<string> _history = new();
    private readonly RelayCommand _backCommand;
    private readonly RelayCommand _upCommand;
    private readonly RelayCommand _rootCommand;
    private readonly RelayCommand _refreshCommand;
    private readonly AsyncRelayCommand _newFolderCommand;
    private readonly AsyncRelayCommand _deleteFolderCommand;
    private readonly RelayCommand _browseCommand;
    private readonly RelayCommand _openEntryCommand;
    private string _currentFolder;
    private string _folderBookmark = string.Empty;
    private string _fileName;
    private SaveAsFileTypeOption? _selectedFileType;
    private SaveAsFolderEntry? _selectedEntry;
    private string _statusMessage = string.Empty;

    public SaveAsDialogViewModel(
        string suggestedFileName,
        string? startFolder,
        IProjectStorageService storageService,
        string? title = null,
        IEnumerable<SaveAsFileTypeOption>? fileTypes = null,
        SaveAsFileTypeKind? selectedKind = null,
        string? rememberedPath = null)
    {
        // A null storage service falls back to the Windows one.
        _storageService = storageService ?? new WindowsProjectStorageService();
        Title = title ?? string.Empty;
        FileTypes = fileTypes?.ToList() ?? new List<SaveAsFileTypeOption>();
        // When selectedKind is null or matches no option, the first option is used; with no
        // options the selection stays null.
        _selectedFileType = FileTypes.FirstOrDefault(option => option.Kind == selectedKind) ?? FileTypes.FirstOrDefault();

        // A remembered full path wins over the suggested folder and name.
        string folder = startFolder ?? string.Empty;
        string name = suggestedFileName ?? string.Empty;
        // A remembered path is used only when it is rooted and its folder exists. Its file name
        // fills only a blank suggested name.
        if (!string.IsNullOrWhiteSpace(rememberedPath) && Path.IsPathRooted(rememberedPath))
        {
            string? rememberedFolder = Path.GetDirectoryName(rememberedPath);
            if (!string.IsNullOrWhiteSpace(rememberedFolder) && Directory.Exists(rememberedFolder))
            {
                folder = rememberedFolder;
                if (string.IsNullOrWhiteSpace(name))
                    name = Path.GetFileName(rememberedPath);
            }
        }

        if (string.IsNullOrWhiteSpace(folder))
            folder = _storageService.GetStorageRoot();

        _currentFolder = folder;
        // Any folder part of the name is dropped; "a/plan.dxf" becomes "plan.dxf".
        _fileName = Path.GetFileName(name);

        _backCommand = new RelayCommand(GoBack, () => _history.Count > 0);
        _upCommand = new RelayCommand(GoUp, () => GetParentFolder(CurrentFolder) is not null);
        _rootCommand = new RelayCommand(GoToRoot);
        _refreshCommand = new RelayCommand(Reload);
        _newFolderCommand = new AsyncRelayCommand(_ => CreateFolderAsync());
        _deleteFolderCommand = new AsyncRelayCommand(_ => DeleteSelectedFolderAsync(), _ => SelectedEntry?.IsDirectory == true);
        _browseCommand = new RelayCommand(() => BrowseRequested?.Invoke());
        _openEntryCommand = new RelayCommand(_ => OpenSelectedEntry());

        // Reload raises CanExecuteChanged on the up and back commands, so it must run after they
        // are created.
        Reload();
    }

    public event Action? BrowseRequested;

    public event Func<string, string, Task<string?>>? NewFolderNameRequested;

    public event Func<FolderInfo, Task<bool>>? DeleteFolderConfirmationRequested;

    public string Title { get; }

    public IReadOnlyList<SaveAsFileTypeOption> FileTypes { get; }

    public ObservableCollection<SaveAsFolderEntry> Entries { get; } = [];

    public string CurrentFolder
    {
        get => _currentFolder;
        private set
        {
            if (SetProperty(ref _currentFolder, value))
            {
                OnPropertyChanged(nameof(CurrentFolderDisplay));
            }
        }
    }

    public string CurrentFolderDisplay => CurrentFolder;

    public string FolderBookmark => _folderBookmark;

    public string FileName
    {
        get => _fileName;
        // Null is stored as an empty string.
        set => SetProperty(ref _fileName, value ?? string.Empty);
    }

    public SaveAsFileTypeOption? SelectedFileType
    {
        get => _selectedFileType;
        set
        {
            // The list shows the files of the chosen type, so a new type lists again.
            if (SetProperty(ref _selectedFileType, value))
                Reload();
        }
    }

    public SaveAsFolderEntry? SelectedEntry
    {
        get => _selectedEntry;
        set
        {
            if (!SetProperty(ref _selectedEntry, value))
                return;
            // Picking a file takes its name, so saving over it is one click away.
            if (value is { IsDirectory: false })
                FileName = value.Name;
            // Delete is enabled only while a folder entry is selected.
            _deleteFolderCommand.RaiseCanExecuteChanged();
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public ICommand BackCommand => _backCommand;

    public ICommand UpCommand => _upCommand;

    public ICommand RootCommand => _rootCommand;

    public ICommand RefreshCommand => _refreshCommand;

    public ICommand NewFolderCommand => _newFolderCommand;

    public ICommand DeleteFolderCommand => _deleteFolderCommand;

    public ICommand BrowseCommand => _browseCommand;

    public ICommand OpenEntryCommand => _openEntryCommand;

    public void Reload()
    {
        Entries.Clear();
        StatusMessage = string.Empty;
        var result = FileEnumerator.EnumerateDirectory(CurrentFolder, _storageService.IsAndroidPublicStorage);
        foreach (var entry in result.Entries)
        {
            // Folders are always listed; files are listed only when they match the selected type.
            if (!entry.IsDirectory && !MatchesSelectedType(entry.Name))
                continue;
            Entries.Add(new SaveAsFolderEntry(entry.FullPath, entry.Name, entry.IsDirectory, entry.SizeBytes, entry.LastModified));
        }

        // The existence check is skipped for Android public storage. A missing folder puts its
        // path in the status.
        if (!_storageService.IsAndroidPublicStorage && !Directory.Exists(CurrentFolder))
            StatusMessage = CurrentFolder;
        _upCommand.RaiseCanExecuteChanged();
        _backCommand.RaiseCanExecuteChanged();
    }

    public void GoUp()
    {
        var parent = GetParentFolder(CurrentFolder);
        if (parent is not null)
            NavigateTo(parent);
    }

    public void SetFolderFromPicker(string folderPath, string bookmark)
    {
        if (string.IsNullOrWhiteSpace(folderPath))
            return;
        _folderBookmark = bookmark ?? string.Empty;
        NavigateTo(folderPath);
    }

    /// <summary>
    /// False while the name is blank or holds characters a file name cannot. The selected type's
    /// extension is added when the name has no extension.
    /// </summary>
    public bool TryCreateResult(out SaveAsDialogResult? result)
    {
        result = null;
        string name = FileName?.Trim() ?? string.Empty;
        if (name.Length == 0)
        {
            StatusMessage = EnterFileName;
            return false;
        }

        // The rejected name itself becomes the status message.
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            StatusMessage = name;
            return false;
        }

        string extension = GetExtension(SelectedFileType);
        // The extension is added only when the name has none: "plan" becomes "plan.dxf", but
        // "plan.txt" stays as it is even under another type.
        if (extension.Length > 0 && !Path.HasExtension(name))
            name += extension;

        // With no type selected, the result carries the default kind.
        result = new SaveAsDialogResult(Path.Combine(CurrentFolder, name), SelectedFileType?.Kind ?? default);
        return true;
    }

    private void OpenSelectedEntry()
    {
        if (SelectedEntry is { IsDirectory: true } entry)
            NavigateTo(entry.FullPath);
    }

    private void NavigateTo(string folder)
    {
        // Going to the folder already shown only reloads it and adds no history entry.
        if (string.Equals(folder, CurrentFolder, StringComparison.OrdinalIgnoreCase))
        {
            Reload();
            return;
        }

        _history.Push(CurrentFolder);
        CurrentFolder = folder;
        SelectedEntry = null;
        Reload();
    }

    private void GoBack()
    {
        if (_history.Count == 0)
            return;
        // Going back does not push, so each step back uses up one history entry.
        CurrentFolder = _history.Pop();
        SelectedEntry = null;
        Reload();
    }

    private void GoToRoot() => NavigateTo(_storageService.GetStorageRoot());

    private async Task CreateFolderAsync()
    {
        if (NewFolderNameRequested is null)
            return;
        string? name = await NewFolderNameRequested(CurrentFolder, string.Empty);
        name = name?.Trim();
        if (string.IsNullOrEmpty(name))
            return;
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            StatusMessage = name;
            return;
        }

        try
        {
            Directory.CreateDirectory(Path.Combine(CurrentFolder, name));
            Reload();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusMessage = ex.Message;
        }
    }

    private async Task DeleteSelectedFolderAsync()
    {
        if (SelectedEntry is not { IsDirectory: true } entry)
            return;
        bool nonEmpty;
        try
        {
            // Emptiness only informs the confirmation; the delete below is recursive either way.
            nonEmpty = Directory.EnumerateFileSystemEntries(entry.FullPath).Any();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusMessage = ex.Message;
            return;
        }

        var info = new FolderInfo(entry.FullPath, nonEmpty, IsPermanentDelete: true, IsCloudSyncRoot: false);
        // Without a confirmation handler nothing is deleted.
        if (DeleteFolderConfirmationRequested is null || !await DeleteFolderConfirmationRequested(info))
            return;
        try
        {
            Directory.Delete(entry.FullPath, recursive: true);
            SelectedEntry = null;
            Reload();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusMessage = ex.Message;
        }
    }

    private bool MatchesSelectedType(string fileName)
    {
        string extension = GetExtension(SelectedFileType);
        // A case-insensitive suffix match, so ".dxf" matches "PLAN.DXF".
        return extension.Length == 0 || fileName.EndsWith(extension, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The option's extension as ".ext"; "*.ext", "ext" and ".ext" are all accepted, "*" or "*.*"
    /// mean none.
    /// </summary>
    private static string GetExtension(SaveAsFileTypeOption? option)
    {
        string extension = option?.Extension?.Trim() ?? string.Empty;
        // "*.dxf" becomes ".dxf", "*" becomes "" and "*.*" becomes ".*", and the last two both
        // mean no extension.
        if (extension.StartsWith('*'))
            extension = extension[1..];
        if (extension is "" or "." or ".*")
            return string.Empty;
        return extension.StartsWith('.') ? extension : "." + extension;
    }

    private static string? GetParentFolder(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
            return null;
        try
        {
            // The trailing separator is trimmed first, so "/a/b/" gives "/a" rather than "/a/b".
            // Up is enabled only while this returns a parent.
            return Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
