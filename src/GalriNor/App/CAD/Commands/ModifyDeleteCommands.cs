/*
 * Implements two interactive CAD modify commands that change entities in a drawing and record
 * prompts and results to the command history. The stretch command first collects entities in one
 * of three ways: a crossing window, a window or crossing selection result, or a boundary polygon
 * entered after a keyword. It then takes a base point and a target point and applies the offset
 * between them. Entities whose every point lies inside the boundary are moved whole, while the
 * others have only their inside endpoints, vertices or reference points moved. The align command
 * relies on its base class for selection, then takes two source points, two target points and a
 * yes/no scaling answer, and finally scales, rotates and moves the selection.
 */
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Nyujtja a kijelolt elemeket: a hataron beluli pontokat eltolja, a teljesen beluli elemeket athelyezi.
/// </summary>
public sealed class StretchCommand : ICadCommand, IObjectSelectionCommand, IObjectSelectionGeometryCommand
{
    private readonly CadDrawing drawing;
    private readonly CommandHistory output;
    /// <summary>
    /// Entities the stretch applies to; every new selection replaces its contents, and Complete
    /// reads it.
    /// </summary>
    private readonly List<ScEntity> stretchEntities = [];
    /// <summary>
    /// Boundary vertices used in polygon mode; window and selection-result paths clear it so a
    /// stale polygon never decides membership.
    /// </summary>
    private readonly List<ScPoint> polygonPoints = [];
    /// <summary>
    /// Axis-aligned rectangle used as the boundary in window mode, and as a bounding prefilter for
    /// polygon membership in ProcessSelection.
    /// </summary>
    private SKRect crossingBoundaryBounds;
    private StretchState step;
    private ScPoint basePoint;
    /// <summary>
    /// True after a polygon keyword or polygon selection; Complete uses polygon membership only
    /// when this is set and at least three points exist.
    /// </summary>
    private bool polygonBoundaryMode;
    private bool complete;

    /// <summary>
    /// Inicializalja a objektum-nyújtó parancsot.
    /// </summary>
    public StretchCommand(CadDrawing drawing, CommandHistory output)
    {
        this.drawing = drawing;
        this.output = output;
    }

    public string Name => StringTable.StretchCommandName();

    public CadToolKind Tool => CadToolKind.Top;

    /// <summary>
    /// Jelzi, hogy a parancs befejezodott-e.
    /// </summary>
    public bool IsComplete
    {
        get => complete;
        private set => complete = value;
    }

    /// <summary>
    /// Jelzi, hogy a parancs aktualisan objektumkijeloleseket var-e.
    /// </summary>
    public bool IsSelectingObjects => step == StretchState.SelectingObjects;

    /// <summary>
    /// Visszaadja a parancs aktualis bemeneti modjat.
    /// </summary>
    public CadToolMode InputMode => step != StretchState.SelectingObjects ? CadToolMode.Draw : CadToolMode.Select;

    /// <summary>
    /// Elinditja a parancsot es kiirja a kijelolesi felszolitast.
    /// </summary>
    public void Start()
    {
        output.Record(StringTable.StretchStartHint());
        output.Record(StringTable.StretchObjectPrompt());
    }

