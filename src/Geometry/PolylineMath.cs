/*
 * Picks where to put a text label beside a vertex of a polyline, inside or outside the shape, and
 * provides the area, centroid and point-in-polygon tests that placement depends on.
 * ComputeLabelPosition derives spacing from the text height and walks candidate points out along
 * several directions. Each candidate passes through IsPointInside, IsClosestToVertex,
 * LabelFitsInside and TryEnsureEdgeClearance before it is tested against already occupied label
 * points. When that walk yields nothing near enough, it tries a 32-direction radial search, then
 * its own best candidates, then FallbackPosition. All methods are static and keep no state;
 * geometry is two-dimensional.
 */
using GalriNor.App.CAD.Entities;

namespace Geometry;

/// <summary>
/// Geometrical helpers for closed polylines used by label placement.
/// </summary>
public static class PolylineMath
{
    /// <summary>
    /// Single tolerance reused for areas, lengths, cross products and dot products alike, so it is
    /// in squared units in some checks and plain units in others.
    /// </summary>
    private const double AreaEpsilon = 1e-6;

    /// <summary>
    /// Fewer than three vertices give zero; otherwise this is the magnitude of the shoelace sum, so
    /// vertex order does not matter.
    /// </summary>
    public static double AbsoluteArea(ScPolyline polyline)
    {
        if (polyline.Vertices.Count < 3)
            return 0.0;

        return Math.Abs(SignedArea(polyline));
    }

    /// <summary>
    /// Shoelace formula over every edge, including the closing edge from the last vertex back to
    /// the first through the modulo, whether or not the polyline is marked closed. The result is
    /// positive for counterclockwise order with Y up: the unit square (0,0),(1,0),(1,1),(0,1) sums
    /// crosses 0+1+1+0 = 2 and returns 1. Empty input gives 0.
    /// </summary>
    public static double SignedArea(ScPolyline polyline)
    {
        double sum = 0.0;
        for (int i = 0; i < polyline.Vertices.Count; i++)
        {
            ScPoint current = polyline.Vertices[i];
            ScPoint next = polyline.Vertices[(i + 1) % polyline.Vertices.Count];
            sum += current.PreciseX * next.PreciseY - next.PreciseX * current.PreciseY;
        }

        return sum * 0.5;
    }

    /// <summary>
    /// Prefers the area centroid, but only for a closed polyline and only when the centroid lies
    /// inside or on the boundary. A concave shape can put its centroid outside, and then the vertex
    /// nearest to it is used. An empty polyline gives the origin.
    /// </summary>
    public static ScPoint FindLabelAnchor(ScPolyline polyline)
    {
        ScPoint centroid = Centroid(polyline);
        if (polyline.IsClosed && IsPointInside(polyline, centroid))
            return centroid;

        if (polyline.Vertices.Count == 0)
            return new ScPoint(0f, 0f, 0f);

        return polyline.Vertices.OrderBy(vertex => ScPoint.Distance(vertex, centroid)).First();
    }

    /// <summary>
    /// Divides the cross-weighted edge sums by six times the signed area; the signs cancel, so
    /// vertex order does not matter. For the unit square above, sumX = sumY = 3 and factor = 1/6,
    /// giving (0.5, 0.5). A near-zero area (collinear points or fewer than three) would make that
    /// division blow up, so the plain vertex average is returned instead. Z is always zero.
    /// </summary>
    public static ScPoint Centroid(ScPolyline polyline)
    {
        if (polyline.Vertices.Count == 0)
            return new ScPoint(0f, 0f, 0f);

        double area = SignedArea(polyline);
        if (Math.Abs(area) <= 1E-06)
            return new ScPoint(polyline.Vertices.Average(vertex => vertex.PreciseX), polyline.Vertices.Average(vertex => vertex.PreciseY), 0.0);

        double sumX = 0.0;
        double sumY = 0.0;
        for (int i = 0; i < polyline.Vertices.Count; i++)
        {
            ScPoint current = polyline.Vertices[i];
            ScPoint next = polyline.Vertices[(i + 1) % polyline.Vertices.Count];
            double cross = current.PreciseX * next.PreciseY - next.PreciseX * current.PreciseY;
            sumX += (current.PreciseX + next.PreciseX) * cross;
            sumY += (current.PreciseY + next.PreciseY) * cross;
        }

        double factor = 1.0 / (6.0 * area);
        return new ScPoint(sumX * factor, sumY * factor, 0.0);
    }

