namespace GalriNor.App.Services.Terrain;

/// <summary>
/// Default layers of the contour lines; their labels go to the same names with "-Label" added.
/// </summary>
public static class CadLayerDefaults
{
    public const string SurfaceMinorLayerName = "Contour-Minor";

    public const string SurfaceMajorLayerName = "Contour-Major";
}