    /// <summary>
    /// Feldolgozza a nyers szoveges bemenetet.
    /// </summary>
    public bool HandleTextInput(string text)
    {
        var normalized = text.Trim();
        // Empty input while selecting confirms the selection. A polygon with three or more points
        // is evaluated now. With no entities the prompt repeats; otherwise the command moves to
        // the base-point step.
        if (step == StretchState.SelectingObjects && string.IsNullOrWhiteSpace(text))
        {
            // In polygon mode with fewer than three points, control falls through to the entity
            // check. That check reprompts, because entering polygon mode cleared the entities.
            if (polygonBoundaryMode && polygonPoints.Count >= 3)
            {
                ProcessSelection();
                return true;
            }

            if (stretchEntities.Count == 0)
            {
                output.Record(StringTable.StretchObjectPrompt());
                return true;
            }

            step = StretchState.AwaitingBasePoint;
            output.Record(StringTable.StretchBasePointPrompt());
            return true;
        }

        // Any of the three polygon keywords starts a fresh boundary, discarding earlier points and
        // selected entities.
        if (step == StretchState.SelectingObjects
            && (normalized.Equals(StringTable.PolygonKeyword(), StringComparison.OrdinalIgnoreCase)
                || normalized.Equals(StringTable.PolygonKeywordShort(), StringComparison.OrdinalIgnoreCase)
                || normalized.Equals(StringTable.PolygonKeywordAlternate(), StringComparison.OrdinalIgnoreCase)))
        {
            polygonBoundaryMode = true;
            polygonPoints.Clear();
            stretchEntities.Clear();
            output.Record(StringTable.StretchPolygonPointsPrompt());
            return true;
        }

        // Reached with empty text only after selection has finished, so an empty answer to a point
        // prompt ends the command without stretching.
        if (string.IsNullOrWhiteSpace(text))
        {
            IsComplete = true;
            return true;
        }

        // Other text is not consumed, so the caller may handle it.
        return false;
    }

    /// <summary>
    /// Feldolgozza a kattintast/pontot.
    /// </summary>
    public void HandlePointInput(ScPoint point)
    {
        // The base and target clicks define the offset. For example, base (10,5) and target (14,2)
        // give (4,-3). Clicks that arrive while objects are still being selected are ignored here.
        if (step == StretchState.AwaitingBasePoint)
        {
            basePoint = point;
            step = StretchState.AwaitingTargetPoint;
            output.Record(StringTable.StretchSecondPointPrompt());
        }
        else if (step == StretchState.AwaitingTargetPoint)
        {
            Complete(point.X - basePoint.X, point.Y - basePoint.Y);
        }
    }

    /// <summary>
    /// Poligon modban felveszi a kattintott pontot a hatarpoligonba.
    /// </summary>
    public void SelectAt(ScPoint point)
    {
        // In polygon mode each click adds a boundary vertex and echoes the running count.
        // Otherwise a single pick is rejected, because a stretch needs a crossing window or a
        // polygon.
        if (polygonBoundaryMode)
        {
            polygonPoints.Add(point);
            output.Record($"{polygonPoints.Count}{StringTable.StretchPolygonPointAddedSuffix()}");
            return;
        }

        output.Record(StringTable.StretchSelectCrossingOrPolygon());
        output.Record(StringTable.StretchObjectPrompt());
    }

    /// <summary>
    /// Ervenyesiti az objektumok kivalasztasat.
    /// </summary>
    public void SelectWindow(ScPoint start, ScPoint end, bool crossing)
    {
        // Only a crossing window is accepted. A plain window leaves the current state untouched
        // and asks again.
        if (!crossing)
        {
            output.Record(StringTable.StretchCrossingRequired());
            output.Record(StringTable.StretchObjectPrompt());
            return;
        }

        // The normalized window rectangle becomes the boundary that Complete later tests points
        // against.
        crossingBoundaryBounds = BuildCrossingBounds(start, end);
        polygonBoundaryMode = false;
        polygonPoints.Clear();
        stretchEntities.Clear();
        // Previous polygon data was cleared just above, so membership in Complete will use this
        // rectangle.
        stretchEntities.AddRange(drawing.QueryEntitiesInBox(start, end, true));
        drawing.Selection.SetSelectionRange(drawing.Entities, stretchEntities);
        output.Record($"{StringTable.StretchSelectedObjectsPrefix()}{stretchEntities.Count}{StringTable.SentenceEnd()}");
        step = StretchState.AwaitingBasePoint;
        output.Record(StringTable.StretchBasePointPrompt());
    }

