/*
 * Turns CAD drawing entities into a planar graph and finds closed boundaries in it, either the
 * smallest one around a clicked point or every distinct bounded face. Lines, polylines, circles,
 * arcs and nested block contents are flattened into straight segments, and each circle or arc is
 * turned into chords. Callers first build a BoundaryRequest from the drawing or from chosen
 * entities, then pass it to FindBoundaryAt or FindAllBoundaries, and each of those rebuilds the
 * graph. The graph builder splits segments at crossings and near-touching endpoints and merges
 * nearby endpoints into shared vertices. The tracer then walks the faces of the graph through
 * angle-sorted half-edges.
 */
using System.Globalization;
using System.Text;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Services;

namespace CadImport;

public sealed class BoundaryDetector
{
    /// <summary>
    /// Upper limit on the number of chords for one circle or arc, so a tiny chord tolerance on a
    /// huge radius cannot produce an unbounded number of segments.
    /// </summary>
    private const int MaxArcSegments = 720;
    /// <summary>
    /// Lower limit on the number of chords, so even a very coarse tolerance still gives a closed
    /// polygon with some area instead of a line or a digon.
    /// </summary>
    private const int MinCircleSegments = 4;
    /// <summary>
    /// Gap below which two split parameters on the same segment count as one, and below which a
    /// parameter span is too short to become an edge.
    /// </summary>
    private const double PointMergePrecision = 0.00001;

    /// <summary>
    /// Gathers segments from every entity the drawing reports as visible near its selection bounds.
    /// Returns an empty request when the drawing has no bounds, and the detection methods then fail
    /// at once on it.
    /// </summary>
    public BoundaryRequest CollectVisibleSegments(CadDrawing document, BoundaryDetectionOptions options,
        CancellationToken cancellationToken = default)
    {
        List<LineSegment> segments = new();
        // A null bounds value is treated like empty bounds, so a drawing with nothing to bound
        // yields no segments.
        SKRect documentBounds = document.GetSelectionBounds() ?? SKRect.Empty;
        if (documentBounds.IsEmpty)
        {
            return new BoundaryRequest(segments, options);
        }

        // Grows the query rectangle by the gap tolerance, but never by less than one unit, so
        // geometry lying right on the edge of the bounds is still collected.
        float padding = (float)Math.Max(options.EffectiveGapTolerance, 1.0);
        documentBounds.Inflate(padding, padding);

        List<ScEntity> candidates = new();
        // The drawing fills the candidate list itself; visibility is checked again per entity
        // below, because block references must filter their nested entities too.
        document.CollectVisibleEntitiesInRect(documentBounds, candidates);
        for (int index = 0; index < candidates.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Passes the drawing's visibility check down so that hidden entities inside blocks are
            // skipped as well.
            CollectEntitySegments(candidates[index], segments, options, 0, cancellationToken, document.IsEntityVisible);
        }

        return new BoundaryRequest(segments, options);
    }

    /// <summary>
    /// Same flattening as CollectVisibleSegments, but for an explicit entity set with no bounds
    /// query. Visibility is not checked, so hidden entities in the set still add segments.
    /// </summary>
    public BoundaryRequest CollectSegments(IEnumerable<ScEntity> sourceEntities, BoundaryDetectionOptions options,
        CancellationToken cancellationToken = default)
    {
        List<LineSegment> segments = new();
        foreach (ScEntity entity in sourceEntities)
        {
            cancellationToken.ThrowIfCancellationRequested();
            CollectEntitySegments(entity, segments, options, 0, cancellationToken, null);
        }

        return new BoundaryRequest(segments, options);
    }

    /// <summary>
    /// Rebuilds the planar graph from the request and returns the smallest traced loop that
    /// contains the click point, or Failure when there are no segments, no edges or no enclosing
    /// loop.
    /// </summary>
    public BoundaryDetectionResult FindBoundaryAt(BoundaryRequest snapshot, ScPoint clickPoint,
        CancellationToken cancellationToken = default)
    {
        if (snapshot.Segments.Count == 0)
        {
            return BoundaryDetectionResult.Failure;
        }

        // The graph is built again on every call, and its cost grows with the square of the
        // segment count because each segment is tested against every other one.
        SegmentGraphBuilder index = new(snapshot.Options);
        PlanarGraph graph = index.BuildGraph(snapshot.Segments, cancellationToken);
        if (graph.HalfEdges.Count == 0)
        {
            return BoundaryDetectionResult.Failure;
        }

        // The tracer only reads the graph and the options, so a fresh tracer per call carries no
        // state from earlier clicks.
        BoundaryTracer extractor = new(graph, snapshot.Options);
        return extractor.FindBoundaryContaining(clickPoint, cancellationToken);
    }

    /// <summary>
    /// Returns every distinct bounded face whose simplified area is at least the given minimum,
    /// ordered from largest to smallest area. A negative minimum is raised to zero, so no face is
    /// dropped for a small area alone.
    /// </summary>
    public IReadOnlyList<DetectedBoundary> FindAllBoundaries(BoundaryRequest snapshot,
        double minimumDetectedArea, CancellationToken cancellationToken = default)
    {
        if (snapshot.Segments.Count == 0)
        {
            return Array.Empty<DetectedBoundary>();
        }

        SegmentGraphBuilder index = new(snapshot.Options);
        PlanarGraph graph = index.BuildGraph(snapshot.Segments, cancellationToken);
        if (graph.HalfEdges.Count == 0)
        {
            return Array.Empty<DetectedBoundary>();
        }

        BoundaryTracer extractor = new(graph, snapshot.Options);
        return extractor.FindLoops(Math.Max(0.0, minimumDetectedArea), cancellationToken);
    }

