/*
 * Finds the surface height at an XY position by scanning the triangles in order and returning the
 * first containing triangle's interpolated Z; when none matches, it returns false with NaN.
 */
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Services.Terrain;

public sealed class ElevationTrackingService
{
    public bool TryGetElevation(
        TinSurface surface,
        double x,
        double y,
        out double elevation)
    {
        const double epsilon = -1e-8;
        foreach (var triangle in surface.Triangles)
        {
            if (!triangle.ContainsXY(x, y, epsilon))
            {
                continue;
            }

            if (triangle.InterpolateZ(x, y, out elevation))
            {
                return true;
            }
        }

        elevation = double.NaN;
        return false;
    }

    /// <summary>
    /// Only X and Y of the point are used; its Z is ignored.
    /// </summary>
    public bool TryGetElevation(ScTinSurface surface, ScPoint point, out double elevation)
    {
        return TryGetElevation(surface.Surface, point.X, point.Y, out elevation);
    }
}
