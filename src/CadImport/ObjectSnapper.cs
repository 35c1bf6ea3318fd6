/*
 * Finds object snap points for a cursor. FindSnap maps a screen position into drawing coordinates,
 * and FindBestSnap asks ResolveCandidates for every candidate near it, then keeps the best one by
 * priority within the pixel tolerance. ResolveCandidates queries the drawing for visible entities
 * in a square search area around the cursor. ResolveUnderlayCandidates turns each entity into
 * typed candidates, recursing through block references with an accumulated affine transform.
 * Intersection candidates come from a separate path that gathers line and polyline segments in the
 * same area and tests them in pairs. The CadDrawing passed to the constructor supplies the
 * viewport and settings, read anew on each call; SnapToGrid does not consult the object snap
 * settings.
 */
using Collections;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Terrain;

namespace CadImport;

/// <summary>
/// Sorgt für snap.
/// </summary>
public sealed class ObjectSnapper
{
    /// <summary>
    /// Block references nest up to this depth. The top-level entity is depth 0, so a block
    /// reference met at depth 8 still yields its insertion point, but its children are not visited.
    /// </summary>
    private const int SceneGraphMaxDepth = 8; // Verschachtelungslimit für Blöcke

    /// <summary>
    /// Source of the viewport (screen/world conversion and zoom), the grid and object snap
    /// settings, and the visible-entity query. Every public call reads it afresh, so changed
    /// settings apply on the next call.
    /// </summary>
    private readonly CadDrawing _state;

    /// <summary>
    /// Obergrenze für die gesammelten Segmente der Schnittpunktsuche.
    /// </summary>
    private const int MaximumSnapUnderlayEntityCount = 200;

    /// <summary>
    /// Initialisiert die Instanz.
    /// </summary>
    public ObjectSnapper(CadDrawing state)
    {
        _state = state;
    }

    /// <summary>
    /// Sucht den passenden OSNAP-Treffer.
    /// </summary>
    public CadSnapResult? FindSnap(SKPoint screenPoint, float toleranceScreenPixels, ScPoint? basePoint)
    {
        // Converts the pixel position into drawing coordinates so that candidates are generated in
        // the same space as the entities; the screen point is kept for measuring distances in
        // pixels.
        ScPoint cursorPoint = _state.Viewport.ScreenToWorld(screenPoint);
        return FindBestSnap(screenPoint, cursorPoint, toleranceScreenPixels, basePoint);
    } // FindSnap

    /// <summary>
    /// Sucht OSNAP-Treffer aus einem bereits berechneten CAD-Cursorpunkt.
    /// </summary>
    public CadSnapResult? FindBestSnap(
        SKPoint screenPoint,
        ScPoint cursorPoint,
        float toleranceScreenPixels,
        ScPoint? basePoint)
    {
        // When object snapping is switched off, nothing is collected at all and the caller gets
        // null rather than an unsnapped point.
        if (!_state.OsnapSettings.Enabled)
        {
            return null;
        } // if

        // Lower priority numbers win. Starting at int.MaxValue lets the first candidate within
        // tolerance always become the current best.
        int bestPriority = int.MaxValue;
        // Starting at the tolerance means a same-priority candidate must be strictly closer than
        // the tolerance to replace another; the first accepted candidate is taken on priority
        // alone.
        float bestDistance = toleranceScreenPixels;
        CadSnapResult? bestResult = null;

        // The candidates are produced lazily, and this loop is the only consumer, so entity
        // geometry is computed only while the enumeration runs.
        foreach (CadSnapResult candidate in ResolveCandidates(cursorPoint, basePoint))
        {
            // Each candidate is projected back to pixels so that the tolerance means the same on
            // screen at any zoom level.
            float candidateDistance = GetScreenDistance(screenPoint, _state.Viewport.WorldToScreen(candidate.Point));
            int candidatePriority = GetPriority(candidate.Kind);
            // A candidate exactly at the tolerance distance is still accepted; only strictly
            // farther ones are skipped.
            if (candidateDistance > toleranceScreenPixels)
            {
                continue;
            } // if

            // Priority beats distance. With a 10 px tolerance, an Endpoint 8 px away (priority 1)
            // wins over a Nearest hit 1 px away (priority 6); between two Endpoints, the closer
            // one wins, and on an exact tie the earlier one stays.
            if (candidatePriority < bestPriority ||
                (candidatePriority == bestPriority && candidateDistance < bestDistance))
            {
                bestPriority = candidatePriority;
                bestDistance = candidateDistance;
                bestResult = candidate;
            } // if
        } // foreach

        // Null means no candidate was within tolerance, including the case where no snap kinds
        // produced any candidates.
        return bestResult;
    } // FindBestSnap

