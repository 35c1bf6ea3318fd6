/*
 * Places coordinate labels either at clicked points in Manual mode or along polylines in Polyline
 * mode, with PointCoordinateLabeler doing the placement. In Manual mode each click sets an anchor.
 * If the options ask for a text location, a second click places the text and a dashed preview
 * follows the cursor in between; otherwise the label is added at the anchor at once. In Polyline
 * mode an existing selection is labeled in Start; otherwise picks and windows gather polylines
 * into _selectedPolylines until empty input labels them and ends the command. The pending anchor
 * also serves as the snap reference point.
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
using S = GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands;

public sealed class PointCoordinateLabelCommand : ICadCommand, ISnapPointProvider, IObjectSelectionCommand, IObjectPickCommand, IUsesPointInputSnapCommand
{
    private readonly GalriNor.App.CAD.Annotation.PointCoordinateLabelOptions _options;
    private readonly CadDrawing _drawing;
    private readonly CommandHistory _output;
    private readonly PointCoordinateLabeler _placer = new();
    /// <summary>
    /// Polylines gathered in Polyline mode, held apart from the drawing's own selection and labeled
    /// only when empty input is entered.
    /// </summary>
    private readonly List<S.ScPolyline> _selectedPolylines = new();
    /// <summary>
    /// Anchor of the label being placed; while set, the next point becomes the text location, and
    /// it is also exposed as SnapReferencePoint.
    /// </summary>
    private S.ScPoint? _pendingAnchor;
    /// <summary>
    /// End of the preview line, set on the first click and then moved by HandlePointMove.
    /// </summary>
    private S.ScPoint? _pendingTextLocation;
    private bool _isComplete;
    /// <summary>
    /// Defaults to Manual mode, northing-then-easting order and fixed number format; the other
    /// positional values are passed into the options record as they stand.
    /// </summary>
    public PointCoordinateLabelCommand(CadDrawing cadRuntime, CommandHistory output) : this(cadRuntime, output, new(GalriNor.App.CAD.Annotation.CoordinateLabelMode.Manual, GalriNor.App.CAD.Annotation.PointCoordinateOrder.NorthingThenEasting, GalriNor.App.CAD.Annotation.PointCoordinateNumberFormat.Fixed, 2, StringTable.CNu(), string.Empty, StringTable.CachedText12517(), string.Empty, 1000, 2, LabelFactory.GetDefaultTextHeight(cadRuntime), StringTable.dGH(), cadRuntime.TextStyles.CurrentStyleName, GalriNor.App.CAD.Annotation.PointCoordinateHorizontalAlignment.Auto, 0, 1.2f, 0, 0, true, true, true, false, false, true, StringTable.bhG(), false, StringTable.bHx())) { }
    public PointCoordinateLabelCommand(CadDrawing cadRuntime, CommandHistory output, GalriNor.App.CAD.Annotation.PointCoordinateLabelOptions options) { _drawing = cadRuntime; _output = output; _options = options; }
    public string Name => StringTable.aws();
    public CadToolKind Tool => CadToolKind.Search;
    public bool IsComplete { get => _isComplete; private set => _isComplete = value; }
    /// <summary>
    /// Manual mode takes drawing points with snapping, while Polyline mode takes selections and
    /// picks.
    /// </summary>
    public CadToolMode InputMode => _options.LabelMode == GalriNor.App.CAD.Annotation.CoordinateLabelMode.Manual ? CadToolMode.Draw : CadToolMode.Select;
    public S.ScPoint? SnapReferencePoint => _pendingAnchor;
    public bool IsSelectingObjects => _options.LabelMode == GalriNor.App.CAD.Annotation.CoordinateLabelMode.Polyline && !IsComplete;
    public bool IsPickingObject => IsSelectingObjects;
    public bool UsesPointInputSnap => _options.LabelMode == GalriNor.App.CAD.Annotation.CoordinateLabelMode.Manual;
    public bool AllowObjectSnap => true;

    public void Start()
    {
        _output.Record(StringTable.eOJ());
        if (_options.LabelMode == GalriNor.App.CAD.Annotation.CoordinateLabelMode.Polyline)
        {
            var selected = new List<S.ScPolyline>();
            // Only polylines from the current selection are used; if there are none, the command
            // waits for picks instead.
            selected.AddRange(_drawing.Selection.SelectedEntities.OfType<S.ScPolyline>());
            IReadOnlyList<S.ScPolyline> polylines = new ListReadOnlyWrapper<S.ScPolyline>(selected);
            if (polylines.Count > 0) { LabelPolylines(polylines); IsComplete = true; return; }
            PromptForPolylineSelection();
            return;
        }
        PromptForAnchor();
    }
    public bool HandleTextInput(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            if (_options.LabelMode == GalriNor.App.CAD.Annotation.CoordinateLabelMode.Polyline)
            {
                // Empty input in Polyline mode always ends the command, either labeling what was
                // gathered or reporting that nothing was.
                if (_selectedPolylines.Count > 0) { LabelPolylines(_selectedPolylines); } else { _output.Record(StringTable.eOj()); }
                IsComplete = true;
                return true;
            }
            // In Manual mode empty input ends the command without placing a label for an anchor
            // still waiting for its text location.
            IsComplete = true; _output.Record(StringTable.eOK()); return true;
        }
        // Two keywords are acknowledged with a message and consumed without changing state; any
        // other text returns false for the caller to handle.
        if (input.Equals(StringTable.BBS(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.GetString16758(), StringComparison.OrdinalIgnoreCase))
        {
            _output.Record(StringTable.eOk()); return true;
        }
        return false;
    }
    public void HandlePointInput(S.ScPoint point)
    {
        // In Polyline mode a clicked point is treated as a pick of a single entity.
        if (_options.LabelMode == GalriNor.App.CAD.Annotation.CoordinateLabelMode.Polyline) { SelectAt(point); return; }
        if (_pendingAnchor is null)
        {
            _pendingAnchor = point; _pendingTextLocation = point;
            // Without a text-location prompt the label goes at the anchor itself and the state
            // resets at once, so each click places one label.
            if (!_options.PromptForTextLocation) { _placer.AddLabel(_drawing, _pendingAnchor.Value, _pendingAnchor.Value, _options); _output.Record(StringTable.eOL()); _pendingAnchor = null; _pendingTextLocation = null; PromptForAnchor(); return; }
            _output.Record(StringTable.eOl()); return;
        }
        // Second click: the label joins the stored anchor to this text location, then the state
        // resets for the next anchor.
        _placer.AddLabel(_drawing, _pendingAnchor.Value, point, _options);
        _output.Record(StringTable.eOL()); _pendingAnchor = null; _pendingTextLocation = null; PromptForAnchor();
    }
    public void SelectAt(S.ScPoint point)
    {
        S.ScEntity? entity = _drawing.HitTestEntity(point);
        // A miss becomes an empty list, which still produces a selection report and a new prompt.
        IReadOnlyList<S.ScEntity> hits = entity != null ? new SingleItemList<S.ScEntity>(entity) : Array.Empty<S.ScEntity>();
        OnSelectionResult(hits, CadSelectionResultKind.Picked, false);
    }
    /// <summary>
    /// Window selection passes extendExistingSelection as false, the same as a single pick.
    /// </summary>
    public void SelectWindow(S.ScPoint startPoint, S.ScPoint endPoint, bool crossing) => OnSelectionResult(_drawing.QueryEntitiesInBox(startPoint, endPoint, crossing), crossing ? CadSelectionResultKind.Crossing : CadSelectionResultKind.Window, false);
    public void OnSelectionResult(IReadOnlyList<S.ScEntity> selectedEntities, CadSelectionResultKind operationKind, bool extendExistingSelection)
    {
        // The candidates list goes to SelectEntities and is read back afterwards, so the gathered
        // set is rebuilt from what that call leaves, keeping only polylines.
        var candidates = _selectedPolylines.Cast<S.ScEntity>().ToList();
        var matchedEntities = SelectionHelpers.SelectEntities(_drawing, candidates, selectedEntities, extendExistingSelection, entity => entity is S.ScPolyline);
        _selectedPolylines.Clear(); _selectedPolylines.AddRange(candidates.OfType<S.ScPolyline>());
        // Reports the count matched by this operation and the total gathered so far, then prompts
        // again.
        _output.Record(SelectionHelpers.BuildSelectionMessage(operationKind, matchedEntities.Count, _selectedPolylines.Count, extendExistingSelection));
        PromptForPolylineSelection();
    }
    public void HandlePointMove(S.ScPoint point)
    {
        // The cursor is tracked only while an anchor waits for its text location.
        if (_options.LabelMode == GalriNor.App.CAD.Annotation.CoordinateLabelMode.Manual && _options.PromptForTextLocation && _pendingAnchor.HasValue) { _pendingTextLocation = point; }
    }
    public void Draw(SKCanvas canvas, ViewTransform viewport, bool darkTheme)
    {
        // The preview is drawn only when every condition of a pending two-click placement holds.
        if (_options.LabelMode != GalriNor.App.CAD.Annotation.CoordinateLabelMode.Manual || !_options.PromptForTextLocation || !_pendingAnchor.HasValue || !_pendingTextLocation.HasValue) return;
        EntityDrawing.DrawDashedLine(canvas, viewport, _pendingAnchor.Value, _pendingTextLocation.Value, darkTheme);
    }
    /// <summary>
    /// Both pending points are cleared so no preview is drawn after cancelling.
    /// </summary>
    public void Cancel() { _pendingAnchor = null; _pendingTextLocation = null; IsComplete = true; }
    private void LabelPolylines(IEnumerable<S.ScPolyline> polylines)
    { int count = _placer.AddPolylineLabels(_drawing, polylines, _options); _output.Record(count + StringTable.eOM()); }
    private void PromptForAnchor() => _output.Record(StringTable.eOm());
    private void PromptForPolylineSelection() => _output.Record(StringTable.eON());
}
