/*
 * Holds the data for a GNSS static-processing workflow: adjusted station coordinates,
 * RTKLIB-versus-adjusted comparisons, per-baseline QC records and residuals, report deliverables,
 * processing settings and a processing profile. Each type is a mutable property bag with no
 * validation, and string properties default to empty rather than null. Status fields on QC records
 * and deliverables start as "PENDING". The only computed member is the QC record's duration text.
 * The only serialization attribute makes the adjustment mode read and write as its enum name.
 */
using System.Text.Json.Serialization;

namespace GalriNor.App.Models.Gnss;

public sealed class GnssAdjustedStation
{
    public string StationName { get; set; } = string.Empty;

    public double EcefX { get; set; }

    public double EcefY { get; set; }

    public double EcefZ { get; set; }

    public double Latitude { get; set; }

    public double Longitude { get; set; }

    public double EllipsoidalHeight { get; set; }

    public double Easting { get; set; }

    public double Northing { get; set; }

    public double Elevation { get; set; }

    /// <summary>
    /// Nullable, so a station can carry no standard error at all, as distinct from an error of
    /// zero.
    /// </summary>
    public double? StandardError { get; set; }

    public string Status { get; set; } = string.Empty;
}

public sealed class GnssCoordinateComparison
{
    public string StationName { get; set; } = string.Empty;

    public double? RtklibEasting { get; set; }

    public double? RtklibNorthing { get; set; }

    public double? RtklibElevation { get; set; }

    public double? AdjustedEasting { get; set; }

    public double? AdjustedNorthing { get; set; }

    public double? AdjustedElevation { get; set; }

    /// <summary>
    /// These deltas and errors are plain settable values; nothing here derives them from the RTKLIB
    /// and adjusted coordinates, so they stay null until assigned.
    /// </summary>
    public double? DeltaEasting { get; set; }

    public double? DeltaNorthing { get; set; }

    public double? DeltaElevation { get; set; }

    public double? HorizontalError { get; set; }

    public double? VerticalError { get; set; }

    public string CoordinateQuality { get; set; } = string.Empty;
}

public sealed class GnssBaselineQcRecord
{
    public string BaselineId { get; set; } = string.Empty;

    public string BaseStationName { get; set; } = string.Empty;

    public string RoverStationName { get; set; } = string.Empty;

    public double? LengthMeters { get; set; }

    public double? DurationSeconds { get; set; }

    /// <summary>
    /// Read-only text derived on each read: 3725.5 gives "01:02:05.5000000", 90000 gives
    /// "1.01:00:00", and null gives "N/A"; TimeSpan.FromSeconds throws for NaN or out-of-range
    /// values.
    /// </summary>
    public string DurationText => DurationSeconds.HasValue
        ? TimeSpan.FromSeconds(DurationSeconds.Value).ToString()
        : "N/A";

    public string Solution { get; set; } = string.Empty;

    public double? Rms { get; set; }

    public double? Ratio { get; set; }

    /// <summary>
    /// Stored independently of FixedEpochs and Epochs; no code here keeps the three consistent.
    /// </summary>
    public double? FixedPercentage { get; set; }

    public int FixedEpochs { get; set; }

    public int Epochs { get; set; }

    public int? FinalQualityCode { get; set; }

    public double? Pdop { get; set; }

    public int? Satellites { get; set; }

    public string FloatReason { get; set; } = string.Empty;

    public double? ResidualRms { get; set; }

    public string Status { get; set; } = "PENDING";
}

public sealed class GnssReportDeliverable
{
    public string Name { get; set; } = string.Empty;

    public string Format { get; set; } = string.Empty;

    public string Path { get; set; } = string.Empty;

    public string Status { get; set; } = "PENDING";
}

public sealed class GnssBaselineResidual
{
    public string BaselineId { get; set; } = string.Empty;

    public string FromStationName { get; set; } = string.Empty;

    public string ToStationName { get; set; } = string.Empty;

    public double ResidualX { get; set; }

    public double ResidualY { get; set; }

    public double ResidualZ { get; set; }

    public double ResidualLength { get; set; }

