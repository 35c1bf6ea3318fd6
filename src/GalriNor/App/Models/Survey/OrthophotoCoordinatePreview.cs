namespace GalriNor.App.Models.Survey;

/// <summary>
/// Координаты GPS-фотоаппарата, переведенные в систему выбранного источника ортофотоплана.
/// </summary>
public sealed class OrthophotoCoordinatePreview
{
    /// <summary>
    /// Признак того, что координаты получены и переведены.
    /// </summary>
    public bool HasCoordinates { get; set; }

    /// <summary>
    /// Входная широта из EXIF-метаданных камеры.
    /// </summary>
    public double? SourceLatitude { get; set; }

    /// <summary>
    /// Входная долгота из EXIF-метаданных камеры.
    /// </summary>
    public double? SourceLongitude { get; set; }

    /// <summary>
    /// Широта точки в системе PRS.
    /// </summary>
    public double? PrsLatitude { get; set; }

    /// <summary>
    /// Долгота точки в системе PRS.
    /// </summary>
    public double? PrsLongitude { get; set; }

    /// <summary>
    /// Координата Север (Y) после Гаусса.
    /// </summary>
    public double? GridNorthing { get; set; }

    /// <summary>
    /// Координата Восток (X) после Гаусса.
    /// </summary>
    public double? GridEasting { get; set; }

    /// <summary>
    /// Сообщение валидации перевода для пользователя.
    /// </summary>
    public string Message { get; set; } = string.Empty;
}
