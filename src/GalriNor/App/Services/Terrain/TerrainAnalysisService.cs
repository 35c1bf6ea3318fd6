/*
 * Traces where water would run down a triangulated surface. TraceRaindrop places a start point
 * through a cached spatial index, snapping to a nearby edge when allowed. It derives a step length
 * and step limit from the surface size, then walks fixed-length steps along each triangle's
 * steepest-descent direction. The walk stops when the ground flattens, the walk leaves the
 * surface, or the limit is hit. FindDownhillPaths instead seeds many walks from random points on
 * random triangles, sharing one Random instance, and finds triangles by a linear scan. Both walks
 * reject steps dropping less than a minimum, so every path point is lower than the previous one.
 */
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models;

namespace GalriNor.App.Services.Terrain;

public sealed record RaindropTraceResult(
    IReadOnlyList<TinPoint> Path,
    string StopReason,
    double StepLength,
    int MaxSteps,
    bool StartPointAdjusted)
{
    /// <summary>
    /// True once the trace accepted at least one step beyond the start point; the empty Path
    /// returned for a failed start also gives false.
    /// </summary>
    public bool HasDownhillPath => Path.Count > 1;
}

public sealed class TerrainAnalysisService
{
    /// <summary>
    /// Smallest horizontal move a step may make. It is also the step length below which
    /// ComputeStepCount falls back to 300 steps.
    /// </summary>
    private const double SearchEpsilon = 1e-6;
    private readonly Random random = new();
    private readonly ElevationTrackingService elevationTracker = new();

    /// <summary>
    /// Returns an empty path with reason "NoTinSurface" for a surface without triangles, and
    /// "StartOutsideTin" when the start cannot be placed. minimumDescentPerStep is passed on as the
    /// edge-snap tolerance, so a value of 0 disables snapping.
    /// </summary>
    public RaindropTraceResult TraceRaindrop(
        ScTinSurface surface,
        ScPoint startPoint,
        double? stepLength = null,
        int? maxSteps = null,
        double minimumDescentPerStep = 0)
    {
        ArgumentNullException.ThrowIfNull(surface);

        var tinSurface = surface.Surface;
        if (tinSurface.Triangles.Count == 0)
        {
            return new RaindropTraceResult([], "NoTinSurface", 0, 0, false);
        }

        var spatialIndex = TinSurfaceSpatialIndexCache.GetSpatialIndex(surface);
        if (!TryResolveStartingPoint(tinSurface, spatialIndex, startPoint, minimumDescentPerStep, out var start, out var startTriangleIndex, out var startPointAdjusted))
        {
            return new RaindropTraceResult([], "StartOutsideTin", 0, 0, false);
        }

        // The 0.01 step floor and the 20..5000 step clamp also apply to explicit arguments. For
        // example, step 2 gives a required drop of max(0.0001, 0.01) = 0.01 per step.
        var resolvedStep = Math.Max(stepLength ?? ComputeSearchStep(tinSurface), 0.01);
        var resolvedMaxSteps = Math.Clamp(maxSteps ?? ComputeStepCount(tinSurface, resolvedStep), 20, 5000);
        var minElevationDrop = Math.Max(0.0001, resolvedStep * 0.005);

        return new RaindropTraceResult(
            TraceWithSteepestNeighborSteps(tinSurface, spatialIndex, start, startTriangleIndex, resolvedStep, resolvedMaxSteps, minElevationDrop, out var stopReason),
            stopReason,
            resolvedStep,
            resolvedMaxSteps,
            startPointAdjusted);
    }

    /// <summary>
    /// Each raindrop is traced independently. Paths holding only their start point are discarded,
    /// so the result may have fewer than raindropCount entries.
    /// </summary>
    public List<List<TinPoint>> FindDownhillPaths(TinSurface surface, int raindropCount = 120, double? stepLength = null, int maxSteps = 500)
    {
        if (surface.Triangles.Count == 0)
        {
            return [];
        }

        var resolvedStep = stepLength ?? ComputeSearchStep(surface);
        var minElevation = surface.Vertices.Min(vertex => vertex.Z);
        var maxElevation = surface.Vertices.Max(vertex => vertex.Z);
        // Seeds favor triangles whose centroid sits at or above 35% of the elevation range; for
        // example, vertices from 100 to 200 give 135.
        var startElevation = minElevation + ((maxElevation - minElevation) * 0.35);

        var paths = new List<List<TinPoint>>();
        for (var index = 0; index < raindropCount; index++)
        {
            var start = PickLocalTriangle(surface, startElevation);
            if (start is null)
            {
                continue;
            }

            var startPoint = SampleInsideTriangle(start);
            var path = TraceFlowPath(surface, startPoint, start, resolvedStep, maxSteps);
            if (path.Count > 1)
            {
                paths.Add(path);
            }
        }

        return paths;
    }

