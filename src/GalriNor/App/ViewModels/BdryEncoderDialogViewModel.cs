/*
 * Keeps an editable table of boundary rows and a tie point. After most edits it asks
 * `BoundaryEncoderService` for area, closure errors, preview segments and status, then writes the
 * service's row values back into the table. A single `_isSynchronizing` flag is raised while the
 * code itself writes rows or tie-point fields. While it is set, `RecalculateFromRows`,
 * `SyncStartPointFromTiePoint` and `Row_DataChanged` return early, so batch loads and write-backs
 * do not re-enter. Row 0 and the tie point mirror each other. Each command closes the dialog with
 * its action and a request built from the current state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using Alignment;
using Core;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services;

namespace GalriNor.App.ViewModels;

/// <summary>
/// ViewModel for the boundary encoder dialog.
/// </summary>
public sealed class BdryEncoderDialogViewModel : ViewModelBase, IOverlayHost
{
    /// <summary>
    /// The table is kept at two rows or more: seeding fills up to this count, and trimming never
    /// goes below it.
    /// </summary>
    private const int DefaultSeedStationCount = 2;

    private readonly BoundaryEncoderService _calculator;
    /// <summary>
    /// Re-entrancy guard shared by the setters, the row callback and the recalculation. It is a
    /// plain flag, not a counter, so each method that raises it clears it on exit.
    /// </summary>
    private bool _isSynchronizing;
    private bool _drawTieLine;
    private bool _isKeyboardVisible;
    private string _tiePointNorthing = string.Empty;
    private string _tiePointEasting = string.Empty;
    private string _tiePointDescription = string.Empty;
    private bool _useCoordinates = true;
    /// <summary>
    /// These formatted zeros show until the first recalculation replaces them, which happens at the
    /// end of construction.
    /// </summary>
    private string _area = "0.0000";
    private string _errorNorthing = "0.00000";
    private string _errorEasting = "0.00000";
    private string _linearError = "0.00000";
    private string _statusText = string.Empty;
    private IReadOnlyList<BdryEncoderPreviewSegment> _previewSegments = Array.Empty<BdryEncoderPreviewSegment>();
    private readonly ObservableCollection<BdryEncoderRow> _rows = new();

    public BdryEncoderDialogViewModel()
        : this(new BoundaryEncoderService())
    {
    }

    /// <summary>
    /// Subscribing to `CollectionChanged` before seeding makes the seed rows pick up the current
    /// mode. Seeding runs under the guard, and the final `RecalculateFromRows` fills the output
    /// fields for the first display.
    /// </summary>
    public BdryEncoderDialogViewModel(BoundaryEncoderService calculator)
    {
        _calculator = calculator;
        Rows.CollectionChanged += Rows_CollectionChanged;
        EnsureStartingRows();

        // Each command raises `RequestClose` with a snapshot of the current state. With no
        // subscriber, invoking a command does nothing.
        SelectTiePointCommand = new RelayCommand(_ => RequestClose?.Invoke(new BdryEncoderDialogResult(
            BdryEncoderDialogAction.SelectTiePoint,
            BuildRequest())));
        DrawParcelCommand = new RelayCommand(_ => RequestClose?.Invoke(new BdryEncoderDialogResult(
            BdryEncoderDialogAction.DrawParcel,
            BuildRequest())));
        FromPolylineCommand = new RelayCommand(_ => RequestClose?.Invoke(new BdryEncoderDialogResult(
            BdryEncoderDialogAction.FromPolyline,
            BuildRequest())));
        CloseCommand = new RelayCommand(_ => RequestClose?.Invoke(new BdryEncoderDialogResult(
            BdryEncoderDialogAction.Close,
            BuildRequest())));
        RecalculateFromRows();
    }

    public event Action<BdryEncoderDialogResult>? RequestClose;

    public ObservableCollection<BdryEncoderRow> Rows => _rows;

    public ICommand SelectTiePointCommand { get; }

    public ICommand DrawParcelCommand { get; }

    public ICommand FromPolylineCommand { get; }

    public ICommand CloseCommand { get; }

    public string TiePointNorthing
    {
        get => _tiePointNorthing;
        set
        {
            // Null becomes empty. Only a real change copies the value into row 0 and recalculates,
            // and both steps are skipped while the guard is raised.
            if (SetProperty(ref _tiePointNorthing, value ?? string.Empty))
            {
                SyncStartPointFromTiePoint();
                RecalculateFromRows();
            }
        }
    }

    public string TiePointEasting
    {
        get => _tiePointEasting;
        set
        {
            if (SetProperty(ref _tiePointEasting, value ?? string.Empty))
            {
                SyncStartPointFromTiePoint();
                RecalculateFromRows();
            }
        }
    }

    public string TiePointDescription
    {
        get => _tiePointDescription;
        set => SetProperty(ref _tiePointDescription, value ?? string.Empty);
    }

    public bool UseCoordinates
    {
        get => _useCoordinates;
        set
        {
            // Switching mode updates every row's read-only cells, and recalculates because the
            // service is told which mode to use.
            if (SetProperty(ref _useCoordinates, value))
            {
                OnPropertyChanged(nameof(UseTechnicalDescriptions));
                ApplyModeToRows();
                RecalculateFromRows();
            }
        }
    }

    /// <summary>
    /// Setting true selects technical descriptions and false selects coordinates. Both go through
    /// `UseCoordinates`, so notification and recalculation happen once.
    /// </summary>
    public bool UseTechnicalDescriptions
    {
        get => !_useCoordinates;
        set
        {
            if (value)
            {
                UseCoordinates = false;
            }
            else if (!value)
            {
                UseCoordinates = true;
            }
        }
    }

    public bool DrawTieLine
    {
        get => _drawTieLine;
        set
        {
            if (SetProperty(ref _drawTieLine, value))
            {
                RecalculateFromRows();
            }
        }
    }

    /// <summary>
    /// The output properties below are written only by `RecalculateFromRows`.
    /// </summary>
    public string Area
    {
        get => _area;
        private set => SetProperty(ref _area, value ?? string.Empty);
    }

    public string ErrorNorthing
    {
        get => _errorNorthing;
        private set => SetProperty(ref _errorNorthing, value ?? string.Empty);
    }

    public string ErrorEasting
    {
        get => _errorEasting;
        private set => SetProperty(ref _errorEasting, value ?? string.Empty);
    }

    public string LinearError
    {
        get => _linearError;
        private set => SetProperty(ref _linearError, value ?? string.Empty);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public IReadOnlyList<BdryEncoderPreviewSegment> PreviewSegments
    {
        get => _previewSegments;
        private set => SetProperty(ref _previewSegments, value);
    }

    public bool IsKeyboardVisible
    {
        get => _isKeyboardVisible;
        private set => SetProperty(ref _isKeyboardVisible, value);
    }

    public void SetVisible(bool visible) => IsKeyboardVisible = visible;

    /// <summary>
    /// The tie-point fields are set under the guard so their setters neither sync nor recalculate.
    /// The sync and recalculation then run once. The status is written last so it replaces the
    /// status returned by the calculation.
    /// </summary>
    public void ApplyTiePoint(BdryEncoderPoint point)
    {
        _isSynchronizing = true;
        TiePointNorthing = BoundaryEncoderService.FormatCoordinate(point.Northing);
        TiePointEasting = BoundaryEncoderService.FormatCoordinate(point.Easting);
        TiePointDescription = point.Description;
        _isSynchronizing = false;
        SyncStartPointFromTiePoint();
        RecalculateFromRows();
        StatusText = "Tie point selected on the map.";
    }

    /// <summary>
    /// Same sequence as `ApplyTiePoint`, but the incoming coordinates are normalised to
    /// invariant-culture text by `FormatInput`.
    /// </summary>
    public void ApplyTiePointSelection(SurveyTiePointSelection selection)
    {
        _isSynchronizing = true;
        TiePointNorthing = FormatInput(selection.Northing);
        TiePointEasting = FormatInput(selection.Easting);
        TiePointDescription = selection.Description;
        _isSynchronizing = false;
        SyncStartPointFromTiePoint();
        RecalculateFromRows();
        StatusText = "Tie point and descriptions prepared from the polyline.";
    }

    /// <summary>
    /// The rows are rebuilt under the guard. Afterwards the mode is reapplied, a trailing row is
    /// added if the last row is complete, and the table is recalculated. An empty import still ends
    /// with the two default seed rows, because `EnsureTrailingRow` reseeds.
    /// </summary>
    public void LoadRows(IReadOnlyList<BdryEncoderRowSnapshot> importedRows)
    {
        _isSynchronizing = true;
        Rows.Clear();
        foreach (var row in importedRows)
        {
            AddRow(row);
        }

        _isSynchronizing = false;
        ApplyModeToRows();
        EnsureTrailingRow();
        RecalculateFromRows();
        StatusText = "Polyline descriptions loaded into the calculator and parcel metadata was prepared.";
    }

    /// <summary>
    /// Finds the cell that follows the given one in the current entry mode, adding rows as needed.
    /// </summary>
    /// <param name="row">The row whose cell emitted the focus-change request.</param>
    /// <param name="tableProperty">
    /// The row property paired with the cell: <see cref="BdryEncoderRow.Northing"/>,
    /// <see cref="BdryEncoderRow.Easting"/>, <see cref="BdryEncoderRow.Ns"/>,
    /// <see cref="BdryEncoderRow.Degrees"/>, <see cref="BdryEncoderRow.Minutes"/>,
    /// <see cref="BdryEncoderRow.Ew"/>, or <see cref="BdryEncoderRow.Distance"/>.
    /// </param>
    /// <returns>
    /// The adjacent focus target, or <see langword="null"/> when focus should remain unchanged.
    /// </returns>
    public BdryEncoderCellFocusTarget? FocusNextCell(BdryEncoderRow? row, string tableProperty)
    {
        // A null row, a row not in the table, or a property that is not a column in the current
        // mode all return null. For example, `Northing` returns null while technical-description
        // mode is on.
        if (row == null)
        {
            return null;
        }

        var rowIndex = Rows.IndexOf(row);
        if (rowIndex < 0)
        {
            return null;
        }

        var columns = UseCoordinates
            ? new[]
            {
                nameof(BdryEncoderRow.Northing),
                nameof(BdryEncoderRow.Easting)
            }
            : new[]
            {
                nameof(BdryEncoderRow.Ns),
                nameof(BdryEncoderRow.Degrees),
                nameof(BdryEncoderRow.Minutes),
                nameof(BdryEncoderRow.Ew),
                nameof(BdryEncoderRow.Distance)
            };

        var columnIndex = Array.IndexOf(columns, tableProperty);
        if (columnIndex < 0)
        {
            return null;
        }

        // Moving past the last column wraps to the first column of the next row. For example, in
        // coordinate mode `Easting` on row index 2 leads to `Northing` on row index 3.
        var targetRowIndex = rowIndex;
        var targetColumnIndex = columnIndex + 1;
        if (targetColumnIndex >= columns.Length)
        {
            targetRowIndex++;
            targetColumnIndex = 0;
        }

        // Appends rows when the target row does not exist yet, so focus can move below the current
        // end of the table.
        MoveRowFocus(targetRowIndex);
        RecalculateFromRows();

        if (targetRowIndex < 0 || targetRowIndex >= Rows.Count)
        {
            return null;
        }

        return new BdryEncoderCellFocusTarget(Rows[targetRowIndex], columns[targetColumnIndex]);
    }

    public BdryEncoderRequest BuildRequest() => new()
    {
        TiePointNorthing = TiePointNorthing,
        TiePointEasting = TiePointEasting,
        TiePointDescription = TiePointDescription,
        UseCoordinates = UseCoordinates,
        DrawTieLine = DrawTieLine,
        Area = Area,
        ErrorNorthing = ErrorNorthing,
        ErrorEasting = ErrorEasting,
        LinearError = LinearError,
        Rows = [.. Rows.Select(row => row.ToSnapshot())]
    };

    /// <summary>
    /// Used at construction. It leaves exactly the two default rows, and the guard stops those
    /// additions from recalculating.
    /// </summary>
    private void EnsureStartingRows()
    {
        _isSynchronizing = true;
        Rows.Clear();
        SeedDefaultRows();
        _isSynchronizing = false;
    }

    /// <summary>
    /// Invariant culture is tried first, so "1234.50" becomes "1234.5". Failing that, the current
    /// culture is tried with thousands separators allowed. Text that parses either way is returned
    /// as invariant text; text that fails both is returned unchanged, and null becomes empty.
    /// </summary>
    private static string FormatInput(string? value)
    {
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var invariant))
        {
            return invariant.ToString(CultureInfo.InvariantCulture);
        }

        if (double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var currentCulture))
        {
            return currentCulture.ToString(CultureInfo.InvariantCulture);
        }

        return value ?? string.Empty;
    }

    /// <summary>
    /// Each added row is hooked to the property handler and put in the dialog's current mode.
    /// Removed rows listed in `OldItems` are unhooked.
    /// </summary>
    private void Rows_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
        {
            foreach (BdryEncoderRow row in e.OldItems)
            {
                row.PropertyChanged -= Row_PropertyChanged;
            }
        }

        if (e.NewItems is not null)
        {
            foreach (BdryEncoderRow row in e.NewItems)
            {
                row.PropertyChanged += Row_PropertyChanged;
                row.IsCoordinateMode = UseCoordinates;
            }
        }
    }

    private void Row_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
    }

    /// <summary>
    /// Each row calls this from its setters whenever a field changes. The guard stops the
    /// write-backs inside `RecalculateFromRows` and `SyncStartPointFromTiePoint` from recursing.
    /// </summary>
    private void Row_DataChanged(BdryEncoderRow row)
    {
        if (_isSynchronizing) return;
        EnsureTrailingRow();
        RecalculateFromRows();
    }

    /// <summary>
    /// Copies the tie point into row 0 under the guard, so the row callbacks do not recalculate.
    /// Callers recalculate afterwards.
    /// </summary>
    private void SyncStartPointFromTiePoint()
    {
        if (_isSynchronizing || Rows.Count == 0)
        {
            return;
        }

        _isSynchronizing = true;
        Rows[0].Northing = TiePointNorthing;
        Rows[0].Easting = TiePointEasting;
        _isSynchronizing = false;
    }

    /// <summary>
    /// First restores the seed rows and drops empty rows at the end. A new row is then appended
    /// only if the last row has a `To` that is not the default last-station placeholder, and holds
    /// complete data for the current mode. With three rows the new row runs from "3" to "4", unless
    /// such a pair already exists.
    /// </summary>
    private void EnsureTrailingRow()
    {
        EnsureSeedRows();
        TrimTrailingEmptyRows();
        if (Rows.Count == 0)
        {
            return;
        }

        var lastRow = Rows[Rows.Count - 1];
        if (!HasToThroughFields(lastRow) || IsPlaceholderToEndpoint(lastRow) || !HasModeData(lastRow))
        {
            return;
        }

        var nextNumber = Math.Max(Rows.Count, 1);
        var from = nextNumber.ToString(CultureInfo.InvariantCulture);
        var to = (nextNumber + 1).ToString(CultureInfo.InvariantCulture);
        if (Rows.Any(row => string.Equals(row.From, from, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(row.To, to, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        AddRow(BoundaryEncoderService.CreateRow(from, to));
    }

    /// <summary>
    /// Snapshots are passed to the service as a list. Each row is reloaded from that list
    /// afterwards, so values the service places in the list appear in the table. `LoadSnapshot`
    /// does not invoke the row callback.
    /// </summary>
    private void RecalculateFromRows()
    {
        if (_isSynchronizing)
        {
            return;
        }

        _isSynchronizing = true;
        var rows = Rows.Select(row => row.ToSnapshot()).ToList();
        var result = _calculator.Calculate(rows, TiePointNorthing, TiePointEasting, UseCoordinates, DrawTieLine);

        for (var i = 0; i < rows.Count && i < Rows.Count; i++)
        {
            Rows[i].LoadSnapshot(rows[i]);
        }

        // Row 0 is written through its setters, while the guard mutes the callback. The tie-point
        // backing fields are assigned directly, so their setters do not sync or recalculate again;
        // change notifications are raised by hand instead.
        if (Rows.Count > 0)
        {
            Rows[0].Northing = rows.Count > 0 ? rows[0].Northing : TiePointNorthing;
            Rows[0].Easting = rows.Count > 0 ? rows[0].Easting : TiePointEasting;
            _tiePointNorthing = Rows[0].Northing;
            _tiePointEasting = Rows[0].Easting;
            OnPropertyChanged(nameof(TiePointNorthing));
            OnPropertyChanged(nameof(TiePointEasting));
        }

        // Area uses the precise format and the three closure errors use the distance format.
        Area = BoundaryEncoderService.FormatPreciseValue(result.Area);
        ErrorNorthing = BoundaryEncoderService.FormatDistance(result.ErrorNorthing);
        ErrorEasting = BoundaryEncoderService.FormatDistance(result.ErrorEasting);
        LinearError = BoundaryEncoderService.FormatDistance(result.LinearError);
        PreviewSegments = result.PreviewSegments;
        StatusText = result.Status;
        _isSynchronizing = false;
    }

    private void ApplyModeToRows()
    {
        foreach (var row in Rows)
        {
            row.IsCoordinateMode = UseCoordinates;
        }
    }

    /// <summary>
    /// The mode is set before the snapshot is loaded and the row is added. `Rows.Add` then raises
    /// `CollectionChanged`, which hooks the row.
    /// </summary>
    private void AddRow(BdryEncoderRowSnapshot snapshot)
    {
        var row = new BdryEncoderRow(Row_DataChanged)
        {
            IsCoordinateMode = UseCoordinates
        };
        row.LoadSnapshot(snapshot);
        Rows.Add(row);
    }

    /// <summary>
    /// Ensures the parcel stack has at least <see cref="DefaultSeedStationCount"/>
    /// entries for initial calculator display. Does not append a new "to" endpoint.
    /// </summary>
    private void EnsureSeedRows()
    {
        // An empty table gets the first-to-last row, then the last-to-second row. A table holding
        // one row gets only the last-to-second row.
        while (Rows.Count < DefaultSeedStationCount)
        {
            if (Rows.Count == 0)
            {
                AddRow(BoundaryEncoderService.CreateRow(BdryEncoderMetesAndBoundsParser.DefaultFirstStationName, BdryEncoderMetesAndBoundsParser.DefaultLastStationName));
            }
            else
            {
                AddRow(BoundaryEncoderService.CreateRow(BdryEncoderMetesAndBoundsParser.DefaultLastStationName, BdryEncoderMetesAndBoundsParser.DefaultSecondStationName));
            }
        }
    }

    /// <summary>
    /// Adds both default rows unconditionally, so it is only used right after `Rows.Clear()`.
    /// </summary>
    private void SeedDefaultRows()
    {
        AddRow(BoundaryEncoderService.CreateRow(BdryEncoderMetesAndBoundsParser.DefaultFirstStationName, BdryEncoderMetesAndBoundsParser.DefaultLastStationName));
        AddRow(BoundaryEncoderService.CreateRow(BdryEncoderMetesAndBoundsParser.DefaultLastStationName, BdryEncoderMetesAndBoundsParser.DefaultSecondStationName));
    }

    /// <summary>
    /// `HasAnyData` ignores `From` and `To`, so a row holding only station names counts as empty
    /// and is removed. The two seed rows are never removed here.
    /// </summary>
    private void TrimTrailingEmptyRows()
    {
        while (Rows.Count > DefaultSeedStationCount && !Rows[Rows.Count - 1].HasAnyData)
        {
            Rows.RemoveAt(Rows.Count - 1);
        }
    }

    /// <summary>
    /// Ensures rows exist up to the given index, numbering each added row after the current count.
    /// </summary>
    private void MoveRowFocus(int rowIndex)
    {
        // With two rows and a target index of 2, the loop adds one row running from "2" to "3".
        EnsureSeedRows();
        while (rowIndex >= Rows.Count)
        {
            var nextNumber = Math.Max(Rows.Count, 1);
            AddRow(BoundaryEncoderService.CreateRow(nextNumber.ToString(CultureInfo.InvariantCulture),
                (nextNumber + 1).ToString(CultureInfo.InvariantCulture)));
        }
    }

    /// <summary>
    /// A row counts as complete in coordinate mode with both coordinates, and in description mode
    /// with all five description fields.
    /// </summary>
    private bool HasModeData(BdryEncoderRow row)
        => UseCoordinates ? row.HasCoordinateData : row.HasTechnicalDescriptionData;

    private static bool HasToThroughFields(BdryEncoderRow row)
        => !string.IsNullOrWhiteSpace(row.To);

    /// <summary>
    /// The comparison trims the value and ignores case, so " last " matches a default of "LAST".
    /// </summary>
    private static bool IsPlaceholderToEndpoint(BdryEncoderRow row)
        => string.Equals(row.To?.Trim(), BdryEncoderMetesAndBoundsParser.DefaultLastStationName, StringComparison.OrdinalIgnoreCase);
}
