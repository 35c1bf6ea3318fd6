/*
 * Runs an interactive drawing command that places setout circles at picked points, and can first
 * have the user choose a boundary polyline. Point entry moves through steps: a start point (the
 * Distance step), then direction points, then manual offset points. Each click adds a circle
 * through the exporter service and pushes it onto _createdPoints. Undo pops the newest circle and
 * rewinds the step by reading the prefix of its stored source text. Object snaps are switched on
 * when point entry begins and restored on Cancel or Finish. Blank text input advances the step or
 * finishes; finishing runs the export and passes a result record to the completion callback.
 */
using App.LotAdjustment;
using CadImport;
using Collections;
using Geometry;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;
using GalriNor.App.Resources;
using SkiaSharp;
using System.Globalization;

namespace GalriNor.App.CAD.Commands;

public sealed class TraverseEditorSetAlongBoundaryCommand :
    ICadCommand,
    IObjectSelectionCommand,
    IObjectPickCommand,
    ISnapPointProvider,
    ICoordinateReader,
    IUsesPointInputSnapCommand,
    IRequiresObjectSnapPointInputCommand,
    ICursorModeProvider
{
    private readonly CadDrawing _document;
    private readonly CadNodSidecarData _sidecar;
    private readonly CommandHistory _log;
    private readonly SettingAlongBoundaryExporter _service;
    private readonly string _activeDocumentPath;
    private readonly Action<TraverseEditorSetAlongBoundaryResult> _complete;
    /// <summary>
    /// When true, the command starts in SelectBoundary, and the selection and pick interfaces
    /// report themselves active until a boundary is chosen.
    /// </summary>
    private readonly bool IsActiveLwPolyline;
    /// <summary>
    /// Circles added by this command, newest last; UndoLast pops from the end, and Cancel and
    /// Finish report how many remain.
    /// </summary>
    private readonly List<ScEntity> _createdPoints = new();
    private ScPolyline? _targetBoundary;
    /// <summary>
    /// First point of the current run; it is the snap reference, the start of the preview line and
    /// the origin for TryReadPoint deltas.
    /// </summary>
    private ScPoint? _traverseStart;
    /// <summary>
    /// Preview end point, moved by the mouse and by each placed point; while it is null Draw shows
    /// nothing.
    /// </summary>
    private ScPoint? _basePoint;
    /// <summary>
    /// Appended to every point's source tag; it is read from the service in Start and again when a
    /// run ends from ManualOffset.
    /// </summary>
    private int _nextPointNumber;
    /// <summary>
    /// Makes sure only one undo checkpoint is recorded, just before the first circle this command
    /// adds.
    /// </summary>
    private bool _hasCreatedPoints;
    private bool _isComplete;
    private SetAlongStep _step = SetAlongStep.Distance;
    private OsnapSettings? _savedOsnapSettings;
    /// <summary>
    /// Stops a repeated ActivatePointStep call from overwriting the saved user snapshot with the
    /// already modified settings.
    /// </summary>
    private bool _isOsnapTemporarilyConfigured;

    public TraverseEditorSetAlongBoundaryCommand(
        CadDrawing document,
        CadNodSidecarData sidecar,
        CommandHistory log,
        SettingAlongBoundaryExporter service,
        string activeDocumentPath,
        Action<TraverseEditorSetAlongBoundaryResult> complete,
        bool IsActiveLwPolyline = false)
    {
        _document = document;
        _sidecar = sidecar;
        _log = log;
        _service = service;
        _activeDocumentPath = activeDocumentPath;
        _complete = complete;
        this.IsActiveLwPolyline = IsActiveLwPolyline;
        // A caller that sets the flag must start by picking a boundary; otherwise the command goes
        // straight to point entry, and the Start call switches snaps on there.
        _step = IsActiveLwPolyline ? SetAlongStep.SelectBoundary : SetAlongStep.Distance;
    }

    public string Name => AppText.Get("Вдоль границы (Create Point)", "SKB_SET_ALONG_TRAV_BRD");

    public CadToolKind Tool => CadToolKind.Text;

    public bool IsComplete
    {
        get => _isComplete;
        private set => _isComplete = value;
    }

    public bool IsSelectingObjects => IsActiveLwPolyline && _step == SetAlongStep.SelectBoundary;

    public bool IsPickingObject => IsActiveLwPolyline && _step == SetAlongStep.SelectBoundary;

    public bool RequiresObjectSnapPointInput => _step is
        SetAlongStep.Distance or
        SetAlongStep.Direction or
        SetAlongStep.ManualOffset;

    /// <summary>
    /// Snapping gets the run's start as its reference only in Direction and ManualOffset; in the
    /// other steps it gets null.
    /// </summary>
    public ScPoint? SnapReferencePoint => _step is SetAlongStep.Direction or SetAlongStep.ManualOffset
        ? _traverseStart
        : null;

    public CadCursorMode CursorMode => _step == SetAlongStep.SelectBoundary
        ? CadCursorMode.Textbox
        : CadCursorMode.List;

    /// <summary>
    /// The service is initialised before the next number is read from it. Without the flag, point
    /// entry starts at once. With the flag, an existing selection is reused: the first polyline
    /// that passes IsAllowedBoundary. If none qualifies, the command stays in SelectBoundary and
    /// waits for a pick.
    /// </summary>
    public void Start()
    {
        _log.Record(AppText.Get("SKB_SET_ALONG_TRAV_BRD - Построение по границе", "SKB_SET_ALONG_TRAV_BRD - Set along boundary"));
        _log.Record(AppText.Get("Шаг 1: выбери объекты рядом с границей: ломаные, линии, дуги, окружности, текст или игнорируемые поисковые знаки.", "Step 1: select boundary or ignored nearby objects."));
        _service.InitializeDrawing(_document, _sidecar);
        _nextPointNumber = _service.NextLotNumber(_document);
        if (!IsActiveLwPolyline)
        {
            ActivatePointStep();
            return;
        }

        _targetBoundary = _document.Selection.SelectedEntities.OfType<ScPolyline>().FirstOrDefault(IsAllowedBoundary);
        if (_targetBoundary is not null)
        {
            _log.Record(AppText.Get("Граница: ", "Boundary: ") + _targetBoundary.LayerName + ".");
            ActivatePointStep();
        }
        else
            _log.Record(AppText.Get("Сначала выберите одну из доступных линий или ломаных. Драфтная полилиния становится доступной после фиксации.", "Select an available line or polyline first. A draft polyline becomes available after it is committed."));
    }

    /// <summary>
    /// Only the undo word (the shared command word or the localised letter, case-insensitive) and
    /// blank input are handled here. Any other non-blank text returns false and is left to the
    /// caller. Blank input works as a step's Enter: Distance finishes and exports; Direction
    /// switches to ManualOffset with the preview based at the start; ManualOffset ends the run and
    /// returns to Distance for a new start.
    /// </summary>
    public bool HandleTextInput(string input)
    {
        string value = input.Trim();
        if (string.Equals(value, TraverseEditorText.CommandUndo, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, AppText.Get("О", "U"), StringComparison.OrdinalIgnoreCase))
        {
            UndoLast();
            return true;
        }

        if (!string.IsNullOrWhiteSpace(value))
            return false;

        switch (_step)
        {
            // Blank input here logs the prompt but still moves on to point entry, without a
            // boundary.
            case SetAlongStep.SelectBoundary:
                _log.Record(AppText.Get("Нужно выбрать границу, прежде чем продолжить.", "Select the boundary before continuing."));
                ActivatePointStep();
                return true;
            case SetAlongStep.Distance:
                Finish(false);
                return true;
            case SetAlongStep.Direction:
                _step = SetAlongStep.ManualOffset;
                _basePoint = _traverseStart;
                _log.Record(TraverseEditorText.SetAlongBoundaryPromptDrop);
                return true;
            case SetAlongStep.ManualOffset:
                _nextPointNumber = _service.NextLotNumber(_document);
                _traverseStart = default;
                _basePoint = default;
                _step = SetAlongStep.Distance;
                _log.Record(TraverseEditorText.SetAlongBoundaryPromptStart);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Every point step tags its circle with its own prefix plus the current number. UndoLast later
    /// reads that prefix to choose the step to return to. Direction and ManualOffset stay in their
    /// step, so any number of points can be added one after another.
    /// </summary>
    public void HandlePointInput(ScPoint point)
    {
        switch (_step)
        {
            case SetAlongStep.SelectBoundary:
                SelectAt(point);
                break;
            case SetAlongStep.Distance:
                SetStart(point);
                break;
            case SetAlongStep.Direction:
                AddOffset(point, StringTable.CachedText12458() + _nextPointNumber.ToString(CultureInfo.InvariantCulture));
                _basePoint = point;
                _log.Record(AppText.Get("Следующая точка ", "Next point ") + _nextPointNumber + AppText.Get(": ", ": ") + FormatCoordinates(point));
                _log.Record(TraverseEditorText.SetAlongBoundaryPromptSelectDirection);
                break;
            case SetAlongStep.ManualOffset:
                AddOffset(point, StringTable.CachedText12415() + _nextPointNumber.ToString(CultureInfo.InvariantCulture));
                _basePoint = point;
                _log.Record(AppText.Get("Точка смещения ", "Offset point ") + _nextPointNumber + AppText.Get(": ", ": ") + FormatCoordinates(point));
                _log.Record(TraverseEditorText.SetAlongBoundaryPromptDrop);
                break;
        }
    }

    /// <summary>
    /// Moving the mouse only moves the preview end that Draw uses; no state step changes.
    /// </summary>
    public void HandlePointMove(ScPoint point)
    {
        _basePoint = point;
    }

    /// <summary>
    /// The circle's world radius comes from a preview circle built by the service, scaled by zoom.
    /// For example, radius 0.5 at ZoomScale 20 draws a 10-pixel circle. The line from the start is
    /// added only in Direction and ManualOffset.
    /// </summary>
    public void Draw(SKCanvas canvas, ViewTransform viewport, bool useHoverColor)
    {
        ScPoint? end = _basePoint;
        if (end is null)
            return;

        using SKPaint paint = _document.CreateCurrentPaint(useHoverColor);
        float pointRadius = GetOffsetRadiusMeters();
        canvas.DrawCircle(viewport.WorldToScreen(end.Value), pointRadius * viewport.ZoomScale, paint);

        ScPoint? start = _traverseStart;
        bool useTraverseDirectionPreview = start is not null &&
            _step is SetAlongStep.Direction or SetAlongStep.ManualOffset;
        if (useTraverseDirectionPreview)
            canvas.DrawLine(viewport.WorldToScreen(start!.Value), viewport.WorldToScreen(end.Value), paint);
    }

    /// <summary>
    /// Snaps are restored before the result is reported. Created circles stay in the drawing here,
    /// and their count goes into the result with no export rows and a null path.
    /// </summary>
    public void Cancel()
    {
        RestoreTemporarySnapSettings();
        _log.Record(AppText.Get("add of set along boundary cancelled", "add of set along boundary cancelled"));
        _complete(new TraverseEditorSetAlongBoundaryResult(false, true, AppText.Get("Добавление по границе отменено.", "Set along boundary cancelled."), _createdPoints.Count, 0, null, []));
        IsComplete = true;
    }

    /// <summary>
    /// Only nearest, perpendicular and node snap hits are accepted as point input.
    /// </summary>
    public bool AcceptsSnapResult(CadSnapResult hit)
    {
        return hit.Kind is OsnapKind.Nearest or OsnapKind.Perpendicular or OsnapKind.Node;
    }

    public void OnSnapPointRequested()
    {
        _log.Record(AppText.Get("Режим выбора границы: ", "Boundary selection mode: ") + GetDropPrompt());
    }

    /// <summary>
    /// A single hit is wrapped as a one-item list so that it takes the same path as a window
    /// selection.
    /// </summary>
    public void SelectAt(ScPoint point)
    {
        ScEntity? hit = _document.HitTestEntity(point);
        if (hit is not null)
        {
            OnSelectionResult(new SingleItemList<ScEntity>(hit), CadSelectionResultKind.Picked, toggleExisting: false);
            return;
        }

        _log.Record(AppText.Get("Доступная граница не найдена.", "Boundary is not found."));
    }

    public void SelectWindow(ScPoint startPoint, ScPoint endPoint, bool crossing)
    {
        var selection = _document.QueryEntitiesInBox(startPoint, endPoint, crossing);
        OnSelectionResult(selection, crossing ? CadSelectionResultKind.Crossing : CadSelectionResultKind.Window, toggleExisting: false);
    }

    /// <summary>
    /// A polyline on an allowed layer is preferred, but any polyline is the fallback, so the layer
    /// check only ranks candidates. The whole selection is replaced by the chosen boundary before
    /// point entry starts. A pick that holds no polyline logs a message and leaves the step
    /// unchanged.
    /// </summary>
    public void OnSelectionResult(IReadOnlyList<ScEntity> entities, CadSelectionResultKind kind, bool toggleExisting)
    {
        ScPolyline? boundary = entities.OfType<ScPolyline>().FirstOrDefault(IsAllowedBoundary)
            ?? entities.OfType<ScPolyline>().FirstOrDefault();
        if (boundary is null)
        {
            _log.Record(AppText.Get("Доступная граница не найдена.", "Boundary is not found."));
            return;
        }

        _targetBoundary = boundary;
        _document.Selection.DeselectAll(_document.Entities);
        _document.Selection.AddToSelection(_document.Entities, [boundary]);
        _log.Record(kind + AppText.Get(": выбрана граница ", ": selected boundary ") + boundary.LayerName + ".");
        ActivatePointStep();
    }

    /// <summary>
    /// Gives the offset from the run's start to the preview end. It returns false when either point
    /// is missing, when the step is outside Direction and ManualOffset, or when both components are
    /// within 0.0001. For example, start (10,5) and end (13,9) give dx 3, dy 4 and true.
    /// </summary>
    public bool TryReadPoint(out double dx, out double dy)
    {
        dx = 0d;
        dy = 0d;
        if (_traverseStart is null || _basePoint is null || _step is not (SetAlongStep.Direction or SetAlongStep.ManualOffset))
            return false;

        dx = _basePoint.Value.PreciseX - _traverseStart.Value.PreciseX;
        dy = _basePoint.Value.PreciseY - _traverseStart.Value.PreciseY;
        return Math.Abs(dx) > 0.0001d || Math.Abs(dy) > 0.0001d;
    }

    /// <summary>
    /// The snapshot is taken before the snaps are changed, so a later restore brings back the
    /// user's own settings. The base point is cleared so no preview appears until the mouse moves.
    /// </summary>
    private void ActivatePointStep()
    {
        EnsureTemporaryObjectSnapMode();
        _step = SetAlongStep.Distance;
        _basePoint = null;
        _log.Record(TraverseEditorText.SetAlongBoundaryPromptStart);
    }

    /// <summary>
    /// The start circle uses the start prefix, which UndoLast recognises in order to reset the
    /// whole run.
    /// </summary>
    private void SetStart(ScPoint point)
    {
        _traverseStart = point;
        _basePoint = point;
        AddOffset(point, StringTable.CachedText12410() + _nextPointNumber.ToString(CultureInfo.InvariantCulture));
        _log.Record(AppText.Get("Точка ", "Point ") + _nextPointNumber + AppText.Get(": ", ": ") + FormatCoordinates(point));
        _step = SetAlongStep.Direction;
        _log.Record(TraverseEditorText.SetAlongBoundaryPromptSelectDirection);
    }

    /// <summary>
    /// The checkpoint is recorded only before the first circle of the command. The service builds
    /// the circle, the document receives it, and the list tracks it for undo.
    /// </summary>
    private void AddOffset(ScPoint point, string pointSource)
    {
        if (!_hasCreatedPoints)
        {
            _document.RecordUndoCheckpoint();
            _hasCreatedPoints = true;
        }

        ScCircle circle = _service.AddSetoutCircle(_document, _sidecar, point, pointSource);
        _document.AddEntityInternal(circle);
        _createdPoints.Add(circle);
    }

    /// <summary>
    /// The source text is read back from the circle's app data before the circle is removed. A
    /// start prefix clears the run back to Distance, and a direction or manual-offset prefix
    /// returns to that step with the preview based at the start. When the text is blank, the circle
    /// is still removed but the step is unchanged. The point number is not changed.
    /// </summary>
    private void UndoLast()
    {
        if (_createdPoints.Count == 0)
        {
            _log.Record(AppText.Get("Нет точки для отмены.", "No point to cancel."));
            return;
        }

        ScEntity point = _createdPoints[^1];
        string? circleHandle = SettingAlongBoundaryExporter.GetAppXDataText(point);
        _createdPoints.RemoveAt(_createdPoints.Count - 1);
        _document.RemoveEntity(point);
        _log.Record(AppText.Get("Точка окружности отменена.", "Circle point cancelled."));

        if (string.IsNullOrWhiteSpace(circleHandle))
            return;

        if (circleHandle.StartsWith(StringTable.CachedText12410(), StringComparison.OrdinalIgnoreCase))
        {
            _traverseStart = null;
            _basePoint = null;
            _step = SetAlongStep.Distance;
            _log.Record(TraverseEditorText.SetAlongBoundaryPromptStart);
            return;
        }

        if (circleHandle.StartsWith(StringTable.CachedText12458(), StringComparison.OrdinalIgnoreCase))
        {
            _basePoint = _traverseStart;
            _step = SetAlongStep.Direction;
            _log.Record(TraverseEditorText.SetAlongBoundaryPromptSelectDirection);
            return;
        }

        if (circleHandle.StartsWith(StringTable.CachedText12415(), StringComparison.OrdinalIgnoreCase))
        {
            _basePoint = _traverseStart;
            _step = SetAlongStep.ManualOffset;
            _log.Record(TraverseEditorText.SetAlongBoundaryPromptDrop);
        }
    }

    /// <summary>
    /// Snaps are restored before exporting. The result carries the export's success, message, rows
    /// and JSON path along with the remaining circle count.
    /// </summary>
    private void Finish(bool cancelled)
    {
        RestoreTemporarySnapSettings();
        SettingAlongBoundaryExportResult export = _service.Export(_document, _sidecar, _activeDocumentPath);
        _log.Record(export.Message);
        if (!string.IsNullOrWhiteSpace(export.JsonFilePath))
            _log.Record(AppText.Get("Файл JSON: ", "JSON file: ") + export.JsonFilePath);

        _complete(new TraverseEditorSetAlongBoundaryResult(export.Success, cancelled, export.Message, _createdPoints.Count, export.Rows.Count, export.JsonFilePath, export.Rows));
        IsComplete = true;
    }

    /// <summary>
    /// Only the first call saves a snapshot. It then switches on snapping, endpoint and node, and
    /// leaves every other snap mode as the user had it.
    /// </summary>
    private void EnsureTemporaryObjectSnapMode()
    {
        if (_isOsnapTemporarilyConfigured)
            return;

        _savedOsnapSettings = CreateSnapshot(_document.OsnapSettings);
        _isOsnapTemporarilyConfigured = true;
        _document.OsnapSettings.Enabled = true;
        _document.OsnapSettings.Endpoint = true;
        _document.OsnapSettings.Node = true;
    }

    /// <summary>
    /// Does nothing if the snaps were never configured. Clearing the snapshot and the flag makes
    /// any second restore call a no-op.
    /// </summary>
    private void RestoreTemporarySnapSettings()
    {
        if (!_isOsnapTemporarilyConfigured || _savedOsnapSettings is null)
            return;

        CopyOsnapSettings(_document.OsnapSettings, _savedOsnapSettings);
        _savedOsnapSettings = null;
        _isOsnapTemporarilyConfigured = false;
    }

    /// <summary>
    /// Copies into a new object so that later changes to the live settings leave the snapshot
    /// unchanged.
    /// </summary>
    private static OsnapSettings CreateSnapshot(OsnapSettings settings)
    {
        return new OsnapSettings
        {
            Enabled = settings.Enabled,
            Endpoint = settings.Endpoint,
            Midpoint = settings.Midpoint,
            Center = settings.Center,
            Intersection = settings.Intersection,
            Perpendicular = settings.Perpendicular,
            Node = settings.Node,
            Insertion = settings.Insertion,
            Nearest = settings.Nearest,
            SnapToleranceScreenPixels = settings.SnapToleranceScreenPixels
        };
    }

    /// <summary>
    /// Copies field by field; the field list must match CreateSnapshot, or some settings would not
    /// be restored.
    /// </summary>
    private static void CopyOsnapSettings(OsnapSettings target, OsnapSettings source)
    {
        target.Enabled = source.Enabled;
        target.Endpoint = source.Endpoint;
        target.Midpoint = source.Midpoint;
        target.Center = source.Center;
        target.Intersection = source.Intersection;
        target.Perpendicular = source.Perpendicular;
        target.Node = source.Node;
        target.Insertion = source.Insertion;
        target.Nearest = source.Nearest;
        target.SnapToleranceScreenPixels = source.SnapToleranceScreenPixels;
    }

    /// <summary>
    /// The radius is read from a circle the service builds at the preview point, or at the origin,
    /// with source "Preview"; this method does not add that circle to the document.
    /// </summary>
    private float GetOffsetRadiusMeters()
    {
        var preview = _service.AddSetoutCircle(
            _document,
            _sidecar,
            _basePoint ?? new ScPoint(0d, 0d, 0d),
            "Preview");
        return preview.Radius;
    }

    /// <summary>
    /// Needs at least two vertices and one of four fixed layer names, compared case-insensitively.
    /// </summary>
    private static bool IsAllowedBoundary(ScPolyline polyline)
    {
        if (polyline.Vertices.Count < 2)
            return false;

        return polyline.LayerName.Equals("Границы", StringComparison.OrdinalIgnoreCase) ||
               polyline.LayerName.Equals("Границы точек", StringComparison.OrdinalIgnoreCase) ||
               polyline.LayerName.Equals("Строения", StringComparison.OrdinalIgnoreCase) ||
               polyline.LayerName.Equals("Граница", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses invariant culture, three decimals and a semicolon, so (12.34567, 8) becomes
    /// "12.346;8.000".
    /// </summary>
    private static string FormatCoordinates(ScPoint point)
    {
        return string.Create(CultureInfo.InvariantCulture, $"{point.PreciseX:F3};{point.PreciseY:F3}");
    }

    /// <summary>
    /// SelectBoundary and Distance both fall through to the start prompt.
    /// </summary>
    private string GetDropPrompt()
    {
        return _step switch
        {
            SetAlongStep.Direction => TraverseEditorText.SetAlongBoundaryPromptSelectDirection,
            SetAlongStep.ManualOffset => TraverseEditorText.SetAlongBoundaryPromptDrop,
            _ => TraverseEditorText.SetAlongBoundaryPromptStart
        };
    }

    /// <summary>
    /// Distance is the step that takes a run's start point; Direction and ManualOffset add the
    /// points that follow it.
    /// </summary>
    private enum SetAlongStep
    {
        SelectBoundary,
        Distance,
        Direction,
        ManualOffset
    }
}

/// <summary>
/// CreatedCircleCount counts circles still tracked at the end, after any undos; ExportedRowCount is
/// Rows.Count on Finish and 0 on Cancel.
/// </summary>
public sealed record TraverseEditorSetAlongBoundaryResult(
    bool Success,
    bool Cancelled,
    string Message,
    int CreatedCircleCount,
    int ExportedRowCount,
    string? JsonFilePath,
    IReadOnlyList<TraverseRow> Rows);