    /// <summary>
    /// Ervenyesiti az objektumok kivalasztasat.
    /// </summary>
    public bool TryHandleSelectionBox(
        ScPoint start, ScPoint end, bool crossing, bool usePolygon)
    {
        // A box result arriving while polygon input is active is rejected. It still returns true
        // so the caller treats the input as consumed.
        if (usePolygon)
        {
            output.Record(StringTable.StretchPolygonWrongPointMode());
            output.Record(StringTable.StretchObjectPrompt());
            return true;
        }

        SelectWindow(start, end, crossing);
        return true;
    }

    /// <summary>
    /// Ervenyesiti egy pickelos/polygon kijeloles eredmenyet.
    /// </summary>
    public bool TryHandleSelectionPolygon(
        IReadOnlyList<ScPoint> points, bool usePolygon, bool useCrossing)
    {
        // A polygon result is accepted only when polygon mode is on and crossing is off, and only
        // with at least three vertices. Every rejection reprompts and reports the input as
        // handled.
        if (!usePolygon)
        {
            output.Record(StringTable.StretchSelectCrossingOrPolygon());
            output.Record(StringTable.StretchObjectPrompt());
            return true;
        }

        if (useCrossing)
        {
            output.Record(StringTable.StretchPolygonWrongPointMode());
            output.Record(StringTable.StretchObjectPrompt());
            return true;
        }

        if (points.Count < 3)
        {
            output.Record(StringTable.StretchPolygonMinPoints());
            output.Record(StringTable.StretchObjectPrompt());
            return true;
        }

        // The vertices are copied rather than kept as a reference, so later changes to the
        // caller's list do not move the boundary.
        polygonPoints.Clear();
        polygonPoints.AddRange(points);
        polygonBoundaryMode = true;
        ProcessSelection();
        return true;
    }

    /// <summary>
    /// Ervenyesiti az objektumok kivalasztasat.
    /// </summary>
    public void OnSelectionResult(
        IReadOnlyList<ScEntity> entities, CadSelectionResultKind kind, bool usePolygon)
    {
        // Only window and crossing results are usable; other result kinds reprompt without
        // changing the current selection.
        if (kind != CadSelectionResultKind.Window
            && kind != CadSelectionResultKind.Crossing)
        {
            output.Record(StringTable.StretchSelectCrossingOrPolygon());
            output.Record(StringTable.StretchObjectPrompt());
            return;
        }

        // An empty crossing result reprompts. An empty window result still advances, and Complete
        // then reports that there are no objects.
        if (kind == CadSelectionResultKind.Crossing)
        {
            if (entities.Count == 0)
            {
                output.Record(StringTable.StretchNoObjects());
                output.Record(StringTable.StretchObjectPrompt());
                return;
            }

            stretchEntities.Clear();
            stretchEntities.AddRange(entities);
            drawing.Selection.SetSelectionRange(drawing.Entities, stretchEntities);
            polygonBoundaryMode = false;
            polygonPoints.Clear();
            // Here the boundary is the union of the selected entities' cached bounds, not the
            // rectangle the user dragged.
            crossingBoundaryBounds = GetCombinedBounds(stretchEntities);
            step = StretchState.AwaitingBasePoint;
            output.Record($"{StringTable.StretchSelectedCrossingObjectsPrefix()}{stretchEntities.Count}{StringTable.SentenceEnd()}");
            output.Record(StringTable.StretchBasePointPrompt());
            return;
        }

        stretchEntities.Clear();
        stretchEntities.AddRange(entities);
        drawing.Selection.SetSelectionRange(drawing.Entities, stretchEntities);
        polygonBoundaryMode = false;
        polygonPoints.Clear();
        crossingBoundaryBounds = GetCombinedBounds(stretchEntities);
        step = StretchState.AwaitingBasePoint;
        output.Record($"{StringTable.StretchSelectedObjectsPrefix()}{stretchEntities.Count}{StringTable.SentenceEnd()}");
        output.Record(StringTable.StretchBasePointPrompt());
    }

