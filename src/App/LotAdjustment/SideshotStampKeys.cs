namespace App.LotAdjustment;

/// <summary>
/// Keys of the sideshot encoder's toolkit stamp and of the settings it reads, plus the colours
/// and linetype of the sideshot entities.
/// </summary>
public static class SideshotStampKeys
{
    // Stamp header.
    public const string Source = "Source";
    public const string ToolkitKey = "ToolkitKey";
    public const string RootName = "RootName";
    public const string SchemaVersion = "SchemaVersion";
    public const string ProducedBy = "ProducedBy";
    public const string StampKind = "StampKind";
    public const string MarkItem = "MarkItem";
    public const string SourceCommand = "SourceCommand";
    public const string LastUpdatedUtc = "LastUpdatedUtc";
    public const string LuDateFieldKey = "LuDateFieldKey";
    public const string WmDateFieldKey = "WmDateFieldKey";

    // Run values.
    public const string StationNorthing = "StationNorthing";
    public const string StationEasting = "StationEasting";
    public const string RowCount = "RowCount";
    public const string DrawnLineCount = "DrawnLineCount";
    public const string SkippedRowCount = "SkippedRowCount";
    public const string LayerName = "LayerName";
    public const string CoordinateOrder = "CoordinateOrder";
    public const string AngleFormat = "AngleFormat";
    public const string DistanceUnit = "DistanceUnit";

    // Per-row suffixes, written after "Row{n}".
    public const string Azimuth = "Azimuth";
    public const string Distance = "Distance";
    public const string Description = "Description";
    public const string TargetNorthing = "TargetNorthing";
    public const string TargetEasting = "TargetEasting";

    // Settings read from the point-size section.
    public const string PointSize = "PointSize";
    public const string TextHeight = "TextHeight";
    public const string DrawingScale = "DrawingScale";

    // Entity styles. SideshotTextColor is the linetype every sideshot entity takes.
    public const string SideshotLayerColor = "Yellow";
    public const string SideshotLineColor = "ByLayer";
    public const string SideshotCircleColor = "ByLayer";
    public const string DistanceTextColor = "ByLayer";
    public const string SideshotTextColor = "Continuous";
}

/// <summary>
/// Fixed values of the sideshot stamp; RootValue is also the stamp's section name and the first
/// XData item of every sideshot entity.
/// </summary>
public static class SideshotQbitFieldKey
{
    public const string RootValue = "Sideshot";
    public const string StampKindValue = "SideshotEncoder";
    public const string SourceCommandValue = "SIDESHOTENCODER";
    public const string LuDateFieldKeyValue = "LastUpdatedUtc";
    public const string WmDateFieldKeyValue = "LastUpdatedUtc";
    public const string CoordinateOrderValue = "NE";
    public const string AngleFormatValue = "DMS";
    public const string DistanceUnitValue = "m";
}

/// <summary>
/// Schema identity written into every toolkit stamp.
/// </summary>
public static class ToolkitStampSchemaVersion
{
    public const string RootName = "Toolkit";
    public const string Version = "1";
    public const string ProducedBy = "GalriNor";
}

/// <summary>
/// Sidecar sections the toolkit commands read their settings from.
/// </summary>
public static class ToolkitStampKeysX
{
    public const string PointSize = "PointSize";
}

/// <summary>
/// Formats shared by the toolkit stamps.
/// </summary>
public static class AppToolkitPolicy
{
    public const string TimestampLocalLowerFormat = "yyyy-MM-dd'T'HH:mm:ss.fffzzz";
}