    /// <summary>
    /// Recursively flattens one entity into straight segments appended to the shared list. Entity
    /// types other than line, polyline, circle, arc and block reference add nothing.
    /// </summary>
    private static void CollectEntitySegments(ScEntity entity, List<LineSegment> segments,
        BoundaryDetectionOptions options, int nestedDepth, CancellationToken cancellationToken,
        Func<ScEntity, bool>? isEntityVisible)
    {
        // Depth zero is a top-level entity, so block contents are expanded through at most eight
        // nested levels and anything deeper is ignored, which also stops self-referencing blocks
        // from recursing without end.
        if (nestedDepth > 8)
        {
            return;
        }

        // A null predicate means no visibility filter is applied at any depth.
        if (isEntityVisible is not null && !isEntityVisible(entity))
        {
            return;
        }

        switch (entity)
        {
            case ScLine scLine:
                AddSegment(segments, scLine.Start, scLine.End);
                return;
            case ScPolyline polyline:
            {
                for (int index = 0; index < polyline.SegmentCount; index++)
                {
                    if (polyline.TryGetSegment(index, out ScPoint start, out ScPoint end))
                    {
                        AddSegment(segments, start, end);
                    }
                }

                return;
            }
            case ScCircle circle:
                AddCircularSegments(segments, circle.Center, circle.Radius, 0.0, 360.0, options);
                return;
            case ScArc arc:
                AddCircularSegments(segments, arc.Center, arc.Radius, arc.StartAngleDegrees, arc.SweepAngleDegrees, options);
                return;
            // Block contents are fetched flattened from the reference and then go through the same
            // switch one level deeper, so the visibility filter and the depth limit apply to them
            // too.
            case ScBlockReference blockReference:
            {
                IReadOnlyList<ScEntity> exploded = blockReference.GetFlattenedEntities();
                for (int index = 0; index < exploded.Count; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    CollectEntitySegments(exploded[index], segments, options, nestedDepth + 1, cancellationToken,
                        isEntityVisible);
                }

                return;
            }
        }
    }

    /// <summary>
    /// Approximates a circle or arc with chords and appends them in order from the start angle. A
    /// negative sweep walks clockwise, because every angle step keeps the sweep's sign.
    /// </summary>
    private static void AddCircularSegments(List<LineSegment> segments, ScPoint center, double radius,
        double startAngleDegrees, double sweepAngleDegrees, BoundaryDetectionOptions options)
    {
        // Circles at or below the minimum radius, and arcs with a sweep that is practically zero,
        // produce nothing. This check also keeps the Math.Clamp call in ResolveArcSegmentCount
        // valid, since the radius must exceed that clamp's lower bound.
        if (radius <= 0.009999999776482582 || Math.Abs(sweepAngleDegrees) <= 0.00009999999747378752)
        {
            return;
        }

        // The count comes from the absolute sweep, while the sign is applied when computing each
        // angle below.
        int segmentCount = ResolveArcSegmentCount(radius, Math.Abs(sweepAngleDegrees), options.ChordTolerance);
        ScPoint previous = PointOnCircle(center, radius, startAngleDegrees);
        for (int step = 1; step <= segmentCount; step++)
        {
            // Divides the sweep into equal steps. Example: start 0, sweep 90 and four chords give
            // chord ends at 22.5, 45, 67.5 and 90 degrees.
            double angle = startAngleDegrees + sweepAngleDegrees * step / segmentCount;
            ScPoint current = PointOnCircle(center, radius, angle);
            AddSegment(segments, previous, current);
            previous = current;
        }
    }

    /// <summary>
    /// Picks the number of chords so that no chord lies further than the chord tolerance from the
    /// true arc, then keeps the count between MinCircleSegments and MaxArcSegments.
    /// </summary>
    private static int ResolveArcSegmentCount(double radius, double sweepAbsDegrees, double chordTolerance)
    {
        // Math.Clamp throws when its lower bound exceeds its upper bound, so this relies on the
        // caller having rejected radii at or below the same lower bound.
        double safeTolerance = Math.Clamp(chordTolerance, 0.009999999776482582, radius);
        // A chord whose midpoint lies s away from the arc spans an angle of 2·acos(1 − s/r).
        // Example: r = 10 and s = 0.1 give 2·acos(0.99), about 0.283 radians.
        double maxStepRadians = 2.0 * Math.Acos(Math.Clamp(1.0 - safeTolerance / radius, -1.0, 1.0));
        // If the tolerance is tiny next to the radius, acos returns zero, so a fixed five-degree
        // step is used instead of dividing by zero.
        if (!double.IsFinite(maxStepRadians) || maxStepRadians <= 0.0)
        {
            maxStepRadians = Math.PI / 36.0;
        }

        double sweepRadians = sweepAbsDegrees * Math.PI / 180.0;
        // Continuing the example, a full circle of 2π ≈ 6.283 radians divided by 0.283 is about
        // 22.2, which rounds up to 23 chords. When the tolerance equals the radius the step is π,
        // which would give two chords and is raised to four.
        return Math.Clamp((int)Math.Ceiling(sweepRadians / maxStepRadians), MinCircleSegments, MaxArcSegments);
    }

    /// <summary>
    /// Angles are in degrees, measured counterclockwise from the positive X axis in the usual
    /// cosine and sine convention, and the returned point has Z set to zero.
    /// </summary>
    private static ScPoint PointOnCircle(ScPoint center, double radius, double angleDegrees)
    {
        double radians = angleDegrees * Math.PI / 180.0;
        return new ScPoint(center.PreciseX + Math.Cos(radians) * radius, center.PreciseY + Math.Sin(radians) * radius, 0.0);
    }

    /// <summary>
    /// Only segment creation goes through here, so every stored segment is longer than the minimum
    /// length. Degenerate input such as a zero-length polyline piece or a repeated chord point is
    /// dropped quietly.
    /// </summary>
    private static void AddSegment(List<LineSegment> segments, ScPoint start, ScPoint end)
    {
        if (ScPoint.PreciseDistance(start, end) <= 0.009999999776482582)
        {
            return;
        }

        segments.Add(new LineSegment(start, end));
    }

    /// <summary>
    /// Turns a list of possibly crossing, overlapping or nearly touching segments into a planar
    /// graph. Segments are split at every crossing and near-contact, and endpoints are then snapped
    /// together within the gap tolerance.
    /// </summary>
    private sealed class SegmentGraphBuilder
    {
        private readonly BoundaryDetectionOptions options;

        public SegmentGraphBuilder(BoundaryDetectionOptions options)
        {
            this.options = options;
        }

