/*
 * Turns selected closed shapes into region entities that replace the originals. The command starts
 * in selection mode. Clicks, window picks and crossing picks add closed polylines, circles and
 * ellipses to selectedEntities, and empty input commits. CompleteFromSelection converts each
 * entity through TryGetRegionBoundary, then removes every selected source and adds the new regions
 * behind one undo action. TryGetRegionBoundary is also the pick filter, so existing regions and
 * open polylines are rejected when picked.
 */
using CadImport;
using CadUndoCommands;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Commands;

public sealed class RegionCommand : ICadCommand, IObjectSelectionCommand, IObjectPickCommand
{
    private readonly CadDrawing editor;
    private readonly CommandHistory prompt;
    private readonly List<ScEntity> selectedEntities = [];
    private bool isComplete;
    private bool isSelectingObjects;

    public RegionCommand(CadDrawing editor, CommandHistory prompt)
    {
        this.editor = editor;
        this.prompt = prompt;
    }

    public string Name => StringTable.CommandRegion();

    public CadToolKind Tool => CadToolKind.Required;

    public bool IsComplete
    {
        get => isComplete;
        private set => isComplete = value;
    }

    public bool IsSelectingObjects
    {
        get => isSelectingObjects;
        private set => isSelectingObjects = value;
    }

    public bool IsPickingObject => IsSelectingObjects;

    public void Start()
    {
        // There is no other mode, and nothing here turns selection off before the command
        // completes or is cancelled.
        IsSelectingObjects = true;
        prompt.Record(StringTable.PromptRegionSelect());
        prompt.Record(StringTable.PromptRegionEnter());
    }

    public bool HandleTextInput(string input)
    {
        if (IsSelectingObjects && string.IsNullOrWhiteSpace(input))
        {
            CompleteFromSelection();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Every click is a pick; there is no boundary-detection path.
    /// </summary>
    public void HandlePointInput(ScPoint point)
        => SelectAt(point);

    public void SelectAt(ScPoint point)
    {
        var entity = editor.HitTestEntity(point);
        if (entity is null || !TryGetRegionBoundary(entity, out _))
        {
            prompt.Record(StringTable.PromptRegionTargetNotFound());
            return;
        }

        // The Id comparison keeps the same entity from being added twice.
        if (selectedEntities.All(existing => existing.Id != entity.Id))
            selectedEntities.Add(entity);

        editor.Selection.SetSelectionRange(editor.Entities, selectedEntities);
        prompt.Record($"{selectedEntities.Count}{StringTable.RegionSelectedCountSuffix()}");
        prompt.Record(StringTable.PromptSelectMoreObjects());
    }

    public void SelectWindow(ScPoint firstPoint, ScPoint oppositePoint, bool crossing)
        => OnSelectionResult(editor.QueryEntitiesInBox(firstPoint, oppositePoint, crossing), crossing ? CadSelectionResultKind.Crossing : CadSelectionResultKind.Window, false);

    public void OnSelectionResult(IReadOnlyList<ScEntity> matchedEntities, CadSelectionResultKind selectionKind, bool replaceSelection)
    {
        // TryGetRegionBoundary is the filter, so only convertible entities are accepted from the
        // window.
        var matches = SelectionHelpers.SelectEntities(editor, selectedEntities, matchedEntities, replaceSelection, result => TryGetRegionBoundary(result, out _));

        var mode = replaceSelection
            ? StringTable.CrossingSelectMode()
            : StringTable.WindowSelectMode();
        prompt.Record($"{matches.Count}{StringTable.RegionSelectionAddedText()}{mode}{StringTable.SelectionTotalText()}{selectedEntities.Count}{StringTable.SelectionTotalSuffix()}");
        prompt.Record(StringTable.PromptSelectMoreObjects());
    }

    public void HandlePointMove(ScPoint point)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform viewport, bool isDarkTheme)
    {
    }

    public void Cancel() => IsComplete = true;

    private void CompleteFromSelection()
    {
        var regions = new List<ScRegion>();
        foreach (var entity in selectedEntities)
        {
            if (TryGetRegionBoundary(entity, out var region))
                regions.Add(region!);
        }

        // With nothing convertible, nothing changes and selection continues with a new prompt.
        if (regions.Count == 0)
        {
            prompt.Record(StringTable.PromptRegionNoValidObjects());
            prompt.Record(StringTable.PromptRegionEnter());
            return;
        }

        // The single undo action is pushed ahead of the changes. The removals and additions below
        // use RemoveEntity and AddEntityInternal, not the with-undo methods, so no further undo
        // entries are pushed here.
        var action = new EntitiesUndoAction(StringTable.RegionUndoName(), editor.Entities, null);
        editor.PushUndo(action);

        // Sources are removed before the regions are added, and each region was built from one of
        // those sources.
        foreach (var entity in selectedEntities)
            editor.RemoveEntity(entity);
        foreach (var region in regions)
            editor.AddEntityInternal(region);

        // Clears the selection, which still held the now-removed sources.
        editor.Selection.ResetSelection(editor.Entities);

        prompt.Record($"{regions.Count}{StringTable.RegionCreatedCountSuffix()}");
        IsComplete = true;
    }

    private static bool TryGetRegionBoundary(ScEntity entity, out ScRegion? region)
    {
        region = null;
        // Circles and ellipses are sampled at 96 points. Unlike in hatching, an existing region is
        // not a valid source and falls through to an empty list.
        IReadOnlyList<ScPoint> vertices = entity switch
        {
            ScPolyline { IsClosed: true, Vertices.Count: >= 3 } polyline => polyline.Vertices,
            ScCircle circle => PointShapes.CirclePoints(circle.Center, circle.Radius, 96),
            ScEllipse ellipse => PointShapes.EllipsePoints(ellipse.Center, ellipse.MajorRadius, ellipse.MinorRadius, ellipse.RotationDegrees, 96),
            _ => Array.Empty<ScPoint>()
        };

        if (vertices.Count < 3)
            return false;

        // The region keeps the source's layer, color, line type and weight rather than the current
        // settings.
        region = new ScRegion(vertices, entity.LayerName, entity.ColorName, entity.LineTypeName, entity.LineWeight);
        return true;
    }
}
