using System;
using System.Collections.Generic;
using GalriNor.App.CAD.Entities;

namespace Collections;

/// <summary>
/// Core geometry algorithms for CAD snap detection.
/// </summary>
public static class GeometryOps
{
    /// <summary>
    /// Yields the straight segments of a line or polyline.
    /// </summary>
    public static IEnumerable<SnapSegment> EnumerateSegments(ScEntity entity)
    {
        // Entity types other than lines and polylines yield no segments.
        if (entity is ScLine line)
        {
            yield return new SnapSegment(line.Start, line.End, entity);
            yield break;
        }

        if (entity is ScPolyline polyline)
        {
            for (int i = 0; i < polyline.SegmentCount; i++)
            {
                // Indices that TryGetSegment rejects are skipped rather than ending the
                // enumeration.
                if (polyline.TryGetSegment(i, out ScPoint start, out ScPoint end))
                    yield return new SnapSegment(start, end, entity);
            }
        }
    }

    /// <summary>
    /// Line-Line Intersection (Cramer's rule):
    /// P1 + t * (P2 - P1) = P3 + u * (P4 - P3)
    /// 
    /// Both lines are treated as infinite.
    /// </summary>
    public static bool TryGetLineIntersection(ScPoint p1, ScPoint p2, ScPoint p3, ScPoint p4, out ScPoint intersection)
        => TryIntersectLines(p1, p2, p3, p4, true, true, out intersection);

    /// <summary>
    /// Intersection of two segments; the point must lie within both
    /// segments' endpoint ranges.
    /// </summary>
    public static bool TryGetSegmentIntersection(ScPoint p1, ScPoint p2, ScPoint p3, ScPoint p4, out ScPoint intersection)
        => TryIntersectLines(p1, p2, p3, p4, false, false, out intersection);

    /// <summary>
    /// Intersection of an infinite first line with a second segment that
    /// must contain the point within its endpoint range.
    /// </summary>
    public static bool TryGetRaySegmentIntersection(ScPoint p1, ScPoint p2, ScPoint p3, ScPoint p4, out ScPoint intersection)
        => TryIntersectLines(p1, p2, p3, p4, true, false, out intersection);

    public static bool TryIntersectLines(
        ScPoint p1,
        ScPoint p2,
        ScPoint p3,
        ScPoint p4,
        bool firstUnbounded,
        bool secondUnbounded,
        out ScPoint intersection)
    {
        // Callers get the default point whenever false is returned, including after a computed
        // point fails the bounds test.
        intersection = default;

        double dx1 = p2.PreciseX - p1.PreciseX;
        double dy1 = p2.PreciseY - p1.PreciseY;
        double dx2 = p4.PreciseX - p3.PreciseX;
        double dy2 = p4.PreciseY - p3.PreciseY;

        double denom = Cross(dx1, dy1, dx2, dy2);
        // Parallel or collinear lines return false, leaving intersection at default. The threshold
        // applies to the raw cross product, so it scales with both segment lengths.
        if (Math.Abs(denom) < 1e-4f)
            return false;

        double dx3 = p3.PreciseX - p1.PreciseX;
        double dy3 = p3.PreciseY - p1.PreciseY;
        // Only the parameter t along the first line is solved. The second line's limits are
        // checked afterwards through IsPointOnSegment.
        double t = Cross(dx3, dy3, dx2, dy2) / denom;

        double xIntersection = p1.PreciseX + t * dx1;
        double yIntersection = p1.PreciseY + t * dy1;
        intersection = new ScPoint(xIntersection, yIntersection, 0);

        // On bounded sides the point already lies on both infinite lines, so an axis-aligned box
        // test with 0.01 slack is enough to accept it as within the segment.
        return (firstUnbounded || IsPointOnSegment(intersection, p1, p2))
            && (secondUnbounded || IsPointOnSegment(intersection, p3, p4));
    }