        /// <summary>
        /// First gathers split parameters along each segment, from 0 at Start to 1 at End. It then
        /// cuts each segment at its sorted parameters, snaps the pieces' endpoints to shared
        /// vertices and removes duplicate undirected edges.
        /// </summary>
        public PlanarGraph BuildGraph(IReadOnlyList<LineSegment> segments, CancellationToken cancellationToken)
        {
            // Each segment begins with only its own endpoints, so a segment that touches nothing
            // becomes a single edge.
            List<List<double>> parameters = new(segments.Count);
            for (int index = 0; index < segments.Count; index++)
            {
                parameters.Add(new List<double> { 0.0, 1.0 });
            }

            for (int segmentIndex = 0; segmentIndex < segments.Count; segmentIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                for (int otherIndex = segmentIndex + 1; otherIndex < segments.Count; otherIndex++)
                {
                    // A cheap rejection using inflated bounding boxes, so the exact intersection
                    // and projection tests run only for pairs that are within the gap tolerance of
                    // each other.
                    if (!SegmentBoundsIntersect(segments[segmentIndex], segments[otherIndex], options.EffectiveGapTolerance))
                    {
                        continue;
                    }

                    // A true crossing splits both segments at the crossing point, so an X of two
                    // lines becomes four edges meeting at one vertex.
                    if (TryIntersectSegments(segments[segmentIndex], segments[otherIndex], out double firstT,
                            out double secondT))
                    {
                        AddUniqueParameter(parameters[segmentIndex], firstT);
                        AddUniqueParameter(parameters[otherIndex], secondT);
                    }

                    // Also runs for parallel pairs, where the intersection test fails, so
                    // overlapping collinear pieces and endpoints that stop just short of another
                    // segment (T-junctions inside the gap tolerance) still split the other
                    // segment.
                    AddCollinearOverlapEndpoints(segments[segmentIndex], segments[otherIndex],
                        parameters[segmentIndex], parameters[otherIndex], options.EffectiveGapTolerance);
                }
            }

            // The vertex index snaps pieces' endpoints within the gap tolerance, which is what
            // closes small drafting gaps between lines that do not quite meet.
            PointIndex vertexTable = new(options.EffectiveGapTolerance);
            // A set, so identical pieces coming from overlapping segments or repeated entities
            // become one edge instead of parallel duplicates.
            HashSet<UndirectedEdge> edgeLookup = new();
            for (int segmentIndex = 0; segmentIndex < segments.Count; segmentIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                List<double> orderedParameters = parameters[segmentIndex];
                // Parameters were added out of order, so they are sorted here to make each
                // consecutive pair a piece of the segment with no other split point inside it.
                orderedParameters.Sort();
                LineSegment segment = segments[segmentIndex];
                for (int index = 0; index < orderedParameters.Count - 1; index++)
                {
                    double left = orderedParameters[index];
                    double right = orderedParameters[index + 1];
                    // Skips spans created by two parameters that are nearly equal, which survived
                    // deduplication because they were added on opposite sides of a third value.
                    if (right - left <= PointMergePrecision)
                    {
                        continue;
                    }

                    ScPoint start = InterpolateSegment(segment, left);
                    ScPoint end = InterpolateSegment(segment, right);
                    if (ScPoint.PreciseDistance(start, end) <= 0.009999999776482582)
                    {
                        continue;
                    }

                    // Both ends are snapped through the shared vertex index, so pieces from
                    // different segments end on the same vertex number when their ends lie within
                    // tolerance.
                    int startVertex = vertexTable.GetOrAddIndex(start);
                    int endVertex = vertexTable.GetOrAddIndex(end);
                    // A piece whose two ends snap to the same vertex would be a self-loop, and the
                    // face walk cannot use such an edge.
                    if (startVertex == endVertex)
                    {
                        continue;
                    }

                    // UndirectedEdge orders its two indices, so a piece found as 3→5 and another
                    // as 5→3 give the same set entry.
                    edgeLookup.Add(new UndirectedEdge(startVertex, endVertex));
                }
            }

            // Points is read after every piece has been added, so each vertex position is the mean
            // of all endpoints merged into it.
            return PlanarGraph.Build(vertexTable.Points, edgeLookup);
        }

        /// <summary>
        /// Clamps the parameter into the segment and adds it only if no existing entry lies within
        /// PointMergePrecision. Example: with {0, 1, 0.5} present, 0.500004 is ignored and 1.00003
        /// is clamped to 1 and ignored.
        /// </summary>
        private static void AddUniqueParameter(List<double> parameters, double value)
        {
            double clamped = Math.Clamp(value, 0.0, 1.0);
            for (int index = 0; index < parameters.Count; index++)
            {
                if (Math.Abs(parameters[index] - clamped) <= PointMergePrecision)
                {
                    return;
                }
            }

            parameters.Add(clamped);
        }

        /// <summary>
        /// Uses Top as the smaller Y and Bottom as the larger, matching BoundingBox.FromSegment,
        /// and treats boxes that only touch as overlapping.
        /// </summary>
        private static bool SegmentBoundsIntersect(LineSegment left, LineSegment right, double tolerance)
        {
            BoundingBox leftBounds = BoundingBox.FromSegment(left).Inflate(tolerance);
            BoundingBox rightBounds = BoundingBox.FromSegment(right).Inflate(tolerance);
            return leftBounds.Left <= rightBounds.Right && leftBounds.Right >= rightBounds.Left &&
                   leftBounds.Top <= rightBounds.Bottom && leftBounds.Bottom >= rightBounds.Top;
        }

        /// <summary>
        /// Linear interpolation between Start (parameter 0) and End (parameter 1), with Z always
        /// set to zero.
        /// </summary>
        private static ScPoint InterpolateSegment(LineSegment segment, double parameter)
        {
            return new ScPoint(
                segment.Start.PreciseX + (segment.End.PreciseX - segment.Start.PreciseX) * parameter,
                segment.Start.PreciseY + (segment.End.PreciseY - segment.Start.PreciseY) * parameter,
                0.0);
        }

        /// <summary>
        /// Projects each endpoint of one segment onto the other and records it as a split point
        /// there when it lies within tolerance. This handles collinear overlaps and near-touching
        /// endpoints that the crossing test misses.
        /// </summary>
        private static void AddCollinearOverlapEndpoints(LineSegment left, LineSegment right,
            List<double> leftParameters, List<double> rightParameters, double tolerance)
        {
            AddProjectedOverlapEndpoint(left.Start, right, rightParameters, tolerance);
            AddProjectedOverlapEndpoint(left.End, right, rightParameters, tolerance);
            AddProjectedOverlapEndpoint(right.Start, left, leftParameters, tolerance);
            AddProjectedOverlapEndpoint(right.End, left, leftParameters, tolerance);
        }

        /// <summary>
        /// The point is ignored when its projection falls outside the segment or lies further than
        /// the tolerance from it.
        /// </summary>
        private static void AddProjectedOverlapEndpoint(ScPoint point, LineSegment segment,
            List<double> parameters, double tolerance)
        {
            if (!TryProjectPointOntoSegment(point, segment, out double parameter, out double distance))
            {
                return;
            }

            if (distance > tolerance)
            {
                return;
            }

            AddUniqueParameter(parameters, parameter);
        }

