using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Services.Terrain;

public sealed partial class TinSurfaceSpatialIndex
{
    public Guid SurfaceId => _surfaceId;
    public DateTimeOffset SurfaceUpdatedAt => _surfaceUpdatedAt;
    public int TriangleCount => _triangleCount;
    public int VertexCount => _vertexCount;
    public TinBounds Bounds => _bounds;
    public double CellSize => _cellSize;

    public IReadOnlyList<TinIndexedEdge> Edges => _edges;

    /// <summary>
    /// Constructs a versioned spatial index from the surface's
    /// current TIN triangle list.
    /// </summary>
    public static TinSurfaceSpatialIndex Create(ScTinSurface entity)
    {
        // The returned timestamp is discarded.
        TinPerformanceDiagnostics.GetTimestamp();
        var surface = entity.Surface;
        var bounds = ComputeBounds(surface);
        // Cell size targets about sqrt(n) cells per side, e.g. a 1000 m extent with 10000
        // triangles gives 1000 / 100 = 10 m cells.
        var cellSize = ComputeCellSize(bounds, surface.Triangles.Count, surface.Vertices.Count);

        var triangles = new List<TinIndexedTriangle>(surface.Triangles.Count);
        var edgeToTriangles = new Dictionary<string, List<int>>();
        var uniqueEdges = new Dictionary<string, TinEdgeBuildEntry>();
        var pointTriangles = new Dictionary<string, List<int>>();

        for (var i = 0; i < surface.Triangles.Count; i++)
        {
            var triangle = surface.Triangles[i];
            var triangleBounds = TinBounds.FromTriangle(triangle);
            triangles.Add(new TinIndexedTriangle(i, triangle, triangleBounds));

            // Shared edges are merged by rounded key, so each physical edge is indexed once while
            // every triangle using it is still recorded.
            AccumulateTriangleEdges(i, triangle, edgeToTriangles, uniqueEdges);

            // Triangles are visited in index order, so checking the last
            // appended element avoids allocating a HashSet<int> per point.
            AddPointTriangle(pointTriangles, triangle.VertexA, i);
            AddPointTriangle(pointTriangles, triangle.VertexB, i);
            AddPointTriangle(pointTriangles, triangle.VertexC, i);
        }

        var edges = new List<TinIndexedEdge>(uniqueEdges.Count);
        // Edge order follows the dictionary's enumeration order; TinIndexedEdge keeps only the
        // first triangle that added the edge.
        foreach (var edgeInfo in uniqueEdges.Values)
        {
            edges.Add(new TinIndexedEdge(
                edgeInfo.Edge,
                edgeInfo.FirstTriangleIndex,
                edgeInfo.IsVisible,
                TinBounds.FromEdge(edgeInfo.Edge)));
        }

        var vertices = new List<TinIndexedVertex>(surface.Vertices.Count);
        for (var i = 0; i < surface.Vertices.Count; i++)
        {
            vertices.Add(new TinIndexedVertex(i, surface.Vertices[i], TinBounds.FromPoint(surface.Vertices[i])));
        }

        // Lists are frozen into arrays so callers of GetEdgeTriangles and GetVertexTriangles get
        // the stored array, not a copy.
        var edgeTriangleIndex = new Dictionary<string, int[]>(edgeToTriangles.Count, StringComparer.Ordinal);
        foreach (var entry in edgeToTriangles)
        {
            edgeTriangleIndex[entry.Key] = entry.Value.ToArray();
        }

        var pointTriangleIndex = new Dictionary<string, int[]>(pointTriangles.Count, StringComparer.Ordinal);
        foreach (var entry in pointTriangles)
        {
            pointTriangleIndex[entry.Key] = entry.Value.ToArray();
        }

        return new TinSurfaceSpatialIndex(surface, bounds, cellSize, edges, triangles, vertices, edgeTriangleIndex, pointTriangleIndex);
    }