    public static ScPoint ClosestPointOnSegment(ScPoint query, ScPoint segmentStart, ScPoint segmentEnd)
    {
        double dx = segmentEnd.PreciseX - segmentStart.PreciseX;
        double dy = segmentEnd.PreciseY - segmentStart.PreciseY;
        double lineLengthSq = dx * dx + dy * dy;

        // Segments shorter than 0.1 (squared length under 0.01) collapse to their start point,
        // which also avoids dividing by near zero.
        if (lineLengthSq < 0.01f)
            return segmentStart;

        double dotProduct = ((query.PreciseX - segmentStart.PreciseX) * dx +
                            (query.PreciseY - segmentStart.PreciseY) * dy) /
                           lineLengthSq;

        // Clamping keeps the result on the segment. A parameter of -0.3 snaps to the start and 1.4
        // snaps to the end. For query (5,3) on (0,0)-(10,0), it is 0.5, giving (5,0).
        dotProduct = Math.Clamp(dotProduct, 0.0, 1.0);

        return new ScPoint(
            segmentStart.PreciseX + dx * dotProduct,
            segmentStart.PreciseY + dy * dotProduct,
            0
        );
    }

    /// <summary>
    /// Returns the distance from a query point to the nearest point on a segment.
    /// Wrapper around ClosestPointOnSegment + ScPoint.Distance.
    /// </summary>
    public static float DistanceToSegment(ScPoint query, ScPoint segmentStart, ScPoint segmentEnd)
    {
        var proj = ClosestPointOnSegment(query, segmentStart, segmentEnd);
        return ScPoint.Distance(query, proj);
    }

    /// <summary>
    /// Signed 2D cross product of vectors (b-a) and (point-a).
    /// Positive if point is left of a->b, negative if right, zero if collinear.
    /// </summary>
    public static float Orientation(ScPoint point, ScPoint a, ScPoint b)
        => (float)((b.PreciseX - a.PreciseX) * (point.PreciseY - a.PreciseY)
                 - (b.PreciseY - a.PreciseY) * (point.PreciseX - a.PreciseX));

    /// <summary>
    /// Moves from a point towards another by the given distance, never past it.
    /// </summary>
    public static ScPoint MoveAlongSegment(ScPoint from, ScPoint to, float distance)
    {
        var dist = ScPoint.Distance(from, to);
        if (dist < 0.01f) return from; // no meaningful segment

        // Clamping stops overshoot, and a negative distance returns from. With dist 10 and
        // distance 4, t is 0.4.
        float t = Math.Clamp(distance / dist, 0f, 1f);
        return new ScPoint(
            from.PreciseX + (to.PreciseX - from.PreciseX) * t,
            from.PreciseY + (to.PreciseY - from.PreciseY) * t,
            0);
    }

    /// <summary>
    /// Returns the endpoint of a line that is farthest from a given point.
    /// </summary>
    public static ScPoint NearestEndpoint(ScLine line, ScPoint point)
    {
        float d1 = ScPoint.Distance(line.Start, point);
        float d2 = ScPoint.Distance(line.End, point);
        return d1 > d2 ? line.Start : line.End;
    }

    public static bool IsPolygonClosed(ScPolyline polyline, double areaEpsilon = 0.01f)
    {
        // A polyline flagged closed still needs three vertices to form a polygon.
        if (polyline.IsClosed)
            return polyline.Vertices.Count >= 3;

        if (polyline.Vertices.Count < 3)
            return false;

        // The endpoint tolerance never drops below 0.01, even if a smaller value is passed.
        double epsilon = Math.Max(areaEpsilon, 0.01f);
        ScPoint start = polyline.Vertices[0];
        ScPoint end = polyline.Vertices[^1];
        return ScPoint.PreciseDistance(start, end) <= epsilon;
    }

    public static float PolygonArea(IReadOnlyList<ScPoint> points)
        => (float)SignedArea(points);

