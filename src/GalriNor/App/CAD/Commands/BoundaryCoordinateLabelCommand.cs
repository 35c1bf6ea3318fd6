/*
 * Labels polyline boundary vertices with their coordinates, and the options decide which of three
 * routes is taken. In the first route, an existing selection is labeled at once. In the second, a
 * selection is collected and then confirmed with empty input. In the third, a polyline is picked
 * with a point. In pick mode with per-vertex selection, the first point chooses a polyline, each
 * later point labels the vertex nearest to it, and empty input ends the command. LabelGenerator
 * creates the labels, while this class routes input, tracks its phase through _selectedPolyline
 * and _isSelectingVertices, and writes prompts and counts to the history.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
using CadImport;
using Collections;
using Geometry;
using Localization;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models;
using S = GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands;

public sealed class BoundaryCoordinateLabelCommand : ICadCommand, IObjectSelectionCommand, IObjectPickCommand
{
    private readonly LabelBoundaryCoordinatesOptions _options;
    private readonly CadDrawing _drawing;
    private readonly CommandHistory _output;
    private readonly LabelGenerator _placer = new();
    /// <summary>
    /// Polyline chosen in pick mode when vertices are labeled one at a time; while it is set, point
    /// input labels vertices instead of hit-testing entities.
    /// </summary>
    private S.ScPolyline? _selectedPolyline;
    /// <summary>
    /// Set only in the Select/All route when Start found no selection that produced labels; it
    /// switches the command from picking to collecting a selection.
    /// </summary>
    private bool _isSelectingVertices;
    private bool _isComplete;
    /// <summary>
    /// Chains to the full constructor with defaults taken from the drawing, such as its default
    /// text height and current text style name.
    /// </summary>
    public BoundaryCoordinateLabelCommand(CadDrawing cadRuntime, CommandHistory output) : this(cadRuntime, output, CreateDefaultOptions(cadRuntime)) { }
    public BoundaryCoordinateLabelCommand(CadDrawing cadRuntime, CommandHistory output, LabelBoundaryCoordinatesOptions options) { _drawing = cadRuntime; _output = output; _options = options; }
    public string Name => StringTable.eOn();
    public CadToolKind Tool => CadToolKind.Index;
    public bool IsComplete { get => _isComplete; private set => _isComplete = value; }
    public CadToolMode InputMode => CadToolMode.Select;
    /// <summary>
    /// While the command runs, IsSelectingObjects and IsPickingObject are opposites; both become
    /// false once it completes.
    /// </summary>
    public bool IsSelectingObjects => _isSelectingVertices && !IsComplete;
    public bool IsPickingObject => !IsComplete && !_isSelectingVertices;

    public void Start()
    {
        _output.Record(StringTable.eOO());
        // Only Select source combined with All vertices can finish inside Start; every other
        // combination prints a prompt and waits for points.
        if (_options.SourceMode == GalriNor.App.Models.LabelBoundaryCoordinateSourceMode.Select && _options.SelectionMode == GalriNor.App.Models.LabelBoundaryVertexSelectionMode.All)
        {
            // If the current selection yields at least one label, the command ends here; a
            // selection with no polylines falls through to collecting a new one.
            if (_drawing.Selection.SelectedEntities.Count > 0 && LabelSelectedPolylines(_drawing.Selection.SelectedEntities)) { IsComplete = true; return; }
            _isSelectingVertices = true; _output.Record(StringTable.eOo()); return;
        }
        _output.Record(_options.SourceMode == GalriNor.App.Models.LabelBoundaryCoordinateSourceMode.Pick ? StringTable.eOp() : StringTable.eOP());
    }
    public bool HandleTextInput(string? input)
    {
        // Non-blank text is declined by returning false; only an empty entry acts here, either as
        // confirmation or as finish.
        if (!string.IsNullOrWhiteSpace(input)) return false;
        if (_isSelectingVertices)
        {
            // If the collected selection gives no labels, the command stays open and prompts again
            // so the selection can be changed.
            if (LabelSelectedPolylines(_drawing.Selection.SelectedEntities)) { IsComplete = true; return true; }
            _output.Record(StringTable.eOQ()); return true;
        }
        // Empty input ends the command both during per-vertex labeling and before any polyline was
        // picked; only the recorded message differs.
        if (_selectedPolyline is not null) { _selectedPolyline = null; _output.Record(StringTable.eOq()); IsComplete = true; return true; }
        _output.Record(StringTable.eOR()); IsComplete = true; return true;
    }
    public void SelectAt(S.ScPoint point)
    {
        // Selects whatever is hit and reports one of three outcomes: a polyline, nothing, or
        // another entity kind.
        var entity = _drawing.SelectEntityAt(point);
        _output.Record(entity is S.ScPolyline ? StringTable.eOr() : entity is null ? StringTable.ciB() : StringTable.emk());
    }
    public void HandlePointInput(S.ScPoint point)
    {
        if (_selectedPolyline is not null)
        {
            // The click need not lie on a vertex; the vertex nearest by straight-line distance is
            // used.
            var selectedIndex = GetNearestVertexIndex(_selectedPolyline, point);
            int labeled = _placer.CreateVertexBoundaryLabels(_drawing, _selectedPolyline, selectedIndex, _options);
            // The reported number is offset by StartingVertexNumber, so with a start of 1 and
            // index 2 nearest it reports vertex 3.
            _output.Record(labeled > 0 ? StringTable.eOT() + (_options.StartingVertexNumber + selectedIndex) + StringTable.eOt() : StringTable.eOs());
            return;
        }
        var entity = _drawing.HitTestEntity(point);
        if (entity is not S.ScPolyline polyline) { _output.Record(entity is null ? StringTable.eOU() : StringTable.emk()); return; }
        // In All mode the picked polyline is labeled at once, and the command stays in pick mode
        // for the next polyline.
        if (_options.SelectionMode == GalriNor.App.Models.LabelBoundaryVertexSelectionMode.All) { int labeled = _placer.CreateBoundaryLabels(_drawing, new SingleItemList<S.ScPolyline>(polyline), _options); _output.Record(labeled + StringTable.eOu());
            return; }
        // Any other vertex-selection mode keeps this polyline so that the following points label
        // single vertices.
        _selectedPolyline = polyline;
        _output.Record(StringTable.eOV());
    }
    public void SelectWindow(S.ScPoint startPoint, S.ScPoint endPoint, bool crossing)
    {
        // The count in the message covers only the polylines among the entities the window
        // selected.
        var selected = _drawing.SelectEntitiesInBox(startPoint, endPoint, crossing).OfType<S.ScPolyline>().Count();
        _output.Record(selected + StringTable.eOS());
    }
    public void OnSelectionResult(IReadOnlyList<S.ScEntity> selectedEntities, CadSelectionResultKind operationKind, bool extendExistingSelection)
    {
        // Non-polylines are dropped before the drawing selection is updated, so a mixed pick
        // contributes only its polylines.
        var matchedPolylines = selectedEntities.Where(entity => entity is S.ScPolyline).ToList();
        if (extendExistingSelection) _drawing.Selection.AddToSelection(_drawing.Entities, matchedPolylines); else _drawing.Selection.SetSelectionRange(_drawing.Entities, matchedPolylines);
        // The message receives both the number matched by this operation and the total number of
        // polylines now selected.
        _output.Record(SelectionHelpers.BuildSelectionMessage(operationKind, matchedPolylines.Count, _drawing.Selection.SelectedEntities.Count(entity => entity is S.ScPolyline), extendExistingSelection));
    }
    public void HandlePointMove(S.ScPoint point) { }
    public void Draw(SKCanvas canvas, ViewTransform viewport, bool darkTheme) { }
    public void Cancel() => IsComplete = true;

    private bool LabelSelectedPolylines(IReadOnlyList<S.ScEntity> selectedEntities)
    {
        // Non-polyline entities are skipped, and the returned count is what LabelGenerator
        // reports.
        int count = _placer.CreateBoundaryLabels(_drawing, selectedEntities.OfType<S.ScPolyline>(), _options);
        _output.Record(count + StringTable.eOv());
        return count > 0;
    }
    /// <summary>
    /// Linear scan that keeps the first vertex with the strictly smallest distance, so ties go to
    /// the lower index; an empty vertex list returns 0.
    /// </summary>
    private static int GetNearestVertexIndex(S.ScPolyline polyline, S.ScPoint point)
    {
        int bestIndex = 0; double bestDistance = double.MaxValue;
        for (int i = 0; i < polyline.Vertices.Count; i++) { var distance = S.ScPoint.Distance(polyline.Vertices[i], point); if (distance < bestDistance) { bestIndex = i; bestDistance = distance; } }
        return bestIndex;
    }
    /// <summary>
    /// Defaults to Select source, all vertices, coordinate content and easting-then-northing order;
    /// the other positional values are passed into the options record as they stand.
    /// </summary>
    private static LabelBoundaryCoordinatesOptions CreateDefaultOptions(CadDrawing cadRuntime) => new(
        GalriNor.App.Models.LabelBoundaryCoordinateSourceMode.Select,
        GalriNor.App.Models.LabelBoundaryVertexSelectionMode.All,
        GalriNor.App.Models.LabelBoundaryCoordinateContentMode.Coordinates,
        GalriNor.App.Models.LabelBoundaryCoordinateOrder.EastingNorthing,
        2,
        1,
        string.Empty,
        string.Empty,
        StringTable.CachedText12517(),
        StringTable.CNu(),
        string.Empty,
        LabelFactory.GetDefaultTextHeight(cadRuntime),
        StringTable.Ebp(),
        cadRuntime.TextStyles.CurrentStyleName,
        1.2f,
        0f,
        GalriNor.App.CAD.Enums.TextAttachmentPoint.BottomLeft);
}