    /// <summary>
    /// Fängt einen CAD-Punkt auf das Fangraster der aktuellen Rastereinstellungen.
    /// </summary>
    public CadSnapResult SnapToGrid(ScPoint point)
    {
        // Spacings below 0.001, including zero or negative settings, are raised to 0.001 so the
        // division below never divides by zero or flips the direction.
        double xSpacing = Math.Max(_state.GridSettings.SnapXSpacing, 0.001);
        double ySpacing = Math.Max(_state.GridSettings.SnapYSpacing, 0.001);
        // Each coordinate is rounded to the nearest multiple of the spacing, with halves going
        // away from zero. With spacing 0.5, x = 1.25 gives 2.5 steps, rounded to 3, so the result
        // is 1.5; x = -1.25 gives -1.5.
        ScPoint snapped = new(
            Math.Round(point.PreciseX / xSpacing, MidpointRounding.AwayFromZero) * xSpacing,
            Math.Round(point.PreciseY / ySpacing, MidpointRounding.AwayFromZero) * ySpacing);

        // Grid snaps carry no entity id, since the point comes from the grid and not from an
        // object.
        return new CadSnapResult(snapped, OsnapKind.Grid, null);
    } // SnapToGrid

    private IEnumerable<CadSnapResult> ResolveCandidates(ScPoint cursorPoint, ScPoint? basePoint)
    {
        // Read once, so the same settings snapshot governs both the underlay pass and the
        // intersection pass of one enumeration.
        OsnapSettings settings = _state.OsnapSettings;
        ScPoint viewportPoint = cursorPoint;
        // Converts the configured pixel tolerance into drawing units by dividing by the zoom
        // scale; for example, 10 px at zoom 2 gives a radius of 5. The tolerance is held at a
        // minimum of 1 px so the area never collapses to a point.
        float maxSearchRadius = MathF.Max(1f, settings.SnapToleranceScreenPixels) / _state.Viewport.ZoomScale;
        // An axis-aligned square of twice the radius centred on the cursor; only entities the
        // drawing reports as visible inside it are examined.
        SKRect searchArea = new(
            viewportPoint.X - maxSearchRadius,
            viewportPoint.Y - maxSearchRadius,
            viewportPoint.X + maxSearchRadius,
            viewportPoint.Y + maxSearchRadius);

        // The entity query is skipped when none of the per-entity snap kinds is enabled;
        // intersections use their own query below.
        if (settings.Endpoint ||
            settings.Midpoint ||
            settings.Center ||
            settings.Perpendicular ||
            settings.Node ||
            settings.Insertion ||
            settings.Nearest)
        {
            List<ScEntity> underlays = new();
            // The drawing fills the list with the top-level visible entities in the search area;
            // block contents are reached later through recursion.
            _state.CollectVisibleEntitiesInRect(searchArea, underlays);

            foreach (ScEntity entity in underlays)
            {
                // Each entity contributes all its enabled candidates regardless of distance;
                // filtering by tolerance and priority is left to FindBestSnap.
                foreach (CadSnapResult candidate in ResolveUnderlayCandidates(
                    entity, settings, cursorPoint, basePoint, maxSearchRadius))
                {
                    yield return candidate;
                } // foreach
            } // foreach
        } // if

        if (settings.Intersection)
        {
            // Intersections are yielded after all per-entity candidates; their order does not
            // affect the result except on exact priority and distance ties.
            foreach (CadSnapResult candidate in ResolveOsnapIntersections(searchArea))
            {
                yield return candidate;
            } // foreach
        } // if
    } // ResolveCandidates

    /// <summary>
    /// Sucht OSNAP-Treffer auf einem Objekt der obersten Ebene.
    /// </summary>
    private static IEnumerable<CadSnapResult> ResolveUnderlayCandidates(
        ScEntity entity,
        OsnapSettings settings,
        ScPoint cursorPoint,
        ScPoint? basePoint,
        double maxSearchRadius)
    {
        // Starts the recursion at the top level with the identity transform and depth 0, so entity
        // coordinates are used as they are.
        return ResolveUnderlayCandidates(entity, settings, cursorPoint, basePoint, maxSearchRadius, AffineTransform.Identity, 0);
    } // ResolveUnderlayCandidates

