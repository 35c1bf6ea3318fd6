/*
 * Immutable records describing a 3D TIN view: a render mesh of triangles, points and polylines, a
 * scene that pairs it with the surface, label and counts, and a build result holding a success
 * flag, an optional scene and messages.
 */
using GalriNor.App.Services.Terrain;

namespace GalriNor.App.Models.Survey;

public sealed record ViewTin3dRenderMesh
{
    public IReadOnlyList<ViewTin3dTriangleMeshItem> Triangles { get; init; } = Array.Empty<ViewTin3dTriangleMeshItem>();

    public IReadOnlyList<TinPoint> Points { get; init; } = Array.Empty<TinPoint>();

    public IReadOnlyList<ViewTin3dPolylineMeshItem> Breaklines { get; init; } = Array.Empty<ViewTin3dPolylineMeshItem>();

    public IReadOnlyList<ViewTin3dPolylineMeshItem> Boundaries { get; init; } = Array.Empty<ViewTin3dPolylineMeshItem>();

    public IReadOnlyList<ViewTin3dPolylineMeshItem> Contours { get; init; } = Array.Empty<ViewTin3dPolylineMeshItem>();

    public ViewTin3dBounds Bounds { get; init; } = new(0, 1, 0, 1, 0, 1);
}

public sealed record ViewTin3dScene
{
    public TinSurface Surface { get; init; } = new();

    public ViewTin3dRenderMesh RenderMesh { get; init; } = new();

    public string SurfaceLabel { get; init; } = string.Empty;

    public ViewTin3dRasterDrape? RasterDrape { get; init; }

    public double Exaggeration { get; init; } = 1d;

    /// <summary>
    /// The counts are set separately from RenderMesh, so they match its lists only if whoever
    /// creates the scene fills both consistently.
    /// </summary>
    public int PointCount { get; init; }

    public int TriangleCount { get; init; }

    public int BreaklineCount { get; init; }

    public int BoundaryCount { get; init; }

    public int ContourCount { get; init; }

    /// <summary>
    /// Recomputed on each read; e.g. label "Ground" with 10 points, 12 triangles and the rest zero
    /// gives "Ground: 10 points, 12 triangles, 0 breaklines, 0 boundaries, 0 contours."
    /// </summary>
    public string StatusText => $"{SurfaceLabel}: {PointCount} points, {TriangleCount} triangles, {BreaklineCount} breaklines, {BoundaryCount} boundaries, {ContourCount} contours.";
}

public sealed record ViewTin3dBuildResult(
    bool Success,
    ViewTin3dScene? Scene,
    IReadOnlyList<string> Messages);
