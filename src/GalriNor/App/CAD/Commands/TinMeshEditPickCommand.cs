/*
 * Edits a triangulated mesh from the user's clicks and typed options, and hands each finished edit
 * to the callback given at construction. Outside Synced mode, one click runs one service call
 * chosen by mode: flip an edge, delete a triangle, or, in Conflicted mode, pick two vertices for a
 * breakline. In Synced mode the command runs a small state machine kept in the step field. Typed
 * options choose between picking edges, a maximum edge length, a two-point cutting line or a
 * closed polyline boundary, and each stage changes the input mode and snapping reported to the
 * host. Once a result is applied, the command marks itself complete.
 */
using System.Globalization;
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Services.Terrain;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Pick-driven mesh editing: flips edges, deletes triangles, inserts breaklines between two vertices,
/// or removes edges by length, by a crossing line or inside a closed polyline boundary.
/// </summary>
public sealed class TinMeshEditPickCommand : TinCommandBase, IUsesPointInputSnapCommand, ISnapPointProvider, IObjectPickCommand
{
    /// <summary>
    /// Lengths at or below this many world units count as zero, so Draw skips a cutting-line
    /// preview whose two points are this close.
    /// </summary>
    private const double DegeneracyTolerance = 1e-6;

    /// <summary>
    /// Stages of the Synced-mode dialogue. Options waits for a keyword; Skipped, FirstPoint,
    /// SecondPoint and Polyline wait for clicks; Distance and PolylineChoice wait for typed text.
    /// </summary>
    private enum PickStage
    {
        Options = 0,
        Skipped = 1,
        Distance = 2,
        FirstPoint = 3,
        SecondPoint = 4,
        Polyline = 5,
        PolylineChoice = 6
    }

    private readonly TinMeshEditingService tinMeshEditingService;
    private readonly TinMeshPickMode mode;
    private readonly Action<TinEditResult> onMeshEditCompleted;
    /// <summary>
    /// First vertex of a breakline in Conflicted mode. It stays null until a first pick finds a
    /// vertex, and it also feeds SnapReferencePoint.
    /// </summary>
    private TinPoint? selectedSourcePoint;
    private PickStage step = PickStage.Options;
    /// <summary>
    /// Start of the cutting line. It is set at FirstPoint and read at SecondPoint and by the
    /// preview.
    /// </summary>
    private ScPoint? swapAxisFirstPoint;
    /// <summary>
    /// Cursor position, kept only while the second point is awaited, so Draw can show a dashed
    /// rubber-band line.
    /// </summary>
    private ScPoint? swapAxisPreviewPoint;
    /// <summary>
    /// Copy of the picked closed polyline's vertices, held from the Polyline stage until
    /// PolylineChoice uses it.
    /// </summary>
    private IReadOnlyList<ScPoint>? swapPolygonVertices;

    public TinMeshEditPickCommand(
        CadDrawing drawing,
        CommandHistory commandLine,
        TinMeshEditingService tinMeshEditingService,
        TinMeshPickMode mode,
        Action<TinEditResult> onMeshEditCompleted) : base(drawing, commandLine, StringTable.MeshEditCommandName(), CadToolKind.Snap)
    {
        this.tinMeshEditingService = tinMeshEditingService;
        this.mode = mode;
        this.onMeshEditCompleted = onMeshEditCompleted;
    }

    /// <summary>
    /// Synced mode alone runs the option dialogue; the other modes act on a single click.
    /// </summary>
    private bool IsModeSelectionStep => mode == TinMeshPickMode.Synced;

    /// <summary>
    /// Non-Synced modes always report Draw. In Synced mode the option and choice stages report
    /// Rotate, length entry reports Move, boundary picking reports Select and the click stages
    /// report Draw.
    /// </summary>
    public override CadToolMode InputMode =>
        !IsModeSelectionStep
            ? CadToolMode.Draw
            : step switch
            {
                PickStage.Options or PickStage.PolylineChoice => CadToolMode.Rotate,
                PickStage.Distance => CadToolMode.Move,
                PickStage.Polyline => CadToolMode.Select,
                _ => CadToolMode.Draw,
            };

