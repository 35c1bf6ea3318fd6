/*
 * Lets the user choose one closed polyline and passes its absolute area in square metres to the
 * _onComplete callback, or null when nothing is chosen or the command is cancelled. Only polylines
 * that are closed and have at least three vertices qualify. A point pick replaces the selection
 * with the first qualifying hit. A window pick replaces it with every visible qualifying polyline
 * in the box. ReplaceSelection keeps the drawing's own selection matching _selectedPolylines. An
 * empty text entry confirms: none chosen yields null, more than one records an error and waits,
 * and exactly one yields its area. The _completed flag makes the callback run once at most.
 */
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// SURVEY INFO の面積ウィジェットから起動する、閉じたポリライン専用の面積追加コマンド。
/// ウィンドウ選択で複数選択可能。
/// </summary>
public sealed class SurveyInfoAreaSelectionCommand : ICadCommand, IObjectSelectionCommand, IObjectPickCommand, IWindowPickCommand, IPolylineTraySelectionCommand, ICursorModeProvider
{
    private readonly CadDrawing _drawing;
    private readonly CommandHistory _commandOutputPublisher;
    private readonly Action<double?> _onComplete;
    /// <summary>
    /// Guards Complete so repeated confirm or cancel calls cannot invoke _onComplete again.
    /// </summary>
    private bool _completed;
    private readonly List<ScPolyline> _selectedPolylines = new();

    public SurveyInfoAreaSelectionCommand(
        CadDrawing snapController,
        CommandHistory commandOutputPublisher,
        Action<double?> onComplete)
    {
        _drawing = snapController;
        _commandOutputPublisher = commandOutputPublisher;
        _onComplete = onComplete;
    }

    public string Name => "SurveyFlyoutArea";
    public CadToolKind Tool => CadToolKind.Text;
    public bool IsComplete { get; private set; }
    /// <summary>
    /// Point and window picking stay active until completion, while generic object selection is
    /// reported as off.
    /// </summary>
    public bool IsPickingObject => !IsComplete;
    public bool IsSelectingObjects => false;
    public bool IsPickingWindow => !IsComplete;
    public CadCursorMode CursorMode => CadCursorMode.Textbox;

    public IReadOnlyList<ScPolyline> SelectedPolylines => _selectedPolylines;

    public bool DeferCompletion => true;

    public bool PreservesSelectionAfterEnd => false;

    public bool CanSelectPolyline(ScPolyline p)
        => p is { IsClosed: true, Vertices.Count: >= 3 };

    public void Start()
    {
        _selectedPolylines.Clear();
        _commandOutputPublisher.Record(StringTable.Select_ClosedPolylineArea);
    }

    public bool HandleTextInput(string i)
    {
        // Non-empty text is not consumed. Only an empty entry confirms.
        if (!string.IsNullOrWhiteSpace(i)) return false;

        if (_selectedPolylines.Count == 0)
        {
            Complete(null, StringTable.Select_NoAreaObject);
            return true;
        }

        // With several polylines chosen the command records an error and stays open, so the user
        // can pick again.
        if (_selectedPolylines.Count > 1)
        {
            _commandOutputPublisher.Record(StringTable.Select_ClosedPolylineMultipleError);
            return true;
        }

        Complete(_selectedPolylines[0]);
        return true;
    }

    public void HandlePointInput(ScPoint point)
    {
        // The drawing's pick tolerance in screen pixels is used to gather every entity near the
        // point.
        var hits = _drawing.HitTestEntities(point, _drawing.PickToleranceScreenPixels);
        if (hits.Count == 0)
        {
            _commandOutputPublisher.Record(StringTable.Select_NoEntityFound);
            _commandOutputPublisher.Record(StringTable.Select_ClosedPolylineArea);
            return;
        }

        // The first qualifying polyline in hit order wins. A point pick always leaves exactly one
        // polyline selected.
        var polyline = hits.OfType<ScPolyline>().FirstOrDefault(p => p.IsClosed && p.Vertices.Count >= 3);
        if (polyline is not null)
        {
            ReplaceSelection(new List<ScPolyline> { polyline });
            _commandOutputPublisher.Record(StringTable.Select_AreaObjectSelected);
            return;
        }

        // The error message tells an open polyline apart from a hit that is not a polyline at all.
        _commandOutputPublisher.Record(hits.Any(it => it is ScPolyline) ? StringTable.Select_OpenPolylineError : StringTable.Select_CloseToClose);
        _commandOutputPublisher.Record(StringTable.Select_ClosedPolylineArea);
    }