    /// <summary>
    /// Returns vertex indices starting at 0, in an order whose shoelace area is never positive.
    /// When SignedArea is positive, the remaining indices are reversed: four vertices give [0, 3,
    /// 2, 1]. Otherwise they stay [0, 1, 2, 3]. An empty polyline yields an empty list.
    /// </summary>
    public static IReadOnlyList<int> CounterClockwiseIndices(ScPolyline polyline)
    {
        int count = polyline.Vertices.Count;
        var indices = new List<int>(count);
        if (SignedArea(polyline) > 0.0)
        {
            indices.Add(0);
            for (int i = count - 1; i >= 1; i--)
                indices.Add(i);
        }
        else
        {
            for (int i = 0; i < count; i++)
                indices.Add(i);
        }

        return indices;
    }

    /// <summary>
    /// Searches for a label point near the given vertex, inside the shape when inside is true and
    /// outside otherwise. vertexIndex is used as a list index without a range check. occupied holds
    /// points of labels already placed; candidates within 0.9 text heights of any of them are kept
    /// only as a last resort.
    /// </summary>
    public static ScPoint ComputeLabelPosition(
        ScPolyline polyline,
        int vertexIndex,
        float textHeight,
        IReadOnlyList<ScPoint> occupied,
        bool inside)
    {
        if (polyline.Vertices.Count == 0)
            return new ScPoint(0.0, 0.0, 0.0);

        ScPoint vertex = polyline.Vertices[vertexIndex];
        int previousIndex = (vertexIndex - 1 + polyline.Vertices.Count) % polyline.Vertices.Count;
        int nextIndex = (vertexIndex + 1) % polyline.Vertices.Count;
        ScPoint previous = polyline.Vertices[previousIndex];
        ScPoint next = polyline.Vertices[nextIndex];

        double previousLength = ScPoint.PreciseDistance(vertex, previous);
        double nextLength = ScPoint.PreciseDistance(vertex, next);
        // The area sign tells OutwardNormal which side of each edge the interior lies on; a
        // near-zero area is treated as -1.
        double orientation = Math.Abs(SignedArea(polyline)) < AreaEpsilon ? -1.0 : Math.Sign(SignedArea(polyline));

        // For this orientation both normals point toward the interior; for outside placement they
        // are flipped below so they point away from it.
        Vector2D previousNormal = OutwardNormal(previous, vertex, orientation);
        Vector2D nextNormal = OutwardNormal(vertex, next, orientation);

        if (!inside)
        {
            previousNormal = previousNormal.Negated();
            nextNormal = nextNormal.Negated();
        }

        // The sum of the two unit normals bisects the corner. On a straight or folded-back corner
        // the normals cancel, and one normal is used alone; when their lengths are equal the next
        // edge's normal wins.
        Vector2D bisector = previousNormal.Add(nextNormal);
        if (bisector.Length < AreaEpsilon)
            bisector = previousNormal.Length > nextNormal.Length ? previousNormal : nextNormal;

        // The direction from the vertex to the centroid, flipped for outside labels, adds
        // candidates that lean into or away from the bulk of the shape.
        ScPoint centroid = Centroid(polyline);
        Vector2D towardCentroid = VectorBetween(vertex, centroid);
        if (!inside)
            towardCentroid = towardCentroid.Negated();

        IReadOnlyList<Vector2D> directions = BuildCandidateDirections(bisector, previousNormal, nextNormal, towardCentroid);
        // Spacing scales with text height, with small floors for tiny text. minDistance always
        // ends as edgeClearance * 1.2, because that term dominates both parts of the first max.
        // With textHeight 1: minDistance 1.92, edgeClearance 1.6, step 0.4, and maxDistance starts
        // at 15.36.
        double minDistance = Math.Max(textHeight * 1.15, 0.01);
        double edgeClearance = Math.Max(textHeight * 1.6, 0.05);
        minDistance = Math.Max(minDistance, edgeClearance * 1.2);
        double step = Math.Max(textHeight * 0.4, 0.015);
        double maxDistance = Math.Max(textHeight * 8.0, minDistance * 8.0);

        // Caps the walk by the shorter adjacent edge so labels stay near their own vertex. With
        // textHeight 1 and a shortest edge of 10, edgeLimit = max(3.456, 5.5) = 5.5, so
        // maxDistance becomes 5.5. Zero-length edges skip the cap.
        double shortestEdge = Math.Min(previousLength, nextLength);
        if (shortestEdge > AreaEpsilon)
        {
            double edgeLimit = Math.Max(minDistance * 1.8, shortestEdge * 0.55);
            maxDistance = Math.Min(maxDistance, edgeLimit);
        }

        // This floor keeps maxDistance at least 1.25 * minDistance, so every walk tries at least
        // one distance even after a short edge shrank the cap.
        maxDistance = Math.Max(maxDistance, minDistance * 1.25);

        double occupiedRadius = textHeight * 0.9;
        // Lets a candidate be slightly closer to a neighbouring vertex than to its own before
        // IsClosestToVertex rejects it.
        double vertexTolerance = Math.Max(textHeight * 0.15, 0.01);

        // Best candidates are ranked by walk distance from the vertex, not by where the clearance
        // push moved them.
        ScPoint? bestFree = null;
        double bestFreeDistance = double.MaxValue;
        ScPoint? bestOccupied = null;
        double bestOccupiedDistance = double.MaxValue;

        // A candidate must lie on the requested side, stay closest to this vertex, fit the label
        // box when inside, and survive the edge-clearance push. The pushed point is checked again,
        // because the push can move it toward another vertex or out of the box.
        foreach (Vector2D direction in directions)
        {
            Vector2D oriented = OrientDirection(polyline, vertex, direction, minDistance * 0.8, inside);
            for (double distance = minDistance; distance <= maxDistance; distance += step)
            {
                ScPoint candidate = Offset(vertex, oriented, distance);
                bool candidateInside = IsPointInside(polyline, candidate);
                if (inside && !candidateInside)
                    continue;
                if (!inside && candidateInside)
                    continue;

                if (!IsClosestToVertex(polyline, candidate, vertexIndex, vertexTolerance))
                    continue;
                if (inside && !LabelFitsInside(polyline, candidate, textHeight))
                    continue;

                if (!TryEnsureEdgeClearance(polyline, candidate, edgeClearance, orientation, inside, out ScPoint adjusted))
                    continue;
                if (!IsClosestToVertex(polyline, adjusted, vertexIndex, vertexTolerance))
                    continue;
                if (inside && !LabelFitsInside(polyline, adjusted, textHeight))
                    continue;

                if (!IsNearAny(adjusted, occupied, occupiedRadius))
                {
                    if (distance < bestFreeDistance)
                    {
                        bestFree = adjusted;
                        bestFreeDistance = distance;
                    }
                    // A free point within 1.5 * minDistance ends the search at once, so direction
                    // order from BuildCandidateDirections decides between near candidates; farther
                    // free points are only remembered.
                    if (distance <= minDistance * 1.5)
                        return adjusted;
                }
                else if (distance < bestOccupiedDistance)
                {
                    bestOccupied = adjusted;
                    bestOccupiedDistance = distance;
                }
            }
        }

        // The radial search runs even when a farther free candidate was found, and its result
        // takes precedence over that candidate.
        var radial = SearchRadialPosition(vertex, vertexIndex, polyline, occupied, textHeight, minDistance, step, maxDistance, inside, orientation, vertexTolerance);
        if (radial.HasValue)
            return radial.Value;

        if (bestFree.HasValue)
            return bestFree.Value;

        if (bestOccupied.HasValue)
            return bestOccupied.Value;

        // Reached only when no candidate passed every check; FallbackPosition relaxes the checks
        // and returns a point in every case.
        return FallbackPosition(polyline, vertex, vertexIndex, bisector, minDistance, maxDistance, inside, vertexTolerance, textHeight);
    }