    /// <summary>
    /// Shoelace formula, computed relative to the first vertex.
    /// </summary>
    public static double SignedArea(IReadOnlyList<ScPoint> points)
    {
        // Fewer than three points enclose nothing, so the area is 0.
        if (points.Count < 3)
            return 0;

        // Coordinates are taken relative to the first vertex to limit cancellation with large
        // survey coordinates. This does not change the area. Square (0,0),(2,0),(2,2),(0,2) gives
        // sum 8, area 4. It is positive because the order is counter-clockwise.
        double originX = points[0].PreciseX;
        double originY = points[0].PreciseY;
        double sum = 0;
        for (int i = 0; i < points.Count; i++)
        {
            ScPoint current = points[i];
            // The modulo wraps the last vertex back to the first, so no repeated closing vertex is
            // needed. If one is present, its extra term is zero.
            ScPoint next = points[(i + 1) % points.Count];
            sum += (current.PreciseX - originX) * (next.PreciseY - originY)
                 - (next.PreciseX - originX) * (current.PreciseY - originY);
        }

        return sum * 0.5;
    }

    /// <summary>
    /// Offsets a point perpendicular to the direction start->end.
    /// </summary>
    public static ScPoint OffsetPerpendicular(ScPoint point, ScPoint start, ScPoint end, float offset)
    {
        double dx = end.PreciseX - start.PreciseX;
        double dy = end.PreciseY - start.PreciseY;
        double length = Math.Sqrt(dx * dx + dy * dy);
        // Near-zero directions have no usable normal, so the point is returned unmoved.
        if (length < 0.01f)
            return point;

        // This is the unit normal to the left of start->end, so a positive offset moves left.
        // Direction (3,0) gives normal (0,1).
        double nx = -dy / length;
        double ny = dx / length;
        return point.Translate(nx * offset, ny * offset);
    }

    /// <summary>
    /// Circumcenter of a triangle ABC.
    /// Returns false if the triangle is degenerate.
    /// </summary>
    public static bool TryGetCircumcenter(ScPoint a, ScPoint b, ScPoint c, out ScPoint center, out float radius)
    {
        center = default;
        radius = 0f;

        double denom = 2.0 * (a.PreciseX * (b.PreciseY - c.PreciseY) +
                              b.PreciseX * (c.PreciseY - a.PreciseY) +
                              c.PreciseX * (a.PreciseY - b.PreciseY));
        // Collinear or coincident points make the denominator near zero, so there is no circle.
        if (Math.Abs(denom) < 1e-4f)
            return false;

        double a2 = a.PreciseX * a.PreciseX + a.PreciseY * a.PreciseY;
        double b2 = b.PreciseX * b.PreciseX + b.PreciseY * b.PreciseY;
        double c2 = c.PreciseX * c.PreciseX + c.PreciseY * c.PreciseY;

        var cx = (a2 * (b.PreciseY - c.PreciseY) + b2 * (c.PreciseY - a.PreciseY) + c2 * (a.PreciseY - b.PreciseY)) / denom;
        var cy = (a2 * (c.PreciseX - b.PreciseX) + b2 * (a.PreciseX - c.PreciseX) + c2 * (b.PreciseX - a.PreciseX)) / denom;
        center = new ScPoint(cx, cy, 0);
        radius = ScPoint.Distance(center, a);
        // Radii of 0.01 or less report false even though center has already been assigned.
        return radius > 0.01f;
    }

    private static bool IsPointOnSegment(ScPoint point, ScPoint segmentStart, ScPoint segmentEnd)
        => point.PreciseX >= Math.Min(segmentStart.PreciseX, segmentEnd.PreciseX) - 0.01f
        && point.PreciseX <= Math.Max(segmentStart.PreciseX, segmentEnd.PreciseX) + 0.01f
        && point.PreciseY >= Math.Min(segmentStart.PreciseY, segmentEnd.PreciseY) - 0.01f
        && point.PreciseY <= Math.Max(segmentStart.PreciseY, segmentEnd.PreciseY) + 0.01f;

    private static double Cross(double ax, double ay, double bx, double by)
        => ax * by - ay * bx;
}