    /// <summary>
    /// Set by the caller; this class never compares ResidualLength against any threshold.
    /// </summary>
    public bool IsWarning { get; set; }
}

public sealed class GnssProcessingSettings
{
    public string RtklibDirectory { get; set; } = "RTKLIB";

    /// <summary>
    /// Each default path is its own literal, so changing RtklibDirectory does not move these
    /// executable or template paths.
    /// </summary>
    public string Rnx2RtkpExecutablePath { get; set; } = "RTKLIB/rnx2rtkp.exe";

    public string ConvbinExecutablePath { get; set; } = "RTKLIB/convbin.exe";

    public string StaticConfigTemplatePath { get; set; } = "RTKLIB/static_reference.conf";

    public string OutputFolder { get; set; } = string.Empty;

    public bool BuildRedundantUnknownBaselines { get; set; } = true;

    public bool AutoDiscoverNavigationFiles { get; set; } = true;

    public bool UseDeterministicMockProcessing { get; set; }

    public string MockProcessingLabel { get; set; } = string.Empty;

    public string MockFailureStationName { get; set; } = string.Empty;

    public bool InsertCoordinateTable { get; set; } = true;

    public double HighResidualWarningMeters { get; set; } = 0.05;

    public double DefaultObservationStdMeters { get; set; } = 0.01;

    public int ProcessTimeoutMinutes { get; set; } = 60;

    /// <summary>
    /// Serialized by enum name (for example "ConstrainedNetwork") rather than as an integer, and
    /// read back from that name.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public GnssAdjustmentMode AdjustmentMode { get; set; } = GnssAdjustmentMode.ConstrainedNetwork;

    public string PositioningMode { get; set; } = "Static";

    /// <summary>
    /// Kept as a string with default "15"; the profile has its own ElevationMaskDegrees, and the
    /// two are not linked here.
    /// </summary>
    public string ElevationMaskDegrees { get; set; } = "15";
}

public sealed class GnssProcessingProfile
{
    /// <summary>
    /// Known preset ids; ProfileId defaults to the first, but nothing restricts it to these four
    /// values.
    /// </summary>
    public const string StaticNetworkPreset = "static-network";
    public const string LongBaselineStaticPreset = "long-baseline-static";
    public const string ProfessionalStaticPreset = "professional-static";
    public const string SurveyGradeStaticPreset = "survey-grade-static";

    public string ProfileId { get; set; } = StaticNetworkPreset;

    public string Name { get; set; } = "Static NETWORK Professional Processing";

    public string WorkflowKind { get; set; } = "static";

    public string RtklibPositioningMode { get; set; } = "static";

    public int FrequencyCount { get; set; } = 2;

    public string SolutionType { get; set; } = "combined";

    public string ElevationMaskDegrees { get; set; } = "15";

    public string AmbiguityResolutionMode { get; set; } = "continuous";

    /// <summary>
    /// Numeric threshold held as text ("3.0"), so it is not parsed or range-checked here.
    /// </summary>
    public string AmbiguityValidationThreshold { get; set; } = "3.0";

    public string OutputCoordinateFormat { get; set; } = "ecef";

    public int TraceLevel { get; set; }

    /// <summary>
    /// Start and end date/time fields are free text and empty by default; no format is enforced in
    /// this class.
    /// </summary>
    public string StartDate { get; set; } = string.Empty;

    public string StartTime { get; set; } = string.Empty;

    public string EndDate { get; set; } = string.Empty;

    public string EndTime { get; set; } = string.Empty;

    public string TimeIntervalSeconds { get; set; } = string.Empty;

    public bool UsePreciseProducts { get; set; }

    public bool IsAdvanced { get; set; }

    public string RawConfigText { get; set; } = string.Empty;

    /// <summary>
    /// Starts empty so reads need no null check, unless a caller or deserializer assigns null.
    /// </summary>
    public List<string> ProductFilePaths { get; set; } = new();

    /// <summary>
    /// Uses the default ordinal comparer, so keys differing only in case are separate entries.
    /// </summary>
    public Dictionary<string, string> OptionOverrides { get; set; } = new();
}
