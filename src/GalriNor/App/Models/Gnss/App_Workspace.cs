using Localization;
using System.Text.Json.Serialization;

namespace GalriNor.App.Models.Gnss;

/// <summary>
/// Holds the coordinate reference settings of a project; string defaults come from StringTable
/// lookups, which run again on every construction because they are property initializers.
/// </summary>
public sealed class GnssCoordinateMetadata
{
    // Coordinate metadata of the sample projects.
    public const string PrototypeProjectedCrsId = "LOCAL-PROTOTYPE-GRID";
    /// <summary>
    /// These constants are compile-time values, so any assembly that references them embeds the
    /// literal at build time and keeps it until it is rebuilt.
    /// </summary>
    public const string PrototypeDatum = "PRS92";
    public const string PrototypeProjection = "Transverse Mercator";
    public const string PrototypeTransformReady = "Ready";

    public string CrsId { get; set; } = StringTable.ctM();
    public string EpsgCode { get; set; } = StringTable.ctl();
    public string Datum { get; set; } = StringTable.byb();
    public string Projection { get; set; } = StringTable.CMA();
    public string Zone { get; set; } = StringTable.ctJ();
    /// <summary>
    /// Defaults to false and is set independently of TransformStatus; nothing in this class keeps
    /// the two in step.
    /// </summary>
    public bool HasSurveyTransform { get; set; }
    public string TransformStatus { get; set; } = StringTable.DzC();
    public string BasePointStationName { get; set; } = string.Empty;
    /// <summary>
    /// Starts as a new instance, so a freshly constructed object never has a null LocalGrid unless
    /// a caller assigns one.
    /// </summary>
    public GnssLocalGridSettings LocalGrid { get; set; } = new();
    /// <summary>
    /// Stays null until a custom system is chosen; readers must check for null before use.
    /// </summary>
    public CustomCoordinateSystemDefinition? SelectedCustomCoordinateSystem { get; set; }
}

/// <summary>
/// Every insertion switch defaults to true, so a new settings object asks for all four kinds of CAD
/// output.
/// </summary>
public sealed class GnssCadOutputSettings
{
    public bool InsertStationPoints { get; set; } = true;
    public bool InsertStationLabels { get; set; } = true;
    public bool InsertBaselineLines { get; set; } = true;
    public bool InsertCoordinateTable { get; set; } = true;

    public string ControlLayerName { get; set; } = StringTable.cua();
    public string BaselineLayerName { get; set; } = StringTable.cug();
    public string TextStyleName { get; set; } = StringTable.WS();

    /// <summary>
    /// These plain numbers are used as given; the class applies no unit conversion or range check
    /// to them.
    /// </summary>
    public double StationLabelOffsetX { get; set; } = 1.5;
    public double StationLabelOffsetY { get; set; } = 1.5;
    public double StationLabelHeight { get; set; } = 2.5;
    public double CoordinateTableTextHeight { get; set; } = 2.2;
    public double CoordinateTableOffsetY { get; set; } = 10.0;
}

