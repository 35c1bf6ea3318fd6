/*
 * Runs interactive grip editing for the selected, editable entities: it hit-tests screen points
 * against their grips, drives a drag session that moves geometry, records one undo step per drag,
 * and draws the grips with drag feedback. BeginEdit snapshots every entity and the selection,
 * opens a deferred update, and captures any coincident polyline vertices or label grip state. Each
 * ApplyEdit then sends the drag point down one of four paths, in a fixed priority order. EndEdit
 * pushes the undo step and commits the deferred update, while CancelEdit restores the snapshot and
 * cancels it. Either one ends in CompleteDrag, which clears all shared session state, so calls
 * must run BeginEdit, then any number of ApplyEdit, then EndEdit or CancelEdit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CadUndoCommands;
using Collections;
using Geometry;
using SkiaSharp;
using Subdivision;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace CadImport;

public sealed partial class GripEditor
{
    /// <summary>
    /// Pixel size handed to GetBounds when grips are drawn; hit-testing uses GripHitRadiusPixels
    /// instead.
    /// </summary>
    public const float GripDrawSize = 9f;
    private const float GripHitRadiusPixels = 13f;
    private readonly CadDrawing _editor;
    /// <summary>
    /// Outside a drag this follows the pointer; during a drag it is pinned to the active grip.
    /// </summary>
    private CadGripPoint? _hoverGrip;
    private CadGripPoint? _activeGrip;
    /// <summary>
    /// World position of the grabbed grip at drag start: the origin for linked-vertex deltas and
    /// the start of the relation line and anchor marker.
    /// </summary>
    private ScPoint? _activeGripSourcePoint;
    /// <summary>
    /// Empty unless a SaveAs grip on a polyline was grabbed; holds every coincident vertex found at
    /// drag start.
    /// </summary>
    private List<OriginalVertex>? _linkedPolylineVertexSources;
    private CoordinateLabelGripState? _activeCoordinateLabelState;
    private ParcelLabelGripState? _activeParcelLabelState;
    /// <summary>
    /// Clones of every entity, not just the selected ones, so CancelEdit can swap the whole list
    /// back and the undo action receives the full prior state.
    /// </summary>
    private List<ScEntity>? _beforeEntities;
    private List<Guid>? _beforeSelectedIds;
    /// <summary>
    /// Opened in BeginEdit. SetCoordinateGripDragMode takes it and either commits or cancels it,
    /// leaving the field null.
    /// </summary>
    private CadDrawing.DeferredUpdateScope? _activeSheetTransition;
    /// <summary>
    /// Set only in FinishDrag and cleared only in BeginEdit, so it outlives CompleteDrag.
    /// </summary>
    private bool _completedTextRotationEdit;
    private readonly CoordinateLabelGripHandler _coordinateLabelGripController = new();
    private readonly ParcelLabelCalloutService _parcelLabelGripController = new();
    /// <summary>
    /// When absent, or when it returns null, the callout settings are built from null preferences.
    /// </summary>
    private readonly Func<CadNodSidecarData?>? _getNodData;

    public GripEditor(CadDrawing editor, Func<CadNodSidecarData?>? getNodData = null)
    {
        _editor = editor;
        _getNodData = getNodData;
    }

    public CadGripPoint? HoverGrip => _hoverGrip;

    public CadGripPoint? ActiveGrip => _activeGrip;

    public bool IsEditing => _activeGrip != null;

    /// <summary>
    /// A Print grip on a text entity counts as a rotation drag.
    /// </summary>
    public bool IsRotatingText => _activeGrip is { GripType: CadGripKind.Print, Entity: ScText };

    /// <summary>
    /// True only after the most recently completed edit was a text rotation
    /// (not just "currently rotating" and not just "was rotating at some point").
    /// </summary>
    public bool LastCompletedEditWasTextRotation => _completedTextRotationEdit;

    /// <summary>
    /// During a text rotation, exposes the text's insertion point as the constraint base; null
    /// otherwise.
    /// </summary>
    public ScPoint? ActiveDraftingConstraintBase =>
        _activeGrip is { GripType: CadGripKind.Print, Entity: ScText text }
            ? text.GetInsertionPoint()
            : null;

    /// <summary>
    /// Searches in reverse because Draw paints grips in forward order. Where grips overlap, the one
    /// painted last, on top, wins the hit test.
    /// </summary>
    public CadGripPoint? FindGripAt(SKPoint screenPoint)
    {
        foreach (var grip in GetAllGrips().Reverse())
        {
            if (grip.ContainsPoint(screenPoint, _editor.Viewport.WorldToScreen, GripHitRadiusPixels))
                return grip;
        }

        return null;
    }

    public void UpdateHover(SKPoint screenPoint)
    {
        _hoverGrip = IsEditing ? _activeGrip : FindGripAt(screenPoint);
    }

    public void ClearHover()
    {
        if (!IsEditing)
            _hoverGrip = null;
    }

    /// <summary>
    /// Returns false and starts no session when no grip is under the point.
    /// </summary>
    public bool BeginEdit(SKPoint screenPoint)
    {
        var grip = FindGripAt(screenPoint);
        if (grip == null)
            return false;

        _completedTextRotationEdit = false;
        // Snapshots are taken before anything moves, so they capture the true pre-drag state.
        _beforeEntities = _editor.Entities.Select(entity => entity.Clone()).ToList();
        _beforeSelectedIds = _editor.Selection.SelectedEntities.Select(entity => entity.Id).ToList();
        _activeSheetTransition = _editor.BeginDeferredUpdate();
        _activeGrip = grip;
        _hoverGrip = grip;
        _activeGripSourcePoint = grip.Value.WorldPoint;
        // Yields an empty list, not null, for other grip kinds, so Update's Count check handles
        // both cases.
        _linkedPolylineVertexSources = CapturePolylineVertexGripSourcesIfNeeded(grip.Value);
        // Label states are never set up for Print grips. If both controllers accept the grip, both
        // states are stored, but Update consults the coordinate state first.
        if (grip.Value.GripType != CadGripKind.Print && _coordinateLabelGripController.TryBeginGripEdit(_editor, grip.Value, entity => IsEntityEditable(entity), out var labelState))
            _activeCoordinateLabelState = labelState;

        if (grip.Value.GripType != CadGripKind.Print && _parcelLabelGripController.TryCreateGripState(_editor, grip.Value, entity => IsEntityEditable(entity), out var parcelLabelState))
            _activeParcelLabelState = parcelLabelState;
        return true;
    }

    /// <summary>
    /// Logs the failing drag point with session context, then rethrows, so callers still see the
    /// failure.
    /// </summary>
    public void ApplyEdit(ScPoint worldPoint)
    {
        try
        {
            Update(worldPoint);
        }
        catch (Exception ex)
        {
            CadDiagnostics.WriteErrorLog(
                "CadGripEditSession.DragTo",
                ex,
                _editor,
                this,
                worldPoint,
                "linkedSourceCount=" + (_linkedPolylineVertexSources?.Count ?? 0).ToString() +
                " coordinateLabelState=" + (_activeCoordinateLabelState != null) +
                " parcelLabelState=" + (_activeParcelLabelState != null));
            throw;
        }
    }

    /// <summary>
    /// Priority order is linked polyline vertices, then coordinate label, then parcel label, then
    /// the entity's own MoveGrip. Each branch refreshes _activeGrip and _hoverGrip so rendering
    /// follows the drag.
    /// </summary>
    private void Update(ScPoint worldPoint)
    {
        if (_activeGrip == null)
            return;

        var activeGrip = _activeGrip.Value;
        var linkedPolylineVertexSources = _linkedPolylineVertexSources;
        // The linked path also requires the active grip's entity to be a polyline.
        if (linkedPolylineVertexSources is { Count: > 0 } &&
            _activeGripSourcePoint != null &&
            activeGrip.Entity is ScPolyline)
        {
            MoveLinkedPolylineVertices(activeGrip, linkedPolylineVertexSources, _activeGripSourcePoint.Value, worldPoint);
            return;
        }
        var coordinateLabelState = _activeCoordinateLabelState;
        if (coordinateLabelState != null)
        {
            _coordinateLabelGripController.ApplyGripMove(_editor, activeGrip, coordinateLabelState, worldPoint, entity => IsEntityEditable(entity), out var updatedGrip);
            _activeGrip = updatedGrip;
            _hoverGrip = _activeGrip;
            return;
        }

        var parcelLabelState = _activeParcelLabelState;
        if (parcelLabelState != null)
        {
            _parcelLabelGripController.MoveLabelGrip(_editor, activeGrip, parcelLabelState, worldPoint, entity => IsEntityEditable(entity), GetParcelLabelCalloutSettings(), out var updatedGrip);
            _activeGrip = updatedGrip;
            _hoverGrip = _activeGrip;
            return;
        }

        // Re-resolves the entity by Id from the live list rather than using the grip's stored
        // reference. If the entity is gone, the drag point is ignored.
        var entity = _editor.Entities.FirstOrDefault(entity => entity.Id == activeGrip.EntityId);
        if (entity == null)
            return;

        var updated = activeGrip with { Entity = entity };
        entity.MoveGrip(updated, worldPoint);
        // Re-reads the grip from the moved entity so its position and entity match the new
        // geometry.
        _activeGrip = ResolveUpdatedGrip(entity, activeGrip, worldPoint);
        _hoverGrip = _activeGrip;
    }

    public void EndEdit()
    {
        try
        {
            // Logs with context and rethrows, like ApplyEdit.
            FinishDrag();
        }
        catch (Exception ex)
        {
            CadDiagnostics.WriteErrorLog(
                "CadGripEditSession.EndDrag",
                ex,
                _editor,
                this,
                _activeGrip?.WorldPoint,
                "liveEntityCount=" + (_beforeEntities?.Count ?? 0).ToString());
            throw;
        }
    }

    /// <summary>
    /// Without a session or snapshot, this only clears state.
    /// </summary>
    private void FinishDrag()
    {
        var activeGrip = _activeGrip;
        var beforeEntities = _beforeEntities;
        if (activeGrip == null || beforeEntities == null)
        {
            CompleteDrag();
            return;
        }

        // Must be read before CompleteDrag, because IsRotatingText depends on _activeGrip.
        this._completedTextRotationEdit = IsRotatingText;
        _editor.PushUndo(new EntitiesUndoAction("Edit", beforeEntities, null));
        // Commits the deferred update here. The later CompleteDrag call then finds the scope gone
        // and does nothing.
        SetCoordinateGripDragMode(true);
        CompleteDrag();
    }

    /// <summary>
    /// Entities and selection are restored before CompleteDrag, because RestoreSelection may fall
    /// back to _activeGrip.
    /// </summary>
    public void CancelEdit()
    {
        if (_beforeEntities != null)
        {
            _editor.ReplaceEntities(_beforeEntities);
            RestoreSelection();
        }

        SetCoordinateGripDragMode(false);
        CompleteDrag();
    }

    /// <summary>
    /// The relation line is drawn beneath the grips and the start anchor on top of them.
    /// </summary>
    public void Draw(SKCanvas canvas, bool isDarkTheme)
    {
        RenderActiveTextMoveRelation(canvas, isDarkTheme);
        foreach (var grip in GetAllGrips())
            RenderGrip(canvas, grip, isDarkTheme);
        RenderActiveTextMoveIntent(canvas, isDarkTheme);
    }

    /// <summary>
    /// Yields only selected entities that pass IsEntityEditable, in selection order, and each
    /// entity's grips in its own order.
    /// </summary>
    private IEnumerable<CadGripPoint> GetAllGrips()
    {
        foreach (var entity in _editor.Selection.SelectedEntities.Where(IsEntityEditable))
        foreach (var grip in entity.GetGripPoints())
            yield return grip;
    }

    /// <summary>
    /// Matches on grip type and index. If no live grip matches, FirstOrDefault gives a default
    /// struct whose Entity is null, and the old grip is returned with the new entity and the drag
    /// point.
    /// </summary>
    private CadGripPoint ResolveUpdatedGrip(ScEntity entity, CadGripPoint grip, ScPoint worldPoint)
    {
        var liveGrip = entity.GetGripPoints().FirstOrDefault(candidate =>
            candidate.GripType == grip.GripType &&
            candidate.Index == grip.Index);
        return liveGrip.Entity == null
            ? grip with { Entity = entity, WorldPoint = worldPoint }
            : liveGrip;
    }

    /// <summary>
    /// Gathers every vertex of every editable polyline within 0.01 of the grabbed point, including
    /// the grabbed vertex itself and coincident vertices of the same polyline. Two polylines
    /// sharing a corner at (5,5) therefore move together.
    /// </summary>
    private List<OriginalVertex> CapturePolylineVertexGripSourcesIfNeeded(CadGripPoint grip)
    {
        if (grip.GripType != CadGripKind.SaveAs || grip.Entity is not ScPolyline)
            return [];

        var originalPoint = grip.WorldPoint;
        var sources = new List<OriginalVertex>();
        foreach (var polyline in _editor.Entities.OfType<ScPolyline>().Where(IsEntityEditable))
        {
            for (var index = 0; index < polyline.Vertices.Count; index++)
            {
                var vertex = polyline.Vertices[index];
                if (ScPoint.PreciseDistance(vertex, originalPoint) <= 0.01f)
                    sources.Add(new OriginalVertex(polyline.Id, index, vertex));
            }
        }

        return sources;
    }

    /// <summary>
    /// Each vertex is placed at its original position plus the total delta from the drag start,
    /// never its current position plus a step, so repeated calls do not accumulate. With a source
    /// of (10,0,0) and a pointer at (12,3,0), the delta is (2,3,0), and an original vertex at
    /// (10,0.005,0) moves to (12,3.005,0).
    /// </summary>
    private void MoveLinkedPolylineVertices(
        CadGripPoint activeGrip,
        IReadOnlyList<OriginalVertex> sources,
        ScPoint sourcePoint,
        ScPoint worldPoint)
    {
        var deltaX = worldPoint.PreciseX - sourcePoint.PreciseX;
        var deltaY = worldPoint.PreciseY - sourcePoint.PreciseY;
        var deltaZ = worldPoint.PreciseZ - sourcePoint.PreciseZ;
        ScPolyline? activePolyline = null;

        foreach (var source in sources)
        {
            var polyline = _editor.Entities.FirstOrDefault(entity => entity.Id == source.EntityId) as ScPolyline;
            // Skips sources whose polyline was removed, became uneditable, or no longer has that
            // vertex index.
            if (polyline == null || !IsEntityEditable(polyline) ||
                source.VertexIndex < 0 || source.VertexIndex >= polyline.Vertices.Count)
                continue;

            var movedPoint = new ScPoint(
                source.OriginalPoint.PreciseX + deltaX,
                source.OriginalPoint.PreciseY + deltaY,
                source.OriginalPoint.PreciseZ + deltaZ);
            polyline.SetVertex(source.VertexIndex, movedPoint);
            if (polyline.Id == activeGrip.EntityId)
                activePolyline = polyline;
        }

        // If the active polyline was skipped, the grip keeps its old identity but follows the
        // pointer.
        _activeGrip = activePolyline == null
            ? activeGrip with { WorldPoint = worldPoint }
            : ResolveUpdatedGrip(activePolyline, activeGrip, worldPoint);
        _hoverGrip = _activeGrip;
    }

    /// <summary>
    /// A layer that FindByName does not find is treated as unlocked.
    /// </summary>
    private bool IsEntityEditable(ScEntity entity)
    {
        if (!_editor.IsEntityVisible(entity) || entity.IsRenderSuppressed)
            return false;

        return _editor.Layers.FindByName(entity.LayerName)?.IsLocked != true;
    }

    private void RenderGrip(SKCanvas canvas, CadGripPoint grip, bool isDarkTheme)
    {
        // Compares entity Id, type and index rather than whole structs, because the entity and
        // world point change as the drag proceeds.
        var isHot = _activeGrip?.EntityId == grip.EntityId && _activeGrip.Value.GripType == grip.GripType && _activeGrip.Value.Index == grip.Index;
        var isHover = _hoverGrip?.EntityId == grip.EntityId && _hoverGrip.Value.GripType == grip.GripType && _hoverGrip.Value.Index == grip.Index;
        var screenPoint = grip.GetBounds(_editor.Viewport.WorldToScreen, GripDrawSize);
        // Print grips are drawn as a round handle instead of a square.
        if (grip.GripType == CadGripKind.Print)
        {
            RenderArcCenterGrip(canvas, screenPoint, isHot, isHover, isDarkTheme);
            return;
        }

        // Fill priority is active, then hover, then normal.
        var fillColor = isHot ? GripColors.RotateHandleFillColor(isDarkTheme) : isHover ? GripColors.HoverGripFillColor(isDarkTheme) : GripColors.GripFillColor(isDarkTheme);
        using var fillPaint = new SKPaint { Color = fillColor, IsAntialias = false, Style = SKPaintStyle.Fill };
        using var outlinePaint = new SKPaint { Color = GripColors.GripOutlineColor(isDarkTheme), IsAntialias = false, StrokeWidth = 1f, Style = SKPaintStyle.Stroke };
        canvas.DrawRect(screenPoint, fillPaint);
        canvas.DrawRect(screenPoint, outlinePaint);
    }

    /// <summary>
    /// The outer circle's radius is 0.62 times the larger side, so a 9-pixel square gives about
    /// 5.58. The inner arc uses 0.58 of that, starting at 210 degrees and sweeping 245, and a short
    /// open stroke completes the accent.
    /// </summary>
    private void RenderArcCenterGrip(SKCanvas canvas, SKRect rect, bool isHot, bool isHover, bool isDarkTheme)
    {
        var strokeColor = isHot || isHover
            ? GripColors.RotateHandleFillColor(isDarkTheme)
            : GripColors.RotateArcColor(isDarkTheme);
        var center = new SKPoint(rect.MidX, rect.MidY);
        var radius = MathF.Max(rect.Width, rect.Height) * 0.62f;

        using var clearPaint = new SKPaint
        {
            Color = GripColors.RotateHandleBackgroundColor(isDarkTheme),
            IsAntialias = true,
            Style = SKPaintStyle.Fill
        };
        using var ringPaint = new SKPaint
        {
            Color = strokeColor,
            IsAntialias = true,
            StrokeWidth = 1.6f,
            Style = SKPaintStyle.Stroke,
            StrokeCap = SKStrokeCap.Round
        };

        canvas.DrawCircle(center, radius, clearPaint);
        canvas.DrawCircle(center, radius, ringPaint);

        var arcRadius = radius * 0.58f;
        var arcRect = new SKRect(center.X - arcRadius, center.Y - arcRadius, center.X + arcRadius, center.Y + arcRadius);
        canvas.DrawArc(arcRect, 210f, 245f, false, ringPaint);

        using var accentPath = new SKPath();
        var accentCenterX = center.X + radius * 0.38f;
        var accentCenterY = center.Y - radius * 0.5f;
        accentPath.MoveTo(accentCenterX, accentCenterY);
        accentPath.LineTo(accentCenterX + radius * 0.35f, accentCenterY - radius * 0.05f);
        accentPath.LineTo(accentCenterX + radius * 0.13f, accentCenterY + radius * 0.28f);
        canvas.DrawPath(accentPath, ringPaint);
    }

    /// <summary>
    /// Draws only while a session has a start point. The dashed line, 10 pixels on and 7 off, runs
    /// from that start point to the current grip, or from the text's insertion point while
    /// rotating.
    /// </summary>
    private void RenderActiveTextMoveRelation(SKCanvas canvas, bool isDarkTheme)
    {
        if (_activeGrip == null || _activeGripSourcePoint == null)
            return;

        var activeGrip = _activeGrip.Value;
        var from = IsRotatingText && activeGrip.Entity is ScText activeText
            ? _editor.Viewport.WorldToScreen(activeText.GetInsertionPoint())
            : _editor.Viewport.WorldToScreen(_activeGripSourcePoint.Value);
        var to = _editor.Viewport.WorldToScreen(activeGrip.WorldPoint);
        using var relationPaint = new SKPaint
        {
            Color = IsRotatingText ? GripColors.RotateArcColor(isDarkTheme) : GripColors.ConstraintLineColor(isDarkTheme),
            IsAntialias = true,
            StrokeWidth = 1.25f,
            Style = SKPaintStyle.Stroke,
            PathEffect = SKPathEffect.CreateDash([10f, 7f], 0f)
        };
        canvas.DrawLine(from, to, relationPaint);
    }

    /// <summary>
    /// Marks the drag start with a square 4.5 pixels either side of the point. It is hidden during
    /// text rotation, where the relation line starts at the insertion point instead.
    /// </summary>
    private void RenderActiveTextMoveIntent(SKCanvas canvas, bool isDarkTheme)
    {
        if (_activeGripSourcePoint == null)
            return;

        if (IsRotatingText)
            return;

        var worldPoint = _activeGripSourcePoint.Value;
        var center = _editor.Viewport.WorldToScreen(worldPoint);
        var markerRadius = 4.5f;
        var rect = new SKRect(center.X - markerRadius, center.Y - markerRadius, center.X + markerRadius, center.Y + markerRadius);
        using var fillPaint = new SKPaint { Color = GripColors.BaseAnchorFillColor(isDarkTheme), IsAntialias = false, Style = SKPaintStyle.Fill };
        using var outlinePaint = new SKPaint { Color = GripColors.BaseAnchorOutlineColor(isDarkTheme), IsAntialias = false, StrokeWidth = 1f, Style = SKPaintStyle.Stroke };
        canvas.DrawRect(rect, fillPaint);
        canvas.DrawRect(rect, outlinePaint);
    }

    /// <summary>
    /// Calls SetCoordinateGripDragMode(false), so any deferred update still open is cancelled, not
    /// committed.
    /// </summary>
    private void CompleteDrag()
    {
        _activeGrip = null;
        _hoverGrip = null;
        _activeGripSourcePoint = null;
        _linkedPolylineVertexSources = null;
        _activeCoordinateLabelState = null;
        _activeParcelLabelState = null;
        _beforeEntities = null;
        _beforeSelectedIds = null;
        SetCoordinateGripDragMode(false);
    }

    /// <summary>
    /// Clears the field before acting, so a second call finds nothing and does nothing.
    /// </summary>
    private void SetCoordinateGripDragMode(bool commitSheetTransition)
    {
        var sheetTransition = _activeSheetTransition;
        _activeSheetTransition = null;
        if (commitSheetTransition)
            sheetTransition?.Commit();
        else
            sheetTransition?.Cancel();
    }

    /// <summary>
    /// Reads the sidecar data fresh on each drag step and passes its collected Calloutshape values
    /// to FromPreferences.
    /// </summary>
    private ParcelLabelCalloutSettings GetParcelLabelCalloutSettings()
    {
        var nodData = _getNodData?.Invoke();
        return ParcelLabelCalloutSettings.FromPreferences(
            nodData == null ? null : SidecarStore.CollectStringValues(nodData, "Calloutshape"));
    }

    /// <summary>
    /// Reselects the entities saved at BeginEdit. If none were saved, it falls back to selecting
    /// the active grip's entity.
    /// </summary>
    private void RestoreSelection()
    {
        var selectedIds = _beforeSelectedIds;
        if (selectedIds != null && selectedIds.Count > 0)
        {
            _editor.Selection.SetSelectionRange(_editor.Entities, _editor.Entities.Where(entity => selectedIds.Contains(entity.Id)));
            return;
        }

        var activeEntityId = _activeGrip?.EntityId;
        if (activeEntityId.HasValue)
            _editor.Selection.SetSelection(_editor.Entities, _editor.Entities.FirstOrDefault(entity => entity.Id == activeEntityId.Value));
    }

    /// <summary>
    /// A polyline vertex's position at drag start, keyed by polyline Id and vertex index.
    /// </summary>
    private readonly record struct OriginalVertex(Guid EntityId, int VertexIndex, ScPoint OriginalPoint);

    /// <summary>
    /// Hover and active-handle fills share values, as do the rotation arc and the constraint line,
    /// so those pairs always render alike.
    /// </summary>
    private static class GripColors
    {
        public static SKColor GripFillColor(bool isDarkTheme) => isDarkTheme ? new SKColor(34, 216, 200) : new SKColor(0, 140, 131);
        public static SKColor HoverGripFillColor(bool isDarkTheme) => isDarkTheme ? new SKColor(85, 229, 157) : new SKColor(0, 110, 100);
        public static SKColor RotateHandleFillColor(bool isDarkTheme) => isDarkTheme ? new SKColor(85, 229, 157) : new SKColor(0, 110, 100);
        public static SKColor GripOutlineColor(bool isDarkTheme) => isDarkTheme ? new SKColor(205, 255, 248) : new SKColor(0, 80, 74);
        public static SKColor RotateArcColor(bool isDarkTheme) => isDarkTheme ? new SKColor(245, 184, 34) : new SKColor(168, 102, 0);
        public static SKColor RotateHandleBackgroundColor(bool isDarkTheme) => isDarkTheme ? new SKColor(10, 22, 27, 230) : new SKColor(255, 249, 230, 235);
        public static SKColor ConstraintLineColor(bool isDarkTheme) => isDarkTheme ? new SKColor(245, 184, 34) : new SKColor(168, 102, 0);
        public static SKColor BaseAnchorFillColor(bool isDarkTheme) => isDarkTheme ? new SKColor(235, 64, 64) : new SKColor(188, 24, 35);
        public static SKColor BaseAnchorOutlineColor(bool isDarkTheme) => isDarkTheme ? new SKColor(255, 244, 170) : new SKColor(80, 44, 0);
    }
}