    /// <summary>
    /// Walks from start along the current triangle's downhill direction. The stop reason defaults
    /// to "MaxStepsReached" and is overwritten by whichever check breaks the loop. The checks run
    /// in this order: flat triangle, candidate off the surface or not interpolable, non-finite Z,
    /// drop below minElevationDrop, horizontal move below SearchEpsilon.
    /// </summary>
    private static List<TinPoint> TraceWithSteepestNeighborSteps(
        TinSurface surface,
        TinSurfaceSpatialIndex spatialIndex,
        TinPoint start,
        int currentTriangleIndex,
        double stepLength,
        int maxSteps,
        double minElevationDrop,
        out string stopReason)
    {
        var path = new List<TinPoint>(1) { start };
        var current = start;
        var currentTriangle = surface.Triangles[currentTriangleIndex];
        stopReason = "MaxStepsReached";

        for (var step = 0; step < maxSteps; step++)
        {
            var (slopeX, slopeY) = GetTriangleSlopeVector(currentTriangle);
            var magnitude = Math.Sqrt((slopeX * slopeX) + (slopeY * slopeY));
            if (magnitude < 1e-10)
            {
                stopReason = "ReachedFlatArea";
                break;
            }

            // The direction is normalized, so every accepted step moves exactly stepLength
            // horizontally however steep the slope is.
            var candidateX = current.X + ((slopeX / magnitude) * stepLength);
            var candidateY = current.Y + ((slopeY / magnitude) * stepLength);
            if (!TryLocateTriangle(surface, spatialIndex, currentTriangleIndex, candidateX, candidateY, out var nextTriangleIndex, out var nextTriangle)
                || !nextTriangle.InterpolateZ(candidateX, candidateY, out var nextElevation))
            {
                stopReason = "ReachedAreaBoundary";
                break;
            }

            var next = new TinPoint(candidateX, candidateY, nextElevation);
            if (double.IsNaN(next.Z) || double.IsInfinity(next.Z))
            {
                stopReason = "NoTinSurface";
                break;
            }

            // This also ends the walk when the candidate lands uphill, for example after stepping
            // across a valley floor onto the far slope.
            if (current.Z - next.Z < minElevationDrop)
            {
                stopReason = "ReachedFlatArea";
                break;
            }

            if (Distance(current, next) < SearchEpsilon)
            {
                stopReason = "NoTinSurface";
                break;
            }

            path.Add(next);
            current = next;
            // Triangle and index advance together, so the next TryLocateTriangle call tests the
            // triangle just entered first.
            currentTriangle = nextTriangle;
            currentTriangleIndex = nextTriangleIndex;
        }

        return path;
    }

    /// <summary>
    /// Runs the same walk as TraceWithSteepestNeighborSteps but records no stop reason. Each
    /// triangle is found by scanning the whole triangle list, so every step costs time linear in
    /// the triangle count.
    /// </summary>
    private List<TinPoint> TraceFlowPath(TinSurface surface, TinPoint start, TinTriangle startTriangle, double stepLength, int maxSteps)
    {
        var path = new List<TinPoint>(1) { start };
        var current = start;
        var currentTriangle = startTriangle;
        var minElevationDrop = Math.Max(stepLength * 0.005, 0.0001);

        for (var step = 0; step < maxSteps; step++)
        {
            var (slopeX, slopeY) = GetTriangleSlopeVector(currentTriangle);
            var magnitude = Math.Sqrt((slopeX * slopeX) + (slopeY * slopeY));
            if (magnitude < 1e-10)
            {
                break;
            }

            var nextX = current.X + ((slopeX / magnitude) * stepLength);
            var nextY = current.Y + ((slopeY / magnitude) * stepLength);
            var nextTriangle = FindTriangle(surface, nextX, nextY);
            if (nextTriangle is null || !nextTriangle.InterpolateZ(nextX, nextY, out var nextElevation))
            {
                break;
            }

            var next = new TinPoint(nextX, nextY, nextElevation);
            if (current.Z - next.Z < minElevationDrop || Distance(current, next) < SearchEpsilon)
            {
                break;
            }

            path.Add(next);
            current = next;
            currentTriangle = nextTriangle;
        }

        return path;
    }

