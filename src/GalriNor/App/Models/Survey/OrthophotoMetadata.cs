using App.LotAdjustment;

namespace GalriNor.App.Models.Survey;

/// <summary>
/// Метаданные ортофотоплана для геопривязки.
/// </summary>
public sealed class OrthophotoMetadata
{
    /// <summary>
    /// An empty string, not null, when no source is set.
    /// </summary>
    public string SourcePath { get; set; } = string.Empty;

    /// <summary>
    /// Null when no latitude was found. HasGeoLocation depends on this being filled.
    /// </summary>
    public double? Latitude { get; set; }

    public double? Longitude { get; set; }

    /// <summary>
    /// Stored as text in whatever form the source gives. It is empty when absent.
    /// </summary>
    public string CaptureDate { get; set; } = string.Empty;

    /// <summary>
    /// Размер пикселя в метрах из GeoTiff.
    /// </summary>
    public double? PixelSizeMeters { get; set; }

    /// <summary>
    /// Zero until set from the image. No positive-size rule is enforced on this or HeightPixels.
    /// </summary>
    public int WidthPixels { get; set; }

    public int HeightPixels { get; set; }

    /// <summary>
    /// True only when both coordinates are present. A latitude without a longitude, or the other
    /// way round, counts as no location.
    /// </summary>
    public bool HasGeoLocation => Latitude.HasValue && Longitude.HasValue;

    /// <summary>
    /// Признак наличия угловых координат в модели координат (долгота/широта).
    /// </summary>
    public bool IsGeographic { get; set; }

    /// <summary>
    /// Размер пикселя по оси X в градусах.
    /// </summary>
    public double? PixelScaleXDegrees { get; set; }

    /// <summary>
    /// Размер пикселя по оси Y в градусах.
    /// </summary>
    public double? PixelScaleYDegrees { get; set; }

    /// <summary>
    /// Система координат GeoTiff (например, EPSG:32641 или LOCALCS).
    /// </summary>
    public string CoordinateSystem { get; set; } = string.Empty;

    /// <summary>
    /// Название проекции из метаданных.
    /// </summary>
    public string ProjectionName { get; set; } = string.Empty;

    /// <summary>
    /// Код EPSG (если найден в метаданных).
    /// </summary>
    public int? EpsgCode { get; set; }

    /// <summary>
    /// Данные системы координат из GeoTiff, используемые для перевода координат в PRS.
    /// </summary>
    public GeoTiffCrs? GeoTiffCoordinateSystem { get; set; }

    /// <summary>
    /// Рассчитанные координаты углов растра в системе источника.
    /// </summary>
    public GeoWorldBounds? WorldBounds { get; set; }

    /// <summary>
    /// Сообщение валидации распознавания системы координат источника.
    /// </summary>
    public string ValidationMessage { get; set; } = string.Empty;

    /// <summary>
    /// The raster's world extent: the bounds read from the file when present, otherwise the extent
    /// spanned from the anchor (Longitude, Latitude at the top-left pixel) by the pixel scale in
    /// degrees. False when neither is known.
    /// </summary>
    public bool CalculateSourceBounds(int imageWidth, int imageHeight, out GeoWorldBounds bounds)
    {
        if (WorldBounds is { } worldBounds)
        {
            bounds = worldBounds;
            return true;
        }

        if (HasGeoLocation && PixelScaleXDegrees is > 0 && PixelScaleYDegrees is > 0 && imageWidth > 0 && imageHeight > 0)
        {
            var minX = Longitude!.Value;
            var maxY = Latitude!.Value;
            bounds = new GeoWorldBounds(minX, maxY - imageHeight * PixelScaleYDegrees.Value, minX + imageWidth * PixelScaleXDegrees.Value, maxY);
            return true;
        }

        bounds = default;
        return false;
    }
}
