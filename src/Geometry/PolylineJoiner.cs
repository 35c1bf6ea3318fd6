/*
 * Joins lines and open polylines that meet end to end into a single polyline, and supplies
 * orientation, area and nearest-segment helpers. Collecting and joining both grow a working point
 * list from a starting piece. Each step splices in a remaining piece whose endpoint lies within
 * 0.01 of either end of the chain. A successful join either rewrites the primary polyline in place
 * or adds a new polyline, and it removes the consumed pieces from the drawing. Closed results are
 * put into non-positive signed-area order by reversing the vertices together with the per-segment
 * widths and bulges.
 */
using CadImport;
using Collections;
using Localization;
using GalriNor.App.CAD.Entities;

namespace Geometry;

internal static class PolylineJoiner
{
    /// <summary>
    /// Layer names here are compared case-insensitively; IsOnAllowedLayer is the only reader.
    /// </summary>
    private static readonly HashSet<string> ParcelLayers = new(StringComparer.OrdinalIgnoreCase)
    {
        StringTable.GetLotlinesLayerName(),
        StringTable.GetLotconstLayerName(),
        StringTable.GetRLayerName(),
        StringTable.GetTLayerName(),
        StringTable.GetParcelsLayerName(),
        StringTable.GetParcelconstLayerName()
    };

    /// <summary>
    /// Builds an open two-vertex polyline carrying the line's style, linetype scale and XData.
    /// </summary>
    public static ScPolyline ConvertLineToPolyline(ScLine line)
    {
        var polyline = new ScPolyline(new ArrayReadOnlyList<ScPoint>(new[] { line.Start, line.End }),
            line.LayerName, line.ColorName, line.LineTypeName, line.LineWeight,
            false, 0, null, null);
        polyline.SetLineTypeScale(line.LineTypeScale);
        polyline.SetXData(line.XData);
        return polyline;
    }

    /// <summary>
    /// Greedily grows a chain from the given polyline. Each pass attaches the first remaining line
    /// or open polyline that touches either end of the chain, then restarts the scan, and it stops
    /// when a full pass attaches nothing. Pieces meeting only at interior vertices, and branches
    /// past the first match at an end, are never collected. The result lists the start polyline
    /// first, then the others in the order they attached.
    /// </summary>
    public static List<ScEntity> CollectConnectedEntities(CadDrawing drawing, ScPolyline polyline)
    {
        var selected = new List<ScEntity> { polyline };
        var remaining = drawing.Entities
            .Where(d => d != polyline && (d is ScLine || d is ScPolyline { IsClosed: false }))
            .ToList();
        var points = polyline.Vertices.ToList();

        bool changed;
        do
        {
            changed = false;
            for (var i = 0; i < remaining.Count; i++)
            {
                var entity = remaining[i];
                // These are fresh lists, because ConnectEndpoints may reverse the source list.
                var points2 = entity is ScLine ln
                    ? new List<ScPoint> { ln.Start, ln.End }
                    : entity is ScPolyline pl
                        ? pl.Vertices.ToList()
                        : new List<ScPoint>();
                if (points2.Count < 2 || !ConnectEndpoints(points, points2)) continue;
                selected.Add(remaining[i]);
                remaining.RemoveAt(i);
                changed = true;
                break;
            }
        } while (changed);
        return selected;
    }

