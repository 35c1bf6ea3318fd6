/*
 * Tests CAD entities against a selection rectangle, a closed polygon boundary or an open fence
 * polyline. Every geometric test first reduces the entity to straight segments: lines and
 * polylines directly, circles, ellipses and donuts as 96-chord closed loops, arcs as open chains,
 * hatch, wipeout and region outlines as closed loops, block references as their flattened
 * children's segments, and anything else as its cached bounding-rectangle outline. Point sets are
 * the ends of those segments, or the four bounding corners when there are none. Containment uses
 * an even-odd crossing test, and crossing uses signed cross products with Tolerance.Epsilon slack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
using GalriNor.App.CAD.Entities;

namespace Collections;

public static class Intersections
{
    /// <summary>
    /// Chords used for a full ellipse or circle; arcs get a share proportional to their sweep.
    /// </summary>
    private const int CircleSegments = 96;

    /// <summary>
    /// Yields Vertical only when directionPoint lies strictly left of startPoint (start X 10,
    /// direction X 4 gives Vertical); equal X gives Horizontal. IsEntityGeometryWithinRect treats
    /// Vertical as a touch test and Horizontal as an all-points-inside test.
    /// </summary>
    public static RectSelectionMode CompareByX(ScPoint startPoint, ScPoint directionPoint)
    {
        if (!(directionPoint.PreciseX < startPoint.PreciseX))
        {
            return RectSelectionMode.Horizontal;
        }

        return RectSelectionMode.Vertical;
    }

    /// <summary>
    /// True exactly when CompareByX yields Vertical, that is when directionPoint.PreciseX is
    /// strictly less than startPoint.PreciseX.
    /// </summary>
    public static bool IsXAscending(ScPoint startPoint, ScPoint directionPoint)
    {
        return CompareByX(startPoint, directionPoint) == RectSelectionMode.Vertical;
    }

    /// <summary>
    /// Cheap rejection on cached bounds runs first, so no segmentation happens for entities whose
    /// boxes miss the rectangle.
    /// </summary>
    public static bool IsEntityWithinRect(ScEntity entity, SKRect bounds, RectSelectionMode layout)
    {
        if (!RectsOverlap(entity.GetCachedBounds(), bounds))
        {
            return false;
        }

        // Block references are judged by their children rather than by their own combined
        // geometry.
        var blockReference = entity as ScBlockReference;
        if (blockReference == null)
        {
            return IsEntityGeometryWithinRect(entity, bounds, layout);
        }

        return IsBlockReferenceWithinRect(blockReference, bounds, layout);
    }

    /// <summary>
    /// Checks only the sampled points from GetEntityPoints, so a curve counts as inside when all
    /// its samples are. Fewer than three boundary vertices cannot enclose anything, so the result
    /// is false.
    /// </summary>
    public static bool IsEntityInsidePolygon(ScEntity entity, IReadOnlyList<ScPoint> boundary)
    {
        if (boundary.Count < 3)
        {
            return false;
        }

        foreach (var point in GetEntityPoints(entity))
        {
            if (!IsPointInPolygon(point, boundary))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Checks run from cheapest to costliest: full containment, then any segment end inside, then
    /// every entity segment against every boundary edge, then a last HitTest of the first boundary
    /// vertex.
    /// </summary>
    public static bool EntityIntersectsPolygon(ScEntity entity, IReadOnlyList<ScPoint> boundary)
    {
        if (boundary.Count < 3)
        {
            return false;
        }

        if (IsEntityInsidePolygon(entity, boundary))
        {
            return true;
        }

        var entitySegments = GetEntitySegments(entity);
        var boundarySegments = GetBoundarySegments(boundary);

        foreach (var (start, end) in entitySegments)
        {
            // An end inside the boundary already proves overlap, which skips the per-edge crossing
            // loop for that segment.
            if (IsPointInPolygon(start, boundary) || IsPointInPolygon(end, boundary))
            {
                return true;
            }

            foreach (var (boundaryStart, boundaryEnd) in boundarySegments)
            {
                if (SegmentsIntersect(start, end, boundaryStart, boundaryEnd))
                {
                    return true;
                }
            }
        }

        // Reached only when nothing is inside and no edges cross; the entity's own HitTest is
        // asked whether boundary[0] lies within Tolerance.Epsilon of it.
        return entity.HitTest(boundary[0], Tolerance.Epsilon);
    }

    /// <summary>
    /// Treats the polyline as an open fence: legs run from point i to i+1 with no closing leg, so
    /// fewer than two points yields false.
    /// </summary>
    public static bool PolylineIntersectsEntity(ScEntity entity, IReadOnlyList<ScPoint> polyline)
    {
        if (polyline.Count < 2)
        {
            return false;
        }

        var entitySegments = GetEntitySegments(entity);

        for (var index = 0; index < polyline.Count - 1; index++)
        {
            var start = polyline[index];
            var end = polyline[index + 1];

            foreach (var (entityStart, entityEnd) in entitySegments)
            {
                if (SegmentsIntersect(entityStart, entityEnd, start, end))
                {
                    return true;
                }
            }

            // Leg ends are also tested with the entity's own HitTest, so an interior fence vertex
            // is tested once as an end and once as a start.
            if (entity.HitTest(start, Tolerance.Epsilon) || entity.HitTest(end, Tolerance.Epsilon))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// One visible child passing the rectangle test selects the whole block. Recursion through
    /// IsEntityWithinRect handles nested block references and re-applies the bounds rejection to
    /// each child.
    /// </summary>
    private static bool IsBlockReferenceWithinRect(ScBlockReference blockReference, SKRect bounds, RectSelectionMode layout)
    {
        foreach (var nestedEntity in blockReference.GetFlattenedEntities())
        {
            if (!nestedEntity.IsRenderSuppressed && IsEntityWithinRect(nestedEntity, bounds, layout))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Horizontal (or any mode other than Vertical) requires the whole entity inside; Vertical
    /// accepts any contact.
    /// </summary>
    private static bool IsEntityGeometryWithinRect(ScEntity entity, SKRect bounds, RectSelectionMode layout)
    {
        if (layout != RectSelectionMode.Vertical)
        {
            return AreAllPointsInRect(entity, bounds);
        }

        return EntityTouchesRect(entity, bounds);
    }

    /// <summary>
    /// Sampled curves may bulge slightly past the rectangle between samples and still count as
    /// inside.
    /// </summary>
    private static bool AreAllPointsInRect(ScEntity entity, SKRect bounds)
    {
        foreach (var point in GetEntityPoints(entity))
        {
            if (!bounds.Contains(point.X, point.Y))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Order: entity wholly inside, any segment touching, then area shapes whose fill may cover the
    /// rectangle without any outline touching it.
    /// </summary>
    private static bool EntityTouchesRect(ScEntity entity, SKRect bounds)
    {
        if (AreAllPointsInRect(entity, bounds))
        {
            return true;
        }

        foreach (var (start, end) in GetEntitySegments(entity))
        {
            if (SegmentTouchesRect(start, end, bounds))
            {
                return true;
            }
        }

        // Reaching here means no outline segment touched, so for filled outlines the remaining
        // case is the rectangle lying within the fill.
        var hatch = entity as ScHatch;
        if (hatch != null)
        {
            return PolygonTouchesRect(hatch.BoundaryVertices, bounds);
        }

        var wipeout = entity as ScWipeout;
        if (wipeout != null)
        {
            return PolygonTouchesRect(wipeout.BoundaryVertices, bounds);
        }

        var region = entity as ScRegion;
        if (region != null)
        {
            return PolygonTouchesRect(region.Vertices, bounds);
        }

        // The donut's segments trace only its outer circle, so the ring test decides whether the
        // rectangle sits in the filled band or in the hole.
        var donut = entity as ScDonut;
        if (donut != null)
        {
            return DonutTouchesRect(donut, bounds);
        }

        // Point entities are judged by their position rather than by their bounds outline.
        var pointEntity = entity as ScPointEntity;
        if (pointEntity != null)
        {
            return bounds.Contains(pointEntity.Position.X, pointEntity.Position.Y);
        }

        return false;
    }

    /// <summary>
    /// Touch holds when any rectangle corner is inside the polygon or any polygon vertex is inside
    /// the rectangle; edge crossings are left to the caller's segment checks.
    /// </summary>
    private static bool PolygonTouchesRect(IReadOnlyList<ScPoint> boundary, SKRect bounds)
    {
        if (boundary.Count < 3)
        {
            return false;
        }

        return GetRectangleCorners(bounds).Any(corner => IsPointInPolygon(corner, boundary)) ||
               boundary.Any(point => bounds.Contains(point.X, point.Y));
    }

    /// <summary>
    /// A corner at a distance between InnerRadius and OuterRadius lies on the ring. Otherwise the
    /// center is clamped into the rectangle to get its nearest point: center (0,0), rect from
    /// (3,-1) to (5,1) gives (3,0) at distance 3, inside radii 2 to 4. If the center is inside the
    /// rectangle the distance is 0, which passes only when InnerRadius is not positive.
    /// </summary>
    private static bool DonutTouchesRect(ScDonut donut, SKRect bounds)
    {
        foreach (var candidate in GetRectangleCorners(bounds))
        {
            var distanceToCenter = ScPoint.Distance(candidate, donut.Center);
            if (distanceToCenter <= donut.OuterRadius && distanceToCenter >= donut.InnerRadius)
            {
                return true;
            }
        }

        var nearestX = Math.Clamp(donut.Center.X, bounds.Left, bounds.Right);
        var nearestY = Math.Clamp(donut.Center.Y, bounds.Top, bounds.Bottom);
        var nearestDistance = ScPoint.Distance(donut.Center, new ScPoint(nearestX, nearestY, 0f));
        return nearestDistance <= donut.OuterRadius && nearestDistance >= donut.InnerRadius;
    }

    /// <summary>
    /// Even-odd test with a ray toward +X: each edge straddling the point's Y toggles the result
    /// when its X at that Y lies right of the point. Square (0,0),(4,0),(4,4),(0,4) with point
    /// (1,1): the edge at x=4 toggles and the edge at x=0 does not, so the point is inside. An
    /// empty polygon returns false.
    /// </summary>
    public static bool IsPointInPolygon(ScPoint point, IReadOnlyList<ScPoint> polygon)
    {
        var inside = false;
        // Starting previous at the last vertex makes the first iteration test the closing edge.
        var previousIndex = polygon.Count - 1;

        for (var currentIndex = 0; currentIndex < polygon.Count; currentIndex++)
        {
            var current = polygon[currentIndex];
            var previous = polygon[previousIndex];

            // The strict greater-than on both ends counts a vertex lying exactly on the ray's Y
            // for only one of its two edges.
            if (current.PreciseY > point.PreciseY != previous.PreciseY > point.PreciseY)
            {
                if (point.PreciseX < (previous.PreciseX - current.PreciseX) * (point.PreciseY - current.PreciseY) /
                    (previous.PreciseY - current.PreciseY == 0 ? double.Epsilon : previous.PreciseY - current.PreciseY) +
                    current.PreciseX)
                {
                    inside = !inside;
                }
            }

            previousIndex = currentIndex;
        }

        return inside;
    }

    /// <summary>
    /// d1 and d2 give the sides of segment 1's ends relative to segment 2's line, and d3 and d4 the
    /// reverse. Opposite signs in both pairs mean a proper crossing.
    /// </summary>
    public static bool SegmentsIntersect(ScPoint start1, ScPoint end1, ScPoint start2, ScPoint end2)
    {
        var d1 = CrossProduct(start2, end2, start1);
        var d2 = CrossProduct(start2, end2, end1);
        var d3 = CrossProduct(start1, end1, start2);
        var d4 = CrossProduct(start1, end1, end2);

        if ((d1 > 0 && d2 < 0 || d1 < 0 && d2 > 0) &&
            (d3 > 0 && d4 < 0 || d3 < 0 && d4 > 0))
        {
            return true;
        }

        // Touching and collinear-overlap cases: an end whose cross product is within
        // Tolerance.Epsilon and that lies in the other segment's box, widened by the same slack.
        // The cross product is twice a triangle area, so this slack scales with segment length
        // rather than being a distance.
        return Math.Abs(d1) <= Tolerance.Epsilon && IsPointOnSegment(start2, end2, start1) ||
               Math.Abs(d2) <= Tolerance.Epsilon && IsPointOnSegment(start2, end2, end1) ||
               Math.Abs(d3) <= Tolerance.Epsilon && IsPointOnSegment(start1, end1, start2) ||
               Math.Abs(d4) <= Tolerance.Epsilon && IsPointOnSegment(start1, end1, end2);
    }

    /// <summary>
    /// Both ends of every segment are added, so shared vertices appear twice; containment checks
    /// are unaffected.
    /// </summary>
    private static IReadOnlyList<ScPoint> GetEntityPoints(ScEntity entity)
    {
        var segments = GetEntitySegments(entity);
        if (segments.Count > 0)
        {
            var points = new List<ScPoint>();
            foreach (var (start, end) in segments)
            {
                points.Add(start);
                points.Add(end);
            }

            return points;
        }

        var bounds = entity.GetCachedBounds();
        return
        [
            new ScPoint(bounds.Left, bounds.Top, 0f),
            new ScPoint(bounds.Right, bounds.Top, 0f),
            new ScPoint(bounds.Right, bounds.Bottom, 0f),
            new ScPoint(bounds.Left, bounds.Bottom, 0f)
        ];
    }

    /// <summary>
    /// The first matching type wins. Unmatched types use their cached bounds outline, which is
    /// empty for an empty rectangle.
    /// </summary>
    private static IReadOnlyList<(ScPoint Start, ScPoint End)> GetEntitySegments(ScEntity entity)
    {
        var line = entity as ScLine;
        if (line != null)
        {
            return
            [
                (line.Start, line.End)
            ];
        }

        var polyline = entity as ScPolyline;
        if (polyline != null)
        {
            return GetPolylineSegments(polyline);
        }

        var circle = entity as ScCircle;
        if (circle != null)
        {
            return SampleEllipse(circle.Center, circle.Radius, circle.Radius, 0f);
        }

        var arc = entity as ScArc;
        if (arc != null)
        {
            return GetArcSegments(arc);
        }

        var ellipse = entity as ScEllipse;
        if (ellipse != null)
        {
            return SampleEllipse(ellipse.Center, ellipse.MajorRadius, ellipse.MinorRadius, ellipse.RotationDegrees);
        }

        var donut = entity as ScDonut;
        if (donut != null)
        {
            // Only the outer radius is sampled, so the donut's hole edge contributes no segments.
            return SampleEllipse(donut.Center, donut.OuterRadius, donut.OuterRadius, 0f);
        }

        var hatch = entity as ScHatch;
        if (hatch != null)
        {
            return GetClosedSegments(hatch.BoundaryVertices);
        }

        var wipeout = entity as ScWipeout;
        if (wipeout != null)
        {
            return GetClosedSegments(wipeout.BoundaryVertices);
        }

        var region = entity as ScRegion;
        if (region != null)
        {
            return GetClosedSegments(region.Vertices);
        }

        var blockReference = entity as ScBlockReference;
        if (blockReference != null)
        {
            // Children are concatenated recursively; unlike IsBlockReferenceWithinRect,
            // render-suppressed children are included here.
            return blockReference.GetFlattenedEntities()
                .SelectMany(nestedEntity => GetEntitySegments(nestedEntity))
                .ToList();
        }

        return GetRectangleSegments(entity.GetCachedBounds());
    }

    private static IReadOnlyList<(ScPoint Start, ScPoint End)> GetPolylineSegments(ScPolyline polyline)
    {
        var segments = new List<(ScPoint, ScPoint)>();
        // Indices for which TryGetSegment returns false are skipped rather than failing.
        for (var index = 0; index < polyline.SegmentCount; index++)
        {
            if (polyline.TryGetSegment(index, out var start, out var end))
            {
                segments.Add((start, end));
            }
        }

        return segments;
    }

    private static IReadOnlyList<(ScPoint Start, ScPoint End)> GetArcSegments(ScArc arc)
    {
        // A 90 degree sweep gives ceil(90/360*96) = 24 segments from 25 points, and tiny sweeps
        // still get 6. A negative sweep steps the angle downward.
        var segmentCount = Math.Max(6, (int)MathF.Ceiling(MathF.Abs(arc.SweepAngleDegrees) / 360f * CircleSegments));
        var points = new List<ScPoint>();
        for (var index = 0; index <= segmentCount; index++)
        {
            var angle = (arc.StartAngleDegrees + arc.SweepAngleDegrees * index / segmentCount) * MathF.PI / 180f;
            points.Add(new ScPoint(
                arc.Center.X + MathF.Cos(angle) * arc.Radius,
                arc.Center.Y + MathF.Sin(angle) * arc.Radius,
                0f));
        }

        return GetOpenSegments(points);
    }

    /// <summary>
    /// Parametric ellipse (a cos t, b sin t) rotated by rotationDegrees, so the major axis follows
    /// the rotation. The 96 samples are joined back to the first by GetClosedSegments.
    /// </summary>
    private static IReadOnlyList<(ScPoint Start, ScPoint End)> SampleEllipse(ScPoint center, float majorRadius, float minorRadius, float rotationDegrees)
    {
        var points = new List<ScPoint>();
        var rotationRadians = rotationDegrees * MathF.PI / 180f;
        var cos = MathF.Cos(rotationRadians);
        var sin = MathF.Sin(rotationRadians);
        for (var index = 0; index < CircleSegments; index++)
        {
            var angle = MathF.Tau * index / CircleSegments;
            var localX = MathF.Cos(angle) * majorRadius;
            var localY = MathF.Sin(angle) * minorRadius;
            points.Add(new ScPoint(
                center.X + localX * cos - localY * sin,
                center.Y + localX * sin + localY * cos,
                0f));
        }

        return GetClosedSegments(points);
    }

    private static IReadOnlyList<(ScPoint Start, ScPoint End)> GetBoundarySegments(IReadOnlyList<ScPoint> polygon)
    {
        return GetClosedSegments(polygon);
    }

    /// <summary>
    /// The modulo wraps the last vertex to the first. Two points give the same segment in both
    /// directions, and fewer than two give none.
    /// </summary>
    private static IReadOnlyList<(ScPoint Start, ScPoint End)> GetClosedSegments(IReadOnlyList<ScPoint> polygon)
    {
        var segments = new List<(ScPoint, ScPoint)>();
        if (polygon.Count < 2)
        {
            return segments;
        }

        for (var index = 0; index < polygon.Count; index++)
        {
            segments.Add((polygon[index], polygon[(index + 1) % polygon.Count]));
        }

        return segments;
    }

    /// <summary>
    /// n points give n-1 segments; zero or one point gives none.
    /// </summary>
    private static IReadOnlyList<(ScPoint Start, ScPoint End)> GetOpenSegments(IReadOnlyList<ScPoint> polyline)
    {
        var segments = new List<(ScPoint, ScPoint)>();
        for (var index = 0; index < polyline.Count - 1; index++)
        {
            segments.Add((polyline[index], polyline[index + 1]));
        }

        return segments;
    }

    private static IReadOnlyList<(ScPoint Start, ScPoint End)> GetRectangleSegments(SKRect rectangle)
    {
        if (rectangle.IsEmpty)
        {
            return Array.Empty<(ScPoint, ScPoint)>();
        }

        var topLeft = new ScPoint(rectangle.Left, rectangle.Top, 0f);
        var topRight = new ScPoint(rectangle.Right, rectangle.Top, 0f);
        var bottomRight = new ScPoint(rectangle.Right, rectangle.Bottom, 0f);
        var bottomLeft = new ScPoint(rectangle.Left, rectangle.Bottom, 0f);
        return
        [
            (topLeft, topRight),
            (topRight, bottomRight),
            (bottomRight, bottomLeft),
            (bottomLeft, topLeft)
        ];
    }

    /// <summary>
    /// Corner order TL, TR, BR, BL makes consecutive pairs plus (3,0) the four edges used by
    /// SegmentTouchesRect.
    /// </summary>
    private static ScPoint[] GetRectangleCorners(SKRect rectangle)
    {
        return
        [
            new ScPoint(rectangle.Left, rectangle.Top, 0f),
            new ScPoint(rectangle.Right, rectangle.Top, 0f),
            new ScPoint(rectangle.Right, rectangle.Bottom, 0f),
            new ScPoint(rectangle.Left, rectangle.Bottom, 0f)
        ];
    }

    /// <summary>
    /// Ends inside cover segments wholly within the rectangle; edge crossings cover segments
    /// passing through or grazing it.
    /// </summary>
    private static bool SegmentTouchesRect(ScPoint start, ScPoint end, SKRect bounds)
    {
        if (bounds.Contains(start.X, start.Y) || bounds.Contains(end.X, end.Y))
        {
            return true;
        }

        var corners = GetRectangleCorners(bounds);
        return SegmentsIntersect(start, end, corners[0], corners[1]) ||
               SegmentsIntersect(start, end, corners[1], corners[2]) ||
               SegmentsIntersect(start, end, corners[2], corners[3]) ||
               SegmentsIntersect(start, end, corners[3], corners[0]);
    }

    /// <summary>
    /// Inclusive comparisons count rectangles sharing only an edge or corner as overlapping; Top is
    /// compared with Bottom, so both are expected with Top not above Bottom.
    /// </summary>
    private static bool RectsOverlap(SKRect left, SKRect right)
    {
        return left.Left <= right.Right && left.Right >= right.Left && left.Top <= right.Bottom && left.Bottom >= right.Top;
    }

    /// <summary>
    /// Positive and negative values put the candidate on opposite sides of the origin-to-direction
    /// line, and zero means collinear. Origin (0,0), direction (1,0), candidate (0,1) gives 0*0 -
    /// 1*1 = -1.
    /// </summary>
    private static double CrossProduct(ScPoint origin, ScPoint direction, ScPoint candidate)
    {
        return (candidate.PreciseX - origin.PreciseX) * (direction.PreciseY - origin.PreciseY) -
               (candidate.PreciseY - origin.PreciseY) * (direction.PreciseX - origin.PreciseX);
    }

    /// <summary>
    /// Only a widened bounding-box check, so it stands for on-segment only when the caller has
    /// already found the cross product near zero.
    /// </summary>
    private static bool IsPointOnSegment(ScPoint start, ScPoint end, ScPoint candidate)
    {
        return Math.Min(start.PreciseX, end.PreciseX) - Tolerance.Epsilon <= candidate.PreciseX &&
               candidate.PreciseX <= Math.Max(start.PreciseX, end.PreciseX) + Tolerance.Epsilon &&
               Math.Min(start.PreciseY, end.PreciseY) - Tolerance.Epsilon <= candidate.PreciseY &&
               candidate.PreciseY <= Math.Max(start.PreciseY, end.PreciseY) + Tolerance.Epsilon;
    }
}