        /// <summary>
        /// Gives the parameter of the point's perpendicular foot on the segment and the distance to
        /// that foot. It fails for segments with a tiny squared length and for feet that fall
        /// clearly beyond either end.
        /// </summary>
        private static bool TryProjectPointOntoSegment(ScPoint point, LineSegment segment, out double parameter,
            out double distance)
        {
            double dx = segment.End.PreciseX - segment.Start.PreciseX;
            double dy = segment.End.PreciseY - segment.Start.PreciseY;
            double lengthSq = dx * dx + dy * dy;
            if (lengthSq <= 0.00009999999747378752)
            {
                parameter = 0.0;
                distance = double.PositiveInfinity;
                return false;
            }

            parameter = ((point.PreciseX - segment.Start.PreciseX) * dx +
                         (point.PreciseY - segment.Start.PreciseY) * dy) / lengthSq;
            // A small slack around 0 and 1 keeps feet that land on an endpoint despite rounding.
            // Such values are clamped below, so they add nothing new after deduplication.
            if (parameter < -0.000001 || parameter > 1.000001)
            {
                distance = double.PositiveInfinity;
                return false;
            }

            // The clamped parameter is also the one returned, so callers never get a value outside
            // [0, 1].
            double clamped = Math.Clamp(parameter, 0.0, 1.0);
            double cx = segment.Start.PreciseX + dx * clamped;
            double cy = segment.Start.PreciseY + dy * clamped;
            double ex = point.PreciseX - cx;
            double ey = point.PreciseY - cy;
            parameter = clamped;
            distance = Math.Sqrt(ex * ex + ey * ey);
            return true;
        }

        /// <summary>
        /// Solves Start_L + t·dir_L = Start_R + u·dir_R for t and u with 2D cross products. It
        /// succeeds when both parameters lie within the slightly widened range [-0.0001, 1.0001].
        /// </summary>
        private static bool TryIntersectSegments(LineSegment left, LineSegment right, out double firstParameter,
            out double secondParameter)
        {
            firstParameter = 0.0;
            secondParameter = 0.0;
            double leftDx = left.End.PreciseX - left.Start.PreciseX;
            double leftDy = left.End.PreciseY - left.Start.PreciseY;
            double rightDx = right.End.PreciseX - right.Start.PreciseX;
            double rightDy = right.End.PreciseY - right.Start.PreciseY;
            double denominator = Cross(leftDx, leftDy, rightDx, rightDy);
            // Parallel or collinear directions give a near-zero denominator. Those pairs are
            // handled only by the endpoint projections in AddCollinearOverlapEndpoints.
            if (Math.Abs(denominator) <= 0.00009999999747378752)
            {
                return false;
            }

            double deltaX = right.Start.PreciseX - left.Start.PreciseX;
            double deltaY = right.Start.PreciseY - left.Start.PreciseY;
            firstParameter = Cross(deltaX, deltaY, rightDx, rightDy) / denominator;
            secondParameter = Cross(deltaX, deltaY, leftDx, leftDy) / denominator;
            // Parameters just outside [0, 1] are accepted so that crossings at shared endpoints
            // are not lost to rounding; AddUniqueParameter clamps them back afterwards.
            return firstParameter >= -0.0001 && firstParameter <= 1.0001 &&
                   secondParameter >= -0.0001 && secondParameter <= 1.0001;
        }

        /// <summary>
        /// Z component of the 3D cross product of two 2D vectors; its sign tells which way the
        /// second vector turns from the first.
        /// </summary>
        private static double Cross(double leftX, double leftY, double rightX, double rightY)
        {
            return leftX * rightY - leftY * rightX;
        }
    }

    /// <summary>
    ///     Bir noktaya tiklandiginda o noktayi cevreleyen en kucuk cevrimi arar.
    /// </summary>
    private sealed class BoundaryTracer
    {
        private readonly PlanarGraph graph;
        private readonly BoundaryDetectionOptions options;

        /// <summary>
        /// Holds only read-only references, so one tracer can run several searches over the same
        /// graph.
        /// </summary>
        public BoundaryTracer(PlanarGraph graph, BoundaryDetectionOptions options)
        {
            this.graph = graph;
            this.options = options;
        }

        /// <summary>
        /// Walks every face once and keeps the loop with the smallest area among those with
        /// positive signed area that contain the click. The winning loop is simplified before it is
        /// returned.
        /// </summary>
        public BoundaryDetectionResult FindBoundaryContaining(ScPoint clickPoint, CancellationToken cancellationToken)
        {
            // Shared across walks: half-edges of a completed face are marked so that the same face
            // is not traced again from another of its edges.
            bool[] tentativelyUsed = new bool[graph.HalfEdges.Count];
            IReadOnlyList<ScPoint>? bestLoop = null;
            double bestArea = double.PositiveInfinity;
            // Caps every walk at four times the half-edge count, with a floor of 32, so a broken
            // next-edge cycle cannot loop forever.
            int iterationLimit = Math.Max(graph.HalfEdges.Count * 4, 32);
            for (int index = 0; index < graph.HalfEdges.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (tentativelyUsed[index])
                {
                    continue;
                }

                // A failed walk marks nothing, so its half-edges can still start or join later
                // walks.
                if (!TryWalkFace(index, tentativelyUsed, iterationLimit, out List<ScPoint> loop,
                        out List<int> visitedEdges))
                {
                    continue;
                }

                // Faces are marked before the area and containment tests, so rejected faces are
                // not walked again either.
                for (int visitedIndex = 0; visitedIndex < visitedEdges.Count; visitedIndex++)
                {
                    tentativelyUsed[visitedEdges[visitedIndex]] = true;
                }

                double area = ComputeSignedArea(loop);
                // The walk keeps each face on its left, so bounded faces come out with positive
                // signed area and the unbounded outer face with negative area. Negative loops and
                // slivers below the squared gap tolerance are therefore skipped.
                if (area <= options.EffectiveGapTolerance * options.EffectiveGapTolerance)
                {
                    continue;
                }

                // A click within the gap tolerance of a loop's edge counts as inside that loop.
                if (!ContainsClickPoint(loop, clickPoint, options.EffectiveGapTolerance))
                {
                    continue;
                }

                // Picking the smallest area means a click inside a room that sits within a larger
                // outline selects the room, not the outline.
                double localArea = Math.Abs(area);
                if (localArea < bestArea)
                {
                    bestArea = localArea;
                    bestLoop = loop;
                }
            }

            return bestLoop is { } resolvedLoop
                ? new BoundaryDetectionResult(true, SimplifyLoop(resolvedLoop, options.EffectiveGapTolerance))
                : BoundaryDetectionResult.Failure;
        }

