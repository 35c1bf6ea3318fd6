/*
 * View model behind a plot style table manager: it lists the tables an IPlotStyleStore reports,
 * filters them by search text, tracks one selection and one current table, and runs create, edit,
 * copy, rename, delete, import and export actions through injected dialog and file callbacks.
 * Reload rebuilds the full list from the store, and Refresh copies the matching part into the
 * bound Tables collection and picks a selection. Every change of selection re-evaluates the
 * commands that need one. Most actions end by calling Reload with the affected name so that item
 * is selected, then overwrite the status text that Reload wrote.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using PlatformLaunchers;
using GalriNor.App.Helpers;
using TiePoints;
using Workflows;

namespace GalriNor.App.ViewModels;

public sealed class PlotStyleManagerViewModel : ViewModelBase
{
    private readonly IPlotStyleStore _store;
    private readonly Func<string, Task<string?>> _showWizardAsync;
    private readonly Func<string?, Task<string?>> _showEditorAsync;
    private readonly Func<string, string, Task<string?>> _showNameDialogAsync;
    private readonly Func<string, string, Task<bool>> _confirmAsync;
    private readonly Func<Task<string?>> _pickImportFileAsync;
    private readonly Func<PlotStyleTableFileViewModel, Task<string?>> _exportTableAsync;
    private readonly Func<string, Task<bool>> _openFolderAsync;
    private readonly Func<string, string, Task> _showMessageAsync;
    private readonly Action<string>? _setCurrentTable;
    /// <summary>
    /// When true, DeleteAsync refuses read-only tables with a message. When false, it only changes
    /// the confirmation wording for them.
    /// </summary>
    private readonly bool _confirmSystemTableDelete;
    /// <summary>
    /// Unfiltered list from the last Reload. Tables holds the subset matching SearchText, using the
    /// same item instances.
    /// </summary>
    private readonly List<PlotStyleTableFileViewModel> _allTables = new();
    private string _currentTableName;
    private string _searchText = string.Empty;
    private PlotStyleTableFileViewModel? _selectedTable;
    private string _statusText = string.Empty;

    public PlotStyleManagerViewModel(
        IPlotStyleStore store,
        string currentTableName,
        Func<string?, Task<string?>> showWizardAsync,
        Func<string?, Task<string?>> showEditorAsync,
        Func<string, string, Task<string?>> showNameDialogAsync,
        Func<string, string, Task<bool>> confirmAsync,
        Func<Task<string?>> pickImportFileAsync,
        Func<PlotStyleTableFileViewModel, Task<string?>> exportTableAsync,
        Func<string, Task<bool>> openFolderAsync,
        Func<string, string, Task> showMessageAsync,
        Action<string>? setCurrentTable = null,
        bool confirmSystemTableDelete = false)
    {
        _store = store;
        _currentTableName = currentTableName;
        _showWizardAsync = showWizardAsync;
        _showEditorAsync = showEditorAsync;
        _showNameDialogAsync = showNameDialogAsync;
        _confirmAsync = confirmAsync;
        _pickImportFileAsync = pickImportFileAsync;
        _exportTableAsync = exportTableAsync;
        _openFolderAsync = openFolderAsync;
        _showMessageAsync = showMessageAsync;
        _setCurrentTable = setCurrentTable;
        _confirmSystemTableDelete = confirmSystemTableDelete;
        // Commands are created before Reload runs, because Reload sets SelectedTable, and that
        // setter refreshes these commands' CanExecute state.
        NewCommand = new AsyncRelayCommand(_ => NewAsync());
        EditCommand = new AsyncRelayCommand(_ => EditAsync(), _ => HasSelection);
        DuplicateCommand = new AsyncRelayCommand(_ => DuplicateAsync(), _ => HasSelection);
        RenameCommand = new AsyncRelayCommand(_ => RenameAsync(), _ => HasSelection);
        DeleteCommand = new AsyncRelayCommand(_ => DeleteAsync(), _ => HasSelection);
        ImportCommand = new AsyncRelayCommand(_ => ImportAsync());
        ExportCommand = new AsyncRelayCommand(_ => ExportAsync(), _ => HasSelection);
        SetCurrentCommand = new RelayCommand(_ => SetCurrent(), _ => HasSelection);
        OpenFolderCommand = new AsyncRelayCommand(_ => OpenFolderAsync());
        // Hands the current table name to whoever listens for RequestClose. Nothing is raised if
        // there is no subscriber.
        CloseCommand = new RelayCommand(_ => RequestClose?.Invoke(CurrentTableName));
        Reload();
    }

    public event Action<string>? RequestClose;

    public ObservableCollection<PlotStyleTableFileViewModel> Tables { get; } = new();

    public ICommand NewCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand DuplicateCommand { get; }
    public ICommand RenameCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand ImportCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand SetCurrentCommand { get; }
    public ICommand OpenFolderCommand { get; }
    public ICommand CloseCommand { get; }

    public string FolderPath => _store.PlotStylesFolder;

    public string CurrentTableName
    {
        get => _currentTableName;
        private set
        {
            // Only when SetProperty reports a change, IsCurrent is recomputed for every loaded
            // table, hidden ones included, so the marker stays right after the search filter
            // changes.
            if (SetProperty(ref _currentTableName, value))
            {
                OnPropertyChanged(nameof(CurrentTableText));
                foreach (var table in _allTables)
                    table.IsCurrent = table.Name.Equals(_currentTableName, StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    /// <summary>
    /// A blank current name shows the built-in fallback label instead of a table name.
    /// </summary>
    public string CurrentTableText => string.IsNullOrWhiteSpace(CurrentTableName)
        ? "Текущая таблица: #Прочие (встроенная)"
        : $"Текущая таблица: #{CurrentTableName}";

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Refresh(true) keeps the previous selection if it still passes the new filter.
            // Otherwise it falls back to the current table or the first visible one.
            if (SetProperty(ref _searchText, value))
                Refresh(useSelected: true);
        }
    }

    public PlotStyleTableFileViewModel? SelectedTable
    {
        get => _selectedTable;
        set
        {
            if (SetProperty(ref _selectedTable, value))
            {
                OnPropertyChanged(nameof(HasSelection));
                // The six commands that require a selection are re-queried, so the UI enables or
                // disables them as the selection appears or clears.
                RefreshCommands();
            }
        }
    }

    public bool HasSelection => SelectedTable is not null;
    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }

    private async Task NewAsync()
    {
        // The selected name, or null with no selection, is passed to the wizard. A blank result
        // counts as a cancel.
        var path = await _showWizardAsync(SelectedTable?.Name);
        if (string.IsNullOrWhiteSpace(path))
        {
            StatusText = "Создание таблицы отменено";
            return;
        }

        // The wizard's returned value is used both as the name to select and as the new current
        // table name.
        Reload(path);
        SetCurrentTable(path);
        StatusText = $"Создана и выбрана таблица: {path}";
    }

    private async Task EditAsync()
    {
        if (SelectedTable is null)
            return;

        var name = SelectedTable.Name;
        var savedPath = await _showEditorAsync(name);
        // With a null result the edited table's old name stays selected. Only a non-blank result
        // also makes it current and sets the status.
        Reload(savedPath ?? name);
        if (!string.IsNullOrWhiteSpace(savedPath))
        {
            SetCurrentTable(savedPath);
            StatusText = $"Таблица сохранена: {savedPath}";
        }
    }

    private async Task DuplicateAsync()
    {
        if (SelectedTable is null)
            return;

        var sourceName = SelectedTable.Name;
        // Proposes a name such as "A3.ctb" → "A3-копия". The user may change it, and a blank
        // answer aborts.
        var suggestedName = CreateDuplicateName(sourceName);
        var newName = await _showNameDialogAsync("Копия таблицы", suggestedName);
        if (string.IsNullOrWhiteSpace(newName))
            return;

        await RunFileActionAsync("Копирование таблицы не выполнено", () =>
        {
            // The store call runs inside RunFileActionAsync, so its exception is shown under the
            // given title. The path it returns is then selected.
            var path = _store.ResolveStylePath(sourceName, newName);
            Reload(path);
            StatusText = $"Скопировано: {sourceName} -> {path}";
        });
    }

    private async Task RenameAsync()
    {
        if (SelectedTable is null)
            return;

        var oldName = SelectedTable.Name;
        var newName = await _showNameDialogAsync("Переименовать таблицу", oldName);
        if (string.IsNullOrWhiteSpace(newName))
            return;

        await RunFileActionAsync("Переименование таблицы не выполнено", () =>
        {
            var path = _store.ResolveAlias(oldName, newName);
            Reload(path);
            // The current-table marker follows the rename only when the renamed table was the
            // current one. Otherwise the current table is left unchanged.
            if (oldName.Equals(CurrentTableName, StringComparison.OrdinalIgnoreCase))
            {
                SetCurrentTable(path);
            }
            StatusText = $"Переименовано: {oldName} -> {path}";
        });
    }

    private async Task DeleteAsync()
    {
        if (SelectedTable is null)
            return;

        var name = SelectedTable.Name;
        // With the flag set, read-only tables stop here with an information message and no
        // confirmation is asked.
        if (_confirmSystemTableDelete && _store.IsReadOnlyStyle(name))
        {
            await _showMessageAsync(
                "Удалить таблицу?",
                name + " — служебная таблица, её удаление недоступно.");
            return;
        }

        var message = _store.IsReadOnlyStyle(name)
            ? name + " — служебная таблица. Удалить её?"
            : "Удалить таблицу «" + name + "»?";
        var confirm = await _confirmAsync("Удалить таблицу?", message);
        if (!confirm)
            return;

        await RunFileActionAsync("Удаление таблицы не выполнено", () =>
        {
            _store.DeleteStyle(name);
            // Deleting the current table resets it to the fixed fallback name. The callback is
            // notified directly, which matches what SetCurrentTable does.
            if (name.Equals(CurrentTableName, StringComparison.OrdinalIgnoreCase))
            {
                CurrentTableName = "Прочие";
                _setCurrentTable?.Invoke(CurrentTableName);
            }

            // Reload selects the current table, which is the fallback after deleting the current
            // one.
            Reload(CurrentTableName);
            StatusText = $"Перемещено в дубли: {name}";
        });
    }

    private async Task ImportAsync()
    {
        var sourcePath = await _pickImportFileAsync();
        if (string.IsNullOrWhiteSpace(sourcePath))
            return;

        // The import name comes from the source file's base name, passed through the store's
        // normalizer with a fixed fallback.
        var importName = PlotStyleStore.NormalizeStyleFileName(Path.GetFileNameWithoutExtension(sourcePath), "ИМПОРТ");
        var overwrite = false;
        if (_store.StyleExists(importName))
        {
            // Declining the overwrite does not cancel. It asks for another name, suggesting a
            // "-копия" variant. A blank answer cancels the import.
            overwrite = await _confirmAsync("Таблица уже существует", importName + ": заменить таблицу импортированным файлом?");
            if (!overwrite)
            {
                var typedName = await _showNameDialogAsync("Таблица уже существует", CreateDuplicateName(importName));
                if (string.IsNullOrWhiteSpace(typedName))
                    return;

                // The typed name is used as entered and is later passed with overwrite false. It
                // is not checked for existence again.
                importName = typedName;
            }
        }

        // These locals fix the name and overwrite flag that the deferred file action will use.
        var importNameResolved = importName;
        var overwriteResolved = overwrite;
        await RunFileActionAsync("Импорт таблицы не выполнен", () =>
        {
            var path = _store.ImportStyle(sourcePath, importNameResolved, overwriteResolved);
            Reload(path);
            SetCurrentTable(path);
            StatusText = $"Импортировано: {path}";
        });
    }

    private async Task ExportAsync()
    {
        if (SelectedTable is null)
            return;

        // Exceptions thrown by the export callback are reported as a message, not propagated. A
        // blank result counts as a cancel and leaves the status unchanged.
        try
        {
            var result = await _exportTableAsync(SelectedTable);
            if (string.IsNullOrWhiteSpace(result))
                return;

            StatusText = $"Выгружено: {SelectedTable.Name}";
        }
        catch (Exception ex)
        {
            await _showMessageAsync("Выгрузка таблицы не выполнена", ex.Message);
        }
    }

    private void SetCurrent()
    {
        if (SelectedTable is null)
            return;

        var name = SelectedTable.Name;
        SetCurrentTable(name);
        StatusText = $"Сделана рабочей таблица: {name}";
    }

    private async Task OpenFolderAsync()
    {
        var result = await _openFolderAsync(FolderPath);
        // The folder path itself is shown as the message text when the launcher reports failure.
        if (!result)
            await _showMessageAsync("Не удалось открыть папку таблиц", FolderPath);
    }

    private void Reload(string? selectedName = null)
    {
        // Selection preference goes in this order: the explicit name, then the existing selection,
        // then the current table.
        var preferredSelectedName = selectedName ?? SelectedTable?.Name ?? CurrentTableName;
        _allTables.Clear();

        foreach (var table in _store.ListStyles())
        {
            // IsCurrent is computed case-insensitively against CurrentTableName at load time. The
            // setter of CurrentTableName keeps it in step afterwards.
            _allTables.Add(new PlotStyleTableFileViewModel(table)
            {
                IsCurrent = table.Name.Equals(CurrentTableName, StringComparison.OrdinalIgnoreCase)
            });
        }

        Refresh(preferredSelectedName, useSelected: false);
        // Callers that set StatusText after Reload replace this count message with their own.
        StatusText = $"{_allTables.Count} — таблиц найдено";
    }

    private void Refresh(bool useSelected)
    {
        // When useSelected is false, no preferred name is passed, so selection falls to the
        // current table or the first item.
        Refresh(useSelected ? SelectedTable?.Name : null, useSelected);
    }

    private void Refresh(string? preferredSelectedName, bool useSelected)
    {
        Tables.Clear();

        IEnumerable<PlotStyleTableFileViewModel> filtered = _allTables;
        if (!string.IsNullOrWhiteSpace(SearchText))
            filtered = filtered.Where(item => item.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase));

        foreach (var table in filtered)
            Tables.Add(table);

        // Selection fallback chain: first a case-insensitive match of the preferred name among the
        // filtered items, then the prior selection if still visible and useSelected is set, then
        // the item marked current, then the first item. With an empty filtered list the result is
        // null, and HasSelection becomes false.
        var selected = Tables.FirstOrDefault(item => preferredSelectedName is not null
            && item.Name.Equals(preferredSelectedName, StringComparison.OrdinalIgnoreCase));

        if (selected is null && useSelected && SelectedTable is not null && Tables.Contains(SelectedTable))
            selected = SelectedTable;

        selected ??= Tables.FirstOrDefault(item => item.IsCurrent) ?? Tables.FirstOrDefault();
        SelectedTable = selected;
    }

    /// <summary>
    /// The action runs synchronously. Any exception is reported as a message titled errorTitle and
    /// is not rethrown, so steps already done inside the action, such as a store change, stay in
    /// effect.
    /// </summary>
    private async Task RunFileActionAsync(string errorTitle, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            await _showMessageAsync(errorTitle, ex.Message);
        }
    }

    /// <summary>
    /// Updates the local marker first and then the optional external callback, so both agree on the
    /// same name.
    /// </summary>
    private void SetCurrentTable(string tableName)
    {
        CurrentTableName = tableName;
        _setCurrentTable?.Invoke(tableName);
    }

    private void RefreshCommands()
    {
        (EditCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (DuplicateCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (RenameCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (DeleteCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (ExportCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (SetCurrentCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    private static string CreateDuplicateName(string sourceName)
    {
        var baseName = Path.GetFileNameWithoutExtension(sourceName);
        // The extension is stripped first, so "monochrome.stb" becomes "monochrome-копия". A blank
        // base name gives the fixed "#НОВАЯ-копия".
        return string.IsNullOrWhiteSpace(baseName) ? "#НОВАЯ-копия" : $"{baseName}-копия";
    }
}
