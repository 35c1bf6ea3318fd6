/*
 * Backs a parcel table dialog that lists one editable row per parcel found in a CAD drawing, with
 * search, claimant find and replace, area summing, CSV export, saving and zoom to a parcel. Rows
 * are built by ParcelSurveyService from the drawing and its optional sidecar data, and
 * FilteredRows is always rebuilt from Rows rather than edited directly. Each row's change events
 * feed HasUnsavedEdits, which decides whether closing must first ask to save. Host actions such as
 * showing messages, logging, zooming and redrawing arrive as delegates, so this class never
 * touches UI controls itself.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CadImport;
using LicenseGuard;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Helpers;
using GalriNor.App.Models;
using GalriNor.App.Services.Parcel;

namespace GalriNor.App.ViewModels;

public sealed class ParcelDatabaseDialogViewModel : ViewModelBase
{
    private readonly ParcelSurveyService service = new();
    private readonly CadDrawing document;
    private readonly CadNodSidecarData? nodData;
    /// <summary>
    /// Shows a result to the user as a title and message pair; every command reports success and
    /// failure through it.
    /// </summary>
    private readonly Func<string, string, Task> savePanelResultAsync;
    private readonly Func<string, string, Task<string?>> exportCsvAsync;
    private readonly Action<string> writeLog;
    /// <summary>
    /// Returns false when the host could not zoom to the given bounds, which ZoomSelectedAsync
    /// reports as a warning.
    /// </summary>
    private readonly Func<SKRect, bool> zoomToBounds;
    private readonly Action refreshCanvas;
    /// <summary>
    /// Asked only when closing with unsaved edits; its answer picks save, stay open or close
    /// without saving.
    /// </summary>
    private readonly Func<Task<SaveChangesChoice>> confirmCloseAsync;
    private bool enableSearch;
    private bool zoomToParcel;
    private bool hasUnsavedEdits;
    private ParcelDatabaseRowViewModel? selectedRow;
    private Action<bool>? closeRequested;
    private readonly ObservableCollection<ParcelDatabaseRowViewModel> rows;
    private readonly ObservableCollection<ParcelDatabaseRowViewModel> filteredRows;
    private readonly IReadOnlyList<string> searchFieldOptions;
    private string searchText = string.Empty;
    private string selectedSearchField = ParcelKeys.Claimant;
    private string oldClaimant = string.Empty;
    private string newClaimant = string.Empty;

    /// <summary>
    /// Minimal form with no sidecar data: export, logging, zoom and redraw do nothing, and the
    /// close prompt always answers Cancel, so closing with unsaved edits leaves the dialog open.
    /// </summary>
    public ParcelDatabaseDialogViewModel(
        CadDrawing document,
        Func<string, string, Task> savePanelResultAsync)
        : this(
            document,
            null,
            savePanelResultAsync,
            static (_, _) => Task.FromResult<string?>(null),
            static _ => { },
            static _ => false,
            static () => { },
            static () => Task.FromResult(SaveChangesChoice.Cancel))
    {
    }

    public ParcelDatabaseDialogViewModel(
        CadDrawing document,
        CadNodSidecarData? nodData,
        Func<string, string, Task> savePanelResultAsync,
        Func<string, string, Task<string?>> exportCsvAsync,
        Action<string> writeLog,
        Func<SKRect, bool> zoomToBounds,
        Action refreshCanvas,
        Func<Task<SaveChangesChoice>>? confirmCloseAsync = null)
    {
        this.document = document;
        this.nodData = nodData;
        this.savePanelResultAsync = savePanelResultAsync;
        this.exportCsvAsync = exportCsvAsync;
        this.writeLog = writeLog;
        this.zoomToBounds = zoomToBounds;
        this.refreshCanvas = refreshCanvas;
        // A missing prompt also falls back to Cancel, keeping the dialog open rather than dropping
        // edits silently.
        this.confirmCloseAsync = confirmCloseAsync ?? (() => Task.FromResult(SaveChangesChoice.Cancel));

        rows = [];
        filteredRows = [];
        searchFieldOptions = new ReadOnlyCollection<string>(ParcelSurveyService.SearchableFieldNames);

        SumAreaCommand = new AsyncRelayCommand(_ => SumAreaAsync());
        ExportCommand = new AsyncRelayCommand(_ => ExportAsync());
        SaveCommand = new AsyncRelayCommand(_ => SaveCommandAsync(showMessage: true));
        ReplaceClaimantCommand = new AsyncRelayCommand(_ => ReplaceClaimantAsync());
        ZoomSelectedCommand = new AsyncRelayCommand(_ => ZoomSelectedAsync(warnIfMissing: true));
        CloseCommand = new AsyncRelayCommand(_ => TryCloseAsync());

        // Rows must be loaded before the filter runs, because FilteredRows is derived from Rows.
        LoadRows();
        RefreshFilteredRows();
    }

    public event Action<bool>? RequestClose
    {
        add => closeRequested += value;
        remove => closeRequested -= value;
    }

    public ObservableCollection<ParcelDatabaseRowViewModel> Rows => rows;

    public ObservableCollection<ParcelDatabaseRowViewModel> FilteredRows => filteredRows;

    public IReadOnlyList<string> SearchFieldOptions => searchFieldOptions;

    public ICommand SumAreaCommand { get; }

    public ICommand ExportCommand { get; }

    public ICommand SaveCommand { get; }

    public ICommand ReplaceClaimantCommand { get; }

    public ICommand ZoomSelectedCommand { get; }

    public ICommand CloseCommand { get; }

    public bool EnableSearch
    {
        get => enableSearch;
        set
        {
            if (SetProperty(ref enableSearch, value))
            {
                OnPropertyChanged(nameof(IsSearchInputEnabled));
                // Turning search off clears the text, and that setter refreshes the filter;
                // turning it on refreshes directly, since the text may already hold a term.
                if (!value)
                {
                    SearchText = string.Empty;
                }
                else
                {
                    RefreshFilteredRows();
                }
            }
        }
    }

    public bool IsSearchInputEnabled => EnableSearch;

    public bool ZoomToParcel
    {
        get => zoomToParcel;
        set => SetProperty(ref zoomToParcel, value);
    }

    public bool HasUnsavedEdits
    {
        get => hasUnsavedEdits;
        private set => SetProperty(ref hasUnsavedEdits, value);
    }

    public string SearchText
    {
        get => searchText;
        set
        {
            // Null is stored as empty so the filter's Contains calls never see null.
            if (SetProperty(ref searchText, value ?? string.Empty))
            {
                RefreshFilteredRows();
            }
        }
    }

    public string SelectedSearchField
    {
        get => selectedSearchField;
        set
        {
            if (SetProperty(
                    ref selectedSearchField,
                    string.IsNullOrWhiteSpace(value) ? ParcelKeys.Claimant : value))
            {
                RefreshFilteredRows();
            }
        }
    }

    public string OldClaimant
    {
        get => oldClaimant;
        set => SetProperty(ref oldClaimant, value ?? string.Empty);
    }

    public string NewClaimant
    {
        get => newClaimant;
        set => SetProperty(ref newClaimant, value ?? string.Empty);
    }

    public ParcelDatabaseRowViewModel? SelectedRow
    {
        get => selectedRow;
        set
        {
            if (SetProperty(ref selectedRow, value))
            {
                // Selecting a row highlights its parcel entities on the canvas even when zooming
                // is off.
                SelectEntitiesForRow(value);
                if (ZoomToParcel && value != null)
                {
                    // Not awaited, so the setter returns at once while the zoom and any warning
                    // finish later.
                    _ = ZoomSelectedAsync(warnIfMissing: true);
                }
            }
        }
    }

    public void Reload()
    {
        // Builds new row view models from the drawing, so edits held only in the previous rows are
        // gone and the unsaved flag is reset to match.
        LoadRows();
        RefreshFilteredRows();
        HasUnsavedEdits = false;
    }

    private void LoadRows()
    {
        // Handlers are detached before clearing so the dropped rows can no longer change
        // HasUnsavedEdits.
        foreach (var row in Rows)
        {
            row.PropertyChanged -= OnRowPropertyChanged;
        }

        Rows.Clear();

        var parcels = service.BuildParcelRows(document, nodData);
        foreach (var parcel in parcels)
        {
            var vm = ParcelDatabaseRowViewModel.FromExtracted(parcel);
            vm.PropertyChanged += OnRowPropertyChanged;
            Rows.Add(vm);
        }
    }

    private void RefreshFilteredRows()
    {
        FilteredRows.Clear();

        IEnumerable<ParcelDatabaseRowViewModel> query = Rows;
        // Whitespace-only text counts as no search, so every row is shown.
        if (EnableSearch && !string.IsNullOrWhiteSpace(SearchText))
        {
            // Matching is a case-insensitive substring test on one column; any field name other
            // than the three listed searches ParcelNo, so searching for "12" there keeps parcel
            // numbers like "112" and "A12".
            query = SelectedSearchField switch
            {
                ParcelKeys.Claimant => query.Where(r => r.Claimant.Contains(SearchText, StringComparison.OrdinalIgnoreCase)),
                ParcelKeys.Area => query.Where(r => r.Area.Contains(SearchText, StringComparison.OrdinalIgnoreCase)),
                ParcelKeys.Layer => query.Where(r => r.Layer.Contains(SearchText, StringComparison.OrdinalIgnoreCase)),
                _ => query.Where(r => r.ParcelNo.Contains(SearchText, StringComparison.OrdinalIgnoreCase))
            };
        }

        foreach (var row in query)
        {
            FilteredRows.Add(row);
        }
    }

    private void OnRowPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ParcelDatabaseRowViewModel.Claimant) or nameof(ParcelDatabaseRowViewModel.Area))
        {
            // Only claimant and area edits are tracked, and the flag is recomputed over all rows,
            // so it turns false only when no row reports IsDirty.
            HasUnsavedEdits = Rows.Any(r => r.IsDirty);
        }
    }

    private async Task TryCloseAsync()
    {
        // With nothing unsaved the dialog closes without prompting.
        if (!HasUnsavedEdits)
        {
            closeRequested?.Invoke(false);
            return;
        }

        var choice = await confirmCloseAsync();
        if (choice == SaveChangesChoice.Yes)
        {
            // A successful save closes the dialog; a failed save shows the reason and keeps it
            // open so the edits are not lost.
            var result = SaveChangesCore(saveAs: true);
            writeLog(result.Message);
            if (result.Succeeded)
            {
                closeRequested?.Invoke(false);
                return;
            }

            await savePanelResultAsync("Save Changes", result.Message);
            return;
        }

        if (choice == SaveChangesChoice.Cancel)
        {
            return;
        }

        // Any choice other than Yes or Cancel closes without saving.
        closeRequested?.Invoke(false);
    }

    private async Task ExportAsync()
    {
        var suggestedFileName = "Parcel_Database.csv";
        try
        {
            // Exports every loaded row, not just the rows passing the current search.
            var csv = ParcelSurveyService.GetRecords(Rows.Select(r => r.ToModel()));
            var saved = await exportCsvAsync(suggestedFileName, csv);

            // A null or blank path from the host means the user dismissed the file dialog, so it
            // is logged as cancelled rather than as an error.
            if (string.IsNullOrWhiteSpace(saved))
            {
                writeLog("Export cancelled.");
                return;
            }

            writeLog($"Exported parcel database row(s) to {saved}");
            await savePanelResultAsync("Export", "Exported parcel row(s).");
        }
        catch (Exception ex)
        {
            var failure = "Export failed: " + ex.Message;
            writeLog(failure);
            await savePanelResultAsync("Export Failed", failure);
        }
    }

    private async Task SaveCommandAsync(bool showMessage)
    {
        var result = SaveChangesCore(saveAs: true);
        writeLog(result.Message);

        if (showMessage)
        {
            await savePanelResultAsync(result.Succeeded ? "Save" : "Save Failed", result.Message);
        }
    }

    private async Task ReplaceClaimantAsync()
    {
        // Both values are trimmed, so "  Smith " and "Smith" are treated alike.
        var findValue = OldClaimant.Trim();
        var replaceValue = NewClaimant.Trim();

        if (string.IsNullOrWhiteSpace(findValue) || string.IsNullOrWhiteSpace(replaceValue))
        {
            await savePanelResultAsync("Find/Replace", "Enter both parcelLabel='' and parcelLabel='' to continue.");
            return;
        }

        // Replacing a name with itself, ignoring case, changes nothing, so no rows are touched and
        // nothing is saved.
        if (string.Equals(findValue, replaceValue, StringComparison.OrdinalIgnoreCase))
        {
            await savePanelResultAsync("Find/Replace", "Matching shared parcel text was left unchanged.");
            return;
        }

        // Matches the whole claimant across all rows, ignoring case but not the search filter:
        // with "smith", a row holding "Smith" matches but "Smithson" does not.
        var matches = Rows.Where(r => string.Equals(r.Claimant, findValue, StringComparison.OrdinalIgnoreCase)).ToList();
        if (matches.Count == 0)
        {
            await savePanelResultAsync("No Match", $"No drawn parcels were found with parcelLabel =9' '{findValue}'.");
            return;
        }

        foreach (var row in matches)
        {
            row.Claimant = replaceValue;
        }

        // Changes are saved at once; if the save fails, the rows keep the new claimant and stay
        // marked unsaved.
        var saveResult = SaveChangesCore(saveAs: true);
        if (!saveResult.Succeeded)
        {
            await savePanelResultAsync("Can Not Save", saveResult.Message);
            return;
        }

        // Refreshed because a claimant search may now include or exclude the edited rows.
        RefreshFilteredRows();

        var message = $"Updated parcelLabel on {matches.Count} linked shape(s). Standalone saved the selected CAD file.";
        writeLog(message);
        await savePanelResultAsync("Find/Replace", message);
    }

    private async Task SumAreaAsync()
    {
        // A selected row takes priority; otherwise every row passing the current filter is summed.
        var targetRows = SelectedRow == null
            ? FilteredRows.ToArray()
            : [SelectedRow];

        if (targetRows.Length == 0)
        {
            await savePanelResultAsync("Sum Area", "No parcel rows were available. Load a CAD file with parcels first.");
            return;
        }

        // The JSON produced for the chosen rows is both logged and shown as the result.
        var result = ParcelSurveyService.ToJsonArray(targetRows.Select(r => r.ToModel()));
        writeLog(result);
        await savePanelResultAsync("Sum Area", result);
    }

    private async Task ZoomSelectedAsync(bool warnIfMissing)
    {
        if (SelectedRow == null)
        {
            return;
        }

        // Null means the row's parcel could not be matched to entities in the drawing.
        var selection = service.BuildPolylineGroup(document, SelectedRow.ToModel());
        if (selection == null)
        {
            if (warnIfMissing)
            {
                await savePanelResultAsync("Can Not Zoom", "Standalone could not resolve the selected parcel entities.");
            }

            return;
        }

        SelectEntities(selection.Entities);

        // Entities are selected even when zooming fails; the warning is shown only when requested.
        if (!zoomToBounds(selection.Bounds) && warnIfMissing)
        {
            await savePanelResultAsync("Can Not Zoom", "Standalone could not compute bounds for the selected parcel.");
        }
    }

    private ParcelDatabaseSaveResult SaveChangesCore(bool saveAs)
    {
        // On failure nothing is committed, so the rows stay dirty and the user can retry.
        var result = service.SaveParcels(document, nodData, Rows.Select(r => r.ToModel()), saveAs);
        if (!result.Succeeded)
        {
            return result;
        }

        foreach (var row in Rows)
        {
            // Committing resets each row's dirty state, which lets HasUnsavedEdits be cleared
            // below.
            row.CommitEdits();
        }

        HasUnsavedEdits = false;
        // Redraws so the canvas shows the values just written to the drawing.
        refreshCanvas();
        return result;
    }

    private void SelectEntitiesForRow(ParcelDatabaseRowViewModel? row)
    {
        if (row == null)
        {
            return;
        }

        var selection = service.BuildPolylineGroup(document, row.ToModel());
        if (selection != null)
        {
            SelectEntities(selection.Entities);
        }
    }

    private void SelectEntities(IReadOnlyList<ScEntity> entities)
    {
        // An empty list leaves the current selection and canvas untouched instead of clearing
        // them.
        if (entities.Count > 0)
        {
            document.Selection.SetSelectionRange(document.Entities, entities);
            refreshCanvas();
        }
    }
}