        /// <summary>
        /// Uses the same face walk and positive-area filter as FindBoundaryContaining, but keeps
        /// every face that passes and removes duplicates by a key that ignores start vertex and
        /// direction.
        /// </summary>
        public IReadOnlyList<DetectedBoundary> FindLoops(double minimumArea, CancellationToken cancellationToken)
        {
            bool[] adhereToVisitedHalfEdges = new bool[graph.HalfEdges.Count];
            List<DetectedBoundary> detectedBoundaries = new();
            // Ordinal comparison matches the ordinal ordering used when the canonical keys are
            // built.
            HashSet<string> uniqueBoundaryKeys = new(StringComparer.Ordinal);
            int iterationLimit = Math.Max(graph.HalfEdges.Count * 4, 32);
            for (int index = 0; index < graph.HalfEdges.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (adhereToVisitedHalfEdges[index])
                {
                    continue;
                }

                if (!TryWalkFace(index, adhereToVisitedHalfEdges, iterationLimit, out List<ScPoint> loop,
                        out List<int> visitedEdges))
                {
                    continue;
                }

                for (int visitedIndex = 0; visitedIndex < visitedEdges.Count; visitedIndex++)
                {
                    adhereToVisitedHalfEdges[visitedEdges[visitedIndex]] = true;
                }

                // The area is checked once before simplification to drop the outer face and
                // slivers early, then checked again against the caller's minimum after
                // simplification.
                if (ComputeSignedArea(loop) <= options.EffectiveGapTolerance * options.EffectiveGapTolerance)
                {
                    continue;
                }

                // Simplification can remove nearly collinear points, so the reported area belongs
                // to the simplified polygon rather than the raw walk.
                IReadOnlyList<ScPoint> simplified = SimplifyLoop(loop, options.EffectiveGapTolerance);
                double area = Math.Abs(ComputeSignedArea(simplified));
                if (area < minimumArea || simplified.Count < 3)
                {
                    continue;
                }

                // Two walks can yield the same polygon after simplification and rounding. The key
                // lets only the first of them through.
                string boundaryKey = BuildCanonicalKey(simplified, options.EffectiveGapTolerance);
                if (!uniqueBoundaryKeys.Add(boundaryKey))
                {
                    continue;
                }

                detectedBoundaries.Add(new DetectedBoundary(simplified, area));
            }

            // Largest areas come first; the returned list is a new materialized copy, not the
            // internal list.
            return detectedBoundaries.OrderByDescending(static boundary => boundary.Area).ToList();
        }

        /// <summary>
        /// Follows next pointers from one half-edge until it gets back to it, collecting each
        /// half-edge's origin vertex. It succeeds only for a closed walk with at least three
        /// vertices that touches no half-edge already claimed by a completed face.
        /// </summary>
        private bool TryWalkFace(int startEdgeId, bool[] visitedHalfEdges, int iterationLimit,
            out List<ScPoint> loopVertices, out List<int> visitedEdges)
        {
            loopVertices = new List<ScPoint>();
            visitedEdges = new List<int>();
            HashSet<int> visitedLocal = new();
            int currentEdgeId = startEdgeId;
            for (int iteration = 0; iteration < iterationLimit; iteration++)
            {
                // Checked before anything is added, so the loop closes as soon as the walk returns
                // to its first half-edge.
                if (currentEdgeId == startEdgeId && loopVertices.Count > 0)
                {
                    return loopVertices.Count >= 3;
                }

                // Reaching a half-edge twice without closing means the walk fell into a cycle that
                // does not include its start, so the walk is abandoned.
                if (visitedHalfEdges[currentEdgeId] || !visitedLocal.Add(currentEdgeId))
                {
                    return false;
                }

                visitedEdges.Add(currentEdgeId);
                HalfEdge halfEdge = graph.HalfEdges[currentEdgeId];
                loopVertices.Add(graph.Vertices[halfEdge.From]);

                // Outgoing half-edges at the head vertex are sorted by ascending angle, and the
                // reverse of the edge just used is one of them.
                List<int> outgoing = graph.Outgoing[halfEdge.To];
                int reverseIndex = outgoing.IndexOf(halfEdge.ReverseIndex);
                if (reverseIndex < 0 || outgoing.Count == 0)
                {
                    return false;
                }

                // The entry just before the reverse edge is the next outgoing edge turning
                // clockwise from it. Example: at corner (1,0) of the unit square, arriving from
                // (0,0), the walk turns to (1,1), so the square is traced counterclockwise.
                int nextEdgeId = outgoing[(reverseIndex - 1 + outgoing.Count) % outgoing.Count];
                currentEdgeId = nextEdgeId;
            }

            return false;
        }

        /// <summary>
        /// Shoelace formula: half the sum of cross products of consecutive vertices, closing back
        /// to the first one. Counterclockwise loops give a positive value.
        /// </summary>
        private static double ComputeSignedArea(IReadOnlyList<ScPoint> vertices)
        {
            double sum = 0.0;
            for (int index = 0; index < vertices.Count; index++)
            {
                ScPoint current = vertices[index];
                ScPoint next = vertices[(index + 1) % vertices.Count];
                sum += current.PreciseX * next.PreciseY - next.PreciseX * current.PreciseY;
            }

            return sum * 0.5;
        }

        /// <summary>
        /// Drops a vertex when it lies within tolerance of its original predecessor or is nearly
        /// collinear with its neighbours. Neighbours are always read from the input, not from the
        /// vertices kept so far.
        /// </summary>
        private static IReadOnlyList<ScPoint> SimplifyLoop(IReadOnlyList<ScPoint> vertices, double tolerance)
        {
            List<ScPoint> simplified = new();
            for (int index = 0; index < vertices.Count; index++)
            {
                ScPoint previous = vertices[(index - 1 + vertices.Count) % vertices.Count];
                ScPoint current = vertices[index];
                ScPoint next = vertices[(index + 1) % vertices.Count];
                // Collapses clusters of near-duplicate points left over from arc chords or vertex
                // snapping.
                if (ScPoint.PreciseDistance(previous, current) <= tolerance)
                {
                    continue;
                }

                if (IsCollinear(previous, current, next, tolerance))
                {
                    continue;
                }

                simplified.Add(current);
            }

            // If simplification would leave fewer than three vertices, the unsimplified loop is
            // returned so callers always get a polygon.
            return simplified.Count >= 3 ? simplified : vertices;
        }

        /// <summary>
        /// Rounds coordinates to a grid of the tolerance size and picks the smallest ordinal string
        /// among every rotation of both directions. The same polygon therefore gets the same key
        /// whatever vertex it starts at and whichever way it is traced.
        /// </summary>
        private static string BuildCanonicalKey(IReadOnlyList<ScPoint> vertices, double tolerance)
        {
            // Example: a tolerance of 0.5 gives a scale of 2, so (1.26, 3.0) becomes the token
            // "3,6". Math.Round rounds exact halves to even by default.
            double scale = 1.0 / Math.Max(tolerance, 0.009999999776482582);
            string[] forward = vertices.Select(point =>
                    $"{Math.Round(point.PreciseX * scale).ToString(CultureInfo.InvariantCulture)}," +
                    $"{Math.Round(point.PreciseY * scale).ToString(CultureInfo.InvariantCulture)}")
                .ToArray();
            string[] reversed = forward.Reverse().ToArray();
            // Each direction is reduced to its smallest rotation first, then the smaller of the
            // two results is kept, so reversing a loop does not change its key.
            return string.CompareOrdinal(Join(forward), Join(reversed)) <= 0 ? Join(forward) : Join(reversed);
        }

