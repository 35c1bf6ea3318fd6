/*
 * Immutable records holding a generated TIN surface with its counts, and the point and breakline
 * inputs.
 */
namespace GalriNor.App.Services.Terrain;

public sealed record TinMeshGenerationResult(TinSurface Surface, int PointCount, int BreaklineCount, int SkippedEntityCount);

public sealed record TinMeshInputs(List<TinPoint> Points, List<TinBreakline> Breaklines, int SkippedEntityCount);
