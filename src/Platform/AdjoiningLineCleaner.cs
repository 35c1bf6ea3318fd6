/*
 * Finds boundary geometry that other parcel outlines already cover and deletes it in one undoable
 * step. CleanupAdjoiningLines sorts the drawing's entities by layer into outline polylines,
 * boundary lines and boundary polylines. It then tests each candidate against the outlines using
 * the private geometry helpers, which all work on straight segments in the XY plane. Segment tests
 * project endpoints onto target segments, while the sampling test combines an on-outline check
 * with even-odd ray casting. Hidden entities still count as covered but are not removed, and the
 * result reports both layer counts and per-test hit counts.
 */
using CadImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models;

namespace Platform;

/// <summary>
/// Removes boundary lines and polylines that are already represented by other parcel outlines.
/// </summary>
public sealed class AdjoiningLineCleaner
{
    /// <summary>
    /// Used as a bulge threshold, not a length: a segment whose bulge magnitude is at most this
    /// value counts as straight. Other segments are skipped as targets, and in a source polyline
    /// they make the whole polyline uncoverable.
    /// </summary>
    private const double ZeroLengthSegmentTolerance = 1e-6;
    /// <summary>
    /// Name given to the single undo step that removes every matched entity together.
    /// </summary>
    private const string CleanupUndoLabel = "Clean up adjoining lines";