    /// <summary>
    /// Point snapping is on in every non-Synced mode. In Synced mode it is on only for stages that
    /// consume a world point, so polyline picking and the typed stages turn it off.
    /// </summary>
    public bool UsesPointInputSnap =>
        !IsModeSelectionStep ||
        step is PickStage.Skipped or PickStage.FirstPoint or PickStage.SecondPoint;

    public bool AllowObjectSnap => true;

    /// <summary>The picked breakline vertex, or else the first point of the cutting line.</summary>
    public ScPoint? SnapReferencePoint => selectedSourcePoint is { } sp ? sp.ToScPoint() : swapAxisFirstPoint;

    /// <summary>True when the next click should pick a polyline boundary object.</summary>
    public bool IsPickingObject => IsModeSelectionStep && step == PickStage.Polyline && !IsComplete;

    public override void Start()
    {
        // The prompts depend on mode: Synced prints its list of options, and each of the other
        // modes prints one instruction.
        CommandLine.Record(StringTable.Text29151());

        switch (mode)
        {
            case TinMeshPickMode.Unknown:
                CommandLine.Record(StringTable.Text29152());
                break;
            case TinMeshPickMode.Synced:
                CommandLine.Record(StringTable.Text29153());
                CommandLine.Record(StringTable.Text29154());
                CommandLine.Record(StringTable.Text29155());
                CommandLine.Record(StringTable.Text29156());
                CommandLine.Record(StringTable.Text29157());
                CommandLine.Record(StringTable.Text29158());
                break;
            case TinMeshPickMode.Modified:
                CommandLine.Record(StringTable.Text29159());
                break;
            case TinMeshPickMode.Conflicted:
                CommandLine.Record(StringTable.Text29160());
                break;
        }
    }

    public override void HandlePointInput(ScPoint point)
    {
        // Synced mode sends every click through the stage machine and never reaches the mode
        // switch below.
        if (IsModeSelectionStep)
        {
            HandleMeshEditOptionPoint(point);
            return;
        }

        // Converts a screen-pixel pick radius to world units at the current zoom.
        double tolerance = GetPickToleranceWorldUnits();
        TinEditResult result;

        switch (mode)
        {
            case TinMeshPickMode.Unknown:
                result = tinMeshEditingService.FlipEdgeAt(point, tolerance);
                break;
            case TinMeshPickMode.Modified:
                result = tinMeshEditingService.DeleteTriangleAt(point);
                break;
            case TinMeshPickMode.Conflicted:
                result = TryInsertBreaklineAt(point, tolerance);
                break;
            default:
                result = TinEditResult.Fail(StringTable.Text29161());
                break;
        }

        // A Conflicted-mode failure while a first vertex is held keeps the command open for a
        // retry. The first pick lands here too: it sets selectedSourcePoint and returns an empty
        // failure, so no blank message is printed, only the follow-up prompt, and the command does
        // not complete. If the first pick finds no vertex, the field is still null and the failure
        // ends the command.
        if (mode == TinMeshPickMode.Conflicted &&
            selectedSourcePoint is not null &&
            !result.Success)
        {
            if (!string.IsNullOrWhiteSpace(result.Message))
            {
                CommandLine.Record(result.Message);
            }

            CommandLine.Record(StringTable.Text29162());
            return;
        }

        // Every other outcome, success or failure, is recorded, passed to the callback, and ends
        // the command.
        CommandLine.Record(result.Message);
        onMeshEditCompleted(result);
        IsComplete = true;
    }

    public override bool HandleTextInput(string input)
    {
        if (IsModeSelectionStep)
        {
            return HandleMeshEditOptionCommand(input);
        }

        // Outside Synced mode, blank text cancels with a failure result. Any other text returns
        // false, leaving it unhandled.
        if (string.IsNullOrWhiteSpace(input))
        {
            CommandLine.Record(StringTable.Text29163());
            onMeshEditCompleted(TinEditResult.Fail(StringTable.Text29163()));
            IsComplete = true;
            return true;
        }

        return false;
    }