    public void SelectAt(ScPoint point) => HandlePointInput(point);

    public void SelectWindow(ScPoint p1, ScPoint p2, bool c) => PickWindow(p1, p2, c);

    public void OnSelectionResult(IReadOnlyList<ScEntity> b, CadSelectionResultKind k, bool n)
    {
        // Unlike ReplaceSelection, this path edits only the command's list through the helper and
        // does not touch the drawing's selection.
        var nextSelection = _selectedPolylines.Cast<ScEntity>().ToList();
        var selectedEntities = SelectionHelpers.SelectEntities(
            _drawing,
            nextSelection,
            b,
            n,
            IsSelectablePolyline);
        _selectedPolylines.Clear();
        _selectedPolylines.AddRange(nextSelection.OfType<ScPolyline>());
        _commandOutputPublisher.Record(SelectionHelpers.BuildSelectionMessage(k, selectedEntities.Count, _selectedPolylines.Count, n));
    }

    public void PickWindow(ScPoint p1, ScPoint p2, bool c)
    {
        // Hidden entities are dropped, and Distinct removes repeats from the box query before
        // counting.
        var hits = _drawing.QueryEntitiesInBox(p1, p2, c)
            .Where(_drawing.IsEntityVisible)
            .OfType<ScPolyline>()
            .Where(CanSelectPolyline)
            .Distinct()
            .ToList();

        var kind = c ? CadSelectionResultKind.Crossing : CadSelectionResultKind.Window;
        // An empty window keeps the current selection and reports zero new hits.
        if (hits.Count == 0)
        {
            _commandOutputPublisher.Record(SelectionHelpers.BuildSelectionMessage(kind, 0, _selectedPolylines.Count, false));
            _commandOutputPublisher.Record(StringTable.Select_NoClosedPolylines);
            return;
        }

        ReplaceSelection(hits);
        _commandOutputPublisher.Record(SelectionHelpers.BuildSelectionMessage(kind, hits.Count, _selectedPolylines.Count, false));
        // With one polyline chosen the area selection message is shown; with more, the confirm
        // prompt is shown, since confirming would then fail.
        if (_selectedPolylines.Count == 1)
            _commandOutputPublisher.Record(StringTable.Select_AreaObjectSelected);
        else
            _commandOutputPublisher.Record(StringTable.Select_Confirm);
    }

    private void ReplaceSelection(List<ScPolyline> newSelection)
    {
        // The previous list is passed to AddToSelection before it is cleared, so this call must
        // come first. The drawing's selection is then set to exactly the new list.
        _drawing.Selection.AddToSelection(_drawing.Entities, _selectedPolylines.Cast<ScEntity>().ToList());
        _selectedPolylines.Clear();
        _selectedPolylines.AddRange(newSelection);
        _drawing.Selection.SetSelectionRange(_drawing.Entities, newSelection.Cast<ScEntity>().ToList());
        _drawing.MarkDirty();
    }

    public void HandlePointMove(ScPoint p)
    {
    }

    public void Draw(SKCanvas c, ViewTransform v, bool dark)
    {
    }

    /// <summary>
    /// Cancel calls the one-argument overload with null, which sends null to the callback and
    /// records no message.
    /// </summary>
    public void Cancel() => Complete(null);

    private void Complete(ScPolyline? polyline)
    {
        // The absolute value makes the winding direction irrelevant. A 10 by 10 square traced
        // clockwise gives a signed area of -100 and a result of 100.
        var areaSqm = polyline is null ? (double?)null : Math.Abs(GeometryOps.SignedArea(polyline.Vertices));
        Complete(areaSqm,
            areaSqm.HasValue
                ? $"{StringTable.Select_AreaObjectAreaPrefix}{ClosedShapeArea.FormatArea(areaSqm.Value)} m²"
                : null);
    }

    private void Complete(double? areaSqm, string? message)
    {
        if (_completed) return;
        _completed = true;
        IsComplete = true;
        // Blank messages are skipped, so cancelling leaves no line in the history.
        if (!string.IsNullOrWhiteSpace(message))
            _commandOutputPublisher.Record(message);

        _onComplete(areaSqm);
    }

    private bool IsSelectablePolyline(ScEntity entity)
        => entity is ScPolyline polyline && CanSelectPolyline(polyline);
}