    /// <summary>
    /// Sucht OSNAP-Treffer auf einem bereits im Viewport gefilterten Objekt.
    /// </summary>
    private static IEnumerable<CadSnapResult> ResolveUnderlayCandidates(
        ScEntity entity,
        OsnapSettings settings,
        ScPoint cursorPoint,
        ScPoint? basePoint,
        double maxSearchRadius,
        AffineTransform transform,
        int depth)
    {
        // Blöcke rekursiv auflösen, bis die innere Objektkette
        // (inkl. verschachtelter Blöcke) ausgewertet ist.
        if (entity is ScBlockReference blockReference)
        {
            // The insertion point is emitted with the parent's transform, since it is expressed in
            // the coordinates of the space that contains the block reference.
            if (settings.Insertion)
            {
                yield return new CadSnapResult(
                    transform.TransformPoint(blockReference.InsertionPoint),
                    OsnapKind.Insertion,
                    blockReference.Id);
            } // if

            // Past the depth limit the block's contents are ignored, which also stops endless
            // recursion if a definition refers back to itself.
            if (depth < SceneGraphMaxDepth)
            {
                // The block's own placement is combined with the enclosing transform, so children
                // at any nesting depth are mapped all the way into drawing coordinates.
                AffineTransform childTransform = blockReference.CreateTransform().Multiply(transform);
                foreach (ScEntity child in blockReference.Definition.Entities)
                {
                    foreach (CadSnapResult childCandidate in ResolveUnderlayCandidates(
                        child, settings, cursorPoint, basePoint, maxSearchRadius, childTransform, depth + 1))
                    {
                        yield return childCandidate;
                    } // foreach
                } // foreach
            } // if

            // Ends the iterator for block references so none of the entity branches below runs for
            // them.
            yield break;
        } // if

        if (entity is ScLine line)
        {
            // Endpoints are transformed first, and every candidate below is computed from the
            // transformed points in drawing coordinates.
            ScPoint start = transform.TransformPoint(line.Start);
            ScPoint end = transform.TransformPoint(line.End);
            if (settings.Endpoint)
            {
                yield return new CadSnapResult(start, OsnapKind.Endpoint, line.Id);
                yield return new CadSnapResult(end, OsnapKind.Endpoint, line.Id);
            } // if

            if (settings.Midpoint)
            {
                yield return new CadSnapResult(Midpoint(start, end), OsnapKind.Midpoint, line.Id);
            } // if

            // Perpendicular snapping needs a base point, such as the previous point of a command
            // in progress; without one this kind is never offered.
            if (settings.Perpendicular && basePoint.HasValue)
            {
                ScPoint fromBase = basePoint.Value;
                // Unclamped projection returns null when the foot of the perpendicular falls
                // outside the segment, so no point on the extension of the line is offered.
                ScPoint? perpendicular = PerpendicularPoint(fromBase, start, end);
                if (perpendicular.HasValue)
                {
                    yield return new CadSnapResult(perpendicular.Value, OsnapKind.Perpendicular, line.Id);
                } // if
            } // if

            if (settings.Nearest)
            {
                // Clamped projection always lands on the segment; a cursor beyond an end snaps to
                // that end. Only a zero-length line yields null.
                ScPoint? nearest = PerpendicularPoint(cursorPoint, start, end, true);
                if (nearest.HasValue)
                {
                    yield return new CadSnapResult(nearest.Value, OsnapKind.Nearest, line.Id);
                } // if
            } // if
        }
        else if (entity is ScPolyline polyline)
        {
            // With both Endpoint and Node enabled, each vertex is yielded twice under different
            // kinds; priority then prefers the Endpoint.
            if (settings.Endpoint)
            {
                foreach (ScPoint vertex in polyline.Vertices)
                {
                    yield return new CadSnapResult(transform.TransformPoint(vertex), OsnapKind.Endpoint, polyline.Id);
                } // foreach
            } // if

            if (settings.Node)
            {
                foreach (ScPoint vertex in polyline.Vertices)
                {
                    yield return new CadSnapResult(transform.TransformPoint(vertex), OsnapKind.Node, polyline.Id);
                } // foreach
            } // if

            for (int segmentIndex = 0; segmentIndex < polyline.SegmentCount; segmentIndex++)
            {
                // Segments the polyline cannot supply for an index are skipped, and the remaining
                // segments are still processed.
                if (!polyline.TryGetSegment(segmentIndex, out ScPoint segmentStart, out ScPoint segmentEnd))
                {
                    continue;
                } // if

                // Midpoint, perpendicular and nearest candidates are produced per segment, in the
                // same way as for a single line.
                ScPoint start = transform.TransformPoint(segmentStart);
                ScPoint end = transform.TransformPoint(segmentEnd);

                if (settings.Midpoint)
                {
                    yield return new CadSnapResult(Midpoint(start, end), OsnapKind.Midpoint, polyline.Id);
                } // if

                if (settings.Perpendicular && basePoint.HasValue)
                {
                    ScPoint fromBase = basePoint.Value;
                    ScPoint? perpendicular = PerpendicularPoint(fromBase, start, end);
                    if (perpendicular.HasValue)
                    {
                        yield return new CadSnapResult(perpendicular.Value, OsnapKind.Perpendicular, polyline.Id);
                    } // if
                } // if

                if (settings.Nearest)
                {
                    ScPoint? nearest = PerpendicularPoint(cursorPoint, start, end, true);
                    if (nearest.HasValue)
                    {
                        yield return new CadSnapResult(nearest.Value, OsnapKind.Nearest, polyline.Id);
                    } // if
                } // if
            } // for
        }
        else if (entity is ScCircle circle)
        {
            // The centre is transformed once and reused for the Center candidate.
            ScPoint center = transform.TransformPoint(circle.Center);
            if (settings.Center)
            {
                yield return new CadSnapResult(center, OsnapKind.Center, circle.Id);
            } // if

            if (settings.Nearest)
            {
                // The nearest point on a circle is computed in the circle's own coordinates and
                // then transformed, so the radius follows the block's scale.
                ScPoint circleCursor = transform.TryInvert(out AffineTransform circleInverse) ? circleInverse.TransformPoint(cursorPoint) : cursorPoint;
                // NearestOnCircle works in the circle's own coordinates; the result is mapped back
                // into drawing coordinates. If the transform cannot be inverted, the world cursor
                // is used as it stands.
                ScPoint nearest = transform.TransformPoint(NearestOnCircle(circleCursor, circle.Center, circle.Radius));
                yield return new CadSnapResult(nearest, OsnapKind.Nearest, circle.Id);
            } // if
        }
        else if (entity is ScPointEntity pointEntity)
        {
            // Point entities only offer a Node snap at their position.
            if (settings.Node)
            {
                yield return new CadSnapResult(transform.TransformPoint(pointEntity.Position), OsnapKind.Node, pointEntity.Id);
            } // if
        }
        else if (entity is ScTinSurface tinSurface)
        {
            // The spatial index is built on the surface's own coordinates, so the cursor and the
            // search radius must be brought into that space before querying it.
            ScPoint tinCursor = cursorPoint;
            double tinTolerance = maxSearchRadius;
            if (transform != AffineTransform.Identity)
            {
                // A transform that cannot be inverted gives no usable local cursor, so the surface
                // contributes no candidates at all.
                if (!transform.TryInvert(out AffineTransform inverse))
                {
                    yield break;
                } // if

                tinCursor = inverse.TransformPoint(cursorPoint);
                // The larger of the scale factors the transform reports at 0 and 90 degrees is
                // used to shrink the radius. A radius of 5 with a stretch of 2 becomes 2.5 local
                // units.
                double stretch = Math.Max(transform.TransformScale(0d), transform.TransformScale(90d));
                // Near-zero stretch would make the division explode, so the radius is left
                // unscaled in that case.
                if (stretch > 0.000000001)
                {
                    tinTolerance = maxSearchRadius / stretch;
                } // if
            } // if

            // The index comes from a cache keyed by the surface, which avoids rebuilding it on
            // every cursor move.
            TinSurfaceSpatialIndex spatialIndex = TinSurfaceSpatialIndexCache.GetSpatialIndex(tinSurface);

            if (settings.Endpoint || settings.Node)
            {
                // Only vertices within the local radius are considered, so large surfaces do not
                // yield every vertex.
                foreach (TinIndexedVertex vertex in spatialIndex.EnumerateVerticesNear(tinCursor, tinTolerance))
                {
                    ScPoint point = transform.TransformPoint(vertex.Vertex.ToScPoint());
                    if (settings.Endpoint)
                    {
                        yield return new CadSnapResult(point, OsnapKind.Endpoint, tinSurface.Id);
                    } // if

                    if (settings.Node)
                    {
                        yield return new CadSnapResult(point, OsnapKind.Node, tinSurface.Id);
                    } // if
                } // foreach
            } // if

            // Edge candidates do not depend on the Endpoint or Node flags; each nearby visible
            // edge can yield a midpoint and a nearest point.
            foreach (TinIndexedEdge edge in spatialIndex.EnumerateEdgesNear(tinCursor, tinTolerance))
            {
                // Hidden edges are skipped, so snapping matches the edges that are drawn.
                if (!edge.IsVisible)
                {
                    continue;
                } // if

                ScPoint start = transform.TransformPoint(edge.Edge.Start.ToScPoint());
                ScPoint end = transform.TransformPoint(edge.Edge.End.ToScPoint());

                if (settings.Midpoint)
                {
                    yield return new CadSnapResult(Midpoint(start, end), OsnapKind.Midpoint, tinSurface.Id);
                } // if

                if (settings.Nearest)
                {
                    // The edge is already in drawing coordinates here, so the world cursor is used
                    // and not the local one.
                    ScPoint? nearest = PerpendicularPoint(cursorPoint, start, end, true);
                    if (nearest.HasValue)
                    {
                        yield return new CadSnapResult(nearest.Value, OsnapKind.Nearest, tinSurface.Id);
                    } // if
                } // if
            } // foreach

            // Ends the iterator after the surface, as the block branch does.
            yield break;
        }
        else if (entity is ScEllipse ellipse)
        {
            ScPoint center = transform.TransformPoint(ellipse.Center);
            if (settings.Center)
            {
                yield return new CadSnapResult(center, OsnapKind.Center, ellipse.Id);
            } // if

            if (settings.Node)
            {
                // Each point returned by the ScEntity view of the ellipse becomes a Node candidate
                // after being transformed.
                foreach (ScPoint extreme in ((ScEntity)ellipse).GetPoints())
                {
                    yield return new CadSnapResult(transform.TransformPoint(extreme), OsnapKind.Node, ellipse.Id);
                } // foreach
            } // if
        }
        else if (entity is ScDonut donut)
        {
            // Donuts only offer their centre.
            if (settings.Center)
            {
                yield return new CadSnapResult(transform.TransformPoint(donut.Center), OsnapKind.Center, donut.Id);
            } // if
        }
        else if (entity is ScConstructionLine constructionLine)
        {
            if (settings.Node)
            {
                // Construction lines only snap to their base point.
                yield return new CadSnapResult(transform.TransformPoint(constructionLine.BasePoint), OsnapKind.Node, constructionLine.Id);
            } // if
        }
        else if (entity is ScArc arc)
        {
            // The ends lie at the start angle and at start plus sweep. With start 30 and sweep 90,
            // the endpoints are at 30 and 120 degrees, and the midpoint below is at 75.
            if (settings.Endpoint)
            {
                yield return new CadSnapResult(transform.TransformPoint(PointOnArc(arc, arc.StartAngleDegrees)), OsnapKind.Endpoint, arc.Id);
                yield return new CadSnapResult(transform.TransformPoint(PointOnArc(arc, arc.StartAngleDegrees + arc.SweepAngleDegrees)), OsnapKind.Endpoint, arc.Id);
            } // if

            if (settings.Midpoint)
            {
                yield return new CadSnapResult(transform.TransformPoint(PointOnArc(arc, arc.StartAngleDegrees + arc.SweepAngleDegrees / 2f)), OsnapKind.Midpoint, arc.Id);
            } // if

            if (settings.Center)
            {
                yield return new CadSnapResult(transform.TransformPoint(arc.Center), OsnapKind.Center, arc.Id);
            } // if

            if (settings.Nearest)
            {
                // NearestOnArc works in the arc's own coordinates, so the cursor is mapped into
                // them first; the result is transformed back afterwards.
                ScPoint arcCursor = transform.TryInvert(out AffineTransform arcInverse) ? arcInverse.TransformPoint(cursorPoint) : cursorPoint;
                yield return new CadSnapResult(transform.TransformPoint(NearestOnArc(arcCursor, arc)), OsnapKind.Nearest, arc.Id);
            } // if
        }
        else if (entity is ScText textEntity)
        {
            // The text's insertion point is offered both as Insertion and as Node; with both
            // enabled, the priority ranking treats them equally.
            if (settings.Insertion)
            {
                yield return new CadSnapResult(transform.TransformPoint(textEntity.InsertionPoint), OsnapKind.Insertion, textEntity.Id);
            } // if

            if (settings.Node)
            {
                yield return new CadSnapResult(transform.TransformPoint(textEntity.InsertionPoint), OsnapKind.Node, textEntity.Id);
            } // if
        }
    } // ResolveUnderlayCandidates