    public override void HandlePointMove(ScPoint point)
    {
        // The preview point is cleared in every other state, so no stale line is drawn after the
        // stage moves on.
        swapAxisPreviewPoint = IsModeSelectionStep && step == PickStage.SecondPoint && swapAxisFirstPoint.HasValue
            ? point
            : null;
    }

    public override void Draw(SKCanvas canvas, ViewTransform viewport, bool modern)
    {
        // Draws only while a cutting line is half entered and its length exceeds the degeneracy
        // tolerance.
        if (!IsModeSelectionStep ||
            step != PickStage.SecondPoint ||
            swapAxisFirstPoint is not { } firstPoint ||
            swapAxisPreviewPoint is not { } previewPoint ||
            ScPoint.PreciseDistance(firstPoint, previewPoint) <= DegeneracyTolerance)
        {
            return;
        }

        using var paint = Engine.CreateCurrentPaint(modern);
        // The stroke is kept at 1.25 pixels or more, made partly transparent and dashed 8 on, 5
        // off, so the preview stands apart from drawn geometry.
        paint.StrokeWidth = MathF.Max(paint.StrokeWidth, 1.25f);
        paint.Color = paint.Color.WithAlpha(190);
        paint.PathEffect = SKPathEffect.CreateDash([8f, 5f], 0f);
        canvas.DrawLine(viewport.WorldToScreen(firstPoint), viewport.WorldToScreen(previewPoint), paint);
    }

    public override void Cancel()
    {
        swapAxisPreviewPoint = null;
        // The callback gets a failure result before the base cleanup runs, so the caller learns of
        // the cancellation.
        onMeshEditCompleted(TinEditResult.Fail(StringTable.Text29163()));
        base.Cancel();
    }

    private TinEditResult TryInsertBreaklineAt(ScPoint pickedPoint, double tolerance)
    {
        // Vertex lookup uses the same pick tolerance. When no vertex is found, the message differs
        // by whether a first vertex is already held.
        if (!tinMeshEditingService.TryFindNearestVertex(pickedPoint, tolerance, out TinPoint source))
        {
            return selectedSourcePoint is null
                ? TinEditResult.Fail(StringTable.Text29165())
                : TinEditResult.Fail(StringTable.Text29164());
        }

        if (selectedSourcePoint is null)
        {
            selectedSourcePoint = source;
            // Coordinates are formatted with the current culture's ToString, unlike the invariant
            // parsing used for edge length.
            CommandLine.Record($"{StringTable.Text29166()}{source.X.ToString()}{StringTable.CoordinateSeparator()}{source.Y.ToString()}{StringTable.CoordinateSuffix()}");
            CommandLine.Record(StringTable.Text29167());
            // An empty failure means "waiting for the second vertex"; HandlePointInput treats it
            // as a retryable failure and prints no blank line.
            return TinEditResult.Fail(string.Empty);
        }

        CommandLine.Record($"{StringTable.Text29168()}{source.X.ToString()}{StringTable.CoordinateSeparator()}{source.Y.ToString()}{StringTable.CoordinateSuffix()}");
        // The breakline runs from the held first vertex to the vertex just found.
        return tinMeshEditingService.InsertBreakline(selectedSourcePoint.Value, source);
    }