        /// <summary>
        /// Returns the smallest ordinal rotation of the tokens joined with '|'. Example: tokens b,
        /// a, c give the rotations "b|a|c", "a|c|b" and "c|b|a", so "a|c|b" is chosen.
        /// </summary>
        private static string Join(IReadOnlyList<string> tokens)
        {
            if (tokens.Count == 0)
            {
                return string.Empty;
            }

            string best = string.Join("|", tokens);
            for (int start = 1; start < tokens.Count; start++)
            {
                string candidate = string.Join("|", tokens.Skip(start).Concat(tokens.Take(start)));
                if (string.CompareOrdinal(candidate, best) < 0)
                {
                    best = candidate;
                }
            }

            return best;
        }

        /// <summary>
        /// A point counts as collinear when either neighbour is within tolerance of it, or when it
        /// lies close to the line through its neighbours.
        /// </summary>
        private static bool IsCollinear(ScPoint previous, ScPoint current, ScPoint next, double tolerance)
        {
            double a = ScPoint.PreciseDistance(previous, current);
            double b = ScPoint.PreciseDistance(current, next);
            if (a <= tolerance || b <= tolerance)
            {
                return true;
            }

            double cross = Math.Abs((current.PreciseX - previous.PreciseX) * (next.PreciseY - previous.PreciseY) -
                                    (current.PreciseY - previous.PreciseY) * (next.PreciseX - previous.PreciseX));
            // The cross product is twice the area of the triangle, so dividing by the longer leg
            // estimates the point's offset. Example: (0,0), (5,0.1), (10,0) give 1 / 5.001 ≈ 0.2,
            // which is collinear at a tolerance of 0.5.
            return cross / Math.Max(a, b) <= tolerance;
        }

        /// <summary>
        /// Returns true as soon as the point lies within tolerance of any edge. Otherwise it uses
        /// even-odd ray casting towards +X over every edge, closing from the last vertex back to
        /// the first.
        /// </summary>
        private static bool ContainsClickPoint(IReadOnlyList<ScPoint> vertices, ScPoint clickPoint, double tolerance)
        {
            bool containsPoint = false;
            int vertexIndex = 0;
            int previousIndex = vertices.Count - 1;
            while (vertexIndex < vertices.Count)
            {
                ScPoint previous = vertices[previousIndex];
                ScPoint current = vertices[vertexIndex];
                // Testing this before the crossing count makes clicks on a drawn line select the
                // face on either side of it, instead of depending on rounding.
                if (DistanceToSegment(clickPoint, previous, current) <= tolerance)
                {
                    return true;
                }

                // Only edges that straddle the click's Y line are counted, which also keeps the
                // division safe from horizontal edges. The toggle flips when the crossing X lies
                // to the right of the click.
                if (previous.PreciseY > clickPoint.PreciseY != current.PreciseY > clickPoint.PreciseY &&
                    clickPoint.PreciseX < (current.PreciseX - previous.PreciseX) * (clickPoint.PreciseY - previous.PreciseY) /
                    (current.PreciseY - previous.PreciseY) + previous.PreciseX)
                {
                    containsPoint = !containsPoint;
                }

                previousIndex = vertexIndex++;
            }

            return containsPoint;
        }

        /// <summary>
        /// Distance to the nearest point of the segment, with the foot parameter clamped to the
        /// ends. A nearly degenerate segment is treated as its start point.
        /// </summary>
        private static double DistanceToSegment(ScPoint point, ScPoint start, ScPoint end)
        {
            double dx = end.PreciseX - start.PreciseX;
            double dy = end.PreciseY - start.PreciseY;
            double lengthSquared = dx * dx + dy * dy;
            if (lengthSquared <= 0.00009999999747378752)
            {
                return ScPoint.PreciseDistance(point, start);
            }

            double t = ((point.PreciseX - start.PreciseX) * dx + (point.PreciseY - start.PreciseY) * dy) /
                       lengthSquared;
            t = Math.Clamp(t, 0.0, 1.0);
            double projectedX = start.PreciseX + dx * t;
            double projectedY = start.PreciseY + dy * t;
            double distanceX = point.PreciseX - projectedX;
            double distanceY = point.PreciseY - projectedY;
            return Math.Sqrt(distanceX * distanceX + distanceY * distanceY);
        }
    }

    /// <summary>
    /// Half-edge graph: each undirected edge gives two opposite half-edges stored next to each
    /// other, and each vertex lists its outgoing half-edges in angle order.
    /// </summary>
    private sealed class PlanarGraph
    {
        private PlanarGraph(IReadOnlyList<ScPoint> vertices, IReadOnlyList<HalfEdge> halfEdges, List<int>[] outgoing)
        {
            Vertices = vertices;
            HalfEdges = halfEdges;
            Outgoing = outgoing;
        }

        public IReadOnlyList<ScPoint> Vertices { get; }

        public IReadOnlyList<HalfEdge> HalfEdges { get; }

        /// <summary>
        /// Indexed by vertex; each list holds half-edge indices sorted by ascending direction angle
        /// from that vertex. TryWalkFace depends on this order.
        /// </summary>
        public List<int>[] Outgoing { get; }