    /// <summary>
    /// Returns the same minDistance that ComputeLabelPosition derives, max(1.92 * textHeight,
    /// 0.06); for textHeight 1 that is 1.92.
    /// </summary>
    public static double ComputeMinimumSpacing(double textHeight)
    {
        double minDistance = Math.Max(textHeight * 1.15, 0.01);
        double edgeClearance = Math.Max(textHeight * 1.6, 0.05);
        return Math.Max(minDistance, edgeClearance * 1.2);
    }

    /// <summary>
    /// Nonzero winding test in which points on any edge count as inside. Open polylines and those
    /// with fewer than three vertices contain nothing. An upward edge with the point strictly to
    /// its left adds one; a downward edge with the point strictly to its right subtracts one. The
    /// half-open Y comparisons keep a vertex at the point's height from being counted twice.
    /// </summary>
    public static bool IsPointInside(ScPolyline polyline, ScPoint point)
    {
        if (!polyline.IsClosed || polyline.Vertices.Count < 3)
            return false;

        int winding = 0;
        for (int i = 0; i < polyline.Vertices.Count; i++)
        {
            ScPoint start = polyline.Vertices[i];
            ScPoint end = polyline.Vertices[(i + 1) % polyline.Vertices.Count];

            if (IsOnSegment(point, start, end))
                return true;

            bool upward = start.PreciseY <= point.PreciseY && end.PreciseY > point.PreciseY;
            bool downward = start.PreciseY > point.PreciseY && end.PreciseY <= point.PreciseY;
            double cross = Cross(VectorBetween(start, end), VectorBetween(start, point));

            if (upward && cross > AreaEpsilon)
                winding++;
            else if (downward && cross < 0.0 - AreaEpsilon)
                winding--;
        }

        return winding != 0;
    }