    private bool HandleMeshEditOptionCommand(string input)
    {
        // The input is trimmed once, so keyword matching and number parsing ignore surrounding
        // spaces.
        string normalizedInput = input.Trim();

        if (step == PickStage.Options)
        {
            // Enter alone takes the default and goes straight to picking edges, the same as the
            // pick keyword.
            if (string.IsNullOrWhiteSpace(normalizedInput))
            {
                step = PickStage.Skipped;
                CommandLine.Record(StringTable.Text29169());
                return true;
            }

            if (MatchesMeshEditToken(normalizedInput, StringTable.OptionLengthKeyword(), StringTable.OptionLengthLabel()))
            {
                CommandLine.Record(StringTable.Text29170());
                CommandLine.Record(StringTable.Text29171());
                step = PickStage.Distance;
                return true;
            }

            if (MatchesMeshEditToken(normalizedInput, StringTable.OptionLineKeyword(), StringTable.OptionLineLabel()))
            {
                CommandLine.Record(StringTable.Text29172());
                CommandLine.Record(StringTable.Text29173());
                CommandLine.Record(StringTable.Text29174());
                step = PickStage.FirstPoint;
                return true;
            }

            if (MatchesMeshEditToken(normalizedInput, StringTable.OptionPolygonKeyword(), StringTable.OptionPolygonLabel()))
            {
                CommandLine.Record(StringTable.Text29175());
                CommandLine.Record(StringTable.Text29176());
                CommandLine.Record(StringTable.Text29177());
                step = PickStage.Polyline;
                return true;
            }

            if (MatchesMeshEditToken(normalizedInput, StringTable.OptionPickKeyword(), StringTable.OptionPickLabel()))
            {
                step = PickStage.Skipped;
                CommandLine.Record(StringTable.Text29169());
                return true;
            }

            // An unknown keyword re-prompts and stays in Options; returning true marks the text as
            // handled.
            CommandLine.Record(StringTable.Text29158());
            return true;
        }

        if (step == PickStage.Distance)
        {
            // Blank input keeps the default of 100. Other text must parse with the invariant
            // culture, so "12.5" works, while "12,5" fails, re-prompts and stays in Distance.
            double maxEdgeLength = 100d;
            if (!string.IsNullOrWhiteSpace(normalizedInput) &&
                !double.TryParse(normalizedInput, NumberStyles.Float, CultureInfo.InvariantCulture, out maxEdgeLength))
            {
                CommandLine.Record(StringTable.Text29178());
                CommandLine.Record(StringTable.Text29171());
                return true;
            }

            ApplyResult(tinMeshEditingService.DeleteEdgesLongerThan(maxEdgeLength));
            return true;
        }

        if (step == PickStage.PolylineChoice)
        {
            // The alternate keyword passes true to the polygon delete; the default keyword or
            // blank input passes false; anything else re-prompts.
            bool alternateOption = MatchesMeshEditToken(normalizedInput, StringTable.PolygonAlternateOptionKeyword(), StringTable.PolygonAlternateOptionLabel());
            if (!alternateOption && !string.IsNullOrWhiteSpace(normalizedInput) &&
                !MatchesMeshEditToken(normalizedInput, StringTable.PolygonDefaultOptionKeyword(), StringTable.PolygonDefaultOptionLabel()))
            {
                CommandLine.Record(StringTable.Text29179());
                return true;
            }

            // Reaching the choice stage with no stored boundary ends the command with a failure.
            if (swapPolygonVertices is null)
            {
                ApplyResult(TinEditResult.Fail(StringTable.Text29180()));
                return true;
            }

            var polygonResult = tinMeshEditingService.DeleteEdgesInPolygon(swapPolygonVertices, alternateOption);
            ApplyResult(polygonResult);
            return true;
        }

        // The remaining stages (Skipped, FirstPoint, SecondPoint, Polyline) treat blank text as a
        // cancel and leave other text unhandled.
        if (string.IsNullOrWhiteSpace(normalizedInput))
        {
            CommandLine.Record(StringTable.Text29163());
            onMeshEditCompleted(TinEditResult.Fail(StringTable.Text29163()));
            IsComplete = true;
            return true;
        }

        return false;
    }