    /// <summary>
    /// Durchsucht OSNAP-Schnittpunkte im Cursorbereich.
    /// </summary>
    private IEnumerable<CadSnapResult> ResolveOsnapIntersections(SKRect searchArea)
    {
        // The segments are already in drawing coordinates and limited to those whose bounds touch
        // the search area.
        List<(ScPoint Start, ScPoint End)> segments = CollectIntersectionSegments(searchArea);

        // Every unordered pair is tested once. At most the first 200 segments take part, which
        // bounds the work at 19,900 pair tests.
        for (int firstIndex = 0; firstIndex < Math.Min(segments.Count, 200); firstIndex++)
        {
            for (int secondIndex = firstIndex + 1; secondIndex < Math.Min(segments.Count, 200); secondIndex++)
            {
                if (TryIntersectSegments(
                    segments[firstIndex].Start,
                    segments[firstIndex].End,
                    segments[secondIndex].Start,
                    segments[secondIndex].End,
                    out ScPoint intersection))
                {
                    // Intersections carry no entity id because two objects take part; where
                    // several segments cross at one point, that point may be yielded more than
                    // once.
                    yield return new CadSnapResult(intersection, OsnapKind.Intersection, null);
                } // if
            } // for
        } // for
    } // ResolveOsnapIntersections

