/*
 * Supplies the grid machinery and 2D geometry helpers behind the index's public queries. During a
 * build, each triangle's three edges and three corners go into string-keyed maps. Edge keys come
 * from ToKey(6) and point keys from rounding to six decimals, so repeated edges and corners land
 * on one key. The constructor calls Add to register each element's bounds in every grid cell they
 * cover, and QueryEntries walks the cells under a search box, yielding each element index at most
 * once per query by stamping an array instead of using a set. The orientation, point-on-segment,
 * intersection and distance helpers then filter those grid candidates.
 */
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Services.Terrain;

public sealed partial class TinSurfaceSpatialIndex
{
    /// <summary>
    /// Build-time record for one distinct edge key: it keeps the first edge instance and triangle
    /// index seen, while its visibility can still be widened by later triangles that repeat the
    /// key.
    /// </summary>
    private sealed class TinEdgeBuildEntry
    {
        public TinEdgeBuildEntry(TinEdge edge, int triangleIndex, bool isVisible)
        {
            Edge = edge;
            FirstTriangleIndex = triangleIndex;
            IsVisible = isVisible;
        }

        public TinEdge Edge { get; }
        public int FirstTriangleIndex { get; }
        public bool IsVisible { get; set; }
    }

    /// <summary>
    /// Because this is an iterator, the token is bumped only when enumeration starts, and all three
    /// grids share it; finish one enumeration before starting another on this index, or indexes
    /// already emitted by the first can be yielded again.
    /// </summary>
    private IEnumerable<int> QueryEntries(
        Dictionary<(int X, int Y), List<int>> grid,
        int[] visited,
        TinBounds bounds)
    {
        // One stamp per query avoids creating a visited HashSet for every
        // mouse move / intersection test. Entry indexes are array-based and
        // therefore deterministic.
        _visitToken++;
        // When the token reaches int.MaxValue, all three stamp arrays are cleared and counting
        // restarts at 1, so an old stamp can never equal a fresh token; 0 is never used as a
        // token, matching freshly allocated arrays.
        if (_visitToken == int.MaxValue)
        {
            Array.Clear(_edgeVisited);
            Array.Clear(_triangleVisited);
            Array.Clear(_vertexVisited);
            _visitToken = 1;
        }

        var min = ToCell(bounds.MinX, bounds.MinY);
        var max = ToCell(bounds.MaxX, bounds.MaxY);

        for (var cellX = min.X; cellX <= max.X; cellX++)
        {
            for (var cellY = min.Y; cellY <= max.Y; cellY++)
            {
                if (!grid.TryGetValue((cellX, cellY), out var entries)) continue;
                foreach (var entry in entries)
                {
                    // The unsigned cast rejects negative and too-large indexes in a single
                    // comparison.
                    if ((uint)entry >= (uint)visited.Length || visited[entry] == _visitToken) continue;
                    visited[entry] = _visitToken;
                    yield return entry;
                }
            }
        }
    }

    /// <summary>
    /// An element goes into every cell its bounds overlap, so a long edge sits in many cell lists;
    /// QueryEntries removes the repeats.
    /// </summary>
    private void Add(Dictionary<(int X, int Y), List<int>> grid, int index, TinBounds bounds)
    {
        var min = ToCell(bounds.MinX, bounds.MinY);
        var max = ToCell(bounds.MaxX, bounds.MaxY);
        for (var x = min.X; x <= max.X; x++)
        {
            for (var y = min.Y; y <= max.Y; y++)
            {
                if (!grid.TryGetValue((x, y), out var entries))
                {
                    entries = new List<int>();
                    grid[(x, y)] = entries;
                }
                entries.Add(index);
            }
        }
    }

    /// <summary>
    /// Cells are counted from the index bounds' minimum corner: with MinX 0 and CellSize 10, x = 25
    /// maps to column 2 and x = -0.5 to column -1. Points outside the bounds map to cells that
    /// simply have no entries.
    /// </summary>
    private (int X, int Y) ToCell(double x, double y) => (
        (int)Math.Floor((x - Bounds.MinX) / CellSize),
        (int)Math.Floor((y - Bounds.MinY) / CellSize));

    private static void AccumulateTriangleEdges(
        int triangleIndex,
        TinTriangle triangle,
        Dictionary<string, List<int>> edgeToTriangles,
        Dictionary<string, TinEdgeBuildEntry> uniqueEdges)
    {
        AddTriangleEdge(new TinEdge(triangle.VertexA, triangle.VertexB), triangle.IsEdgeABVisible, triangleIndex, edgeToTriangles, uniqueEdges);
        AddTriangleEdge(new TinEdge(triangle.VertexB, triangle.VertexC), triangle.IsEdgeBCVisible, triangleIndex, edgeToTriangles, uniqueEdges);
        AddTriangleEdge(new TinEdge(triangle.VertexC, triangle.VertexA), triangle.IsEdgeCAVisible, triangleIndex, edgeToTriangles, uniqueEdges);
    }