        /// <summary>
        /// Vertex indices in the edges must be valid positions in the vertices list, as produced by
        /// PointIndex.
        /// </summary>
        public static PlanarGraph Build(IReadOnlyList<ScPoint> vertices, IEnumerable<UndirectedEdge> edges)
        {
            List<HalfEdge> halfEdges = new();
            List<int>[] outgoing = new List<int>[vertices.Count];
            for (int index = 0; index < outgoing.Length; index++)
            {
                outgoing[index] = new List<int>();
            }

            foreach (UndirectedEdge edge in edges)
            {
                // Half-edges are added in pairs, so for edge k the forward half-edge is 2k and its
                // reverse is 2k+1, and each records the other's index.
                int forwardIndex = halfEdges.Count;
                int reverseIndex = forwardIndex + 1;
                halfEdges.Add(new HalfEdge(edge.Low, edge.High, reverseIndex));
                halfEdges.Add(new HalfEdge(edge.High, edge.Low, forwardIndex));
                outgoing[edge.Low].Add(forwardIndex);
                outgoing[edge.High].Add(reverseIndex);
            }

            for (int vertexIndex = 0; vertexIndex < outgoing.Length; vertexIndex++)
            {
                ScPoint origin = vertices[vertexIndex];
                // Sorts by Math.Atan2 of the direction to the far vertex, giving counterclockwise
                // order starting just above −π. Vertices are the snapped mean positions, so the
                // order follows the merged geometry.
                outgoing[vertexIndex].Sort((left, right) =>
                {
                    HalfEdge leftEdge = halfEdges[left];
                    HalfEdge rightEdge = halfEdges[right];
                    double leftAngle = Math.Atan2(vertices[leftEdge.To].PreciseY - origin.PreciseY,
                        vertices[leftEdge.To].PreciseX - origin.PreciseX);
                    double rightAngle = Math.Atan2(vertices[rightEdge.To].PreciseY - origin.PreciseY,
                        vertices[rightEdge.To].PreciseX - origin.PreciseX);
                    return leftAngle.CompareTo(rightAngle);
                });
            }

            return new PlanarGraph(vertices, halfEdges, outgoing);
        }
    }

    /// <summary>
    /// A directed edge between vertex indices, with the index of its opposite half-edge. Equality
    /// and hashing compare all three fields.
    /// </summary>
    private readonly struct HalfEdge : IEquatable<HalfEdge>
    {
        public HalfEdge(int from, int to, int reverseIndex)
        {
            From = from;
            To = to;
            ReverseIndex = reverseIndex;
        }

        public int From { get; init; }

        public int To { get; init; }

        public int ReverseIndex { get; init; }

        public override string ToString()
        {
            StringBuilder builder = new();
            builder.Append(nameof(HalfEdge));
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append(nameof(From));
            builder.Append(" = ");
            builder.Append(From.ToString());
            builder.Append(", ");
            builder.Append(nameof(To));
            builder.Append(" = ");
            builder.Append(To.ToString());
            builder.Append(", ");
            builder.Append(nameof(ReverseIndex));
            builder.Append(" = ");
            builder.Append(ReverseIndex.ToString());
            return true;
        }

        public static bool operator !=(HalfEdge left, HalfEdge right)
        {
            return !(left == right);
        }

        public static bool operator ==(HalfEdge left, HalfEdge right)
        {
            return left.Equals(right);
        }

        public override int GetHashCode()
        {
            // Mixes the three fields with a fixed multiplier, so half-edges that differ only in
            // field order hash differently.
            return (EqualityComparer<int>.Default.GetHashCode(From) * -1521134295 +
                    EqualityComparer<int>.Default.GetHashCode(To)) * -1521134295 +
                   EqualityComparer<int>.Default.GetHashCode(ReverseIndex);
        }

        public override bool Equals(object? obj)
        {
            return obj is HalfEdge edge && Equals(edge);
        }

        public bool Equals(HalfEdge other)
        {
            return EqualityComparer<int>.Default.Equals(From, other.From) &&
                   EqualityComparer<int>.Default.Equals(To, other.To) &&
                   EqualityComparer<int>.Default.Equals(ReverseIndex, other.ReverseIndex);
        }

        public void Deconstruct(out int from, out int to, out int reverseIndex)
        {
            from = From;
            to = To;
            reverseIndex = ReverseIndex;
        }
    }

    /// <summary>
    /// An edge stored with its smaller vertex index first, so both directions of the same edge
    /// compare and hash as equal.
    /// </summary>
    private readonly struct UndirectedEdge : IEquatable<UndirectedEdge>
    {
        /// <summary>
        /// Equal indices are stored as-is; BuildGraph skips self-loops before building edges, so
        /// such an edge never reaches the graph.
        /// </summary>
        public UndirectedEdge(int left, int right)
        {
            if (left < right)
            {
                Low = left;
                High = right;
            }
            else
            {
                Low = right;
                High = left;
            }
        }

        public int Low { get; }

        public int High { get; }

        public override string ToString()
        {
            StringBuilder builder = new();
            builder.Append(nameof(UndirectedEdge));
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append(nameof(Low));
            builder.Append(" = ");
            builder.Append(Low.ToString());
            builder.Append(", ");
            builder.Append(nameof(High));
            builder.Append(" = ");
            builder.Append(High.ToString());
            return true;
        }

        public static bool operator !=(UndirectedEdge left, UndirectedEdge right)
        {
            return !(left == right);
        }

        public static bool operator ==(UndirectedEdge left, UndirectedEdge right)
        {
            return left.Equals(right);
        }

        public override int GetHashCode()
        {
            return EqualityComparer<int>.Default.GetHashCode(Low) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(High);
        }

        public override bool Equals(object? obj)
        {
            return obj is UndirectedEdge edge && Equals(edge);
        }

        public bool Equals(UndirectedEdge other)
        {
            return EqualityComparer<int>.Default.Equals(Low, other.Low) && EqualityComparer<int>.Default.Equals(High, other.High);
        }
    }

    /// <summary>
    /// Merges points lying within a tolerance into numbered vertices, using a square grid so each
    /// lookup only scans nearby cells.
    /// </summary>
    private sealed class PointIndex
    {
        private readonly double tolerance;
        private readonly double gridSize;
        private readonly Dictionary<GridCell, List<int>> gridCells = new();
        private readonly List<MergedPoint> buckets = new();

        public PointIndex(double tolerance)
        {
            // The merge distance and grid cell size are both raised to the minimum length
            // threshold, so a zero or tiny gap tolerance still merges points closer than that.
            this.tolerance = Math.Max(tolerance, 0.009999999776482582);
            gridSize = this.tolerance;
        }

        /// <summary>
        /// Builds a new list on each read, holding every bucket's current mean position at its
        /// vertex index.
        /// </summary>
        public IReadOnlyList<ScPoint> Points => buckets.Select(bucket => bucket.Point).ToList();

