/*
 * Backs a dialog that gathers settings for importing survey points from a file: path, group,
 * format, mapping file, label flags and block size. File and group choices come from injected
 * delegates, and the group delegate falls back to a default group name. Changing the file, format
 * or block size rechecks the inputs, updates the status text and re-raises whether import is
 * allowed. Import either closes the dialog at once with a request snapshot, when no import
 * delegate was given, or runs that delegate with progress reporting. While it runs, IsImporting
 * disables every command. A static helper accepts block sizes that parse as positive numbers in
 * the current or the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Threading;
using Localization;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.ViewModels;

public sealed class ImportTopoPointsDialogViewModel : ViewModelBase
{
    private readonly Func<Task<string?>> browsePointFileAsync;
    private readonly Func<Task<string?>> selectPointGroupAsync;
    private readonly Func<ImportTopoPointsRequest, IProgress<string>, Task<ImportTopoPointsDialogResult?>>? importAsync;
    private string pointFile = string.Empty;
    private string pointGroup = string.Empty;
    private string pointFormat = StringTable.DefaultPointFormat();
    private string mappingFile = StringTable.DefaultMappingFile();
    private bool labelPointNumber;
    private bool labelElevation;
    private bool labelDescription;
    private string blockSize = StringTable.DefaultBlockSize();
    private bool isImporting;
    private string statusMessage = StringTable.StatusSelectPointFile();

    public ImportTopoPointsDialogViewModel(
        Func<Task<string?>> browsePointFileAsync,
        IEnumerable<string>? mappingFiles = null,
        Func<Task<string?>>? selectPointGroupAsync = null,
        Func<ImportTopoPointsRequest, IProgress<string>, Task<ImportTopoPointsDialogResult?>>? importAsync = null)
    {
        this.browsePointFileAsync = browsePointFileAsync;
        // With no selector supplied, adding a group just sets the default group name without
        // asking the user.
        this.selectPointGroupAsync = selectPointGroupAsync ?? (static () => Task.FromResult<string?>(StringTable.DefaultPointGroupName()));
        this.importAsync = importAsync;

        // Property initializers run before this body, so the default mapping file is already
        // first; blank entries are skipped, but repeats of the default are not.
        foreach (string mapping in mappingFiles ?? Array.Empty<string>())
        {
            if (!string.IsNullOrWhiteSpace(mapping))
                MappingFileOptions.Add(mapping);
        }

        BrowseFileCommand = new AsyncRelayCommand(_ => BrowseFileAsync(), _ => !IsImporting);

        AddGroupCommand = new AsyncRelayCommand(_ => AddGroupAsync(), _ => !IsImporting);

        ImportCommand = new AsyncRelayCommand(_ => ImportAsync(), _ => CanImport);
        // Cancel still carries a snapshot of the current settings, built by CreateResult.
        CloseCommand = new RelayCommand(_ => RequestClose?.Invoke(CreateResult(ImportTopoPointsDialogAction.Cancel)), _ => !IsImporting);
    }

    public event Action<ImportTopoPointsDialogResult?>? RequestClose;

    public ObservableCollection<string> PointFormatOptions { get; } = new()
    {
        StringTable.DefaultPointFormat(),
        StringTable.PointFormatOption2(),
        StringTable.PointFormatOption3(),
        StringTable.PointFormatOption4()
    };

    public ObservableCollection<string> MappingFileOptions { get; } = new()
    {
        StringTable.DefaultMappingFile()
    };

    public Func<Task<string?>> BrowsePointFileAsync => browsePointFileAsync;

    public System.Windows.Input.ICommand BrowseFileCommand { get; }

    public System.Windows.Input.ICommand AddGroupCommand { get; }

    public System.Windows.Input.ICommand ImportCommand { get; }

    public System.Windows.Input.ICommand CloseCommand { get; }

    public string PointFile
    {
        get => pointFile;
        set
        {
            // Null becomes empty, and rechecking only happens when SetProperty reports a change.
            if (SetProperty(ref pointFile, value ?? string.Empty))
            {
                ValidatePointFileAutomatically();
                NotifyImportStateChanged();
            }
        }
    }

    public string PointGroup
    {
        get => pointGroup;
        // The group and the mapping file play no part in CanImport, so their setters skip
        // revalidation.
        set => SetProperty(ref pointGroup, value ?? string.Empty);
    }

    public string PointFormat
    {
        get => pointFormat;
        set
        {
            if (SetProperty(ref pointFormat, value ?? string.Empty))
            {
                ValidatePointFileAutomatically();
                NotifyImportStateChanged();
            }
        }
    }

    public string MappingFile
    {
        get => mappingFile;
        set => SetProperty(ref mappingFile, value ?? string.Empty);
    }

    public bool LabelPointNumber
    {
        get => labelPointNumber;
        set => SetProperty(ref labelPointNumber, value);
    }

    public bool LabelElevation
    {
        get => labelElevation;
        set => SetProperty(ref labelElevation, value);
    }

    public bool LabelDescription
    {
        get => labelDescription;
        set => SetProperty(ref labelDescription, value);
    }

    public string BlockSize
    {
        get => blockSize;
        set
        {
            if (SetProperty(ref blockSize, value ?? string.Empty))
            {
                ValidatePointFileAutomatically();
                NotifyImportStateChanged();
            }
        }
    }

    public bool IsImporting
    {
        get => isImporting;
        private set
        {
            // Every command's CanExecute is re-raised here, so buttons lock when an import starts
            // and unlock when it ends.
            if (SetProperty(ref isImporting, value))
            {
                OnPropertyChanged(nameof(CanImport));
                NotifyImportStateChanged();
                (BrowseFileCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                (AddGroupCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                (CloseCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    public string StatusMessage
    {
        get => statusMessage;
        set => SetProperty(ref statusMessage, value ?? string.Empty);
    }

    /// <summary>
    /// This checks the disk on each read, but nothing watches the file. A file created or deleted
    /// later is noticed only after a relevant property changes.
    /// </summary>
    public bool CanImport => !IsImporting &&
                             HasCsvPointFileExtension(PointFile) &&
                             !string.IsNullOrWhiteSpace(PointFormat) &&
                             ImportTopoPointsServiceBlockSizeValidator.IsValidBlockSize(BlockSize);

    private async Task BrowseFileAsync()
    {
        // A null or blank answer from the picker leaves the current path as it was.
        if (await BrowsePointFileAsync() is string pointFile &&
            !string.IsNullOrWhiteSpace(pointFile))
        {
            PointFile = pointFile;
        }
    }

    private async Task AddGroupAsync()
    {
        if (await selectPointGroupAsync() is string pointGroup &&
            !string.IsNullOrWhiteSpace(pointGroup))
        {
            PointGroup = pointGroup;
        }
    }

    private async Task ImportAsync()
    {
        // This covers the command being run while not executable; it refreshes the status so the
        // user sees which input is blocking.
        if (!CanImport)
        {
            ValidatePointFileAutomatically();
            return;
        }

        ImportTopoPointsRequest request = CreateRequest();
        // With no import delegate, the dialog closes with the Import action and the caller does
        // the import.
        if (importAsync == null)
        {
            RequestClose?.Invoke(new ImportTopoPointsDialogResult(ImportTopoPointsDialogAction.Import, request));
            return;
        }

        // IsImporting is set before the first await so that the other commands are disabled for
        // the whole run.
        IsImporting = true;
        StatusMessage = StringTable.LookupString23871();
        // Progress<string> captures the current synchronization context when it is built, so
        // reports are raised there; SetStatus also marshals to the UI thread.
        var progress = new Progress<string>(ReportProgress);

        try
        {
            ImportTopoPointsDialogResult? result = await importAsync(request, progress);
            // A null result leaves the dialog open. A thrown exception also leaves it open and
            // shows its message after a prefix.
            if (result != null)
                RequestClose?.Invoke(result);
        }
        catch (Exception ex)
        {
            StatusMessage = StringTable.ImportFailedPrefix() + ex.Message;
        }
        finally
        {
            // This runs on success and failure alike, and also after RequestClose has already been
            // raised.
            IsImporting = false;
        }
    }

    private void SetStatus(string message)
    {
        // On the UI thread the status is set at once; otherwise Post queues it, so the text
        // updates later.
        if (Dispatcher.UIThread.CheckAccess())
        {
            StatusMessage = message;
            return;
        }

        Dispatcher.UIThread.Post(() => StatusMessage = message);
    }

    private void ReportProgress(string message)
    {
        // Blank progress messages are dropped, so the last useful status stays visible.
        if (!string.IsNullOrWhiteSpace(message))
            SetStatus(message);
    }

    private ImportTopoPointsDialogResult CreateResult(ImportTopoPointsDialogAction action)
    {
        return new ImportTopoPointsDialogResult(action, CreateRequest());
    }

    private ImportTopoPointsRequest CreateRequest()
    {
        return new ImportTopoPointsRequest
        {
            PointFile = PointFile,
            PointGroup = PointGroup,
            PointFormat = PointFormat,
            MappingFile = MappingFile,
            LabelPointNumber = LabelPointNumber,
            LabelElevation = LabelElevation,
            LabelDescription = LabelDescription,
            BlockSize = BlockSize
        };
    }

    private void NotifyImportStateChanged()
    {
        // Both the bound CanImport property and the Import button's CanExecute must be refreshed
        // together.
        OnPropertyChanged(nameof(CanImport));
        (ImportCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }

    private void ValidatePointFileAutomatically()
    {
        // During an import the status belongs to progress reports, so validation must not
        // overwrite it.
        if (IsImporting)
            return;

        // Checks run in order and the first failure wins. With an existing file, an empty format
        // and block size "0", only the format message shows.
        if (string.IsNullOrWhiteSpace(PointFile))
        {
            StatusMessage = StringTable.StatusSelectPointFile();
            return;
        }

        if (!File.Exists(PointFile))
        {
            StatusMessage = StringTable.StatusPointFileNotFound();
            return;
        }

        if (string.IsNullOrWhiteSpace(PointFormat))
        {
            StatusMessage = StringTable.StatusSelectPointFormat();
            return;
        }

        if (!ImportTopoPointsServiceBlockSizeValidator.IsValidBlockSize(BlockSize))
        {
            StatusMessage = StringTable.StatusInvalidBlockSize();
            return;
        }

        StatusMessage = StringTable.StatusReadyToImport();
    }

    private static bool HasCsvPointFileExtension(string? path)
    {
        // A missing file fails before its extension is looked at. GetExtension keeps the leading
        // dot, and the comparison ignores case.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return false;

        string extension = Path.GetExtension(path);
        return extension.Equals(StringTable.PrimaryPointFileExtension(), StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(StringTable.SecondaryPointFileExtension(), StringComparison.OrdinalIgnoreCase);
    }
}

internal static class ImportTopoPointsServiceBlockSizeValidator
{
    public static bool IsValidBlockSize(string? value)
    {
        // Null becomes empty and surrounding spaces are trimmed. The current culture is tried
        // first, then invariant with NumberStyles.Any. "1.5" passes through the invariant check in
        // any culture; "0", "-2" and "" fail both.
        string trimmed = (value ?? string.Empty).Trim();
        return (double.TryParse(trimmed, out double current) && current > 0) ||
               (double.TryParse(trimmed, NumberStyles.Any, CultureInfo.InvariantCulture, out double invariant) && invariant > 0);
    }
}