    /// <summary>
    /// Deletes visible boundary lines and polylines that duplicate other parcel outlines.
    /// </summary>
    public CleanupAdjoiningLinesResult CleanupAdjoiningLines(
        CadDrawing store,
        CleanupAdjoiningLinesOptions? options = null)
    {
        // Without options, the defaults are built from 0.001 and 0.95; the rest of the method
        // reads only Tolerance and FullOverlayRatio.
        options ??= new CleanupAdjoiningLinesOptions(0.001, 0.95);

        // Outline polylines on the MotherLot layer, matched ignoring case; they feed the second
        // and third tests for lines.
        var redBoundaries = store.Entities
            .OfType<ScPolyline>()
            .Where(entity => entity.LayerName.Equals(LayerStandards.MotherLot, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Polylines whose layer is Boundary or starts with it, so this set includes every polyline
        // in redEarlyLines below.
        var redRoads = store.Entities
            .OfType<ScPolyline>()
            .Where(entity => IsBoundaryLinetype(entity.LayerName))
            .ToList();
        var redBoundaryLines = store.Entities
            .OfType<ScLine>()
            .Where(entity => entity.LayerName.Equals(LayerStandards.Boundary, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Boundary-layer polylines are the candidates of the second pass; each also sits in
        // redRoads, which is why that pass excludes it by reference.
        var redEarlyLines = store.Entities
            .OfType<ScPolyline>()
            .Where(entity => entity.LayerName.Equals(LayerStandards.Boundary, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Matches are gathered here and removed in one call afterward, so the whole run forms one
        // undo step.
        var entitiesToRemove = new List<ScEntity>();
        // These counters record matches whether or not the entity is visible. A line adds to at
        // most one of the first three, because each tier stops at its first match and later tiers
        // run only when earlier ones failed.
        var boundaryOverlays = 0;
        var roadOverlays = 0;
        var earlyLineOverlays = 0;
        var closedEarlyLineOverlays = 0;

        // Three tests run in order and the first success decides. First comes a Boundary-prefixed
        // polyline covering the line with FullOverlayRatio, then a MotherLot outline covering it
        // with a fixed ratio of 0.5, then the start-on-outline sampling test against MotherLot
        // outlines.
        foreach (var boundaryLine in redBoundaryLines)
        {
            var hasFullOverlay = false;

            foreach (var road in redRoads)
            {
                if (!IsSegmentCoveredByPolyline(boundaryLine, road, options.Tolerance, options.FullOverlayRatio))
                {
                    continue;
                }

                hasFullOverlay = true;
                boundaryOverlays++;
                break;
            }

            if (!hasFullOverlay)
            {
                foreach (var boundary in redBoundaries)
                {
                    if (!IsSegmentCoveredByPolyline(boundaryLine, boundary, options.Tolerance, partialOverlapRatio: 0.5))
                    {
                        continue;
                    }

                    hasFullOverlay = true;
                    roadOverlays++;
                    break;
                }
            }

            if (!hasFullOverlay)
            {
                foreach (var boundary in redBoundaries)
                {
                    if (!IsSegmentCoveredByPolylines(boundaryLine, boundary, options.Tolerance))
                    {
                        continue;
                    }

                    hasFullOverlay = true;
                    earlyLineOverlays++;
                    break;
                }
            }

            // A covered but hidden line is counted above yet left in the drawing.
            if (hasFullOverlay && store.IsEntityVisible(boundaryLine))
            {
                entitiesToRemove.Add(boundaryLine);
            }
        }

        foreach (var earlyLine in redEarlyLines)
        {
            // The polyline is itself in redRoads, and matched against itself every segment would
            // be covered, so it is excluded by reference before the test.
            if (!IsPolylineCoveredByPolylines(earlyLine, redRoads.Where(road => !ReferenceEquals(road, earlyLine)).ToList(), options.Tolerance, options.FullOverlayRatio))
            {
                continue;
            }

            closedEarlyLineOverlays++;
            if (store.IsEntityVisible(earlyLine))
            {
                entitiesToRemove.Add(earlyLine);
            }
        }

        // Removed counts come from the removal list, so unlike the overlay counters they include
        // visible matches only.
        var removedBoundaryCount = entitiesToRemove.OfType<ScLine>().Count();
        var removedEarlyLineCount = entitiesToRemove.OfType<ScPolyline>().Count();
        if (entitiesToRemove.Count > 0)
        {
            store.RemoveEntitiesWithUndo(entitiesToRemove, CleanupUndoLabel);
        }

        return new CleanupAdjoiningLinesResult(
            redBoundaries.Count,
            redRoads.Count,
            redBoundaryLines.Count,
            redEarlyLines.Count,
            removedBoundaryCount,
            removedEarlyLineCount,
            boundaryOverlays,
            roadOverlays,
            earlyLineOverlays,
            closedEarlyLineOverlays);
    }

    /// <summary>
    /// Passes a line's endpoints to the precise segment test; the ratio defaults to 0.5 when a
    /// caller passes none.
    /// </summary>
    private static bool IsSegmentCoveredByPolyline(
        ScLine boundaryLine,
        ScPolyline target,
        double tolerance,
        double partialOverlapRatio = 0.5)
    {
        return IsPreciseSegmentCoveredByPolyline(
            boundaryLine.Start,
            boundaryLine.End,
            target,
            tolerance,
            partialOverlapRatio);
    }

    /// <summary>
    /// Returns true when one straight segment of target holds both endpoints and the projected
    /// overlap reaches partialOverlapRatio of the source length. Both endpoints must fall on the
    /// same target segment, so a source running across a target vertex fails here. Example: source
    /// (0,0)-(10,0) and target segment (0,0)-(20,0) give parameters 0 and 0.5, an overlap of 0.5*20
    /// = 10, which passes 0.95*10.
    /// </summary>
    private static bool IsPreciseSegmentCoveredByPolyline(
        ScPoint start,
        ScPoint end,
        ScPolyline target,
        double tolerance,
        double partialOverlapRatio)
    {
        var boundaryLength = ScPoint.PreciseDistance(start, end);
        // Sources shorter than tolerance are never covered; with a zero length the ratio test
        // would otherwise pass trivially.
        if (boundaryLength < tolerance)
        {
            return false;
        }

        for (var i = 0; i < target.SegmentCount; i++)
        {
            // Only straight segments that the polyline can return are used as targets.
            if (!IsSegmentBulge(target, i) || !target.TryGetSegment(i, out var targetStart, out var targetEnd))
            {
                continue;
            }

            // A degenerate target segment makes every projection 0, so it is skipped.
            if (ScPoint.PreciseDistance(targetStart, targetEnd) < tolerance)
            {
                continue;
            }

            var boundaryStartProjection = ProjectPointOntoSegment(start, targetStart, targetEnd, tolerance);
            var boundaryEndProjection = ProjectPointOntoSegment(end, targetStart, targetEnd, tolerance);
            // The parameter window is widened by tolerance in parameter units, so the allowed
            // overhang scales with the target segment. With tolerance 0.001 and a 100-unit
            // segment, an endpoint may sit 0.1 past its end. The second check bounds the distance
            // from the target's infinite line.
            var boundaryStartCovered = boundaryStartProjection >= -tolerance && boundaryStartProjection <= 1 + tolerance &&
                                       IsPointOnSegmentExtended(start, targetStart, targetEnd, tolerance);
            var boundaryEndCovered = boundaryEndProjection >= -tolerance && boundaryEndProjection <= 1 + tolerance &&
                                     IsPointOnSegmentExtended(end, targetStart, targetEnd, tolerance);

            if (!boundaryStartCovered || !boundaryEndCovered)
            {
                continue;
            }

            // Projected length of the source on the target segment: parameter difference times
            // target length.
            var overlap = Math.Abs(boundaryEndProjection - boundaryStartProjection) *
                          ScPoint.PreciseDistance(targetStart, targetEnd);

            if (overlap >= partialOverlapRatio * boundaryLength)
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsPolylineCoveredByPolylines(
        ScPolyline source,
        IReadOnlyList<ScPolyline> targets,
        double tolerance,
        double minimumCoverage)
    {
        if (targets.Count == 0 || source.SegmentCount <= 0)
        {
            return false;
        }

        var hasCoverableSegment = false;
        for (var sourceSegmentIndex = 0; sourceSegmentIndex < source.SegmentCount; sourceSegmentIndex++)
        {
            // Unlike target segments, a curved or unreadable source segment makes the whole
            // polyline uncovered rather than being skipped.
            if (!IsSegmentBulge(source, sourceSegmentIndex) ||
                !source.TryGetSegment(sourceSegmentIndex, out var sourceStart, out var sourceEnd))
            {
                return false;
            }

            // Degenerate source segments are ignored rather than required to be covered.
            if (ScPoint.PreciseDistance(sourceStart, sourceEnd) < tolerance)
            {
                continue;
            }

            hasCoverableSegment = true;
            var segmentCovered = false;
            foreach (var target in targets)
            {
                if (IsPreciseSegmentCoveredByPolyline(sourceStart, sourceEnd, target, tolerance, minimumCoverage))
                {
                    segmentCovered = true;
                    break;
                }
            }

            if (!segmentCovered)
            {
                return false;
            }
        }

        // A polyline made only of degenerate segments returns false, since nothing was tested.
        return hasCoverableSegment;
    }

    /// <summary>
    /// Third test for a line: its start must touch the target outline, and then it is sampled at
    /// 20%, 40%, 60%, 80% and 100% of its length. A sample strictly inside, or on the outline at
    /// one of the first four positions, is enough; the endpoint sample counts only when inside. A
    /// line leaving an outline vertex into the parcel passes at its first sample.
    /// </summary>
    private static bool IsSegmentCoveredByPolylines(
        ScLine boundaryLine,
        ScPolyline target,
        double tolerance)
    {
        if (!IsPointCoveredByPolyline(boundaryLine.Start, target, tolerance))
        {
            return false;
        }

        var segmentLength = ScPoint.PreciseDistance(boundaryLine.Start, boundaryLine.End);
        if (segmentLength < tolerance)
        {
            return false;
        }

        // Unit direction; multiplying back by segmentLength below gives the same points as scaling
        // the raw deltas by fraction.
        var dx = (boundaryLine.End.PreciseX - boundaryLine.Start.PreciseX) / segmentLength;
        var dy = (boundaryLine.End.PreciseY - boundaryLine.Start.PreciseY) / segmentLength;

        for (var sampleIndex = 1; sampleIndex <= 5; sampleIndex++)
        {
            var fraction = sampleIndex / 5.0;
            var samplePoint = new ScPoint(
                boundaryLine.Start.PreciseX + dx * fraction * segmentLength,
                boundaryLine.Start.PreciseY + dy * fraction * segmentLength,
                0);
            if (IsPointInsidePolyline(samplePoint, target))
            {
                return true;
            }

            if (sampleIndex < 5 && IsPointCoveredByPolyline(samplePoint, target, tolerance))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Checks vertices first, then every edge including the one from the last vertex back to the
    /// first, so the outline is treated as closed. Edges are straight chords between vertices;
    /// bulges are ignored.
    /// </summary>
    private static bool IsPointCoveredByPolyline(ScPoint point, ScPolyline target, double tolerance)
    {
        if (target.Vertices.Count == 0)
        {
            return false;
        }

        for (var i = 0; i < target.Vertices.Count; i++)
        {
            if (ScPoint.PreciseDistance(point, target.Vertices[i]) <= tolerance)
            {
                return true;
            }
        }

        for (var i = 0; i < target.Vertices.Count; i++)
        {
            var start = target.Vertices[i];
            var end = target.Vertices[(i + 1) % target.Vertices.Count];
            if (IsPointOnSegment(point, start, end, tolerance))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Even-odd test on the straight vertex chain, closed back to the first vertex; fewer than
    /// three vertices cannot enclose an area.
    /// </summary>
    private static bool IsPointInsidePolyline(ScPoint point, ScPolyline target)
    {
        if (target.Vertices.Count < 3)
        {
            return false;
        }

        // Count crossings of the ray going right; odd = inside
        var crossings = 0;
        for (int i = 0; i < target.Vertices.Count; i++)
        {
            var start = target.Vertices[i];
            var end = target.Vertices[(i + 1) % target.Vertices.Count];
            // Requiring the edge ends on opposite sides of the point's Y keeps end.Y minus start.Y
            // nonzero, so the division is safe and horizontal edges never count.
            if ((start.PreciseY > point.PreciseY) != (end.PreciseY > point.PreciseY) &&
                point.PreciseX < start.PreciseX + (point.PreciseY - start.PreciseY) * (end.PreciseX - start.PreciseX) /
                (end.PreciseY - start.PreciseY))
            {
                crossings++;
            }
        }
        return (crossings % 2) == 1;
    }

    /// <summary>
    /// The foot of the projection must lie within 0 to 1 with no tolerance margin, and then within
    /// tolerance of the point. For a segment shorter than tolerance the projection is 0, so this
    /// becomes a distance check to start.
    /// </summary>
    private static bool IsPointOnSegment(ScPoint point, ScPoint start, ScPoint end, double tolerance)
    {
        var projection = ProjectPointOntoSegment(point, start, end, tolerance);
        if (projection < 0 || projection > 1)
        {
            return false;
        }

        var projectedPoint = new ScPoint(
            start.PreciseX + (end.PreciseX - start.PreciseX) * projection,
            start.PreciseY + (end.PreciseY - start.PreciseY) * projection,
            0);
        return ScPoint.PreciseDistance(point, projectedPoint) <= tolerance;
    }

    /// <summary>
    /// Measures distance to the infinite line through the segment, so it accepts points beyond
    /// either end; the caller bounds them with the projection window.
    /// </summary>
    private static bool IsPointOnSegmentExtended(ScPoint point, ScPoint start, ScPoint end, double tolerance)
    {
        var dx = end.PreciseX - start.PreciseX;
        var dy = end.PreciseY - start.PreciseY;
        var segmentLength = Math.Sqrt(dx * dx + dy * dy);
        if (segmentLength < tolerance)
        {
            return ScPoint.PreciseDistance(point, start) <= tolerance;
        }

        dx /= segmentLength;
        dy /= segmentLength;

        var px = point.PreciseX - start.PreciseX;
        var py = point.PreciseY - start.PreciseY;
        var projectionDistance = px * dx + py * dy;
        var projectedPoint = new ScPoint(
            start.PreciseX + dx * projectionDistance,
            start.PreciseY + dy * projectionDistance,
            0);
        return ScPoint.PreciseDistance(point, projectedPoint) <= tolerance;
    }

    /// <summary>
    /// Returns the unclamped position parameter along the segment, 0 at start and 1 at end. For
    /// example, point (5,3) on (0,0)-(10,0) gives 50/100 = 0.5. Segments shorter than tolerance
    /// return 0.
    /// </summary>
    private static double ProjectPointOntoSegment(ScPoint point, ScPoint start, ScPoint end, double tolerance)
    {
        var dx = end.PreciseX - start.PreciseX;
        var dy = end.PreciseY - start.PreciseY;
        var segmentLength = Math.Sqrt(dx * dx + dy * dy);
        if (segmentLength < tolerance)
        {
            return 0;
        }

        var px = point.PreciseX - start.PreciseX;
        var py = point.PreciseY - start.PreciseY;
        return (px * dx + py * dy) / (segmentLength * segmentLength);
    }

    /// <summary>
    /// Matches Boundary and any layer name beginning with it, ignoring case; blank names never
    /// match.
    /// </summary>
    private static bool IsBoundaryLinetype(string layerName)
    {
        if (string.IsNullOrWhiteSpace(layerName))
        {
            return false;
        }

        return layerName.Equals(LayerStandards.Boundary, StringComparison.OrdinalIgnoreCase) ||
               layerName.StartsWith(LayerStandards.Boundary, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when the bulge magnitude is at most ZeroLengthSegmentTolerance, that is, when the
    /// segment is straight; callers use it to keep straight segments only.
    /// </summary>
    private static bool IsSegmentBulge(ScPolyline polyline, int pos)
    {
        return Math.Abs(polyline.GetBulge(pos)) <= ZeroLengthSegmentTolerance;
    }
}