        /// <summary>
        /// Returns the index of the first bucket found within tolerance, scanning the 3×3 block of
        /// cells around the point, or adds a new bucket. A matched bucket's position moves to the
        /// mean of all points merged into it.
        /// </summary>
        public int GetOrAddIndex(ScPoint point)
        {
            GridCell cell = ToCell(point);
            int bestIndex;
            // Cells are as wide as the tolerance, so a registered position within tolerance of the
            // point lies in one of the nine surrounding cells.
            for (int x = cell.X - 1; x <= cell.X + 1; x++)
            {
                for (int y = cell.Y - 1; y <= cell.Y + 1; y++)
                {
                    if (!gridCells.TryGetValue(new GridCell(x, y), out List<int>? indices))
                    {
                        continue;
                    }

                    for (int index = 0; index < indices.Count; index++)
                    {
                        int bucketIndex = indices[index];
                        if (ScPoint.PreciseDistance(buckets[bucketIndex].Point, point) <= tolerance)
                        {
                            buckets[bucketIndex].Accumulate(point);
                            return bucketIndex;
                        }
                    }
                }
            }

            // The new bucket's index equals the count before it is added, so indices stay dense
            // and match positions in Points.
            bestIndex = buckets.Count;
            buckets.Add(new MergedPoint(point));
            if (!gridCells.TryGetValue(cell, out List<int>? grid))
            {
                grid = new List<int>();
                gridCells[cell] = grid;
            }

            grid.Add(bestIndex);
            return bestIndex;
        }

        /// <summary>
        /// Floor rather than truncation keeps negative coordinates in the right cell. Example: with
        /// a cell size of 0.5, X = −0.2 maps to cell −1, not 0.
        /// </summary>
        private GridCell ToCell(ScPoint point)
        {
            return new GridCell(
                (int)Math.Floor(point.PreciseX / gridSize),
                (int)Math.Floor(point.PreciseY / gridSize));
        }
    }

    /// <summary>
    /// Integer grid coordinates used as dictionary keys in PointIndex; equality and hashing compare
    /// X and Y.
    /// </summary>
    private readonly struct GridCell : IEquatable<GridCell>
    {
        public GridCell(int x, int y)
        {
            X = x;
            Y = y;
        }

        public int X { get; init; }

        public int Y { get; init; }

        public override string ToString()
        {
            StringBuilder builder = new();
            builder.Append(nameof(GridCell));
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append(nameof(X));
            builder.Append(" = ");
            builder.Append(X.ToString());
            builder.Append(", ");
            builder.Append(nameof(Y));
            builder.Append(" = ");
            builder.Append(Y.ToString());
            return true;
        }

        public static bool operator !=(GridCell left, GridCell right)
        {
            return !(left == right);
        }

        public static bool operator ==(GridCell left, GridCell right)
        {
            return left.Equals(right);
        }

        public override int GetHashCode()
        {
            return EqualityComparer<int>.Default.GetHashCode(X) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(Y);
        }

        public override bool Equals(object? obj)
        {
            return obj is GridCell cell && Equals(cell);
        }

        public bool Equals(GridCell other)
        {
            return EqualityComparer<int>.Default.Equals(X, other.X) && EqualityComparer<int>.Default.Equals(Y, other.Y);
        }

        public void Deconstruct(out int x, out int y)
        {
            x = X;
            y = Y;
        }
    }

    /// <summary>
    /// Axis-aligned box in which Top holds the smaller Y and Bottom the larger, as FromSegment sets
    /// them.
    /// </summary>
    private readonly struct BoundingBox : IEquatable<BoundingBox>
    {
        public BoundingBox(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; init; }

        public double Top { get; init; }

        public double Right { get; init; }

        public double Bottom { get; init; }

        /// <summary>
        /// Takes the minimum and maximum of the two endpoints on each axis, so segment direction
        /// does not matter.
        /// </summary>
        public static BoundingBox FromSegment(LineSegment segment)
        {
            return new BoundingBox(
                Math.Min(segment.Start.PreciseX, segment.End.PreciseX),
                Math.Min(segment.Start.PreciseY, segment.End.PreciseY),
                Math.Max(segment.Start.PreciseX, segment.End.PreciseX),
                Math.Max(segment.Start.PreciseY, segment.End.PreciseY));
        }

        /// <summary>
        /// Returns a new box grown by the tolerance on all four sides; the receiver is not changed.
        /// </summary>
        public BoundingBox Inflate(double tolerance)
        {
            return new BoundingBox(Left - tolerance, Top - tolerance, Right + tolerance, Bottom + tolerance);
        }

        public override string ToString()
        {
            StringBuilder builder = new();
            builder.Append(nameof(BoundingBox));
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append(nameof(Left));
            builder.Append(" = ");
            builder.Append(Left.ToString());
            builder.Append(", ");
            builder.Append(nameof(Top));
            builder.Append(" = ");
            builder.Append(Top.ToString());
            builder.Append(", ");
            builder.Append(nameof(Right));
            builder.Append(" = ");
            builder.Append(Right.ToString());
            builder.Append(", ");
            builder.Append(nameof(Bottom));
            builder.Append(" = ");
            builder.Append(Bottom.ToString());
            return true;
        }

        public static bool operator !=(BoundingBox left, BoundingBox right)
        {
            return !(left == right);
        }

        public static bool operator ==(BoundingBox left, BoundingBox right)
        {
            return left.Equals(right);
        }

        public override int GetHashCode()
        {
            return ((EqualityComparer<double>.Default.GetHashCode(Left) * -1521134295 +
                     EqualityComparer<double>.Default.GetHashCode(Top)) * -1521134295 +
                    EqualityComparer<double>.Default.GetHashCode(Right)) * -1521134295 +
                   EqualityComparer<double>.Default.GetHashCode(Bottom);
        }

        public override bool Equals(object? obj)
        {
            return obj is BoundingBox bounds && Equals(bounds);
        }

        public bool Equals(BoundingBox other)
        {
            return EqualityComparer<double>.Default.Equals(Left, other.Left) &&
                   EqualityComparer<double>.Default.Equals(Top, other.Top) &&
                   EqualityComparer<double>.Default.Equals(Right, other.Right) &&
                   EqualityComparer<double>.Default.Equals(Bottom, other.Bottom);
        }

        public void Deconstruct(out double left, out double top, out double right, out double bottom)
        {
            left = Left;
            top = Top;
            right = Right;
            bottom = Bottom;
        }
    }

    /// <summary>
    /// Running sum of merged points, so the vertex position is their average rather than the first
    /// point seen.
    /// </summary>
    private sealed class MergedPoint
    {
        private double sumX;
        private double sumY;
        private int count;

        public MergedPoint(ScPoint point)
        {
            sumX = point.PreciseX;
            sumY = point.PreciseY;
            count = 1;
        }

        /// <summary>
        /// Example: merging (0,0) and then (0.02,0) gives sums (0.02,0) with count 2, so Point is
        /// (0.01,0).
        /// </summary>
        public ScPoint Point => new(sumX / count, sumY / count, 0.0);

        /// <summary>
        /// The count starts at one in the constructor, so the division in Point never divides by
        /// zero.
        /// </summary>
        public void Accumulate(ScPoint point)
        {
            sumX += point.PreciseX;
            sumY += point.PreciseY;
            count++;
        }
    }
}