    /// <summary>
    /// Draws u and v uniformly from the unit square and folds points with u + v &gt; 1 back across
    /// the diagonal, giving a uniform point in the triangle. For example, u = 0.8 and v = 0.6
    /// become 0.2 and 0.4. Z is interpolated with the same weights.
    /// </summary>
    private TinPoint SampleInsideTriangle(TinTriangle triangle)
    {
        var u = random.NextDouble();
        var v = random.NextDouble();
        if (u + v > 1.0)
        {
            u = 1.0 - u;
            v = 1.0 - v;
        }

        return new TinPoint(
            triangle.VertexA.X + (u * (triangle.VertexB.X - triangle.VertexA.X)) + (v * (triangle.VertexC.X - triangle.VertexA.X)),
            triangle.VertexA.Y + (u * (triangle.VertexB.Y - triangle.VertexA.Y)) + (v * (triangle.VertexC.Y - triangle.VertexA.Y)),
            triangle.VertexA.Z + (u * (triangle.VertexB.Z - triangle.VertexA.Z)) + (v * (triangle.VertexC.Z - triangle.VertexA.Z)));
    }

    /// <summary>
    /// The first 50 random draws accept only triangles whose centroid is at or above
    /// minimumElevation. From draw 50 on any triangle is accepted, so a non-empty list yields a
    /// triangle by the 51st draw.
    /// </summary>
    private TinTriangle? PickLocalTriangle(TinSurface surface, double minimumElevation)
    {
        for (var attempt = 0; attempt < 80; attempt++)
        {
            var triangle = surface.Triangles[random.Next(surface.Triangles.Count)];
            if (attempt < 50 && triangle.Centroid.Z < minimumElevation)
            {
                continue;
            }

            return triangle;
        }

        return null;
    }

    private TinTriangle? FindTriangle(TinSurface surface, double x, double y)
    {
        return surface.Triangles.FirstOrDefault(triangle => triangle.ContainsXY(x, y, -1e-8));
    }

    /// <summary>
    /// The step is three quarters of the mean edge length, at least 0.3% of the surface extent, at
    /// most 5% of it, and never below 0.01. For example, mean edge 10 and extent 100 give max(7.5,
    /// 0.3) = 7.5, capped to 5. Edges shared by two triangles count once per triangle.
    /// </summary>
    public static double ComputeSearchStep(TinSurface surface)
    {
        if (surface.Triangles.Count == 0)
        {
            return 1d;
        }

        var extent = Math.Max(GetSurfaceExtent(surface), 0d);
        var edgeLengths = surface.Triangles.SelectMany(triangle => triangle.Edges)
            .Select(edge => edge.Length)
            .ToList();
        var averageEdgeLength = edgeLengths.Count > 0 ? edgeLengths.Average() : 1d;

        var suggested = Math.Max(averageEdgeLength * 0.75d, extent * 0.003d);
        return Math.Max(Math.Min(suggested, extent * 0.05d), 0.01d);
    }

    /// <summary>
    /// Allows 1.5 times the steps needed to cross the bounding-box diagonal, kept within 150..1200;
    /// for example, extent 1000 with step 4 gives 375.
    /// </summary>
    public static int ComputeStepCount(TinSurface surface, double stepLength)
    {
        if (stepLength < SearchEpsilon)
        {
            return 300;
        }

        var extent = Math.Max(GetSurfaceExtent(surface), 0d);
        var estimated = (int)Math.Ceiling((extent / stepLength) * 1.5d);
        return Math.Max(150, Math.Min(1200, estimated));
    }

    /// <summary>
    /// A direct hit takes its Z from the triangle, not from startPoint. Otherwise, when the
    /// tolerance is positive, the point is projected onto the nearest edge found within it, and
    /// adjustedToEdge is set.
    /// </summary>
    private static bool TryResolveStartingPoint(
        TinSurface surface,
        TinSurfaceSpatialIndex spatialIndex,
        ScPoint startPoint,
        double snapTolerance,
        out TinPoint start,
        out int triangleIndex,
        out bool adjustedToEdge)
    {
        adjustedToEdge = false;
        triangleIndex = spatialIndex.FindTriangleIndex(startPoint);
        if (triangleIndex >= 0
            && triangleIndex < surface.Triangles.Count
            && surface.Triangles[triangleIndex].InterpolateZ(startPoint.PreciseX, startPoint.PreciseY, out var directElevation))
        {
            start = new TinPoint(startPoint.PreciseX, startPoint.PreciseY, directElevation);
            return true;
        }

        if (snapTolerance > 0 && spatialIndex.TryFindNearestEdge(startPoint, snapTolerance, false, out var nearestEdgeHit))
        {
            if (nearestEdgeHit.TriangleIndex >= 0
                && nearestEdgeHit.TriangleIndex < surface.Triangles.Count)
            {
                var projected = GetClosestPointOnSegment(startPoint, nearestEdgeHit.Edge.Start, nearestEdgeHit.Edge.End);
                if (surface.Triangles[nearestEdgeHit.TriangleIndex].InterpolateZ(projected.X, projected.Y, out var nearestEdgeElevation))
                {
                    adjustedToEdge = true;
                    triangleIndex = nearestEdgeHit.TriangleIndex;
                    start = new TinPoint(projected.X, projected.Y, nearestEdgeElevation);
                    return true;
                }
            }
        }

        start = default;
        return false;
    }

