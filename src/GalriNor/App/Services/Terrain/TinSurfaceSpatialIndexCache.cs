/*
 * Keeps one built spatial index per owning entity in a process-wide static dictionary, so every
 * caller shares the same entries. A lookup reuses the stored index only while its recorded stamps
 * still match the surface; otherwise it builds a new index and overwrites the entry. Rebuild
 * forces a fresh build, and Invalidate drops an entry so the next lookup builds one. The record
 * structs pair TIN edges, triangles and vertices with their indices and axis-aligned bounds.
 */
using System;
using System.Collections.Generic;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Services.Terrain;

/// <summary>
/// read-only spatial index cache です。TinSurface の参照と件数だけでは
/// in-place mutation を検出できないため、UpdatedAt も照合条件に含めます。
/// ScTinSurface.SurfaceId ではなく所有 entity の Id をキーにします。
/// </summary>
public static class TinSurfaceSpatialIndexCache
{
    private static readonly Dictionary<Guid, CachedIndex> Cache = [];

    public static TinSurfaceSpatialIndex GetSpatialIndex(ScTinSurface surface)
    {
        var source = surface.Surface;
        // Every stamp must match; any difference falls through to a rebuild. For example, a
        // surface replaced under the same entity has a new Id, and an in-place edit changes
        // UpdatedAt even when both counts stay the same.
        if (Cache.TryGetValue(surface.Id, out var cached) &&
            cached.SurfaceId == source.Id &&
            cached.UpdatedAt == source.UpdatedAt &&
            cached.TriangleCount == source.Triangles.Count &&
            cached.VertexCount == source.Vertices.Count)
        {
            return cached.Index;
        }

        var index = TinSurfaceSpatialIndex.Create(surface);
        // Assigning by key replaces any stale entry, so there is at most one entry per entity.
        Cache[surface.Id] = new CachedIndex(
            surface.Id,
            source.Id,
            source.UpdatedAt,
            source.Triangles.Count,
            source.Vertices.Count,
            index);
        return index;
    }

    public static TinSurfaceSpatialIndex Rebuild(ScTinSurface surface)
    {
        // Removing first forces a miss below, so the index is rebuilt even when every stamp still
        // matches.
        Cache.Remove(surface.Id);
        return GetSpatialIndex(surface);
    }

    public static void Invalidate(ScTinSurface surface) => Cache.Remove(surface.Id);

    public static void Invalidate(Guid entityId) => Cache.Remove(entityId);

    private sealed record CachedIndex(
        Guid EntityId,
        Guid SurfaceId,
        DateTimeOffset UpdatedAt,
        int TriangleCount,
        int VertexCount,
        TinSurfaceSpatialIndex Index);
}

/// <summary>SC TinEdge と、対応する三角形添字。</summary>
public readonly record struct TinIndexedEdge(TinEdge Edge, int TriangleIndex, bool IsVisible, TinBounds Bounds);

/// <summary>SC TinTriangle と、元 TinSurface における添字。</summary>
public readonly record struct TinIndexedTriangle(int TriangleIndex, TinTriangle Triangle, TinBounds Bounds);

/// <summary>SC TinPoint と、その点番号。</summary>
public readonly record struct TinIndexedVertex(int VertexIndex, TinPoint Vertex, TinBounds Bounds);

/// <summary>TIN 辺への近傍検索結果。</summary>
public readonly record struct TinIndexedEdgeHit(TinEdge Edge, int TriangleIndex, double Distance);

/// <summary>SC TIN edge / triangle / vertex の軸平行境界箱。</summary>
public readonly record struct TinBounds(
    double MinX,
    double MinY,
    double MaxX,
    double MaxY)
{
    public double Width => MaxX - MinX;
    public double Height => MaxY - MinY;

    /// <summary>
    /// A point box has zero Width and Height.
    /// </summary>
    public static TinBounds FromPoint(TinPoint point) => new(point.X, point.Y, point.X, point.Y);

    public static TinBounds FromPoint(ScPoint point) => new(point.PreciseX, point.PreciseY, point.PreciseX, point.PreciseY);

    /// <summary>
    /// Taking the min and max per axis makes edge direction irrelevant: Start (5,1) and End (2,4)
    /// give (2,1,5,4).
    /// </summary>
    public static TinBounds FromEdge(TinEdge edge) => new(
        System.Math.Min(edge.Start.X, edge.End.X),
        System.Math.Min(edge.Start.Y, edge.End.Y),
        System.Math.Max(edge.Start.X, edge.End.X),
        System.Math.Max(edge.Start.Y, edge.End.Y));

    public static TinBounds FromTriangle(TinTriangle triangle) => new(
        System.Math.Min(triangle.VertexA.X, System.Math.Min(triangle.VertexB.X, triangle.VertexC.X)),
        System.Math.Min(triangle.VertexA.Y, System.Math.Min(triangle.VertexB.Y, triangle.VertexC.Y)),
        System.Math.Max(triangle.VertexA.X, System.Math.Max(triangle.VertexB.X, triangle.VertexC.X)),
        System.Math.Max(triangle.VertexA.Y, System.Math.Max(triangle.VertexB.Y, triangle.VertexC.Y)));

    /// <summary>
    /// Each side moves out by distance, so Width grows by twice distance.
    /// </summary>
    public TinBounds Expand(double distance) => new(MinX - distance, MinY - distance, MaxX + distance, MaxY + distance);

    /// <summary>
    /// Gives the smallest box covering both boxes: (0,0,1,1) with (2,-1,3,0) gives (0,-1,3,1).
    /// </summary>
    public TinBounds Union(TinBounds other) => new(
        System.Math.Min(MinX, other.MinX),
        System.Math.Min(MinY, other.MinY),
        System.Math.Max(MaxX, other.MaxX),
        System.Math.Max(MaxY, other.MaxY));
}
