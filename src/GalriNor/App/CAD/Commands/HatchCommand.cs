/*
 * Fills closed areas with hatch entities and works in two modes. By default, a click runs boundary
 * detection over the visible drawing and hatches the enclosed area at that point, adding one
 * entity and finishing. Typing a select option switches to object selection. There, clicks and
 * window picks collect closed polylines, circles, ellipses and regions into selectedEntities, and
 * empty input turns each one into a hatch in a single undo step. TryGetHatchBoundary is the shared
 * test of which entities qualify, used by single picks, window picks and the final conversion.
 */
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;

namespace GalriNor.App.CAD.Commands;

public sealed class HatchCommand : ICadCommand, IObjectSelectionCommand, IObjectPickCommand, IUsesPointInputSnapCommand
{
    private readonly CadDrawing editor;
    private readonly CommandHistory prompt;
    /// <summary>
    /// Reused across clicks, and each click collects the visible segments again before searching.
    /// </summary>
    private readonly BoundaryDetector boundaryResolver = new();
    /// <summary>
    /// Filled only in select mode, and SelectAt keeps it free of duplicate Ids.
    /// </summary>
    private readonly List<ScEntity> selectedEntities = [];
    private bool isComplete;
    private bool isSelectingObjects;

    public HatchCommand(CadDrawing editor, CommandHistory prompt)
    {
        this.editor = editor;
        this.prompt = prompt;
    }

    public string Name => StringTable.CommandHatch();

    public CadToolKind Tool => CadToolKind.Hidden;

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

    /// <summary>
    /// Object snap is turned off for this command's point input.
    /// </summary>
    public bool AllowObjectSnap => false;

    public void Start()
    {
        prompt.Record(StringTable.PromptHatchStart());
        prompt.Record(StringTable.CommandHatch());
        prompt.Record(StringTable.PromptHatchOptions());
    }

    public bool HandleTextInput(string input)
    {
        // Options are compared trimmed and upper-cased, so spacing and letter case in the typed
        // option do not matter.
        var option = input.Trim().ToUpperInvariant();
        // Empty input ends selection only while in select mode. The raw input is tested here, so
        // whitespace-only input also counts as empty.
        if (IsSelectingObjects && string.IsNullOrWhiteSpace(input))
        {
            CompleteFromSelection();
            return true;
        }

        if (option == StringTable.OptionSelect() || option == StringTable.OptionSelectShort() || option == StringTable.OptionPromptSelect() || option == StringTable.OptionObjectSelect())
        {
            IsSelectingObjects = true;
            prompt.Record(StringTable.PromptHatchSelectMode());
            return true;
        }

        // The rectangle options only re-prompt and change no state.
        if (option == StringTable.GetString17027() || option == StringTable.OptionRectangle() || option == StringTable.OptionCorner())
        {
            prompt.Record(StringTable.PromptHatchRectangle());
            prompt.Record(StringTable.PromptHatchOptions());
            return true;
        }

        return false;
    }

    public void HandlePointInput(ScPoint point)
    {
        if (IsSelectingObjects)
        {
            SelectAt(point);
            return;
        }

        // Detection runs without cancellation. Any exception is reported in the history, and the
        // command stays active for another try.
        try
        {
            var options = new BoundaryDetectionOptions(editor.BoundaryGapTolerance);
            var treeBuildResult = boundaryResolver.CollectVisibleSegments(editor, options, CancellationToken.None);
            var result = boundaryResolver.FindBoundaryAt(treeBuildResult, point, CancellationToken.None);
            // Fewer than three vertices cannot enclose an area, so that result is treated like a
            // failed search.
            if (!result.Success || result.Vertices.Count < 3)
            {
                prompt.Record(StringTable.PromptHatchBoundaryNotFound());
                prompt.Record(StringTable.PromptHatchOptions());
                return;
            }

            AddHatch(result.Vertices);
            prompt.Record(StringTable.PromptHatchAreaCreated());
            IsComplete = true;
        }
        catch (Exception ex)
        {
            prompt.Record(StringTable.BoundaryDetectionFailed() + ex.Message);
            prompt.Record(StringTable.PromptHatchOptions());
        }
    }

