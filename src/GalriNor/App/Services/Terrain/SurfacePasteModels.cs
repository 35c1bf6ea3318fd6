/*
 * Immutable records for a surface paste: the new TIN's name, layer and wireframe choice in, then
 * the surface, wireframe entities and triangle counts out.
 */
using GalriNor.App.CAD.Entities;
namespace GalriNor.App.Services.Terrain;
public sealed record SurfacePasteOptions(
    string NewTinName,
    string NewLayerName,
    bool CreateWireframe);

public sealed record SurfacePasteResult(
    TinSurface Surface,
    IReadOnlyList<ScEntity> WireframeEntities,
    int TargetTrianglesKept,
    int TargetTrianglesRemoved,
    int SourceTrianglesKept,
    int GapTriangles);