    /// <summary>
    /// Tries the previous triangle first, so consecutive steps inside one triangle skip the index
    /// lookup. Index results outside the triangle list count as misses.
    /// </summary>
    private static bool TryLocateTriangle(
        TinSurface surface,
        TinSurfaceSpatialIndex spatialIndex,
        int previousTriangleIndex,
        double x,
        double y,
        out int triangleIndex,
        out TinTriangle triangle)
    {
        if (previousTriangleIndex >= 0
            && previousTriangleIndex < surface.Triangles.Count)
        {
            var previousTriangle = surface.Triangles[previousTriangleIndex];
            if (previousTriangle.ContainsXY(x, y, -1e-8))
            {
                triangleIndex = previousTriangleIndex;
                triangle = previousTriangle;
                return true;
            }
        }

        var query = new ScPoint(x, y, 0);
        triangleIndex = spatialIndex.FindTriangleIndex(query);
        if (triangleIndex >= 0 && triangleIndex < surface.Triangles.Count)
        {
            triangle = surface.Triangles[triangleIndex];
            return true;
        }

        triangle = null!;
        return false;
    }

    /// <summary>
    /// Projects onto the segment with the ratio clamped to 0..1 and interpolates Z along it. For
    /// example, start (0,0,0), end (10,0,5) and point (4,3) give ratio 0.4 and (4,0,2). A segment
    /// of near-zero length returns its start.
    /// </summary>
    private static TinPoint GetClosestPointOnSegment(ScPoint point, TinPoint start, TinPoint end)
    {
        var deltaX = end.X - start.X;
        var deltaY = end.Y - start.Y;
        var lengthSquared = (deltaX * deltaX) + (deltaY * deltaY);
        if (lengthSquared <= 1e-18)
        {
            return start;
        }

        var ratio = (((point.PreciseX - start.X) * deltaX) + ((point.PreciseY - start.Y) * deltaY)) / lengthSquared;
        ratio = Math.Clamp(ratio, 0d, 1d);
        return new TinPoint(
            start.X + (ratio * deltaX),
            start.Y + (ratio * deltaY),
            start.Z + (ratio * (end.Z - start.Z)));
    }

    /// <summary>
    /// Diagonal of the vertices' XY bounding box; for example, a 300 by 400 box gives 500. A
    /// surface without vertices reports 1.
    /// </summary>
    private static double GetSurfaceExtent(TinSurface surface)
    {
        if (surface.Vertices.Count == 0)
        {
            return 1d;
        }

        var minX = surface.Vertices.Min(vertex => vertex.X);
        var maxX = surface.Vertices.Max(vertex => vertex.X);
        var minY = surface.Vertices.Min(vertex => vertex.Y);
        var maxY = surface.Vertices.Max(vertex => vertex.Y);
        var width = maxX - minX;
        var height = maxY - minY;
        return Math.Sqrt((width * width) + (height * height));
    }

    /// <summary>
    /// Horizontal distance only; Z differences are ignored.
    /// </summary>
    private static double Distance(TinPoint left, TinPoint right)
    {
        var deltaX = right.X - left.X;
        var deltaY = right.Y - left.Y;
        return Math.Sqrt((deltaX * deltaX) + (deltaY * deltaY));
    }

    /// <summary>
    /// The cross product of edges AB and AC is the plane normal, and the downhill direction is
    /// (nx/nz, ny/nz). Multiplying by nz² instead keeps that direction for either vertex winding.
    /// For example, A(0,0,0), B(1,0,1), C(0,1,0) on z = x give n = (-1,0,1) and slope (-1,0),
    /// towards lower x. A vertical or degenerate triangle returns (0,0), which callers treat as
    /// flat.
    /// </summary>
    private static (double SlopeX, double SlopeY) GetTriangleSlopeVector(TinTriangle triangle)
    {
        // Use the TIN triangle geometry so the raindrop follows the direction of steepest
        // descent within the triangle.
        var dx1 = triangle.VertexB.X - triangle.VertexA.X;
        var dy1 = triangle.VertexB.Y - triangle.VertexA.Y;
        var dz1 = triangle.VertexB.Z - triangle.VertexA.Z;
        var dx2 = triangle.VertexC.X - triangle.VertexA.X;
        var dy2 = triangle.VertexC.Y - triangle.VertexA.Y;
        var dz2 = triangle.VertexC.Z - triangle.VertexA.Z;

        var nx = dy1 * dz2 - dz1 * dy2;
        var ny = dz1 * dx2 - dx1 * dz2;
        var nz = dx1 * dy2 - dy1 * dx2;
        if (Math.Abs(nz) < 1e-10)
        {
            return (0, 0);
        }

        return (nx * nz, ny * nz);
    }
}