    /// <summary>
    /// Finds the nearest indexed edge within the fixed snap distance of the point,
    /// optionally considering visible edges only.
    /// </summary>
    public bool TryFindNearestEdge(ScPoint point, double fixedSnapDistance, bool visibleOnly, out TinIndexedEdgeHit hit)
    {
        TinPerformanceDiagnostics.GetTimestamp();
        hit = default;
        var bestDistance = double.MaxValue;
        // The square query box is only a coarse filter; the exact distance test below rejects its
        // corners.
        var queryBounds = TinBounds.FromPoint(point).Expand(fixedSnapDistance);
        foreach (var edgeIndex in QueryEntries(_edgeGrid, _edgeVisited, queryBounds))
        {
            var indexedEdge = _edges[edgeIndex];
            if (visibleOnly && !indexedEdge.IsVisible) continue;
            var distance = DistanceToEdge(point, indexedEdge.Edge);
            // Strict less-than keeps the first edge found among equal distances, so ties go to
            // grid scan order.
            if (distance > fixedSnapDistance || distance >= bestDistance) continue;

            bestDistance = distance;
            hit = new TinIndexedEdgeHit(indexedEdge.Edge, indexedEdge.TriangleIndex, distance);
        }

        // bestDistance stays at MaxValue only when no candidate passed, so a hit at distance zero
        // still returns true.
        return bestDistance < double.MaxValue;
    }

    /// <summary>
    /// Finds the nearest indexed vertex within the fixed snap distance of the point.
    /// </summary>
    public bool TryFindNearestVertex(ScPoint point, double fixedSnapDistance, out TinPoint vertex)
    {
        vertex = default;
        var bestDistance = double.MaxValue;
        var queryBounds = TinBounds.FromPoint(point).Expand(fixedSnapDistance);
        foreach (var vertexIndex in QueryEntries(_vertexGrid, _vertexVisited, queryBounds))
        {
            var indexedVertex = _vertices[vertexIndex];
            var candidate = indexedVertex.Vertex;
            var distance = DistanceToVertex(candidate, point);
            // Points more than fixedSnapDistance away are skipped even though the query box
            // admitted them.
            if (distance > fixedSnapDistance || distance >= bestDistance) continue;
            bestDistance = distance;
            vertex = candidate;
        }

        return bestDistance < double.MaxValue;
    }

    /// <summary>
    /// Bounded, stable triangle lookup. The first containing triangle wins.
    /// </summary>
    public int FindTriangleIndex(ScPoint point)
    {
        TinPerformanceDiagnostics.GetTimestamp();
        // The box is padded by Epsilon so a point exactly on a cell border also scans the
        // neighbouring cell.
        var candidateBounds = TinBounds.FromPoint(point).Expand(Epsilon);
        foreach (var triangleIndex in QueryEntries(_triangleGrid, _triangleVisited, candidateBounds))
        {
            var indexedTriangle = _triangles[triangleIndex];
            // The negative tolerance is passed through to ContainsXY; with overlapping triangles
            // the first one in grid scan order wins.
            if (indexedTriangle.Triangle.ContainsXY(
                point.PreciseX,
                point.PreciseY,
                -1e-8))
            {
                return indexedTriangle.TriangleIndex;
            }
        }

        // -1 means no containing triangle, including points outside the surface.
        return -1;
    }

    /// <summary>
    /// Bounded, stable triangle lookup returning the indexed triangle.
    /// </summary>
    public bool TryFindTriangle(ScPoint point, out int triangleIndex, out TinTriangle? triangle)
    {
        triangleIndex = FindTriangleIndex(point);
        // The range check also rejects the -1 not-found result.
        if (triangleIndex >= 0 && triangleIndex < _triangles.Count)
        {
            triangle = _triangles[triangleIndex].Triangle;
            return true;
        }

        triangle = null;
        return false;
    }

    /// <summary>
    /// Returns indexed triangle ids sharing an edge. The arrays are precomputed at index
    /// construction.
    /// </summary>
    public int[] GetEdgeTriangles(TinEdge edge) =>
        _edgeTriangleIndex.TryGetValue(edge.ToKey(6), out var indices)
            ? indices
            : Array.Empty<int>();

