/*
 * Backs the LDC / Reconstruction window. It holds the tie point, the options and an editable grid
 * of traverse rows, and passes snapshots of them to an LdcReconstructor for calculation, preview
 * lines and text formatting. Computed rows and results are then written back into the grid. The
 * first grid row mirrors the tie-point coordinates, and edits recalculate or redraw the preview as
 * they happen. Two flags stop this from looping or misreporting: one makes row events ignore
 * writes made by this class, the other keeps loads and picks from marking the traverse data
 * unsaved. Buttons that need files or the drawing go to the host through RequestClose, with a
 * snapshot of all inputs.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Input;
using Boundary;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Survey;
using Localization;

namespace GalriNor.App.ViewModels;

/// <summary>
/// View model for the LDC / Reconstruction tool window.
/// </summary>
public sealed class LdcReconstructionDialogViewModel : ViewModelBase
{
    /// <summary>
    /// ReplaceRows pads the grid with blank rows up to this count; for example, the two seeded rows
    /// get twelve empty rows after them.
    /// </summary>
    private const int MinimumVisibleRowCount = 14;

    private readonly LdcReconstructor _service;
    /// <summary>
    /// Both precisions are clamped to 0..10 and sent with every request; coordinate precision also
    /// sets the decimals of formatted tie-point coordinates and of Area.
    /// </summary>
    private readonly int _coordinatePrecision;
    private readonly int _traverseDistancePrecision;

    private string _tiePointNorthing = string.Empty;
    private string _tiePointEasting = string.Empty;
    private string _tiePointDescription = string.Empty;
    private bool _drawTieLine = false;

    private bool _reconstructLdc = true;
    private string _targetArea = string.Empty;
    private string _area = string.Empty;
    private string _errorNorthing = string.Empty;
    private string _errorEasting = string.Empty;
    private string _linearError = string.Empty;

    private string _statusText = "Select a tie point, then calculate.";
    private IReadOnlyList<ISketchSegment> _previewSegments = Array.Empty<ISketchSegment>();

    /// <summary>
    /// Set by user edits through MarkTdDirty and cleared by a clean load or ExportRows; loads and
    /// tie-point picks switch tracking off through _suppressTdDirtyTracking.
    /// </summary>
    private bool _hasUnsavedTdEdits;
    private bool _suppressTdDirtyTracking;
    /// <summary>
    /// Makes Row_PropertyChanged ignore events while this class writes rows itself, which would
    /// otherwise mark the data dirty and start a recalculation from inside a recalculation.
    /// </summary>
    private bool _suppressChangeHandling;

    private Action<LdcReconstructionDialogResult>? _requestClose;

    public LdcReconstructionDialogViewModel()
        : this(
            new LdcReconstructor(),
            coordinatePrecision: 3,
            traverseDistancePrecision: 2)
    {
    }

    public LdcReconstructionDialogViewModel(
        LdcReconstructor service,
        int coordinatePrecision = 3,
        int traverseDistancePrecision = 2)
    {
        _service = service;
        // Clamping keeps the "F" format strings built from these values in range; a requested
        // precision of 12 becomes 10 and -1 becomes 0.
        _coordinatePrecision = Math.Clamp(coordinatePrecision, 0, 10);
        _traverseDistancePrecision = Math.Clamp(traverseDistancePrecision, 0, 10);

        // Seeds the tie line (StringTable.bou() to "1") and one course, loaded as clean so a fresh
        // window does not report unsaved edits.
        ReplaceRows(new[]
        {
            new LdcReconstructionRowSnapshot(StringTable.bou(), "1", string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, false),
            new LdcReconstructionRowSnapshot("1", "2", string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, false)
        },
        hasUnsavedEdits: false);

        // Every command except Calculate only forwards an action to the host; Calculate runs here
        // and shows failures in StatusText.
        SelectTiePointCommand = new RelayCommand(SelectTiePoint);
        LoadTdCommand = new RelayCommand(LoadTd);
        SaveTdCommand = new RelayCommand(SaveTd);
        CalculateCommand = new RelayCommand(Calculate);
        SaveCoordinatesCommand = new RelayCommand(SaveCoordinates);
        DrawParcelCommand = new RelayCommand(DrawParcel);
        CloseCommand = new RelayCommand(Close);

        RefreshPreview();
    }

    /// <summary>Raised when the window requests a close/open/save operation from the host.</summary>
    public event Action<LdcReconstructionDialogResult>? RequestClose
    {
        // Explicit accessors wrap a private delegate so RaiseDialogAction can invoke it; with no
        // subscriber the action is dropped.
        add => _requestClose += value;
        remove => _requestClose -= value;
    }

    public ObservableCollection<LdcReconstructionRow> Rows { get; } = [];

    public ICommand SelectTiePointCommand { get; }
    public ICommand LoadTdCommand { get; }
    public ICommand SaveTdCommand { get; }
    public ICommand CalculateCommand { get; }
    public ICommand SaveCoordinatesCommand { get; }
    public ICommand DrawParcelCommand { get; }
    public ICommand CloseCommand { get; }

    public string TiePointNorthing
    {
        get => _tiePointNorthing;
        set
        {
            // Only a real change reaches this block: the tie point is copied into row 0 and the
            // preview redrawn, without recalculating the traverse.
            if (SetProperty(ref _tiePointNorthing, value ?? string.Empty))
            {
                MarkTdDirty();
                SyncTiePointRow();
                RefreshPreview();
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
                MarkTdDirty();
                SyncTiePointRow();
                RefreshPreview();
            }
        }
    }

    public string TiePointDescription
    {
        get => _tiePointDescription;
        set
        {
            // The description is in no grid row, so a change only marks the data dirty.
            if (SetProperty(ref _tiePointDescription, value ?? string.Empty))
            {
                MarkTdDirty();
            }
        }
    }

    public bool DrawTieLine
    {
        get => _drawTieLine;
        set
        {
            // Toggling the tie line changes only what is drawn, so it neither recalculates nor
            // marks the traverse data dirty.
            if (SetProperty(ref _drawTieLine, value))
            {
                RefreshPreview();
            }
        }
    }

    public bool ReconstructLdc
    {
        get => _reconstructLdc;
        set
        {
            if (SetProperty(ref _reconstructLdc, value))
            {
                // IsTargetAreaEnabled derives from this value, so its change is announced by hand
                // before a quiet recalculation that shows no failure message.
                OnPropertyChanged(nameof(IsTargetAreaEnabled));
                Calculate(reportStatusIfInvalid: false);
            }
        }
    }

    public bool IsTargetAreaEnabled => ReconstructLdc;

    public string TargetArea
    {
        get => _targetArea;
        set
        {
            if (SetProperty(ref _targetArea, value ?? string.Empty))
            {
                MarkTdDirty();
                Calculate(reportStatusIfInvalid: false);
            }
        }
    }

    /// <summary>
    /// Area and the three error fields are outputs: each successful Calculate overwrites them, and
    /// their current text goes back in every request.
    /// </summary>
    public string Area
    {
        get => _area;
        set => SetProperty(ref _area, value ?? string.Empty);
    }

    public string ErrorNorthing
    {
        get => _errorNorthing;
        set => SetProperty(ref _errorNorthing, value ?? string.Empty);
    }

    public string ErrorEasting
    {
        get => _errorEasting;
        set => SetProperty(ref _errorEasting, value ?? string.Empty);
    }

    public string LinearError
    {
        get => _linearError;
        set => SetProperty(ref _linearError, value ?? string.Empty);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public IReadOnlyList<ISketchSegment> PreviewSegments
    {
        get => _previewSegments;
        private set => SetProperty(ref _previewSegments, value);
    }

    /// <summary>True when the traverse data has edits that have not been saved yet.</summary>
    public bool HasUnsavedTdEdits
    {
        get => _hasUnsavedTdEdits;
        private set => SetProperty(ref _hasUnsavedTdEdits, value);
    }


    /// <summary>Apply a coordinate selection from the drawing back into the tie-point fields.</summary>
    public void SetTiePointFromPick(ScPoint point, string description = "Picked TP")
    {
        // Dirty tracking is off while the fields are set, so a pick is not an unsaved edit; Y goes
        // to northing and X to easting, and each setter still syncs row 0 and redraws the preview.
        _suppressTdDirtyTracking = true;
        TiePointNorthing = FormatLdcCoordinate(point.PreciseY);
        TiePointEasting = FormatLdcCoordinate(point.PreciseX);
        TiePointDescription = description;
        _suppressTdDirtyTracking = false;
        SyncTiePointRow();
        StatusText = "Tie point updated from the drawing.";
        // A failed calculation here leaves the status message above in place.
        Calculate(reportStatusIfInvalid: false);
    }

    /// <summary>Apply a coordinate selected from the coordinate list into the tie-point fields.</summary>
    public void SetTiePointFromSelection(SurveyTiePointSelection selection)
    {
        _suppressTdDirtyTracking = true;
        TiePointNorthing = FormatLdcCoordinate(selection.Northing);
        TiePointEasting = FormatLdcCoordinate(selection.Easting);
        TiePointDescription = selection.Description;
        _suppressTdDirtyTracking = false;
        SyncTiePointRow();
        StatusText = "Tie point updated from Coordinates.";
        Calculate(reportStatusIfInvalid: false);
    }

    /// <summary>Load traverse data text into the LDC grid — the "LOAD TD" action.</summary>
    public void LoadTraverseData(string tdText)
    {
        // Parsed rows load as clean, and ReplaceRows then overwrites row 0's coordinates with the
        // current tie-point fields; Calculate fills in values under change suppression, so they do
        // not count as edits.
        ReplaceRows(_service.ParseRows(tdText), hasUnsavedEdits: false);
        HasUnsavedTdEdits = false;
        StatusText = "Traverse data loaded.";
        Calculate(reportStatusIfInvalid: false);
    }

    /// <summary>Format the current traverse rows as text for saving.</summary>
    public string ExportRows()
    {
        // Producing the text counts as saving: the dirty flag is cleared here, before the host has
        // written anything.
        string csv = _service.FormatRowsText(BuildRequest().Rows);
        HasUnsavedTdEdits = false;
        StatusText = "Traverse data ready to save.";
        return csv;
    }

    /// <summary>Calculate the traverse and return it as text — "SAVE COORDINATES".</summary>
    public string CalculateAndExportCoordinates()
    {
        // Recalculating first puts computed coordinates into the grid so the text reflects them; a
        // failure leaves the grid as it was and is not reported.
        Calculate(reportStatusIfInvalid: false);
        string csv = _service.FormatTraverseText(BuildRequest().Rows);
        StatusText = "Coordinates ready to save.";
        return csv;
    }

    /// <summary>Capture all dialog inputs into a request for calculation or drawing.</summary>
    public LdcReconstructionRequest BuildRequest()
    {
        // Rows become snapshots of every grid row, blank padding rows included, so the service
        // sees the grid exactly as shown.
        var request = new LdcReconstructionRequest
        {
            TiePointNorthing = TiePointNorthing,
            TiePointEasting = TiePointEasting,
            TiePointDescription = TiePointDescription,
            DrawTieLine = DrawTieLine,
            ReconstructLdc = ReconstructLdc,
            TargetArea = TargetArea,
            Area = Area,
            ErrorNorthing = ErrorNorthing,
            ErrorEasting = ErrorEasting,
            LinearError = LinearError,
            CoordinatePrecision = _coordinatePrecision,
            TraverseDistancePrecision = _traverseDistancePrecision,
            Rows = [.. Rows.Select(ToSnapshot)]
        };

        return request;
    }

    public void ReplaceRows(IEnumerable<LdcReconstructionRowSnapshot> rows, bool hasUnsavedEdits)
    {
        // Dirty tracking stays off while the grid is rebuilt; the caller decides the resulting
        // state through hasUnsavedEdits.
        _suppressTdDirtyTracking = true;

        // Handlers are detached before clearing so discarded rows can no longer trigger
        // recalculation.
        foreach (var existing in Rows)
        {
            existing.PropertyChanged -= Row_PropertyChanged;
        }

        Rows.Clear();

        foreach (var snapshot in rows)
        {
            // Values are set in the initializer before the handler is attached, so building a row
            // raises nothing the dialog reacts to.
            var viewModel = ToViewModel(snapshot);
            viewModel.PropertyChanged += Row_PropertyChanged;
            Rows.Add(viewModel);
        }

        // Fewer rows than the minimum get blank rows added; more rows are kept as given.
        while (Rows.Count < MinimumVisibleRowCount)
        {
            var row = new LdcReconstructionRow();
            row.PropertyChanged += Row_PropertyChanged;
            Rows.Add(row);
        }

        _suppressTdDirtyTracking = false;
        HasUnsavedTdEdits = hasUnsavedEdits;

        // After padding the grid always has a row 0, which takes the tie-point fields over the
        // loaded first row's coordinates.
        SyncTiePointRow();
        RefreshPreview();
    }

    public void Calculate(bool reportStatusIfInvalid)
    {
        var result = _service.CalculateLdc(BuildRequest());
        // On failure the grid and outputs keep their previous values; only the preview is rebuilt,
        // and the message is shown only when requested.
        if (!result.Success)
        {
            if (reportStatusIfInvalid)
            {
                StatusText = result.Message;
            }
            RefreshPreview();
            return;
        }

        _suppressChangeHandling = true;
        try
        {
            // Result rows are copied by position up to the shorter list; suppression stops each
            // write from re-entering Row_PropertyChanged and starting another calculation.
            for (int i = 0; i < result.Rows.Count && i < Rows.Count; i++)
            {
                UpdateRow(Rows[i], result.Rows[i]);
            }
        }
        finally
        {
            _suppressChangeHandling = false;
        }

        // Re-applies the tie point in case the calculated first row changed its coordinates.
        SyncTiePointRow();
        // Area uses coordinate precision and the errors a fixed four decimals, both in the current
        // culture; an area of 1234.56789 at precision 3 shows as 1234.568 where the culture's
        // decimal mark is a dot.
        Area = result.Area.ToString("F" + _coordinatePrecision, CultureInfo.CurrentCulture);
        ErrorNorthing = result.ErrorNorthing.ToString("F4", CultureInfo.CurrentCulture);
        ErrorEasting = result.ErrorEasting.ToString("F4", CultureInfo.CurrentCulture);
        LinearError = result.LinearError.ToString("F4", CultureInfo.CurrentCulture);
        PreviewSegments = result.PreviewSegments;
        StatusText = result.Message;
    }

    private void Row_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Writes made by this class are ignored.
        if (_suppressChangeHandling)
        {
            return;
        }

        MarkTdDirty();

        // A coordinate edit first sends the rows and the edited row's index to NormalizeRowOrder,
        // and its rows are written back under suppression.
        if (e.PropertyName is nameof(LdcReconstructionRow.Northing) or nameof(LdcReconstructionRow.Easting))
        {
            if (sender is LdcReconstructionRow row)
            {
                int index = Rows.IndexOf(row);
                var computedRows = _service.NormalizeRowOrder(BuildRequest().Rows, index, true);

                _suppressChangeHandling = true;
                try
                {
                    for (int i = 0; i < computedRows.Count && i < Rows.Count; i++)
                    {
                        UpdateRow(Rows[i], computedRows[i]);
                    }
                }
                finally
                {
                    _suppressChangeHandling = false;
                }
            }

            // In reconstruction mode a coordinate edit only redraws the preview; otherwise the
            // traverse is recalculated quietly.
            if (ReconstructLdc)
            {
                RefreshPreview();
                return;
            }

            Calculate(reportStatusIfInvalid: false);
            return;
        }

        // Any other column change recalculates without reporting failures.
        Calculate(reportStatusIfInvalid: false);
    }

    private void MarkTdDirty()
    {
        if (!_suppressTdDirtyTracking)
        {
            HasUnsavedTdEdits = true;
        }
    }

    /// <summary>
    /// Row 0 holds the tie point, so its coordinates are overwritten from the tie-point fields.
    /// </summary>
    private void SyncTiePointRow()
    {
        if (Rows.Count == 0)
        {
            return;
        }

        // The previous state is restored, not cleared, so a call made during another suppressed
        // write does not end that suppression early.
        bool wasSuppressed = _suppressChangeHandling;
        _suppressChangeHandling = true;
        try
        {
            Rows[0].Northing = TiePointNorthing;
            Rows[0].Easting = TiePointEasting;
        }
        finally
        {
            _suppressChangeHandling = wasSuppressed;
        }
    }

    private void RefreshPreview()
    {
        // The preview is drawn from the current grid and tie-line option without running a
        // calculation; two separate request snapshots are built for the call.
        PreviewSegments = LdcReconstructor.BuildReconstructionLines(BuildRequest().Rows, DrawTieLine, BuildRequest());
    }

    private void RaiseDialogAction(LdcReconstructionDialogAction action)
    {
        // The host receives the action with a snapshot of all inputs taken when the button is
        // pressed.
        _requestClose?.Invoke(new LdcReconstructionDialogResult(action, BuildRequest()));
    }

    private string FormatLdcCoordinate(string value)
    {
        // Invariant culture is tried first, then the current culture with group separators
        // allowed; parsed text is reformatted with the set decimals, and other text is kept. At
        // precision 3, "1234.5" becomes "1234.500" and "abc" stays "abc".
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) || double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out parsed)
            ? FormatLdcCoordinate(parsed)
            : value ?? string.Empty;
    }

    private string FormatLdcCoordinate(double value)
    {
        // Invariant output gives tie-point text a dot decimal separator whatever the current
        // culture.
        return value.ToString("F" + _coordinatePrecision, CultureInfo.InvariantCulture);
    }

    private static LdcReconstructionRow ToViewModel(LdcReconstructionRowSnapshot snapshot)
    {
        return new LdcReconstructionRow
        {
            From = snapshot.From,
            To = snapshot.To,
            Northing = snapshot.Northing,
            Easting = snapshot.Easting,
            Ns = snapshot.Ns,
            Degrees = snapshot.Degrees,
            Minutes = snapshot.Minutes,
            Ew = snapshot.Ew,
            Distance = snapshot.Distance,
            Fixed = snapshot.Fixed
        };
    }

    private static LdcReconstructionRowSnapshot ToSnapshot(LdcReconstructionRow row)
    {
        return new LdcReconstructionRowSnapshot(
            row.From,
            row.To,
            row.Northing,
            row.Easting,
            row.Ns,
            row.Degrees,
            row.Minutes,
            row.Ew,
            row.Distance,
            row.Fixed);
    }

    /// <summary>
    /// Every field is overwritten, so a calculated row fully replaces what the user typed in that
    /// position.
    /// </summary>
    private static void UpdateRow(LdcReconstructionRow row, LdcReconstructionRowSnapshot snapshot)
    {
        row.From = snapshot.From;
        row.To = snapshot.To;
        row.Northing = snapshot.Northing;
        row.Easting = snapshot.Easting;
        row.Ns = snapshot.Ns;
        row.Degrees = snapshot.Degrees;
        row.Minutes = snapshot.Minutes;
        row.Ew = snapshot.Ew;
        row.Distance = snapshot.Distance;
        row.Fixed = snapshot.Fixed;
    }

    private void SelectTiePoint(object? parameter)
    {
        RaiseDialogAction(LdcReconstructionDialogAction.SelectTiePoint);
    }

    private void LoadTd(object? parameter)
    {
        RaiseDialogAction(LdcReconstructionDialogAction.LoadTraverseData);
    }

    private void SaveTd(object? parameter)
    {
        RaiseDialogAction(LdcReconstructionDialogAction.SaveTraverseData);
    }

    /// <summary>
    /// A button-triggered calculation reports its failure message, unlike the automatic
    /// recalculations.
    /// </summary>
    private void Calculate(object? parameter)
    {
        Calculate(reportStatusIfInvalid: true);
    }

    private void SaveCoordinates(object? parameter)
    {
        RaiseDialogAction(LdcReconstructionDialogAction.SaveCoordinates);
    }

    private void DrawParcel(object? parameter)
    {
        RaiseDialogAction(LdcReconstructionDialogAction.DrawParcel);
    }

    private void Close(object? parameter)
    {
        RaiseDialogAction(LdcReconstructionDialogAction.Close);
    }
}