    /// <summary>
    /// Sammelt die Segmente der sichtbaren Objekte im Suchbereich.
    /// </summary>
    private List<(ScPoint Start, ScPoint End)> CollectIntersectionSegments(SKRect searchArea)
    {
        List<(ScPoint Start, ScPoint End)> segments = new();
        List<ScEntity> underlays = new();
        // Uses the same visibility query as the per-entity pass, but only lines and polylines,
        // directly or inside blocks, contribute segments.
        _state.CollectVisibleEntitiesInRect(searchArea, underlays);

        // Entities stop being visited once 200 segments are gathered. Every add in
        // CollectOsnapSegments happens only while the count is below 200, so the list never grows
        // past that.
        for (int underlayIndex = 0; underlayIndex < underlays.Count && segments.Count < MaximumSnapUnderlayEntityCount; underlayIndex++)
        {
            // Each top-level entity starts with the identity transform at depth 0, matching the
            // per-entity recursion.
            CollectOsnapSegments(underlays[underlayIndex], AffineTransform.Identity, 0, segments, searchArea);
        } // for

        return segments;
    } // CollectIntersectionSegments

    /// <summary>
    /// Prüft, ob eine Bounding-Box mit einem SKRect kollidiert.
    /// </summary>
    private static bool BoundsIntersect(ScPoint start, ScPoint end, SKRect searchArea)
    {
        // Builds the segment's axis-aligned bounding box; the smaller Y is compared against the
        // rectangle's Top as in SkiaSharp's rectangle layout.
        float left = (float)Math.Min(start.X, end.X);
        float right = (float)Math.Max(start.X, end.X);
        float top = (float)Math.Min(start.Y, end.Y);
        float bottom = (float)Math.Max(start.Y, end.Y);
        // Touching edges count as overlap. The test is coarse: a diagonal segment whose box
        // overlaps the area is kept even if the segment itself passes beside it.
        return left <= searchArea.Right && right >= searchArea.Left && top <= searchArea.Bottom && bottom >= searchArea.Top;
    } // BoundsIntersect

