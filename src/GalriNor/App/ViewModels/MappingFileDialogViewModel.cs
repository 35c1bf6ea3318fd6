/*
 * Backs a dialog for reading, saving and deleting mapping files through MappingFileService, and
 * for editing their entries as a grid of row view models. Each command runs an async handler that
 * calls the service, rebuilds the file list or the rows, reports progress through the status
 * callback and shows a result or error message. Rows always ends with one blank row, so the user
 * can add an entry by typing into it. A flag stops row change events from adding rows while a
 * file's entries are being loaded.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using Boundary;
using GalriNor.App.Helpers;
using GalriNor.App.Services.Survey;

namespace GalriNor.App.ViewModels;

public sealed class MappingFileDialogViewModel : ViewModelBase
{
    private readonly MappingFileService _mappingFileService;
    private readonly Func<string, string, Task> _showMessageAsync;
    private readonly Func<string, string, Task<bool>> _showConfirmationAsync;
    private readonly Action<string> _addStatusMessage;
    private readonly IReadOnlyList<string> _adcosCodes;
    private readonly IReadOnlyList<string> _baseUnitCodes;
    /// <summary>
    /// True only while ApplyLoadedRows rebuilds Rows, so that Row_PropertyChanged ignores changes
    /// raised during the rebuild.
    /// </summary>
    private bool _isApplyingLoadedRows;
    private string? _selectedMappingFile;

    public MappingFileDialogViewModel(
        Func<string, string, Task> showMessageAsync,
        Func<string, string, Task<bool>>? showConfirmationAsync = null,
        Action<string>? addStatusMessage = null,
        MappingFileService? mappingFileService = null)
    {
        _showMessageAsync = showMessageAsync;
        // With no confirmation callback, every delete request counts as confirmed and goes ahead
        // without a prompt.
        _showConfirmationAsync = showConfirmationAsync ?? ((_, _) => Task.FromResult(true));
        _addStatusMessage = addStatusMessage ?? (_ => { });
        _mappingFileService = mappingFileService ?? new MappingFileService(null);
        MappingFiles = new ObservableCollection<string>();
        Rows = new ObservableCollection<MappingFileRowViewModel>();
        TypeOptions = MappingFileService.ObjectTypeNames;
        // The two code lists are read once here and handed to every row the dialog creates, so a
        // save made later does not change them.
        _adcosCodes = _mappingFileService.ListMappingNames();
        _baseUnitCodes = MappingFileService.KnownObjects;

        ReadCommand = new AsyncRelayCommand(_ => ReadMappingAsync(), null, null);
        SaveCommand = new AsyncRelayCommand(_ => SaveMappingAsync(), null, null);
        DeleteCommand = new AsyncRelayCommand(_ => DeleteMappingAsync(), null, null);
        CloseCommand = new RelayCommand(_ => RequestClose?.Invoke(false), null);

        // The file list is filled before the first blank row is added, so the dialog opens with
        // the list populated and Rows holding exactly one empty row.
        RefreshMappingFiles();
        InitializeRows();
    }

    public ObservableCollection<string> MappingFiles { get; }

    public ObservableCollection<MappingFileRowViewModel> Rows { get; }

    public IReadOnlyList<string> TypeOptions { get; }

    public ICommand ReadCommand { get; }

    public ICommand SaveCommand { get; }

    public ICommand DeleteCommand { get; }

    public ICommand CloseCommand { get; }

    public string? SelectedMappingFile
    {
        get => _selectedMappingFile;
        set => SetProperty(ref _selectedMappingFile, value);
    }

    private string _mappingFilename = string.Empty;

    public string MappingFilename
    {
        get => _mappingFilename;
        set => SetProperty(ref _mappingFilename, value ?? string.Empty);
    }

    public event Action<bool>? RequestClose;

    private async Task ReadMappingAsync()
    {
        if (string.IsNullOrWhiteSpace(SelectedMappingFile))
        {
            await _showMessageAsync("確認", "ファイルが選択されていません");
            return;
        }

        try
        {
            // Service exceptions are caught below and reported, so a failed read leaves the
            // current rows unchanged.
            var result = _mappingFileService.ReadMappingFile(SelectedMappingFile);
            // Replaces every row with the loaded entries plus one blank row. Three entries give
            // four rows.
            ApplyLoadedRows(result.Entries);
            MappingFilename = string.Empty;
            _addStatusMessage($"{result.Name} を読み込みました");

            if (result.Warnings.Count > 0)
            {
                await _showMessageAsync("警告", $"{result.Warnings.Count}件の警告があります。").ConfigureAwait(true);
                foreach (var warning in result.Warnings)
                {
                    _addStatusMessage($"警告: {warning}");
                }
            }
            else
            {
                await _showMessageAsync("確認", "読込完成").ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            _addStatusMessage($"採番ファイルの読込に失敗: {ex.Message}");
            await _showMessageAsync("エラー", $"採番ファイルの読込に失敗しました:{Environment.NewLine}{ex.Message}").ConfigureAwait(true);
        }
    }

    private async Task SaveMappingAsync()
    {
        try
        {
            // The selected file name, the typed file name and every row, including the trailing
            // blank one, go to the service. It settles the saved name, which is then selected in
            // the refreshed list.
            var result = _mappingFileService.SaveMappingFile(SelectedMappingFile, MappingFilename, Rows.Select(row => row.ToModel()));
            RefreshMappingFiles(result.Name);
            MappingFilename = string.Empty;
            var saveMessage = $"{result.Name} を保存しました";
            _addStatusMessage($"保存完了: {saveMessage}");
            foreach (var warning in result.Warnings)
            {
                _addStatusMessage($"警告: {warning}");
            }

            var confirmationMessage = result.Warnings.Count == 0
                ? $"保存完成:{saveMessage}"
                : $"{result.Warnings.Count}件の警告があります。保存完成:{saveMessage}";
            await _showMessageAsync("警告", confirmationMessage).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _addStatusMessage($"採番ファイルの書き込みに失敗: {ex.Message}");
            await _showMessageAsync("エラー", $"採番ファイルの書き込みに失敗しました:{Environment.NewLine}{ex.Message}").ConfigureAwait(true);
        }
    }

    private async Task DeleteMappingAsync()
    {
        if (string.IsNullOrWhiteSpace(SelectedMappingFile))
        {
            await _showMessageAsync("確認", "ファイルが選択されていません").ConfigureAwait(true);
            return;
        }

        if (!await _showConfirmationAsync("確認", $"{SelectedMappingFile} を削除しますか？").ConfigureAwait(true))
        {
            return;
        }

        try
        {
            // A result that is not Deleted is reported as a warning and returns early, leaving
            // rows, list and selection unchanged.
            var result = _mappingFileService.DeleteMappingFile(SelectedMappingFile);
            if (!result.Deleted)
            {
                await _showMessageAsync("警告", result.Message ?? "ファイルの削除に失敗しました。").ConfigureAwait(true);
                _addStatusMessage($"警告: {result.Message}");
                return;
            }

            // Passing no entries leaves Rows with just the blank row.
            ApplyLoadedRows(Array.Empty<MappingEntry>());
            RefreshMappingFiles();
            SelectedMappingFile = null;
            MappingFilename = string.Empty;
            _addStatusMessage($"削除完了: {result.Name}を削除しました。");
            await _showMessageAsync("確認", $"削除完成:{result.Name}を削除しました。").ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _addStatusMessage($"採番ファイルの削除に失敗: {ex.Message}");
            await _showMessageAsync("エラー", $"採番ファイルの削除に失敗しました:{Environment.NewLine}{ex.Message}").ConfigureAwait(true);
        }
    }

    private void RefreshMappingFiles(string? preferredSelection = null)
    {
        // The target name is taken before the list is cleared, so the selection can be restored
        // afterwards.
        var target = preferredSelection ?? SelectedMappingFile;
        MappingFiles.Clear();
        foreach (var file in _mappingFileService.ListMappingFiles())
        {
            MappingFiles.Add(file.Name);
        }

        // The name is matched without regard to case, and the selection takes the listed spelling.
        // A name that is no longer listed gives null.
        SelectedMappingFile = !string.IsNullOrWhiteSpace(target)
            ? MappingFiles.FirstOrDefault(name => name.Equals(target, StringComparison.OrdinalIgnoreCase))
            : null;
    }

    private void ApplyLoadedRows(IEnumerable<MappingEntry> entries)
    {
        _isApplyingLoadedRows = true;
        try
        {
            // Handlers are removed from the old rows before Clear, so discarded rows no longer
            // trigger blank-row checks on this view model.
            foreach (var row in Rows)
            {
                row.PropertyChanged -= Row_PropertyChanged;
            }

            Rows.Clear();
            foreach (var entry in entries)
            {
                AddRow(entry);
            }

            // InitializeRows is called instead of EnsureTrailingBlankRow, so a blank row is
            // appended even when the last loaded entry is itself blank.
            InitializeRows();
        }
        finally
        {
            _isApplyingLoadedRows = false;
        }
    }

    private void InitializeRows()
    {
        AddRow(MappingEntry.Empty);
    }

    private void AddRow(MappingEntry entry)
    {
        var row = new MappingFileRowViewModel(entry, _adcosCodes, _baseUnitCodes);
        row.PropertyChanged += Row_PropertyChanged;
        Rows.Add(row);
    }

    /// <summary>
    /// Any property change on any row, not only on the last one, leads to the trailing-row check.
    /// </summary>
    private void Row_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_isApplyingLoadedRows)
        {
            return;
        }

        EnsureTrailingBlankRow();
    }

    private void EnsureTrailingBlankRow()
    {
        // Typing into the only blank row makes IsBlank false, so a new blank row is appended and
        // the count goes from 1 to 2. Rows cleared back to blank are not removed.
        if (Rows.Count == 0 || !Rows[^1].IsBlank)
        {
            InitializeRows();
        }
    }
}
