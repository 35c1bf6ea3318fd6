namespace App.LotAdjustment;

/// <summary>
/// Georeferencing read from a GeoTIFF's tags: pixel scale, tie points or a model transformation,
/// the raw GeoKeys and the coordinate system values mapped from them.
/// </summary>
public sealed class GeoTiffCrs
{
    public double PixelScaleX { get; set; }
    public double PixelScaleY { get; set; }
    public double PixelScaleZ { get; set; }

    public List<GeoTiffTiePoint> Tiepoints { get; } = [];

    /// <summary>
    /// The 4×4 ModelTransformation matrix in row order, or null when the file has none.
    /// </summary>
    public double[]? TransformationMatrix { get; set; }

    public Dictionary<ushort, GeoKey> GeoKeys { get; } = [];

    /// <summary>
    /// Curved is projected, Straight geographic, Closed geocentric.
    /// </summary>
    public GeoTiffModelType SystemType { get; set; } = GeoTiffModelType.Unknown;

    public string Citation { get; set; } = string.Empty;
    public int? EpsgCode { get; set; }
    public string ProjectionName { get; set; } = string.Empty;
    public string DatumName { get; set; } = string.Empty;
    public GeoTiffLinearUnit? LinearUnits { get; set; }

    /// <summary>
    /// Metres per linear unit of a projected raster; 1 when the file does not say.
    /// </summary>
    public double LinearUnitSize { get; set; } = 1d;

    public GeoTiffAngularUnit? AngularUnits { get; set; }
    public Dictionary<string, double> ProjectionParameters { get; } = new(StringComparer.OrdinalIgnoreCase);

    public bool IsValid { get; set; }
    public List<string> ValidationMessages { get; } = [];

    /// <summary>
    /// Maps a pixel position to world coordinates, through the model transformation when there is
    /// one, otherwise through the first tie point and the pixel scale (rows grow downwards, world
    /// Y upwards). False when neither is available.
    /// </summary>
    public bool TransformPixelToWorld(double pixelX, double pixelY, out double worldX, out double worldY)
    {
        if (TransformationMatrix is { Length: >= 8 } matrix)
        {
            worldX = matrix[0] * pixelX + matrix[1] * pixelY + matrix[3];
            worldY = matrix[4] * pixelX + matrix[5] * pixelY + matrix[7];
            return true;
        }

        if (Tiepoints.Count > 0 && PixelScaleX != 0 && PixelScaleY != 0)
        {
            GeoTiffTiePoint tiePoint = Tiepoints[0];
            worldX = tiePoint.WorldX + (pixelX - tiePoint.PixelX) * PixelScaleX;
            worldY = tiePoint.WorldY - (pixelY - tiePoint.PixelY) * PixelScaleY;
            return true;
        }

        worldX = 0d;
        worldY = 0d;
        return false;
    }

    /// <summary>
    /// The world extent of an image of the given size: the smallest box around its four corners.
    /// </summary>
    public bool CalculateSourceBounds(int imageWidth, int imageHeight, out GeoWorldBounds bounds)
    {
        bounds = default;
        if (imageWidth <= 0 || imageHeight <= 0
            || !TransformPixelToWorld(0, 0, out double x1, out double y1)
            || !TransformPixelToWorld(imageWidth, 0, out double x2, out double y2)
            || !TransformPixelToWorld(0, imageHeight, out double x3, out double y3)
            || !TransformPixelToWorld(imageWidth, imageHeight, out double x4, out double y4))
        {
            return false;
        }

        bounds = new GeoWorldBounds(
            Math.Min(Math.Min(x1, x2), Math.Min(x3, x4)),
            Math.Min(Math.Min(y1, y2), Math.Min(y3, y4)),
            Math.Max(Math.Max(x1, x2), Math.Max(x3, x4)),
            Math.Max(Math.Max(y1, y2), Math.Max(y3, y4)));
        return true;
    }

    public bool TryResolveBounds(int imageWidth, int imageHeight, out GeoWorldBounds bounds)
        => CalculateSourceBounds(imageWidth, imageHeight, out bounds);

    /// <summary>
    /// Whether the raster can be placed in the target grid, and how: a projected raster whose
    /// projection is the target (or no target given) is placed directly, another projected
    /// raster goes through the geodetic-to-grid path, and a geographic raster is converted
    /// corner by corner from WGS84 (Imperial).
    /// </summary>
    public GeoTiffCompatibility CheckCompatibility(string targetDestination)
    {
        if (!IsValid)
        {
            return new GeoTiffCompatibility(false, false, GeoTiffTransformationKind.Metric, string.Join(" · ", ValidationMessages));
        }

        switch (SystemType)
        {
            case GeoTiffModelType.Straight:
                return new GeoTiffCompatibility(true, true, GeoTiffTransformationKind.Imperial, string.Empty);
            case GeoTiffModelType.Curved:
                bool sameProjection = string.IsNullOrWhiteSpace(targetDestination)
                    || (!string.IsNullOrWhiteSpace(ProjectionName)
                        && ProjectionName.Contains(targetDestination.Trim(), StringComparison.OrdinalIgnoreCase));
                return sameProjection
                    ? new GeoTiffCompatibility(true, false, GeoTiffTransformationKind.Metric, string.Empty)
                    : new GeoTiffCompatibility(true, true, GeoTiffTransformationKind.Survey, string.Empty);
            default:
                return new GeoTiffCompatibility(false, false, GeoTiffTransformationKind.Metric, SystemType.ToString());
        }
    }
}

/// <summary>
/// Result of GeoTiffCrs.CheckCompatibility.
/// </summary>
public sealed record GeoTiffCompatibility(bool IsCompatible, bool RequiresTransformation, GeoTiffTransformationKind TransformationType, string Message);

/// <summary>
/// One ModelTiepoint: a raster position and the world position it sits on.
/// </summary>
public sealed class GeoTiffTiePoint
{
    public double PixelX { get; set; }
    public double PixelY { get; set; }
    public double PixelZ { get; set; }
    public double WorldX { get; set; }
    public double WorldY { get; set; }
    public double WorldZ { get; set; }
}

/// <summary>
/// One entry of the GeoKey directory. Value holds the inline number, or the text or number
/// read from the tag named by TiffTagLocation.
/// </summary>
public sealed class GeoKey
{
    public ushort KeyId { get; set; }
    public ushort TiffTagLocation { get; set; }
    public ushort Count { get; set; }
    public ushort ValueOffset { get; set; }
    public string KeyName { get; set; } = string.Empty;
    public object? Value { get; set; }
}

/// <summary>
/// A point of the drawing plane where an orthophoto is placed.
/// </summary>
public readonly record struct MapPoint(double X, double Y);

/// <summary>
/// An edge vector of a placed orthophoto in the drawing plane.
/// </summary>
public readonly record struct MapVector(double X, double Y)
{
    public double Length => Math.Sqrt(X * X + Y * Y);

    /// <summary>
    /// The vector turned counter-clockwise by the given angle in radians.
    /// </summary>
    public MapVector Rotate(double radians)
    {
        double cos = Math.Cos(radians);
        double sin = Math.Sin(radians);
        return new MapVector(X * cos - Y * sin, X * sin + Y * cos);
    }
}