    /// <summary>
    /// Chains the distinct candidates into one polyline starting from the primary, or from the
    /// first usable piece. Every usable piece must attach; otherwise the method reports a
    /// disconnect. The drawing is modified only after the whole chain succeeds.
    /// </summary>
    public static bool TryJoinEntities(
        CadDrawing drawing,
        IReadOnlyList<ScEntity> candidates,
        ScPolyline? primary,
        out ScPolyline result,
        out int usedCount,
        out string failure)
    {
        result = null!;
        usedCount = 0;
        failure = string.Empty;

        var pieces = new List<ChainCandidate>();
        foreach (var entity in candidates.Distinct())
        {
            if (entity is ScLine line)
            {
                pieces.Add(new ChainCandidate(line, new ArrayReadOnlyList<ScPoint>(new[] { line.Start, line.End })));
                continue;
            }

            // A closed polyline is accepted only when it is the primary. Entities of any other
            // type, and polylines with fewer than 2 vertices, are skipped without being reported.
            if (entity is ScPolyline polyline && polyline.Vertices.Count >= 2 && (!polyline.IsClosed || ReferenceEquals(polyline, primary)))
                pieces.Add(new ChainCandidate(polyline, new ArrayReadOnlyList<ScPoint>(polyline.Vertices.ToArray())));
        }

        // This captures every piece's entity before pieces are removed while chaining, so all of
        // them can be deleted later.
        var joined = pieces.Select(piece => piece.Entity).ToList();
        if (pieces.Count < 2)
        {
            failure = StringTable.GetBoundaryTooFewSegments();
            return false;
        }

        var firstIndex = primary is null ? 0 : pieces.FindIndex(piece => ReferenceEquals(piece.Entity, primary));
        if (firstIndex < 0) firstIndex = 0;

        var first = pieces[firstIndex];
        var points = first.Points.ToList();
        pieces.RemoveAt(firstIndex);

        while (pieces.Count > 0)
        {
            var connected = false;
            for (var i = 0; i < pieces.Count; i++)
            {
                var candidatePoints = pieces[i].Points.ToList();
                if (!ConnectEndpoints(points, candidatePoints)) continue;
                pieces.RemoveAt(i);
                connected = true;
                break;
            }

            if (!connected)
            {
                failure = StringTable.GetBoundaryDisconnected();
                return false;
            }
        }

        // A chain whose ends meet within 0.01 becomes closed, and its repeated end vertex is
        // dropped. For example, four lines forming a square give 5 points, which leaves 4
        // vertices.
        var isClosed = points.Count > 2 && ArePointsEqual(points[0], points[^1]);
        if (isClosed) points.RemoveAt(points.Count - 1);

        var template = primary ?? first.Entity;
        // Editing the primary in place keeps its identity in the drawing. Otherwise a new polyline
        // copies the template's style and all joined pieces are removed.
        if (primary is not null && drawing.Entities.Contains(primary))
        {
            primary.SetVertices(points);
            primary.SetClosed(isClosed);
            if (primary.IsClosed) EnsureClockwiseOrientation(primary);
            foreach (var entity in joined.Where(d => !ReferenceEquals(d, primary)).ToList())
                drawing.RemoveEntity(entity);

            result = primary;
        }
        else
        {
            var boundary = new ScPolyline(points,
                template.LayerName, template.ColorName, template.LineTypeName, template.LineWeight,
                isClosed, 0, null, null);
            boundary.SetLineTypeScale(template.LineTypeScale);
            boundary.SetXData(template.XData);
            if (boundary.IsClosed) EnsureClockwiseOrientation(boundary);
            foreach (var entity in joined) drawing.RemoveEntity(entity);
            drawing.AddEntityInternal(boundary);
            result = boundary;
        }

        // This counts every distinct candidate, including any skipped above.
        usedCount = candidates.Distinct().Count();
        return true;
    }

    public static bool IsOnAllowedLayer(ScPolyline polyline) => ParcelLayers.Contains(polyline.LayerName);

    /// <summary>
    /// Reverses a closed polyline only when its signed area is positive.
    /// </summary>
    public static void EnsureClockwiseOrientation(ScPolyline polyline)
    {
        if (!polyline.IsClosed || !TryGetClockwiseVertices(polyline.Vertices, out _)) return;

        ApplyPolygonOrientation(polyline, isClosed: true);
    }

    /// <summary>
    /// When the area is positive, the ring is returned with vertex 0 kept first and the rest
    /// reversed. For example, [A,B,C,D] becomes [A,D,C,B]. Otherwise ring is the input, and the
    /// method returns false.
    /// </summary>
    public static bool TryGetClockwiseVertices(IReadOnlyList<ScPoint> vertices, out IReadOnlyList<ScPoint> ring)
    {
        ring = vertices;
        if (vertices.Count < 3 || ComputeSignedArea(vertices) <= 0) return false;

        var normalized = new List<ScPoint>(1);
        normalized.Add(vertices[0]);
        for (var i = vertices.Count - 1; i >= 1; i--) normalized.Add(vertices[i]);
        ring = normalized;
        return true;
    }

    /// <summary>
    /// A closed polyline keeps its first vertex, while an open one is reversed end to end.
    /// </summary>
    public static void ReverseDirection(ScPolyline polyline)
    {
        ApplyPolygonOrientation(polyline, polyline.IsClosed);
    }

    /// <summary>
    /// Projects the point onto each segment and keeps the strictly nearest, so ties go to the lower
    /// index. If the best distance exceeds the tolerance, the out values still hold that best
    /// segment, but the method returns false. If no segment exists, the index stays -1.
    /// </summary>
    public static bool TryFindNearestSegment(
        ScPolyline polyline,
        ScPoint point,
        double tolerance,
        out int segmentIndex,
        out ScPoint projectedPoint)
    {
        segmentIndex = -1;
        projectedPoint = point;

        var bestDist = double.PositiveInfinity;
        for (var i = 0; i < polyline.SegmentCount; i++)
        {
            if (!polyline.TryGetSegment(i, out var start, out var end)) continue;

            var t = GetProjectionParameter(start, end, point);
            var projection = Interpolate(start, end, t);
            var dist = ScPoint.PreciseDistance(projection, point);
            if (dist >= bestDist) continue;

            bestDist = dist;
            segmentIndex = i;
            projectedPoint = projection;
        }

        return segmentIndex >= 0 && bestDist <= tolerance;
    }