    /// <summary>
    /// Liefert die für OSNAP-Schnittpunkte geeigneten Linien-/Polylinien-Segmente rekursiv.
    /// </summary>
    private static void CollectOsnapSegments(
        ScEntity entity,
        AffineTransform transform,
        int depth,
        List<(ScPoint Start, ScPoint End)> segments,
        SKRect searchArea)
    {
        // A line is kept only if its transformed bounds reach the search area.
        if (entity is ScLine line)
        {
            ScPoint start = transform.TransformPoint(line.Start);
            ScPoint end = transform.TransformPoint(line.End);
            if (BoundsIntersect(start, end, searchArea))
            {
                segments.Add((start, end));
            } // if

            return;
        } // if

        if (entity is ScPolyline polyline)
        {
            // The loop also stops at 200 segments, so a polyline with many segments cannot exceed
            // the shared limit.
            for (int segmentIndex = 0; segmentIndex < polyline.SegmentCount && segments.Count < 200; segmentIndex++)
            {
                if (!polyline.TryGetSegment(segmentIndex, out ScPoint segmentStart, out ScPoint segmentEnd))
                {
                    continue;
                } // if

                ScPoint start = transform.TransformPoint(segmentStart);
                ScPoint end = transform.TransformPoint(segmentEnd);
                if (BoundsIntersect(start, end, searchArea))
                {
                    segments.Add((start, end));
                } // if
            } // for

            return;
        } // if

        // Block references past the depth limit, and all other entity kinds, contribute nothing to
        // intersection snapping.
        if (entity is ScBlockReference blockReference && depth < SceneGraphMaxDepth)
        {
            AffineTransform blockTransform = blockReference.CreateTransform();
            // The combination order matches the per-entity recursion, so both passes place block
            // contents at the same drawing positions.
            AffineTransform childTransform = blockTransform.Multiply(transform);
            foreach (ScEntity child in blockReference.Definition.Entities)
            {
                // Checked before each child, so no further children are visited once the shared
                // limit is reached.
                if (segments.Count >= 200)
                {
                    break;
                }

                CollectOsnapSegments(child, childTransform, depth + 1, segments, searchArea);
            } // foreach
        } // if
    } // CollectOsnapSegments

    /// <summary>
    /// Liefert die sichtbaren Kanten eines TIN-Dreiecks.
    /// </summary>
    private static IEnumerable<(ScPoint Start, ScPoint End)> EnumerateVisibleEdges(TinTriangle triangle)
    {
        if (triangle.IsEdgeABVisible)
        {
            yield return (triangle.VertexA.ToScPoint(), triangle.VertexB.ToScPoint());
        } // if

        if (triangle.IsEdgeBCVisible)
        {
            yield return (triangle.VertexB.ToScPoint(), triangle.VertexC.ToScPoint());
        } // if

        if (triangle.IsEdgeCAVisible)
        {
            yield return (triangle.VertexC.ToScPoint(), triangle.VertexA.ToScPoint());
        } // if
    } // EnumerateVisibleEdges