    /// <summary>
    /// Compares squared distances with a strict test, so a point exactly radius away does not
    /// count. An empty list never matches.
    /// </summary>
    private static bool IsNearAny(ScPoint point, IReadOnlyList<ScPoint> others, double radius)
    {
        double radiusSquared = radius * radius;

        foreach (ScPoint other in others)
        {
            double distance = ScPoint.PreciseDistance(point, other);
            if (distance * distance < radiusSquared)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Requires near-collinearity by cross product, then the dot product of the vectors to both
    /// endpoints, which is non-positive only between them. For example, the midpoint of (0,0)-(2,0)
    /// gives 1 * -1 = -1.
    /// </summary>
    private static bool IsOnSegment(ScPoint point, ScPoint start, ScPoint end)
    {
        Vector2D toPoint = VectorBetween(start, point);
        Vector2D toEnd = VectorBetween(start, end);
        if (Math.Abs(Cross(toPoint, toEnd)) > AreaEpsilon)
            return false;

        return (point.PreciseX - start.PreciseX) * (point.PreciseX - end.PreciseX)
            + (point.PreciseY - start.PreciseY) * (point.PreciseY - end.PreciseY) <= AreaEpsilon;
    }

    /// <summary>
    /// When orientation matches the sign of the area, this returns the unit normal on the interior
    /// side. A counterclockwise bottom edge (1,0) with orientation +1 gives (0,1), and a clockwise
    /// edge (0,1) with orientation -1 gives (1,0). A zero-length edge yields (1,0).
    /// </summary>
    private static Vector2D OutwardNormal(ScPoint start, ScPoint end, double orientation)
    {
        Vector2D edge = VectorBetween(start, end);
        return edge.Length < AreaEpsilon
            ? new Vector2D(1.0, 0.0)
            : (orientation < 0.0 ? new Vector2D(edge.Y, 0.0 - edge.X) : new Vector2D(0.0 - edge.Y, edge.X)).Normalized();
    }

    /// <summary>
    /// Order matters, because ComputeLabelPosition accepts the first free candidate that is close
    /// enough. The order is the bisector, both edge normals, the centroid direction and its blend
    /// with the bisector (when non-zero), then the bisector rotated 15 and 30 degrees each way.
    /// Zero-length vectors are dropped, but duplicates are not removed.
    /// </summary>
    private static List<Vector2D> BuildCandidateDirections(Vector2D bisector, Vector2D previousNormal, Vector2D nextNormal, Vector2D towardCentroid)
    {
        var directions = new List<Vector2D>();
        AddDirection(directions, bisector);
        AddDirection(directions, previousNormal);
        AddDirection(directions, nextNormal);

        if (towardCentroid.Length > AreaEpsilon)
        {
            AddDirection(directions, towardCentroid);
            AddDirection(directions, bisector.Add(towardCentroid));
        }

        AddDirection(directions, bisector.Rotate(0.2617993877991494));
        AddDirection(directions, bisector.Rotate(-0.2617993877991494));
        AddDirection(directions, bisector.Rotate(0.5235987755982988));
        AddDirection(directions, bisector.Rotate(-0.5235987755982988));
        return directions;
    }

    private static void AddDirection(List<Vector2D> directions, Vector2D direction)
    {
        if (direction.Length > AreaEpsilon)
            directions.Add(direction.Normalized());
    }

    /// <summary>
    /// Probes probeDistance along direction and keeps it if the probe lands on the wanted side. It
    /// flips the direction if only the reverse probe does, and keeps the original when neither
    /// does.
    /// </summary>
    private static Vector2D OrientDirection(ScPolyline polyline, ScPoint origin, Vector2D direction, double probeDistance, bool inside)
    {
        ScPoint probe = Offset(origin, direction, probeDistance);
        if (IsPointInside(polyline, probe) == inside)
            return direction;

        Vector2D reversed = direction.Negated();
        ScPoint reversedProbe = Offset(origin, reversed, probeDistance);
        if (IsPointInside(polyline, reversedProbe) != inside)
            return direction;

        return reversed;
    }

    /// <summary>
    /// Tries 32 directions, 11.25 degrees apart and starting along +X, each flipped by
    /// OrientDirection where needed. It applies the same checks as the main walk but accepts only
    /// points clear of occupied labels. It returns at once on a point within 1.2 * minDistance;
    /// otherwise it returns the nearest by walk distance, or null.
    /// </summary>
    private static ScPoint? SearchRadialPosition(
        ScPoint vertex,
        int vertexIndex,
        ScPolyline polyline,
        IReadOnlyList<ScPoint> occupied,
        double textHeight,
        double minDistance,
        double step,
        double maxDistance,
        bool inside,
        double orientation,
        double vertexTolerance)
    {
        double occupiedRadius = textHeight * 0.9;
        double edgeClearance = Math.Max(textHeight * 1.6, 0.05);
        ScPoint? best = null;
        double bestDistance = double.MaxValue;

        for (int i = 0; i < 32; i++)
        {
            double angle = Math.PI * 2.0 * i / 32.0;
            var direction = new Vector2D(Math.Cos(angle), Math.Sin(angle));
            direction = OrientDirection(polyline, vertex, direction, minDistance * 0.8, inside);

            for (double distance = minDistance; distance <= maxDistance; distance += step)
            {
                ScPoint candidate = Offset(vertex, direction, distance);
                if (IsPointInside(polyline, candidate) != inside || !IsClosestToVertex(polyline, candidate, vertexIndex, vertexTolerance))
                    continue;
                if (inside && !LabelFitsInside(polyline, candidate, textHeight))
                    continue;

                if (!TryEnsureEdgeClearance(polyline, candidate, edgeClearance, orientation, inside, out ScPoint adjusted))
                    continue;
                if (!IsClosestToVertex(polyline, adjusted, vertexIndex, vertexTolerance))
                    continue;
                if (inside && !LabelFitsInside(polyline, adjusted, textHeight))
                    continue;
                // Skipping distances that are not shorter than the current best means later
                // directions can only improve the result.
                if (IsNearAny(adjusted, occupied, occupiedRadius) || distance >= bestDistance)
                    continue;

                best = adjusted;
                bestDistance = distance;

                if (bestDistance <= minDistance * 1.2)
                    return best;
            }
        }

        return best;
    }

    /// <summary>
    /// The tolerance is added to squared distances, so another vertex must be closer by more than
    /// tolerance squared to claim the point. With tolerance 0.15 the margin is 0.0225.
    /// </summary>
    private static bool IsClosestToVertex(ScPolyline polyline, ScPoint point, int vertexIndex, double tolerance)
    {
        double ownDistance = DistanceSquared(point, polyline.Vertices[vertexIndex]);
        double toleranceSquared = tolerance * tolerance;
        for (int i = 0; i < polyline.Vertices.Count; i++)
        {
            if (i == vertexIndex)
                continue;

            if (DistanceSquared(point, polyline.Vertices[i]) + toleranceSquared < ownDistance)
                return false;
        }

        return true;
    }

    /// <summary>
    /// True if any edge, including the closing one, is strictly closer than clearance.
    /// </summary>
    private static bool IsNearEdge(ScPolyline polyline, ScPoint point, double clearance)
    {
        double clearanceSquared = clearance * clearance;
        for (int i = 0; i < polyline.Vertices.Count; i++)
        {
            ScPoint start = polyline.Vertices[i];
            ScPoint end = polyline.Vertices[(i + 1) % polyline.Vertices.Count];
            if (DistanceSquaredToSegment(point, start, end) < clearanceSquared)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Finds the nearest edge (the first wins on ties) and, if the point is closer than clearance,
    /// pushes it along that edge's normal: inward for inside labels, outward otherwise. The push
    /// overshoots by a quarter clearance, so clearance 1.6 and nearest 1.0 give a shift of 0.6 +
    /// 0.4 = 1.0. On failure, adjusted stays the unmoved point.
    /// </summary>
    private static bool TryEnsureEdgeClearance(
        ScPolyline polyline,
        ScPoint point,
        double clearance,
        double orientation,
        bool inside,
        out ScPoint adjusted)
    {
        adjusted = point;
        double nearestSquared = double.MaxValue;
        Vector2D pushDirection = new Vector2D(1.0, 0.0);

        for (int i = 0; i < polyline.Vertices.Count; i++)
        {
            ScPoint start = polyline.Vertices[i];
            ScPoint end = polyline.Vertices[(i + 1) % polyline.Vertices.Count];
            double distanceSquared = DistanceSquaredToSegment(point, start, end);
            if (distanceSquared < nearestSquared)
            {
                nearestSquared = distanceSquared;
                Vector2D normal = OutwardNormal(start, end, orientation);
                pushDirection = inside ? normal : normal.Negated();
            }
        }

        double nearest = Math.Sqrt(Math.Max(nearestSquared, 0.0));
        if (nearest >= clearance)
            return true;

        if (pushDirection.Length < AreaEpsilon)
            pushDirection = new Vector2D(1.0, 0.0);

        double shift = clearance - nearest + clearance * 0.25;
        ScPoint shifted = Offset(point, pushDirection, shift);
        if (IsPointInside(polyline, shifted) != inside)
            return false;
        if (IsNearEdge(polyline, shifted, clearance))
            return false;

        adjusted = shifted;
        return true;
    }

    /// <summary>
    /// Works in six directions: the oriented bisector, the bisector rotated 15 degrees each way,
    /// and the reverse with the same rotations. It uses a coarser step of 0.35 * minDistance. The
    /// first pass doubles the vertex tolerance, and the second drops the nearest-vertex check.
    /// Neither pass checks edge clearance or occupied labels.
    /// </summary>
    private static ScPoint FallbackPosition(
        ScPolyline polyline,
        ScPoint vertex,
        int vertexIndex,
        Vector2D bisector,
        double minDistance,
        double maxDistance,
        bool inside,
        double vertexTolerance,
        double textHeight)
    {
        Vector2D baseDirection = bisector.Length > AreaEpsilon ? bisector.Normalized() : new Vector2D(1.0, 0.0);
        baseDirection = OrientDirection(polyline, vertex, baseDirection, Math.Max(minDistance * 0.5, 0.01), inside);

        ReadOnlySpan<Vector2D> directions = new[]
        {
            baseDirection,
            baseDirection.Rotate(0.2617993877991494),
            baseDirection.Rotate(-0.2617993877991494),
            baseDirection.Negated(),
            baseDirection.Negated().Rotate(0.2617993877991494),
            baseDirection.Negated().Rotate(-0.2617993877991494),
        };

        double step = Math.Max(minDistance * 0.35, 0.01);
        double relaxedTolerance = Math.Max(vertexTolerance * 2.0, 0.02);
        foreach (Vector2D direction in directions)
        {
            for (double distance = minDistance; distance <= maxDistance; distance += step)
            {
                ScPoint candidate = Offset(vertex, direction, distance);
                if (IsPointInside(polyline, candidate) != inside || !IsClosestToVertex(polyline, candidate, vertexIndex, relaxedTolerance))
                    continue;
                if (inside && !LabelFitsInside(polyline, candidate, textHeight))
                    continue;

                return candidate;
            }
        }

        foreach (Vector2D direction in directions)
        {
            for (double distance = minDistance; distance <= maxDistance; distance += step)
            {
                ScPoint candidate = Offset(vertex, direction, distance);
                if (IsPointInside(polyline, candidate) != inside)
                    continue;
                if (inside && !LabelFitsInside(polyline, candidate, textHeight))
                    continue;

                return candidate;
            }
        }

        // When both passes fail, returns the point at minDistance along the base direction. For
        // inside labels that do not fit, a point at 0.6 * minDistance is used when it lies inside;
        // otherwise the unchecked point is still returned.
        ScPoint fallback = Offset(vertex, baseDirection, minDistance);
        if (inside && !LabelFitsInside(polyline, fallback, textHeight))
        {
            ScPoint closer = Offset(vertex, baseDirection, minDistance * 0.6);
            if (IsPointInside(polyline, closer) == inside)
                return closer;
        }

        return fallback;
    }

    /// <summary>
    /// Treats the label as an axis-aligned box 2.3 by 1.4 text heights, with small floors. The
    /// center, four corners and four edge midpoints must all be inside or on the boundary; only
    /// these nine points are tested.
    /// </summary>
    private static bool LabelFitsInside(ScPolyline polyline, ScPoint center, double textHeight)
    {
        double halfWidth = Math.Max(textHeight * 1.15, 0.02);
        double halfHeight = Math.Max(textHeight * 0.7, 0.015);
        return
        (
            new[]
            {
                center,
                center.Translate(0.0 - halfWidth, 0.0 - halfHeight),
                center.Translate(halfWidth, 0.0 - halfHeight),
                center.Translate(halfWidth, halfHeight),
                center.Translate(0.0 - halfWidth, halfHeight),
                center.Translate(0.0 - halfWidth, 0.0),
                center.Translate(halfWidth, 0.0),
                center.Translate(0.0, 0.0 - halfHeight),
                center.Translate(0.0, halfHeight)
            }
        ).All(point => IsPointInside(polyline, point));
    }

    private static double DistanceSquared(ScPoint first, ScPoint second)
    {
        double dx = first.PreciseX - second.PreciseX;
        double dy = first.PreciseY - second.PreciseY;
        return dx * dx + dy * dy;
    }

    /// <summary>
    /// Clamps the projection parameter to [0,1], so points beyond an end measure to that endpoint.
    /// A segment with squared length below AreaEpsilon is measured as its start point.
    /// </summary>
    private static double DistanceSquaredToSegment(ScPoint point, ScPoint start, ScPoint end)
    {
        Vector2D segment = VectorBetween(start, end);
        Vector2D toPoint = VectorBetween(start, point);
        double lengthSquared = segment.Length * segment.Length;
        if (lengthSquared < AreaEpsilon)
            return toPoint.Length * toPoint.Length;

        double t = (toPoint.X * segment.X + toPoint.Y * segment.Y) / lengthSquared;
        t = Math.Max(0.0, Math.Min(1.0, t));
        var projection = new ScPoint(start.PreciseX + segment.X * t, start.PreciseY + segment.Y * t, 0.0);
        return DistanceSquared(projection, point);
    }

    private static Vector2D VectorBetween(ScPoint from, ScPoint to)
    {
        return new Vector2D(to.PreciseX - from.PreciseX, to.PreciseY - from.PreciseY);
    }

    /// <summary>
    /// Moves in XY only and keeps the origin's Z.
    /// </summary>
    private static ScPoint Offset(ScPoint origin, Vector2D direction, double distance)
    {
        return new ScPoint(origin.PreciseX + direction.X * distance, origin.PreciseY + direction.Y * distance, origin.PreciseZ);
    }

    private static double Cross(Vector2D first, Vector2D second)
    {
        return first.X * second.Y - first.Y * second.X;
    }

    /// <summary>
    /// Immutable value-type 2D vector used for directions and offsets within this class.
    /// </summary>
    private readonly record struct Vector2D(double X, double Y)
    {
        public double Length
        {
            get { return Math.Sqrt(this.X * this.X + this.Y * this.Y); }
        }

        /// <summary>
        /// Returns the zero vector instead of dividing by a near-zero length.
        /// </summary>
        public Vector2D Normalized()
        {
            double length = Length;
            return length <= AreaEpsilon ? new Vector2D(0.0, 0.0) : new Vector2D(this.X / length, this.Y / length);
        }

        public Vector2D Negated()
        {
            return new Vector2D(0.0 - this.X, 0.0 - this.Y);
        }

        public Vector2D Add(Vector2D other)
        {
            return new Vector2D(this.X + other.X, this.Y + other.Y);
        }

        /// <summary>
        /// Rotates counterclockwise, with Y up, by angle in radians using the standard rotation
        /// matrix.
        /// </summary>
        public Vector2D Rotate(double angle)
        {
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);
            return new Vector2D(this.X * cos - this.Y * sin, this.X * sin + this.Y * cos);
        }
    }
}
