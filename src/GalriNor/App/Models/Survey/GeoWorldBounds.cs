namespace App.LotAdjustment;

/// <summary>
/// World extent of a georeferenced raster, in the raster's own coordinates (degrees for a
/// geographic raster, map units otherwise).
/// </summary>
public readonly record struct GeoWorldBounds(double MinX, double MinY, double MaxX, double MaxY)
{
    public double Width => MaxX - MinX;

    public double Height => MaxY - MinY;
}