    public void SelectAt(ScPoint point)
    {
        var entity = editor.HitTestEntity(point);
        if (entity is null || !TryGetHatchBoundary(entity, out _))
        {
            prompt.Record(StringTable.PromptHatchTargetNotFound());
            return;
        }

        // Entities are matched by Id, so clicking the same entity twice leaves the count
        // unchanged.
        if (selectedEntities.All(existing => existing.Id != entity.Id))
            selectedEntities.Add(entity);

        // Mirrors the collected list into the editor's selection so the picked entities show as
        // selected.
        editor.Selection.SetSelectionRange(editor.Entities, selectedEntities);
        prompt.Record($"{selectedEntities.Count}{StringTable.HatchSelectedCountSuffix()}");
        prompt.Record(StringTable.PromptSelectMoreObjects());
    }

    public void SelectWindow(ScPoint firstPoint, ScPoint oppositePoint, bool crossing)
        => OnSelectionResult(editor.QueryEntitiesInBox(firstPoint, oppositePoint, crossing), crossing ? CadSelectionResultKind.Crossing : CadSelectionResultKind.Window, false);

    public void OnSelectionResult(IReadOnlyList<ScEntity> matchedEntities, CadSelectionResultKind selectionKind, bool replaceSelection)
    {
        // TryGetHatchBoundary is passed as the filter so that only hatchable entities qualify.
        var matches = SelectionHelpers.SelectEntities(editor, selectedEntities, matchedEntities, replaceSelection, result => TryGetHatchBoundary(result, out _));

        var mode = replaceSelection
            ? StringTable.CrossingSelectMode()
            : StringTable.WindowSelectMode();
        prompt.Record($"{matches.Count}{StringTable.HatchSelectionAddedText()}{mode}{StringTable.SelectionTotalText()}{selectedEntities.Count}{StringTable.SelectionTotalSuffix()}");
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
        // Each qualifying entity gives one hatch, and the source entities stay in the drawing.
        var hatches = new List<ScHatch>();
        foreach (var entity in selectedEntities)
        {
            if (TryGetHatchBoundary(entity, out var vertices))
                hatches.Add(CreateHatch(vertices));
        }

        // With nothing valid, select mode is left, so the next click goes back to boundary
        // detection.
        if (hatches.Count == 0)
        {
            prompt.Record(StringTable.PromptHatchNoValidObjects());
            prompt.Record(StringTable.PromptHatchOptions());
            IsSelectingObjects = false;
            return;
        }

        // All hatches are added together under one undo name, and then the selection is cleared.
        editor.AddEntitiesWithUndo(hatches, StringTable.HatchUndoName());
        editor.Selection.ResetSelection(editor.Entities);
        prompt.Record($"{hatches.Count}{StringTable.HatchCreatedCountSuffix()}");
        IsComplete = true;
    }

    private void AddHatch(IReadOnlyList<ScPoint> vertices)
        => editor.AddEntityWithUndo(CreateHatch(vertices));

    /// <summary>
    /// Layer and color follow the current settings, but the line type is the fixed hatch line type
    /// rather than the current one.
    /// </summary>
    private ScHatch CreateHatch(IReadOnlyList<ScPoint> vertices)
        => new(
            vertices,
            editor.CurrentLayerName,
            editor.CurrentColorName,
            StringTable.ServiceHatchLinetype(),
            -1,
            StringTable.NumberCoordinateFormat());

    private static bool TryGetHatchBoundary(ScEntity entity, out IReadOnlyList<ScPoint> vertices)
    {
        // Circles and ellipses are sampled at 96 points. An open or short polyline, or any other
        // entity, yields an empty list and fails the three-vertex test below.
        vertices = entity switch
        {
            ScPolyline { IsClosed: true, Vertices.Count: >= 3 } polyline => polyline.Vertices,
            ScCircle circle => PointShapes.CirclePoints(circle.Center, circle.Radius, 96),
            ScEllipse ellipse => PointShapes.EllipsePoints(ellipse.Center, ellipse.MajorRadius, ellipse.MinorRadius, ellipse.RotationDegrees, 96),
            ScRegion region => region.Vertices,
            _ => Array.Empty<ScPoint>()
        };

        return vertices.Count >= 3;
    }
}
