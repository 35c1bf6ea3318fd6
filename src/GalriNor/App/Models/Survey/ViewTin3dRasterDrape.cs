/*
 * Carries a raster's source path and kind, an origin, two X/Y vector pairs and a world-mapping
 * flag; both strings default to empty, the numbers to zero.
 */
namespace GalriNor.App.Models.Survey;

public sealed record ViewTin3dRasterDrape
{
    public string SourceFilePath { get; init; } = string.Empty;
    public string SourceKind { get; init; } = string.Empty;
    public double OriginX { get; init; }
    public double OriginY { get; init; }
    public double WidthX { get; init; }
    public double WidthY { get; init; }
    public double HeightX { get; init; }
    public double HeightY { get; init; }
    /// <summary>
    /// Defaults to false when not set in the initializer.
    /// </summary>
    public bool HasWorldMapping { get; init; }
}