    private static void AddTriangleEdge(
        TinEdge edge,
        bool isVisible,
        int triangleIndex,
        Dictionary<string, List<int>> edgeToTriangles,
        Dictionary<string, TinEdgeBuildEntry> uniqueEdges)
    {
        // Every occurrence of the key is recorded in visit order, so a key produced by two
        // triangles lists both indexes, lower first.
        var edgeKey = edge.ToKey(6);
        if (!edgeToTriangles.TryGetValue(edgeKey, out var triangleList))
        {
            triangleList = new List<int>();
            edgeToTriangles[edgeKey] = triangleList;
        }
        triangleList.Add(triangleIndex);

        if (uniqueEdges.TryGetValue(edgeKey, out var existing))
        {
            // The edge counts as visible if any triangle producing this key marks it visible.
            existing.IsVisible = existing.IsVisible || isVisible;
        }
        else
        {
            uniqueEdges[edgeKey] = new TinEdgeBuildEntry(edge, triangleIndex, isVisible);
        }
    }

    private static void AddPointTriangle(Dictionary<string, List<int>> pointTriangles, TinPoint point, int triangleIndex)
    {
        var key = PointKey(point);
        if (!pointTriangles.TryGetValue(key, out var triangleList))
        {
            triangleList = new List<int>();
            pointTriangles[key] = triangleList;
        }

        // This also stops one triangle being listed twice when two of its corners round to the
        // same key.
        if (triangleList.Count == 0 || triangleList[^1] != triangleIndex)
        {
            triangleList.Add(triangleIndex);
        }
    }

    private static TinBounds ComputeBounds(TinSurface surface)
    {
        // An empty surface gets a unit box so cell size and cell lookups still work with finite
        // numbers.
        if (surface.Vertices.Count == 0) return new TinBounds(0, 0, 1, 1);
        var bounds = TinBounds.FromPoint(surface.Vertices[0]);
        for (var i = 1; i < surface.Vertices.Count; i++) bounds = bounds.Union(TinBounds.FromPoint(surface.Vertices[i]));
        // Pads by 0.1% of the larger side plus Epsilon: a 1000 by 400 extent grows by 1.000001 on
        // every side, so hull vertices sit inside the box rather than on its edge.
        return bounds.Expand((Math.Max(bounds.Width, bounds.Height) * 0.001) + Epsilon);
    }

    /// <summary>
    /// Aims for about sqrt(n) cells along the longer side: 10,000 triangles over 500 units gives
    /// 500 / 100 = 5-unit cells. The Epsilon floors keep the size positive for empty or
    /// single-point input.
    /// </summary>
    private static double ComputeCellSize(TinBounds bounds, int triangleCount, int vertexCount)
    {
        var extent = Math.Max(Math.Max(bounds.Width, bounds.Height), Epsilon);
        var itemCount = Math.Max(Math.Max(triangleCount, vertexCount), 1);
        var targetCount = Math.Sqrt(itemCount);
        return Math.Max(extent / Math.Max(targetCount, 1.0), Epsilon);
    }

    /// <summary>
    /// Z is part of the key, so points with equal X and Y but different heights stay separate.
    /// </summary>
    private static string PointKey(TinPoint point)
        => $"{Math.Round(point.X, 6)}|{Math.Round(point.Y, 6)}|{Math.Round(point.Z, 6)}";

    /// <summary>
    /// Returns the first side of first that second also has; if neither AB nor BC matches, CA is
    /// returned without being checked.
    /// </summary>
    private static TinEdge BuildTriangleEdgeBetween(TinTriangle first, TinTriangle second)
    {
        var candidateAB = new TinEdge(first.VertexA, first.VertexB);
        if (TriangleContainsEdge(second, candidateAB)) return candidateAB;

        var candidateBC = new TinEdge(first.VertexB, first.VertexC);
        return TriangleContainsEdge(second, candidateBC)
            ? candidateBC
            : new TinEdge(first.VertexC, first.VertexA);
    }

    /// <summary>
    /// Only the first matching side is assigned, and a triangle with no matching side is left
    /// unchanged.
    /// </summary>
    private static void SetNeighborForTriangle(TinTriangle triangle, TinEdge edge, int neighborIndex)
    {
        var tolerance = 1e-6;
        if (new TinEdge(triangle.VertexA, triangle.VertexB).Matches(edge, tolerance))
        {
            triangle.AdjacentAB = neighborIndex;
            return;
        }

        if (new TinEdge(triangle.VertexB, triangle.VertexC).Matches(edge, tolerance))
        {
            triangle.AdjacentBC = neighborIndex;
            return;
        }

        if (new TinEdge(triangle.VertexC, triangle.VertexA).Matches(edge, tolerance))
        {
            triangle.AdjacentCA = neighborIndex;
        }
    }