    /// <summary>
    /// This is the shoelace formula, with the last point wrapping to the first. For example, (0,0),
    /// (1,0), (0,1) gives 0.5, and the reversed order gives -0.5. Fewer than 3 points give 0.
    /// </summary>
    public static double ComputeSignedArea(IReadOnlyList<ScPoint> points)
    {
        if (points.Count < 3) return 0;

        var sum = 0d;
        for (var i = 0; i < points.Count; i++)
        {
            var current = points[i];
            var next = points[(i + 1) % points.Count];
            sum += current.PreciseX * next.PreciseY - next.PreciseX * current.PreciseY;
        }

        return sum / 2;
    }

    /// <summary>
    /// Tries four cases in a fixed order: the chain's end against the source's start, then against
    /// the source's end, then the chain's start against the source's end, then against the source's
    /// start. The shared point is written only once. For example, target [A,B] and source [C,B] hit
    /// the second case, which gives [A,B,C]. Both lists are mutated.
    /// </summary>
    private static bool ConnectEndpoints(List<ScPoint> target, List<ScPoint> source)
    {
        if (ArePointsEqual(target[^1], source[0]))
        {
            target.AddRange(source.Skip(1));
            return true;
        }

        if (ArePointsEqual(target[^1], source[^1]))
        {
            source.Reverse();
            target.AddRange(source.Skip(1));
            return true;
        }

        if (ArePointsEqual(target[0], source[^1]))
        {
            target.InsertRange(0, source.Take(source.Count - 1));
            return true;
        }

        if (!ArePointsEqual(target[0], source[0])) return false;
        source.Reverse();
        target.InsertRange(0, source.Take(source.Count - 1));
        return true;
    }

    private static bool ArePointsEqual(ScPoint a, ScPoint b) => ScPoint.PreciseDistance(a, b) <= 0.01f;

    /// <summary>
    /// The segment count is read before SetVertices, so the metrics are reordered against the old
    /// segments. Widths are reversed as they are. Bulges are also negated, because traversing an
    /// arc backwards flips its bulge sign.
    /// </summary>
    private static void ApplyPolygonOrientation(ScPolyline polyline, bool isClosed)
    {
        if (polyline.Vertices.Count < 2) return;

        var count = polyline.SegmentCount;
        var ordered = new List<ScPoint>(1);
        if (isClosed) ordered.Add(polyline.Vertices[0]);
        for (var i = polyline.Vertices.Count - 1; i >= (isClosed ? 1 : 0); i--) ordered.Add(polyline.Vertices[i]);

        var widths = BuildOrientedSegmentMetrics(polyline.SegmentWidths, count, reverse: false);
        var bulges = BuildOrientedSegmentMetrics(polyline.Bulges, count, reverse: true);
        polyline.SetVertices(ordered);
        polyline.SetSegmentWidths(widths);
        polyline.SetBulges(bulges);
        polyline.SetClosed(isClosed);
    }

    /// <summary>
    /// Pads missing entries with 0 up to count and returns them in reverse segment order. For a
    /// closed ring, new segment j maps to old segment count-1-j, which matches the vertex order
    /// built by ApplyPolygonOrientation. An empty input stays empty.
    /// </summary>
    private static List<float> BuildOrientedSegmentMetrics(IReadOnlyList<float> metrics, int count, bool reverse)
    {
        if (metrics.Count == 0 || count == 0) return new List<float>();

        var copy = new List<float>();
        for (var i = 0; i < count; i++)
        {
            var v = i < metrics.Count ? metrics[i] : 0f;
            copy.Add(v);
        }

        var result = new List<float>();
        for (var i = count - 1; i >= 0; i--) result.Add(reverse ? -copy[i] : copy[i]);
        return result;
    }

    /// <summary>
    /// This is the dot-product projection, clamped to the segment. For example, segment
    /// (0,0)-(10,0) and point (4,3) give 0.4, while (-2,1) clamps to 0. A zero-length segment gives
    /// 0.
    /// </summary>
    private static double GetProjectionParameter(ScPoint start, ScPoint end, ScPoint point)
    {
        var dx = end.PreciseX - start.PreciseX;
        var dy = end.PreciseY - start.PreciseY;
        var lenSq = dx * dx + dy * dy;
        if (lenSq <= 0) return 0;

        var t = ((point.PreciseX - start.PreciseX) * dx + (point.PreciseY - start.PreciseY) * dy) / lenSq;
        return Math.Clamp(t, 0d, 1d);
    }

    private static ScPoint Interpolate(ScPoint start, ScPoint end, double t) => new(
        start.PreciseX + (end.PreciseX - start.PreciseX) * t,
        start.PreciseY + (end.PreciseY - start.PreciseY) * t,
        start.PreciseZ + (end.PreciseZ - start.PreciseZ) * t);

    /// <summary>
    /// Pairs an entity with its points, so lines and polylines chain the same way.
    /// </summary>
    private sealed record ChainCandidate(ScEntity Entity, IReadOnlyList<ScPoint> Points);
}
