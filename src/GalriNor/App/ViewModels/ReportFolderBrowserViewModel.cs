/*
 * Drives a folder browser for report output. It lists one folder's subfolders and files as row
 * view models, keeps a selection, and exposes commands that the view binds to. Opening a folder
 * row or going up changes CurrentFolder and reloads the list. Opening a file row hands it to the
 * injected file opener, and copying sends a path to the injected callback. Navigation stays at or
 * below a root folder fixed at construction, and the close command raises RequestClose for the
 * hosting window.
 */
using System.Windows.Input;
using GalriNor.App.Helpers;
using TiePoints;
using Workflows;

namespace GalriNor.App.ViewModels;

public sealed class ReportFolderBrowserViewModel : ViewModelBase
{
    private readonly IFileOpener fileOpener;
    private readonly Func<string, Task> setReportPathAsync;
    /// <summary>
    /// Lowest folder reachable by going up, compared against in CanNavigateUp.
    /// </summary>
    private readonly string navigationRoot;
    /// <summary>
    /// Kept for every reload, so after navigating elsewhere it usually matches nothing and the
    /// first row is selected instead.
    /// </summary>
    private readonly string? initialSelectedPath;
    private string currentFolder;
    private string statusMessage = string.Empty;
    private ReportFolderItemViewModel? selectedItem;
    private Action? requestClose;

    public ReportFolderBrowserViewModel(
        string currentFolder,
        IFileOpener fileOpener,
        Func<string, Task> setReportPathAsync,
        string? navigationRoot = null,
        string? initialSelectedPath = null)
    {
        this.fileOpener = fileOpener;
        this.setReportPathAsync = setReportPathAsync;
        this.currentFolder = Path.GetFullPath(currentFolder);
        // When no root is given, the root is the parent of the starting folder, so the user can go
        // up exactly one level: starting at C:\Data\Run gives root C:\Data. At a drive root the
        // folder itself is the root and Up stays disabled.
        this.navigationRoot = Path.GetFullPath(string.IsNullOrWhiteSpace(navigationRoot) ? ResolveInitialNavigationRoot(this.currentFolder) : navigationRoot);
        this.initialSelectedPath = string.IsNullOrWhiteSpace(initialSelectedPath) ? null : Path.GetFullPath(initialSelectedPath);
        // The commands exist before the first LoadItems, so the selection it sets updates their
        // enabled state.
        openCommand = new AsyncRelayCommand(_ => OpenSelectedAsync(), _ => !(SelectedItem is null));
        openWithCommand = new AsyncRelayCommand(_ => OpenWithSelectedAsync(), _ => SelectedItem is not null && !SelectedItem.IsDirectory);
        copyPathCommand = new AsyncRelayCommand(_ => CopyPathAsync());
        upCommand = new RelayCommand(_ => NavigateUp(), _ => CanNavigateUp);
        refreshCommand = new RelayCommand(_ => LoadItems());
        closeCommand = new RelayCommand(_ => requestClose?.Invoke());
        LoadItems();
    }

    /// <summary>
    /// Backed by a private delegate so the close command can invoke the subscribers directly.
    /// </summary>
    public event Action? RequestClose
    {
        add => requestClose += value;
        remove => requestClose -= value;
    }

    public System.Collections.ObjectModel.ObservableCollection<ReportFolderItemViewModel> Items =>
        items;

    public string CurrentFolder
    {
        get => currentFolder;
        private set
        {
            if (SetProperty(ref currentFolder, value))
            {
                OnPropertyChanged(nameof(CurrentFolder));
                // Up's availability depends on the folder, so command states are refreshed after
                // each change.
                RaiseCommandStates();
            }
        }
    }

    public ReportFolderItemViewModel? SelectedItem
    {
        get => selectedItem;
        set
        {
            if (SetProperty(ref selectedItem, value))
            {
                // Open and Open With depend on whether something is selected and whether it is a
                // folder.
                RaiseCommandStates();
            }
        }
    }

    public string StatusMessage
    {
        get => statusMessage;
        private set => SetProperty(ref statusMessage, value);
    }