    /// <summary>
    /// A kurzor mozgatasara nem reagal.
    /// </summary>
    public void HandlePointMove(ScPoint point)
    {
    }

    /// <summary>
    /// Nem szukseges rajzolas.
    /// </summary>
    public void Draw(SKCanvas canvas, ViewTransform view, bool dark)
    {
    }

    /// <summary>
    /// Befejezi a parancsot.
    /// </summary>
    public void Cancel()
    {
        IsComplete = true;
    }

    private void Complete(float offsetX, float offsetY)
    {
        if (stretchEntities.Count == 0)
        {
            output.Record(StringTable.StretchNoObjects());
            IsComplete = true;
            return;
        }

        // The checkpoint is taken before any entity changes, so a single undo restores every
        // stretched entity together.
        drawing.RecordUndoCheckpoint();
        var changedCount = 0;
        // Fewer than three polygon points cannot enclose an area, so the rectangle test is used
        // instead.
        var usePolygonMembership = polygonBoundaryMode && polygonPoints.Count >= 3;
        Func<ScPoint, bool> isInStretchBoundary = usePolygonMembership
            ? pt => IsPointInsidePolygon(pt, polygonPoints)
            : pt => crossingBoundaryBounds.Contains(pt.X, pt.Y);

        // Each entity is moved whole when all its points are inside. Otherwise only its inside
        // points are moved, and it is counted only if one of them changed.
        foreach (var entity in stretchEntities)
        {
            if (IsEntityFullyInsideStretchBoundary(entity, isInStretchBoundary))
            {
                entity.Translate(offsetX, offsetY);
                changedCount++;
                continue;
            }

            if (StretchEndpointsInsideBoundary(entity, isInStretchBoundary, offsetX, offsetY))
            {
                changedCount++;
            }
        }

        // When nothing changed, the checkpoint just recorded is undone so no empty undo step
        // remains.
        if (changedCount == 0)
        {
            drawing.Undo();
            output.Record(StringTable.StretchNothingStretched());
        }
        else
        {
            drawing.MarkDirty();
            output.Record($"{changedCount}{StringTable.StretchedObjectCountSuffix()}");
        }

        // The highlight is cleared and the command ends whether or not anything was stretched.
        drawing.Selection.ResetSelection(drawing.Entities);
        IsComplete = true;
    }

    /// <summary>
    /// Kivalasztja a hatarpoligon altal erintett lathato elemeket.
    /// </summary>
    private void ProcessSelection()
    {
        // The polygon's bounding rectangle acts as the cheap prefilter. For example, a triangle at
        // (0,0), (10,0) and (5,8) gives the rectangle 0,0 to 10,8.
        crossingBoundaryBounds = BuildCrossingBounds(polygonPoints);
        stretchEntities.Clear();
        stretchEntities.AddRange(drawing.VisibleEntities.Where(IntersectsStretchBoundary));
        drawing.Selection.SetSelectionRange(drawing.Entities, stretchEntities);
        output.Record($"{StringTable.StretchSelectedCrossingObjectsPrefix()}{stretchEntities.Count}{StringTable.SentenceEnd()}");
        step = StretchState.AwaitingBasePoint;
        output.Record(StringTable.StretchBasePointPrompt());
    }