    private void HandleMeshEditOptionPoint(ScPoint point)
    {
        switch (step)
        {
            // One click deletes around the edge near the point, using the screen-based tolerance,
            // and ends the command.
            case PickStage.Skipped:
                ApplyResult(tinMeshEditingService.DeleteEdgeTriangles(point, GetPickToleranceWorldUnits()));
                return;

            case PickStage.FirstPoint:
                swapAxisFirstPoint = point;
                CommandLine.Record($"{StringTable.Text29181()}{point.PreciseX.ToString()}{StringTable.CoordinateSeparator()}{point.PreciseY.ToString()}{StringTable.CoordinateSuffix()}");
                CommandLine.Record(StringTable.Text29182());
                step = PickStage.SecondPoint;
                return;

            case PickStage.SecondPoint:
                // If the first point is missing, the stage returns to FirstPoint and asks for it
                // again.
                if (swapAxisFirstPoint is not { } firstPoint)
                {
                    CommandLine.Record(StringTable.Text29174());
                    step = PickStage.FirstPoint;
                    return;
                }

                CommandLine.Record($"{StringTable.Text29183()}{firstPoint.PreciseX.ToString()}{StringTable.CoordinateSeparator()}{firstPoint.PreciseY.ToString()}{StringTable.PointPairSeparator()}{point.PreciseX.ToString()}{StringTable.CoordinateSeparator()}{point.PreciseY.ToString()}{StringTable.CoordinateSuffix()}");
                // The preview is cleared before the result is applied, so Draw stops showing the
                // rubber-band line.
                swapAxisPreviewPoint = null;
                ApplyResult(tinMeshEditingService.DeleteEdgesCrossingSegment(firstPoint, point));
                return;

            case PickStage.Polyline:
                HandlePolylineSelection(point);
                return;

            // Clicks during Options, Distance or PolylineChoice re-show the options prompt and set
            // the stage back to Options.
            default:
                CommandLine.Record(StringTable.Text29158());
                step = PickStage.Options;
                break;
        }
    }

    private void HandlePolylineSelection(ScPoint point)
    {
        // Hit test at the click point. Anything but a polyline re-prompts and stays in the
        // Polyline stage.
        var selectedEntity = Engine.HitTestEntity(point);
        if (selectedEntity is not ScPolyline polyline)
        {
            CommandLine.Record(StringTable.Text29184());
            CommandLine.Record(StringTable.Text29177());
            return;
        }

        // The boundary must be closed and have at least three vertices, so an open polyline or a
        // closed one with two vertices is rejected.
        if (!polyline.IsClosed || polyline.Vertices.Count < 3)
        {
            CommandLine.Record(StringTable.Text29185());
            CommandLine.Record(StringTable.Text29177());
            return;
        }

        // ToArray makes a new array, so later changes to the polyline's vertex list do not alter
        // the stored boundary.
        swapPolygonVertices = new ArrayReadOnlyList<ScPoint>(polyline.Vertices.ToArray());
        CommandLine.Record($"{StringTable.Text29186()}{swapPolygonVertices.Count}{StringTable.VertexCountSuffix()}");
        CommandLine.Record(StringTable.Text29179());
        step = PickStage.PolylineChoice;
    }

    /// <summary>
    /// Shared completion path for Synced-mode actions: record the message, notify the callback,
    /// finish.
    /// </summary>
    private void ApplyResult(TinEditResult result)
    {
        CommandLine.Record(result.Message);
        onMeshEditCompleted(result);
        IsComplete = true;
    }

    /// <summary>
    /// Accepts either the short command keyword or the full label, ignoring case.
    /// </summary>
    private static bool MatchesMeshEditToken(
        string value,
        string commandOption,
        string labelOption)
    {
        return value.Equals(commandOption, StringComparison.OrdinalIgnoreCase) ||
               value.Equals(labelOption, StringComparison.OrdinalIgnoreCase);
    }

    private double GetPickToleranceWorldUnits()
    {
        // Zoom is floored at 1e-7 to avoid dividing by zero, and the result is floored at 1e-6
        // world units. For example, a 5-pixel tolerance at zoom scale 2 gives 2.5 world units.
        double zoomScale = Math.Max(Engine.Viewport.ZoomScale, 1e-7f);
        return Math.Max(Engine.PickToleranceScreenPixels / zoomScale, 1e-6);
    }
}
