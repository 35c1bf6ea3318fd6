/*
 * Holds an axis-aligned box over X, Y and Z, deriving each axis's midpoint and extent from its
 * stored minimum and maximum.
 */
namespace GalriNor.App.Models.Survey;

public sealed record ViewTin3dBounds(
    double MinX,
    double MaxX,
    double MinY,
    double MaxY,
    double MinZ,
    double MaxZ)
{
    public double CenterX => (MinX + MaxX) / 2d;
    public double CenterY => (MinY + MaxY) / 2d;
    public double CenterZ => (MinZ + MaxZ) / 2d;
    /// <summary>
    /// No ordering is enforced, so the extent is negative when MinX exceeds MaxX.
    /// </summary>
    public double Width => MaxX - MinX;
    public double Height => MaxY - MinY;
    public double Depth => MaxZ - MinZ;
}