    /// <summary>
    /// Lines and polylines move each inside point independently, which gives the stretch effect.
    /// Circles, arcs, text and block references move as a whole only when their reference point is
    /// inside, so a circle keeps its radius. All other entity types are left unchanged and return
    /// false.
    /// </summary>
    private static bool StretchEndpointsInsideBoundary(
        ScEntity entity,
        Func<ScPoint, bool> isInsideBoundary,
        float offsetX,
        float offsetY)
    {
        if (entity is ScLine line)
        {
            var changed = false;
            if (isInsideBoundary(line.Start))
            {
                line.SetStart(line.Start.Translate(offsetX, offsetY));
                changed = true;
            }

            if (isInsideBoundary(line.End))
            {
                line.SetEnd(line.End.Translate(offsetX, offsetY));
                changed = true;
            }

            return changed;
        }

        if (entity is ScPolyline polyline)
        {
            var changed = false;
            for (var i = 0; i < polyline.Vertices.Count; i++)
            {
                if (isInsideBoundary(polyline.Vertices[i]))
                {
                    polyline.SetVertex(i, polyline.Vertices[i].Translate(offsetX, offsetY));
                    changed = true;
                }
            }

            return changed;
        }

        if (entity is ScCircle circle)
        {
            if (!isInsideBoundary(circle.Center))
            {
                return false;
            }

            circle.SetCenter(circle.Center.Translate(offsetX, offsetY));
            return true;
        }

        if (entity is ScArc arc)
        {
            if (!isInsideBoundary(arc.Center))
            {
                return false;
            }

            arc.SetCenter(arc.Center.Translate(offsetX, offsetY));
            return true;
        }

        if (entity is ScText text)
        {
            if (!isInsideBoundary(text.InsertionPoint))
            {
                return false;
            }

            text.SetInsertionPoint(text.InsertionPoint.Translate(offsetX, offsetY));
            return true;
        }

        if (entity is ScBlockReference block && isInsideBoundary(block.InsertionPoint))
        {
            block.Translate(offsetX, offsetY);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Normalizes the corners regardless of drag direction. For example, (8,2) and (3,6) give left
    /// 3, top 2, right 8, bottom 6.
    /// </summary>
    private static SKRect BuildCrossingBounds(ScPoint first, ScPoint second)
    {
        return new SKRect(
            MathF.Min(first.X, second.X),
            MathF.Min(first.Y, second.Y),
            MathF.Max(first.X, second.X),
            MathF.Max(first.Y, second.Y));
    }

    /// <summary>
    /// Reads the first point without a check, so at least one point is required; the only caller
    /// passes three or more.
    /// </summary>
    private static SKRect BuildCrossingBounds(IReadOnlyList<ScPoint> points)
    {
        var minX = points[0].X;
        var maxX = points[0].X;
        var minY = points[0].Y;
        var maxY = points[0].Y;

        foreach (var point in points.Skip(1))
        {
            minX = MathF.Min(minX, point.X);
            maxX = MathF.Max(maxX, point.X);
            minY = MathF.Min(minY, point.Y);
            maxY = MathF.Max(maxY, point.Y);
        }

        return new SKRect(minX, minY, maxX, maxY);
    }

    /// <summary>
    /// An empty list yields SKRect.Empty; otherwise the result grows by unioning each entity's
    /// cached bounds into the first.
    /// </summary>
    private static SKRect GetCombinedBounds(IReadOnlyList<ScEntity> entities)
    {
        if (entities.Count == 0)
        {
            return SKRect.Empty;
        }

        var bounds = entities[0].GetCachedBounds();
        for (var i = 1; i < entities.Count; i++)
        {
            bounds.Union(entities[i].GetCachedBounds());
        }

        return bounds;
    }

    /// <summary>
    /// An entity that yields no points is never treated as fully inside, so it goes through the
    /// endpoint path instead.
    /// </summary>
    private static bool IsEntityFullyInsideStretchBoundary(
        ScEntity entity, Func<ScPoint, bool> isInsideBoundary)
    {
        var points = entity.GetPointSequence().ToList();
        return points.Count > 0 && points.All(isInsideBoundary);
    }

    /// <summary>
    /// Uses even-odd ray casting: a ray from the point toward +X flips the result at each edge it
    /// crosses. j trails i, so the closing edge from the last vertex to the first is included. For
    /// example, (5,2) in the triangle (0,0), (10,0), (5,8) crosses only the edge from (10,0) to
    /// (5,8), at x 8.75, so the point is inside.
    /// </summary>
    private static bool IsPointInsidePolygon(
        ScPoint point, IReadOnlyList<ScPoint> polygon)
    {
        var inside = false;
        var polygonSize = polygon.Count;
        var j = polygonSize - 1;

        for (var i = 0; i < polygonSize; i++)
        {
            var pi = polygon[i];
            var pj = polygon[j];
            var isCrossing =
                (pi.Y > point.Y) != (pj.Y > point.Y) &&
                point.X < (pj.X - pi.X) * (point.Y - pi.Y) / (pj.Y - pi.Y + float.Epsilon) + pi.X;

            if (isCrossing)
            {
                inside = !inside;
            }

            j = i;
        }

        return inside;
    }

    /// <summary>
    /// An entity qualifies when its bounds overlap the polygon's rectangle and either one of its
    /// points lies inside the polygon or it crosses that rectangle.
    /// </summary>
    private bool IntersectsStretchBoundary(ScEntity entity)
    {
        return entity.OverlapsRect(crossingBoundaryBounds)
            && (entity.GetPointSequence().Any(pt => IsPointInsidePolygon(pt, polygonPoints)) || entity.SelectCrossing(crossingBoundaryBounds));
    }

    /// <summary>
    /// The steps run in order: select objects, then the base point, then the target point.
    /// </summary>
    private enum StretchState
    {
        SelectingObjects = 0,
        AwaitingBasePoint = 1,
        AwaitingTargetPoint = 2,
    }
}

/// <summary>
/// Object selection is left to ModifyTransformCommand. After selection, this class collects four
/// points and a scaling answer before changing anything.
/// </summary>
public sealed class AlignCommand : ModifyTransformCommand
{
    private AlignState alignState;
    private ScPoint firstSource;
    private ScPoint firstTarget;
    private ScPoint secondSource;
    private ScPoint secondTarget;

    public AlignCommand(CadDrawing drawing, CommandHistory output)
        : base(drawing, output)
    {
    }

    public override string Name => StringTable.AlignCommandName();

    public override CadToolKind Tool => CadToolKind.Small;

    /// <summary>
    /// Once all four points are collected, the input mode switches to Rotate while the scaling
    /// question is pending.
    /// </summary>
    public override CadToolMode InputMode => alignState != AlignState.ReadyToAlign
        ? CadToolMode.Draw
        : CadToolMode.Rotate;

    /// <summary>
    /// Clicks go to the base class only during selection. Afterwards every click goes to
    /// ApplyTransform, which collects the alignment points.
    /// </summary>
    public override void HandlePointInput(ScPoint point)
    {
        if (IsSelectingObjects)
        {
            base.HandlePointInput(point);
        }
        else
        {
            ApplyTransform(point);
        }
    }

    /// <summary>
    /// Replaces the base-point prompt with the first of the four alignment prompts.
    /// </summary>
    protected override void PromptForBasePoint()
    {
        output.Record(StringTable.AlignFirstSourcePointPrompt());
    }

    /// <summary>
    /// Left empty because each following prompt is issued by ApplyTransform as a point arrives.
    /// </summary>
    protected override void PromptForDestination()
    {
    }

    /// <summary>
    /// Each click stores one point and advances the state. Once the state is ReadyToAlign no case
    /// matches, so further clicks are ignored.
    /// </summary>
    protected override void ApplyTransform(ScPoint point)
    {
        switch (alignState)
        {
            case AlignState.AwaitingFirstSource:
                firstSource = point;
                alignState = AlignState.AwaitingFirstTarget;
                output.Record(StringTable.AlignFirstTargetPointPrompt());
                break;
            case AlignState.AwaitingFirstTarget:
                firstTarget = point;
                alignState = AlignState.AwaitingSecondSource;
                output.Record(StringTable.AlignSecondSourcePointPrompt());
                break;
            case AlignState.AwaitingSecondSource:
                secondSource = point;
                alignState = AlignState.AwaitingSecondTarget;
                output.Record(StringTable.AlignSecondTargetPointPrompt());
                break;
            case AlignState.AwaitingSecondTarget:
                secondTarget = point;
                alignState = AlignState.ReadyToAlign;
                output.Record(StringTable.AlignScalePrompt());
                break;
        }
    }

    /// <summary>
    /// The base class gets the first chance at the text. Only the ReadyToAlign state reads the
    /// scaling answer: empty or no aligns without scaling, yes scales, and anything else repeats
    /// the question.
    /// </summary>
    public override bool HandleTextInput(string text)
    {
        if (base.HandleTextInput(text))
        {
            return true;
        }

        if (alignState != AlignState.ReadyToAlign)
        {
            return false;
        }

        var value = text.Trim();
        if (string.IsNullOrWhiteSpace(value)
            || value.Equals(StringTable.NoKeyword(), StringComparison.OrdinalIgnoreCase)
            || value.Equals(StringTable.NoKeywordShort(), StringComparison.OrdinalIgnoreCase))
        {
            Align(false);
            return true;
        }

        if (value.Equals(StringTable.YesKeyword(), StringComparison.OrdinalIgnoreCase)
            || value.Equals(StringTable.YesKeywordShort(), StringComparison.OrdinalIgnoreCase))
        {
            Align(true);
            return true;
        }

        output.Record(StringTable.AlignScaleYesNoPrompt());
        return true;
    }

    /// <summary>
    /// Reference distances of 0.01 or less give no usable direction or ratio, so the command ends
    /// without changing anything.
    /// </summary>
    private void Align(bool scale)
    {
        var sourceDistance = ScPoint.Distance(firstSource, secondSource);
        var targetDistance = ScPoint.Distance(firstTarget, secondTarget);
        if (sourceDistance <= 0.01f || targetDistance <= 0.01f)
        {
            output.Record(StringTable.AlignZeroReferenceDistance());
            IsComplete = true;
            return;
        }

        // Both angles are in degrees. For example, source (0,0) to (10,0) gives 0°, and target
        // (5,5) to (5,25) gives 90°. The distances are 10 and 20, so the scale factor is 2 when
        // scaling is chosen.
        var sourceAngle = MathF.Atan2(secondSource.Y - firstSource.Y, secondSource.X - firstSource.X) * 180f / MathF.PI;
        var targetAngle = MathF.Atan2(secondTarget.Y - firstTarget.Y, secondTarget.X - firstTarget.X) * 180f / MathF.PI;
        var scaleFactor = scale ? targetDistance / sourceDistance : 1f;

        // Scaling and rotation both pivot on the first source point, so that point stays fixed
        // until the final translation moves it onto the first target. In the example, (10,0)
        // becomes (20,0), then (0,20) if positive angles turn counterclockwise, then (5,25).
        drawing.RecordUndoCheckpoint();
        foreach (var entity in selectedEntities)
        {
            if (scale)
            {
                entity.ScaleAbout(firstSource, scaleFactor);
            }

            entity.RotateAbout(firstSource, targetAngle - sourceAngle);
            entity.Translate(firstTarget.X - firstSource.X, firstTarget.Y - firstSource.Y);
        }

        drawing.Selection.ResetSelection(drawing.Entities);
        drawing.MarkDirty();
        output.Record($"{selectedEntities.Count}{StringTable.AlignedObjectCountSuffix()}");
        IsComplete = true;
    }

    /// <summary>
    /// Reprezentalja a AlignState-et.
    /// </summary>
    private enum AlignState
    {
        AwaitingFirstSource = 0,
        AwaitingFirstTarget = 1,
        AwaitingSecondSource = 2,
        AwaitingSecondTarget = 3,
        ReadyToAlign = 4,
    }
}