/// <summary>
/// Holds results of a quality check; the counts start at zero and nothing here ties them together,
/// so totals such as fixed plus float plus failed are not enforced.
/// </summary>
public sealed class GnssQcSummary
{
    public string OverallStatus { get; set; } = StringTable.cWk();
    public int EnabledStationCount { get; set; }
    public int EnabledBaselineCount { get; set; }
    public int SuccessfulBaselineCount { get; set; }
    public int FixedBaselineCount { get; set; }
    public int FloatBaselineCount { get; set; }
    public int FailedBaselineCount { get; set; }
    public int KnownControlCount { get; set; }
    public int UnknownControlCount { get; set; }
    public int SolvedControlCount { get; set; }
    public int FailedControlCount { get; set; }
    public int BlockedBaselineCount { get; set; }
    /// <summary>
    /// Nullable so an unset value stays null rather than reading as a real zero residual.
    /// </summary>
    public double? MaximumResidualMeters { get; set; }
    public double? UnitWeightStdDev { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can append warnings without creating one first.
    /// </summary>
    public List<string> Warnings { get; set; } = new();
}

public sealed class GnssRealtimeSettings
{
    /// <summary>
    /// Paths and stream mode default to StringTable lookups, while the NTRIP fields start empty.
    /// </summary>
    public string RtkrcvExecutablePath { get; set; } = StringTable.Dzc();
    public string Str2strExecutablePath { get; set; } = StringTable.DzD();
    public string StreamMode { get; set; } = StringTable.Dzd();
    public string NtripCaster { get; set; } = string.Empty;
    public string NtripMountPoint { get; set; } = string.Empty;
    public string NtripUserName { get; set; } = string.Empty;
    /// <summary>
    /// Raw stream recording is on by default.
    /// </summary>
    public bool RecordRawStream { get; set; } = true;
    public string Status { get; set; } = StringTable.DzE();
}

public sealed class GnssVisualPrototypeScenario
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

/// <summary>
/// Holds one station occupation for a timeline display.
/// </summary>
public sealed class GnssOccupationTimelineRow
{
    public string StationName { get; set; } = string.Empty;
    public string StationType { get; set; } = string.Empty;
    public DateTimeOffset StartTime { get; set; }
    public DateTimeOffset EndTime { get; set; }
    /// <summary>
    /// Stored separately rather than computed from StartTime and EndTime, so whoever fills the row
    /// must keep the three consistent.
    /// </summary>
    public double DurationSeconds { get; set; }
    public string OverlapStatus { get; set; } = StringTable.cUq();
    public bool IsKnownControl { get; set; }
    public string ReceiverType { get; set; } = string.Empty;
    public string Tooltip { get; set; } = string.Empty;
}

public sealed class GnssNetworkDiagramNode
{
    public string StationName { get; set; } = string.Empty;
    public string StationType { get; set; } = string.Empty;
    /// <summary>
    /// The converter writes Role in JSON as its enum member name instead of its number and reads it
    /// back the same way.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public GnssStationRole Role { get; set; } = GnssStationRole.UnknownControl;
    public string CoordinateStatus { get; set; } = string.Empty;
    public double X { get; set; }
    public double Y { get; set; }
    public bool IsKnownControl { get; set; }
}

/// <summary>
/// The endpoint coordinates are nullable, so an edge can be kept even when one or both stations
/// have no position.
/// </summary>
public sealed class GnssNetworkDiagramEdge
{
    public string BaselineId { get; set; } = string.Empty;
    public string FromStationName { get; set; } = string.Empty;
    public string ToStationName { get; set; } = string.Empty;
    public double? FromX { get; set; }
    public double? FromY { get; set; }
    public double? ToX { get; set; }
    public double? ToY { get; set; }
    public double DistanceMeters { get; set; }
    public string SolutionStatus { get; set; } = StringTable.cUR();
    public double? Rms { get; set; }
    public double? Ratio { get; set; }
}

/// <summary>
/// Each property defaults to a StringTable lookup, so an unconfigured option still has an id, name
/// and description.
/// </summary>
public sealed class GnssMapProviderOption
{
    public string Id { get; set; } = StringTable.Dcm();
    public string Name { get; set; } = StringTable.Dze();
    public string Description { get; set; } = StringTable.DzF();
}

public sealed class GnssMapScaleOption
{
    public string Id { get; set; } = StringTable.Dzf();
    public string Name { get; set; } = StringTable.DzG();
    /// <summary>
    /// A new option shows a 50 metre wide view, and IsFitAll starts false.
    /// </summary>
    public double VisibleWidthMeters { get; set; } = 50.0;
    public bool IsFitAll { get; set; }
}

/// <summary>
/// All three strings start empty and must be filled before display.
/// </summary>
public sealed class GnssViewModeOption
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}