    /// <summary>
    /// Liefert Schnittpunkt zweier Segmente.
    /// </summary>
    private static bool TryIntersectSegments(
        ScPoint firstStart,
        ScPoint firstEnd,
        ScPoint secondStart,
        ScPoint secondEnd,
        out ScPoint intersection)
    {
        // Set first because the out parameter must be assigned on every return path; callers
        // ignore it when false is returned.
        intersection = default;
        double firstDeltaX = firstEnd.PreciseX - firstStart.PreciseX;
        double firstDeltaY = firstEnd.PreciseY - firstStart.PreciseY;
        double secondDeltaX = secondEnd.PreciseX - secondStart.PreciseX;
        double secondDeltaY = secondEnd.PreciseY - secondStart.PreciseY;
        // The cross product of the two directions is zero for parallel segments. Below 0.0001, the
        // segments count as parallel, so collinear overlaps yield no intersection.
        double denominator = Cross(firstDeltaX, firstDeltaY, secondDeltaX, secondDeltaY);
        if (Math.Abs(denominator) < 0.0001d)
        {
            return false;
        } // if

        double startDeltaX = secondStart.PreciseX - firstStart.PreciseX;
        double startDeltaY = secondStart.PreciseY - firstStart.PreciseY;
        // This is the parameter along the first segment where the lines meet. For (0,0)-(2,2) and
        // (0,2)-(2,0), the denominator is -8 and the numerator is -4, so t = 0.5 and the point is
        // (1,1).
        double firstParameter = Cross(startDeltaX, startDeltaY, secondDeltaX, secondDeltaY) / denominator;
        double pointX = firstStart.PreciseX + firstParameter * firstDeltaX;
        double pointY = firstStart.PreciseY + firstParameter * firstDeltaY;
        ScPoint candidate = new(pointX, pointY);
        // The point lies on the infinite lines; these checks keep it only if it falls within both
        // segments' bounds, with a small slack for rounding.
        if (!IsPointInSegment(candidate, firstStart, firstEnd) ||
            !IsPointInSegment(candidate, secondStart, secondEnd))
        {
            return false;
        } // if

        intersection = candidate;
        return true;
    } // TryIntersectSegments

    /// <summary>
    /// Prüft, ob ein Punkt innerhalb einer Segment-Bounding-Box liegt.
    /// </summary>
    private static bool IsPointInSegment(ScPoint point, ScPoint start, ScPoint end)
    {
        // For a point already on the segment's line, lying inside the bounding box means lying on
        // the segment; the 0.001 slack lets intersections at shared endpoints pass.
        return point.PreciseX >= Math.Min(start.PreciseX, end.PreciseX) - 0.001f &&
               point.PreciseX <= Math.Max(start.PreciseX, end.PreciseX) + 0.001f &&
               point.PreciseY >= Math.Min(start.PreciseY, end.PreciseY) - 0.001f &&
               point.PreciseY <= Math.Max(start.PreciseY, end.PreciseY) + 0.001f;
    } // IsPointInSegment

    /// <summary>
    /// Liefert den Lotfußpunkt im Segment.
    /// </summary>
    private static ScPoint? PerpendicularPoint(ScPoint cursorPoint, ScPoint start, ScPoint end, bool clamp = false)
    {
        double deltaX = end.PreciseX - start.PreciseX;
        double deltaY = end.PreciseY - start.PreciseY;
        // Zero-length segments give no direction to project onto, so null is returned instead of
        // dividing by zero.
        double lengthSquared = deltaX * deltaX + deltaY * deltaY;
        if (lengthSquared <= 0.0d)
        {
            return null;
        } // if

        // The projection parameter runs from 0 at the start to 1 at the end. For (0,0)-(10,0) and
        // cursor (3,4), t = 0.3 and the point is (3,0); for cursor (-2,1), t = -0.2.
        double parameter = ((cursorPoint.PreciseX - start.PreciseX) * deltaX + (cursorPoint.PreciseY - start.PreciseY) * deltaY) / lengthSquared;
        if (clamp)
        {
            // With clamp, t = -0.2 becomes 0 and the start point is returned; without it, such a
            // point yields null.
            parameter = Math.Clamp(parameter, 0.0d, 1.0d);
        } // if
        else if (parameter < 0.0d || parameter > 1.0d)
        {
            return null;
        } // if

        double pointX = start.PreciseX + parameter * deltaX;
        double pointY = start.PreciseY + parameter * deltaY;
        return new ScPoint(pointX, pointY);
    } // PerpendicularPoint

    /// <summary>
    /// Liefert Mittelpunkt zwischen zwei CAD-Punkten.
    /// </summary>
    private static ScPoint Midpoint(ScPoint start, ScPoint end)
    {
        return new ScPoint((start.PreciseX + end.PreciseX) / 2.0d, (start.PreciseY + end.PreciseY) / 2.0d);
    } // Midpoint

    /// <summary>
    /// Liefert Punkt auf Bogen.
    /// </summary>
    private static ScPoint PointOnArc(ScArc arc, float angleDegrees)
    {
        // Angles are in degrees, converted to radians, with cosine giving X and sine giving Y from
        // the centre; the calculation uses float precision.
        float angleRadians = angleDegrees * MathF.PI / 180.0f;
        double pointX = arc.Center.PreciseX + MathF.Cos(angleRadians) * arc.Radius;
        double pointY = arc.Center.PreciseY + MathF.Sin(angleRadians) * arc.Radius;
        return new ScPoint(pointX, pointY);
    } // PointOnArc

    /// <summary>
    /// Liefert nächsten Punkt auf Kreis.
    /// </summary>
    private static ScPoint NearestOnCircle(ScPoint cursorPoint, ScPoint center, double radius)
    {
        double deltaX = cursorPoint.PreciseX - center.PreciseX;
        double deltaY = cursorPoint.PreciseY - center.PreciseY;
        double length = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
        // A cursor on the centre has no direction, so the point at angle zero (centre plus radius
        // in X) is returned.
        if (length <= 0.0001f)
        {
            return new ScPoint(center.PreciseX + radius, center.PreciseY);
        } // if

        // Scales the unit direction from the centre towards the cursor to the radius; a cursor at
        // (3,4) from the centre with radius 10 gives (6,8).
        return new ScPoint(center.PreciseX + deltaX / length * radius, center.PreciseY + deltaY / length * radius);
    } // NearestOnCircle

