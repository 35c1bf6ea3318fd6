namespace GalriNor.App.Models.Survey;

/// <summary>
/// Параметры вставки ортофотоплана на чертеж.
/// </summary>
public sealed class OrthophotoInsertionParameters
{
    /// <summary>
    /// Система координат вставки ортофотоплана.
    /// </summary>
    public OrthophotoDatumOption Datum { get; set; }
        = new("sk42-3deg", "СК 1942 года, 3-я зона (ц.м. 33°)", 121);

    /// <summary>
    /// Rotation in degrees. It starts at zero, so there is no rotation unless it is set.
    /// </summary>
    public double NorthRotationDegrees { get; set; }

    /// <summary>
    /// Прозрачность в процентах.
    /// </summary>
    public double TransparencyPercent { get; set; }

    /// <summary>
    /// Both offsets start at zero, so by default the image stays where placement puts it.
    /// </summary>
    public double OffsetX { get; set; }

    public double OffsetY { get; set; }

    /// <summary>
    /// Defaults to the orthophoto layer name taken from DefaultMapLayerResolver.
    /// </summary>
    public string TargetLayer { get; set; } = DefaultMapLayerResolver.OrthophotoLayerName;

    public bool AutoZoom { get; set; } = true;

    /// <summary>
    /// On by default. The override coordinates below are for metadata that carries no real
    /// georeference.
    /// </summary>
    public bool UseMetadata { get; set; } = true;

    /// <summary>
    /// Необязательная широта в WGS84, когда в метаданных ортофотоплана нет реальной геопривязки.
    /// </summary>
    public double? OverrideLatitude { get; set; }

    /// <summary>
    /// Необязательная долгота в WGS84, когда в метаданных ортофотоплана нет реальной геопривязки.
    /// </summary>
    public double? OverrideLongitude { get; set; }
}