    /// <summary>
    /// Returns indexed triangles incident to a precise vertex.
    /// </summary>
    public int[] GetVertexTriangles(TinPoint point) =>
        _pointTriangleIndex.TryGetValue(PointKey(point), out var indices)
            ? indices
            : Array.Empty<int>();

    /// <summary>
    /// Returns true when an edge has already been indexed.
    /// </summary>
    public bool ContainsEdge(TinEdge edge) => _edgeTriangleIndex.ContainsKey(edge.ToKey(6));

    /// <summary>
    /// Returns triangles with a geometric intersection against the supplied edge.
    /// </summary>
    public List<int> FindTrianglesCrossing(TinEdge edge)
    {
        // A crossing segment may span many cells; the visited stamp reports each triangle once,
        // and the sort then gives ascending index order whatever the cell order.
        var queryBounds = TinBounds.FromEdge(edge).Expand(Epsilon);
        var result = new List<int>();
        foreach (var triangleIndex in QueryEntries(_triangleGrid, _triangleVisited, queryBounds))
        {
            var triangle = _triangles[triangleIndex];
            if (!DoesTriangleIntersectEdge(edge, triangle.Triangle)) continue;
            result.Add(triangle.TriangleIndex);
        }

        result.Sort();
        return result;
    }

    /// <summary>
    /// Enumerates vertices whose bounds overlap the search box around the point.
    /// </summary>
    public IEnumerable<TinIndexedVertex> EnumerateVerticesNear(ScPoint point, double searchDistance)
    {
        // Results are unfiltered grid candidates and may lie beyond searchDistance; callers must
        // test distance themselves.
        var queryBounds = TinBounds.FromPoint(point).Expand(searchDistance);
        foreach (var vertexIndex in QueryEntries(_vertexGrid, _vertexVisited, queryBounds))
        {
            yield return _vertices[vertexIndex];
        }
    }

    /// <summary>
    /// Enumerates edges whose bounds overlap the search box around the point.
    /// </summary>
    public IEnumerable<TinIndexedEdge> EnumerateEdgesNear(ScPoint point, double searchDistance)
    {
        var queryBounds = TinBounds.FromPoint(point).Expand(searchDistance);
        foreach (var edgeIndex in QueryEntries(_edgeGrid, _edgeVisited, queryBounds))
        {
            var edge = _edges[edgeIndex];
            yield return edge;
        }
    }

    /// <summary>
    /// Reinitialize neighbor references in the provided triangle list using the
    /// current shared-edge topology.
    /// </summary>
    public void LinkAdjacentTriangles(IReadOnlyList<TinTriangle> triangles)
    {
        // All neighbour links are cleared first, so triangles with no shared edge in the index end
        // up with null links.
        for (var i = 0; i < triangles.Count; i++)
        {
            var triangle = triangles[i];
            triangle.AdjacentAB = null;
            triangle.AdjacentBC = null;
            triangle.AdjacentCA = null;
        }

        foreach (var edgeEntry in _edgeTriangleIndex)
        {
            var indices = edgeEntry.Value;
            // Boundary edges have one triangle and get no neighbour; only the first two triangles
            // on an edge are linked.
            if (indices.Length < 2) continue;
            var firstIndex = indices[0];
            var secondIndex = indices[1];
            // Indexes refer to the surface used at build time; ones outside the supplied list are
            // skipped rather than throwing.
            if (firstIndex < 0 || secondIndex < 0) continue;
            if (firstIndex >= triangles.Count || secondIndex >= triangles.Count) continue;

            // The shared edge is found again geometrically because the key string alone does not
            // say which side of each triangle it is.
            var edge = BuildTriangleEdgeBetween(triangles[firstIndex], triangles[secondIndex]);
            SetNeighborForTriangle(triangles[firstIndex], edge, secondIndex);
            SetNeighborForTriangle(triangles[secondIndex], edge, firstIndex);
        }
    }
}