    private static bool TriangleContainsEdge(TinTriangle triangle, TinEdge edge)
    {
        var tolerance = 1e-6;
        return new TinEdge(triangle.VertexA, triangle.VertexB).Matches(edge, tolerance)
               || new TinEdge(triangle.VertexB, triangle.VertexC).Matches(edge, tolerance)
               || new TinEdge(triangle.VertexC, triangle.VertexA).Matches(edge, tolerance);
    }

    /// <summary>
    /// True when the interior or edge of the triangle intersects the segment.
    /// </summary>
    private static bool DoesTriangleIntersectEdge(TinEdge edge, TinTriangle triangle)
    {
        // A segment with an endpoint inside the triangle, or one passing through its centroid,
        // counts as crossing before any side test runs.
        if (triangle.ContainsXY(edge.Start.X, edge.Start.Y, -1e-8) ||
            triangle.ContainsXY(edge.End.X, edge.End.Y, -1e-8)) return true;
        if (IsPointOnSegment(triangle.Centroid, edge.Start, edge.End, 1e-8)) return true;
        return QSegmentsIntersect(edge.Start, edge.End, triangle.VertexA, triangle.VertexB) ||
               QSegmentsIntersect(edge.Start, edge.End, triangle.VertexB, triangle.VertexC) ||
               QSegmentsIntersect(edge.Start, edge.End, triangle.VertexC, triangle.VertexA);
    }

    /// <summary>
    /// Orient is the 2D cross product of b - a and c - a. A proper crossing needs each segment's
    /// endpoints strictly on opposite sides of the other; otherwise near-collinear touches within
    /// 1e-9 also count, so meeting at an endpoint or overlapping along a side returns true.
    /// </summary>
    private static bool QSegmentsIntersect(TinPoint p1, TinPoint p2, TinPoint q1, TinPoint q2)
    {
        var o1 = Orient(p1, p2, q1);
        var o2 = Orient(p1, p2, q2);
        var o3 = Orient(q1, q2, p1);
        var o4 = Orient(q1, q2, p2);
        if ((o1 * o2) < 0 && (o3 * o4) < 0) return true;
        return (Math.Abs(o1) <= 1e-9 && IsPointOnSegment(q1, p1, p2, 1e-9)) ||
               (Math.Abs(o2) <= 1e-9 && IsPointOnSegment(q2, p1, p2, 1e-9)) ||
               (Math.Abs(o3) <= 1e-9 && IsPointOnSegment(p1, q1, q2, 1e-9)) ||
               (Math.Abs(o4) <= 1e-9 && IsPointOnSegment(p2, q1, q2, 1e-9));
    }

    private static double Orient(TinPoint a, TinPoint b, TinPoint c) =>
        ((b.X - a.X) * (c.Y - a.Y)) - ((b.Y - a.Y) * (c.X - a.X));

    /// <summary>
    /// cross is the absolute cross product, twice the triangle area, so the tolerance is not a
    /// distance and scales with segment length. A dot value from 0 to the squared length puts the
    /// projection within the segment: start (0,0), end (2,0), point (3,0) gives cross 0 but dot 6
    /// &gt; 4, so false.
    /// </summary>
    private static bool IsPointOnSegment(TinPoint point, TinPoint start, TinPoint end, double tolerance)
    {
        var cross = Math.Abs(((point.Y - start.Y) * (end.X - start.X)) - ((point.X - start.X) * (end.Y - start.Y)));
        if (cross > tolerance) return false;
        var dot = ((point.X - start.X) * (end.X - start.X)) + ((point.Y - start.Y) * (end.Y - start.Y));
        if (dot < -tolerance) return false;
        var squaredLength = ((end.X - start.X) * (end.X - start.X)) + ((end.Y - start.Y) * (end.Y - start.Y));
        return dot <= squaredLength + tolerance;
    }

    private static double DistanceToEdge(ScPoint point, TinEdge edge)
    {
        var dx = edge.End.X - edge.Start.X;
        var dy = edge.End.Y - edge.Start.Y;
        var squaredLength = (dx * dx) + (dy * dy);
        // A zero-length edge falls back to the distance from its start point.
        if (squaredLength <= 0) return DistanceToVertex(edge.Start, point);

        // t is the projection along the edge, clamped to the segment: edge (0,0)-(4,0) and point
        // (6,3) give t = 24 / 16 = 1.5, clamped to 1, nearest point (4,0), distance sqrt(13) ≈
        // 3.606.
        var t = (((point.PreciseX - edge.Start.X) * dx) + ((point.PreciseY - edge.Start.Y) * dy)) / squaredLength;
        t = Math.Clamp(t, 0, 1);
        var px = edge.Start.X + (t * dx);
        var py = edge.Start.Y + (t * dy);
        var distX = point.PreciseX - px;
        var distY = point.PreciseY - py;
        return Math.Sqrt((distX * distX) + (distY * distY));
    }

    /// <summary>
    /// Distance is measured in X and Y only; vertex height is ignored.
    /// </summary>
    private static double DistanceToVertex(TinPoint vertex, ScPoint point)
    {
        var dx = vertex.X - point.PreciseX;
        var dy = vertex.Y - point.PreciseY;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }
}