    public bool CanNavigateUp
    {
        get
        {
            var root = NormalizeDirectoryPath(navigationRoot);
            var current = NormalizeDirectoryPath(CurrentFolder);
            // Root C:\Data\ with current C:\Data\Run\ allows Up; current C:\Data\ is not longer,
            // and C:\DataX\ does not start with C:\Data\, so both are refused.
            return current.Length > root.Length && current.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }

    public ICommand OpenCommand => openCommand;
    public ICommand OpenWithCommand => openWithCommand;
    public ICommand CopyPathCommand => copyPathCommand;
    public ICommand UpCommand => upCommand;
    public ICommand RefreshCommand => refreshCommand;
    public ICommand CloseCommand => closeCommand;

    public void LoadItems()
    {
        // Cleared first, so a missing or unreadable folder leaves the list empty with only a
        // status message.
        Items.Clear();

        if (!Directory.Exists(CurrentFolder))
        {
            StatusMessage = $"폴더를 찾을 수 없습니다: {CurrentFolder}";
            return;
        }

        try
        {
            // Enumeration is lazy, so access errors surface inside the loop below, which is why
            // the loop sits inside the try.
            var directories = Directory.EnumerateDirectories(CurrentFolder).Select(ReportFolderItemViewModel.CreateDirectory);
            var files = Directory.EnumerateFiles(CurrentFolder).Select(ReportFolderItemViewModel.CreateFile);

            // Descending on a bool puts true first, so folders come before files, each group
            // sorted by name ignoring case.
            foreach (var item in directories.Concat(files)
                         .OrderByDescending(item => item.IsDirectory)
                         .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase))
            {
                Items.Add(item);
            }

            // The initial path is matched ignoring case; when it is absent or not found, the first
            // row is selected, or null for an empty folder.
            SelectedItem = string.IsNullOrWhiteSpace(initialSelectedPath)
                ? Items.FirstOrDefault()
                : Items.FirstOrDefault(item => item.FullPath.Equals(initialSelectedPath, StringComparison.OrdinalIgnoreCase)) ?? Items.FirstOrDefault();
            StatusMessage = Items.Count == 0 ? "이 폴더에 항목이 없습니다." : $"{Items.Count}개 항목입니다.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusMessage = "폴더를 읽을 수 없습니다: " + ex.Message;
        }
    }

    public async Task OpenSelectedAsync()
    {
        if (SelectedItem is null)
        {
            StatusMessage = "열 파일이나 폴더를 선택하세요.";
            return;
        }

        if (SelectedItem.IsDirectory)
        {
            NavigateTo(SelectedItem.FullPath);
            return;
        }

        // Success clears the status; failure shows the opener's message.
        var result = await fileOpener.OpenFileAsync(SelectedItem.FullPath);
        StatusMessage = result.Succeeded ? string.Empty : result.Message;
    }

    public async Task OpenWithSelectedAsync()
    {
        if (SelectedItem is null)
        {
            StatusMessage = "열 파일이나 폴더를 선택하세요.";
            return;
        }

        if (SelectedItem.IsDirectory)
        {
            NavigateTo(SelectedItem.FullPath);
            return;
        }

        // Folders still navigate here; only files go to the opener's default-open call.
        var result = await fileOpener.OpenFileWithDefaultAsync(SelectedItem.FullPath);
        StatusMessage = result.Succeeded ? string.Empty : result.Message;
    }

    private async Task CopyPathAsync()
    {
        try
        {
            // With nothing selected the current folder's path is sent; any exception from the
            // callback becomes status text rather than propagating.
            await setReportPathAsync(SelectedItem?.FullPath ?? CurrentFolder);
            StatusMessage = "결과 위치에 경로를 복사했습니다.";
        }
        catch (Exception ex)
        {
            StatusMessage = "경로 복사 실패: " + ex.Message;
        }
    }

    private void NavigateTo(string path)
    {
        // Existence is checked before CurrentFolder changes, so a vanished folder leaves the
        // browser where it was.
        if (!Directory.Exists(path))
        {
            StatusMessage = "폴더를 찾을 수 없습니다: " + path;
            return;
        }

        CurrentFolder = Path.GetFullPath(path);
        LoadItems();
    }

    private void NavigateUp()
    {
        if (!CanNavigateUp)
        {
            StatusMessage = "더 위로 이동할 수 없습니다.";
            return;
        }

        // CanNavigateUp already rules out a filesystem root, where GetParent would return null.
        var parent = Directory.GetParent(CurrentFolder);
        if (parent is not null)
        {
            NavigateTo(parent.FullName);
        }
    }

    /// <summary>
    /// Only the three commands created with a CanExecute condition are refreshed; the others were
    /// built without one.
    /// </summary>
    private void RaiseCommandStates()
    {
        (OpenCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (OpenWithCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (UpCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    private static string ResolveInitialNavigationRoot(string currentFolder)
    {
        return Directory.GetParent(currentFolder)?.FullName ?? currentFolder;
    }

    private static string NormalizeDirectoryPath(string path)
    {
        // Trims trailing separators and then adds exactly one, so C:\Data and C:\Data\ both become
        // C:\Data\ and prefix tests stop at folder boundaries.
        return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
    }

    private readonly System.Collections.ObjectModel.ObservableCollection<ReportFolderItemViewModel> items = new();
    private readonly ICommand openCommand;
    private readonly ICommand openWithCommand;
    private readonly ICommand copyPathCommand;
    private readonly ICommand upCommand;
    private readonly ICommand refreshCommand;
    private readonly ICommand closeCommand;
}