    /// <summary>
    /// Liefert nächstgelegenen Punkt auf Bogen.
    /// </summary>
    private static ScPoint NearestOnArc(ScPoint cursorPoint, ScArc arc)
    {
        // The cursor's angle around the centre, in degrees from -180 to 180; IsAngleInArc
        // normalizes it before comparing.
        float angle = MathF.Atan2(cursorPoint.Y - arc.Center.Y, cursorPoint.X - arc.Center.X) * 180.0f / MathF.PI;
        float endAngle = arc.StartAngleDegrees + arc.SweepAngleDegrees;
        // Outside the arc's span, the nearer of the two endpoints is chosen. For an arc from 0 to
        // 90 degrees and a cursor at 180 degrees, the start or end wins by distance.
        if (!IsAngleInArc(angle, arc.StartAngleDegrees, endAngle, arc.SweepAngleDegrees))
        {
            ScPoint start = PointOnArc(arc, arc.StartAngleDegrees);
            ScPoint end = PointOnArc(arc, endAngle);
            return ScPoint.Distance(cursorPoint, start) <= ScPoint.Distance(cursorPoint, end) ? start : end;
        } // if

        // Inside the span, the radial projection at the cursor's own angle is the closest point.
        return PointOnArc(arc, angle);
    } // NearestOnArc

    /// <summary>
    /// Prüft, ob Winkel innerhalb des Bogenbereichs liegt.
    /// </summary>
    private static bool IsAngleInArc(float angle, float startAngle, float endAngle, float sweepAngle)
    {
        float normalizedAngle = NormalizeAngle(angle);
        float normalizedStart = NormalizeAngle(startAngle);
        float normalizedEnd = NormalizeAngle(endAngle);
        // A positive sweep runs from start to end through increasing angles; when the normalized
        // end is smaller, the span wraps past 0. Start 300 and sweep 90 give end 30, so an angle
        // of 10 lies inside because it is at most 30.
        if (sweepAngle >= 0.0f)
        {
            return normalizedStart <= normalizedEnd
                ? normalizedAngle >= normalizedStart && normalizedAngle <= normalizedEnd
                : normalizedAngle >= normalizedStart || normalizedAngle <= normalizedEnd;
        } // if

        // A negative sweep runs backwards, so the roles of start and end are swapped with the same
        // wrap handling.
        return normalizedEnd <= normalizedStart
            ? normalizedAngle >= normalizedEnd && normalizedAngle <= normalizedStart
            : normalizedAngle >= normalizedEnd || normalizedAngle <= normalizedStart;
    } // IsAngleInArc

    /// <summary>
    /// Normalisiert einen Winkel auf Intervall [0, 360).
    /// </summary>
    private static float NormalizeAngle(float angle)
    {
        // The C# remainder keeps the sign of the dividend, so -30 stays -30 here and is then
        // shifted to 330; 720 becomes 0.
        float normalized = angle % 360.0f;
        return normalized < 0.0f ? normalized + 360.0f : normalized;
    } // NormalizeAngle

    /// <summary>
    /// Liefert eine Aufteilung in Snap-Priorität.
    /// </summary>
    private static int GetPriority(OsnapKind kind)
    {
        // Lower values win in FindBestSnap. Center, Node and Insertion share rank 4 and are then
        // decided by distance; any other kind, such as Grid, ranks last with 10.
        return kind switch
        {
            OsnapKind.Endpoint => 1,
            OsnapKind.Intersection => 2,
            OsnapKind.Midpoint => 3,
            OsnapKind.Center => 4,
            OsnapKind.Node => 4,
            OsnapKind.Insertion => 4,
            OsnapKind.Perpendicular => 5,
            OsnapKind.Nearest => 6,
            _ => 10
        };
    } // GetPriority

    /// <summary>
    /// Berechnet die Bildschirmdistanz zwischen zwei Punkten.
    /// </summary>
    private static float GetScreenDistance(SKPoint first, SKPoint second)
    {
        // Plain Euclidean distance in pixels, matching the pixel tolerance used by FindBestSnap.
        float deltaX = second.X - first.X;
        float deltaY = second.Y - first.Y;
        return MathF.Sqrt(deltaX * deltaX + deltaY * deltaY);
    } // GetScreenDistance

    /// <summary>
    /// Berechnet das Kreuzprodukt.
    /// </summary>
    private static double Cross(double firstX, double firstY, double secondX, double secondY)
    {
        // Z component of the 2D cross product: zero for parallel vectors, with the sign giving the
        // turning direction.
        return firstX * secondY - firstY * secondX;
    } // Cross
} // ObjectSnapper
