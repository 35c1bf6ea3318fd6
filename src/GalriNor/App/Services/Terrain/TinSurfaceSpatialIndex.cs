using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Services.Terrain;

/// <summary>
/// Versioned acceleration cache for one ScTinSurface. The index records the surface
/// id, update time and element counts it was built from, and keeps uniform grids of
/// the surface's edges, triangles and vertices.
/// </summary>
public sealed partial class TinSurfaceSpatialIndex
{
    /// <summary>
    /// Tolerance shared by grid padding, bounds padding, and the minimum extent and cell size, so a
    /// zero-area surface still yields a positive cell size.
    /// </summary>
    private const double Epsilon = 1e-6;

    /// <summary>
    /// Each grid maps a cell coordinate to the indexes of every item whose bounds overlap that
    /// cell, so one item can appear in several cells.
    /// </summary>
    private readonly Dictionary<(int X, int Y), List<int>> _edgeGrid = new();
    private readonly Dictionary<(int X, int Y), List<int>> _triangleGrid = new();
    private readonly Dictionary<(int X, int Y), List<int>> _vertexGrid = new();
    /// <summary>
    /// Keyed by TinEdge.ToKey(6) and PointKey, both rounded to six decimals, so lookups must build
    /// keys the same way to hit.
    /// </summary>
    private readonly Dictionary<string, int[]> _edgeTriangleIndex;
    private readonly Dictionary<string, int[]> _pointTriangleIndex;
    private readonly List<TinIndexedEdge> _edges;
    private readonly List<TinIndexedTriangle> _triangles;
    private readonly List<TinIndexedVertex> _vertices;

    // Queries allocate no visited HashSet. Each candidate list stores integer
    // indexes, while this timestamp identifies candidates already emitted by a
    // query that overlaps several grid cells. int.MaxValue wrapping
    // is handled by clearing timestamps on overflow.
    private int[] _edgeVisited = Array.Empty<int>();
    private int[] _triangleVisited = Array.Empty<int>();
    private int[] _vertexVisited = Array.Empty<int>();
    private int _visitToken;

    private readonly Guid _surfaceId;
    private readonly DateTimeOffset _surfaceUpdatedAt;
    private readonly int _triangleCount;
    private readonly int _vertexCount;
    private readonly TinBounds _bounds;
    private readonly double _cellSize;

    /// <summary>
    /// Grids are filled here from the finished lists; list positions become the ids stored in the
    /// grids and stamped in the visited arrays.
    /// </summary>
    private TinSurfaceSpatialIndex(
        TinSurface surface,
        TinBounds bounds,
        double cellSize,
        List<TinIndexedEdge> edges,
        List<TinIndexedTriangle> triangles,
        List<TinIndexedVertex> vertices,
        Dictionary<string, int[]> edgeTriangleIndex,
        Dictionary<string, int[]> pointTriangleIndex)
    {
        _surfaceId = surface.Id;
        _surfaceUpdatedAt = surface.UpdatedAt;
        _triangleCount = surface.Triangles.Count;
        _vertexCount = surface.Vertices.Count;
        _bounds = bounds;
        _cellSize = cellSize;
        _edges = edges;
        _triangles = triangles;
        _vertices = vertices;
        _edgeTriangleIndex = edgeTriangleIndex;
        _pointTriangleIndex = pointTriangleIndex;

        // Visited arrays are sized to the item lists, so QueryEntries can index them directly by
        // grid entry.
        _edgeVisited = new int[edges.Count];
        _triangleVisited = new int[triangles.Count];
        _vertexVisited = new int[vertices.Count];

        // Add reads Bounds and CellSize, which are set above, so these loops must stay after the
        // field assignments.
        for (var i = 0; i < edges.Count; i++) Add(_edgeGrid, i, edges[i].Bounds);
        for (var i = 0; i < triangles.Count; i++) Add(_triangleGrid, i, triangles[i].Bounds);
        for (var i = 0; i < vertices.Count; i++) Add(_vertexGrid, i, vertices[i].Bounds);
    }
}
