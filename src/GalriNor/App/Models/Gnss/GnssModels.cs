/*
 * Plain data models for a GNSS control project that are saved and loaded with System.Text.Json.
 * GnssProject is the root object: it holds the stations, sessions, input and downloaded files,
 * baselines, processing and output settings, and the paths of the most recently generated reports
 * and plots. The smaller classes describe workflow choices, coordinate reference system options,
 * datum ellipsoids and coordinates in three forms. Lists start empty and nested settings objects
 * start constructed, so after construction or a load that omits them they are not null.
 * AdjustmentResult and LastQcSummary are the exceptions and start as null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalriNor.App.Models.Gnss;

public sealed class GnssProject
{
    /// <summary>
    /// Several string defaults here come from the localized string table, so the initial text
    /// depends on the active localization rather than on a literal.
    /// </summary>
    public string ProjectName { get; set; } = global::Localization.StringTable.cxS();
    public string Description { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;

    /// <summary>
    /// The enum is written as its member name rather than its number, so reordering members keeps
    /// saved files readable, but renaming a member stops older files from loading that value.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public GnssControlWorkflowType WorkflowType { get; set; }
    public string WorkflowLabel { get; set; } = global::Localization.StringTable.cxl();
    public string WorkflowDescription { get; set; } = global::Localization.StringTable.DyX();
    /// <summary>
    /// Both timestamps take the UTC time at construction; on load, System.Text.Json sets values
    /// found in the file after the constructor runs, so the saved times replace these defaults.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset ModifiedAt { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Excluded from JSON, so a loaded project has an empty path until the caller assigns the
    /// location it was read from.
    /// </summary>
    [JsonIgnore]
    public string ProjectFilePath { get; set; } = string.Empty;
    public string OutputFolder { get; set; } = string.Empty;
    public string GeoidModel { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public List<GnssStation> Stations { get; set; } = [];
    public List<GnssSession> Sessions { get; set; } = [];
    public List<GnssRinexFile> RinexFiles { get; set; } = [];
    public List<GnssImportFile> ImportFiles { get; set; } = [];
    public List<GnssDownloadedFile> DownloadedFiles { get; set; } = [];
    public List<string> NavigationFilePaths { get; set; } = [];
    public List<GnssBaseline> Baselines { get; set; } = [];
    public GnssProcessingSettings ProcessingSettings { get; set; } = new();
    public GnssCorsDownloadSettings CorsDownloadSettings { get; set; } = new();
    public List<GnssProcessingProfile> ProcessingProfiles { get; set; } = [];
    public string ActiveProcessingProfileId { get; set; } = global::Localization.StringTable.DAN();
    public GnssCoordinateMetadata CoordinateMetadata { get; set; } = new();
    public List<CustomCoordinateSystemDefinition> CustomCoordinateSystems { get; set; } = [];
    public GnssCadOutputSettings CadOutputSettings { get; set; } = new();
    public GnssRealtimeSettings RealtimeSettings { get; set; } = new();
    /// <summary>
    /// Null until a result is assigned; readers must check for null before use.
    /// </summary>
    public GnssNetworkAdjustmentResult? AdjustmentResult { get; set; }
    public GnssQcSummary? LastQcSummary { get; set; }
    public string LastReportPath { get; set; } = string.Empty;
    public string LastTextReportPath { get; set; } = string.Empty;
    public string LastPdfReportPath { get; set; } = string.Empty;
    public string LastBaselineCsvPath { get; set; } = string.Empty;
    public string LastAdjustmentJsonPath { get; set; } = string.Empty;
    public string LastNetworkPlotPngPath { get; set; } = string.Empty;
    public string LastNetworkPlotPdfPath { get; set; } = string.Empty;
    public string LastBaselineMapPngPath { get; set; } = string.Empty;
    public string LastBaselineMapPdfPath { get; set; } = string.Empty;
    public string LastErrorEllipsePngPath { get; set; } = string.Empty;
    public string LastErrorEllipsePdfPath { get; set; } = string.Empty;
    public string LastControlJsonPath { get; set; } = string.Empty;
    public string RtklibVersion { get; set; } = string.Empty;
    public List<GnssRtklibArtifact> GeneratedRtklibArtifacts { get; set; } = [];
    public List<string> ReportWarnings { get; set; } = [];
    /// <summary>
    /// Any JSON property with no matching member is gathered here on read and written back on save,
    /// so unrecognized fields survive a load and save round trip.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, object?>? ExtensionData { get; set; }
}

public sealed class GnssWorkflowOption
{
    /// <summary>
    /// Stored by name for the same reason as in GnssProject.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public GnssControlWorkflowType WorkflowType { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

public sealed class GnssCrsOption
{
    public string Id { get; set; } = string.Empty;
    public string Authority { get; set; } = global::Localization.StringTable.cUC();
    public string Code { get; set; } = string.Empty;
    public string EpsgCode { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    public string Datum { get; set; } = string.Empty;
    public string Projection { get; set; } = string.Empty;
    public string Zone { get; set; } = string.Empty;
    public string GroupName { get; set; } = global::Localization.StringTable.cUc();
    public bool IsFavorite { get; set; }
    public bool RequiresDatumTransform { get; set; }
    public bool IsImplemented { get; set; }
    public bool IsUserDefined { get; set; }
    public string BaseCrsId { get; set; } = string.Empty;
    /// <summary>
    /// With Code "25832" the result is Authority, the table separator, then "25832". If Code is
    /// blank but Authority is not, the result falls back to Id. If both are blank, the result is
    /// empty.
    /// </summary>
    public string DisplayCode => !string.IsNullOrWhiteSpace(Code) ? Authority + global::Localization.StringTable.Bbe() + Code : !string.IsNullOrWhiteSpace(Authority) ? Id : string.Empty;
    /// <summary>
    /// User-defined entries always show GroupName, a separator and Name, without the code.
    /// Otherwise a blank DisplayCode gives Name alone, and a non-blank one gives GroupName, a
    /// separator, DisplayCode, a second separator and Name.
    /// </summary>
    public string DisplayName => IsUserDefined ? GroupName + global::Localization.StringTable.bEL() + Name : string.IsNullOrWhiteSpace(DisplayCode) ? Name : $"{GroupName}{(global::Localization.StringTable.bEL())}{DisplayCode}{(global::Localization.StringTable.bDQ())}{Name}";
}

public sealed class GnssDatumDefinition
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string EllipsoidName { get; set; } = string.Empty;
    /// <summary>
    /// The ellipsoid is given by semi-major axis and inverse flattening; both stay 0 unless they
    /// are set.
    /// </summary>
    public double SemiMajorAxis { get; set; }
    public double InverseFlattening { get; set; }
    /// <summary>
    /// Paired with PendingTransformationWarning, which holds the text to show while transformation
    /// parameters are not configured.
    /// </summary>
    public bool TransformationParametersConfigured { get; set; }
    public string PendingTransformationWarning { get; set; } = string.Empty;
}

public sealed class GnssEcefCoordinate
{
    /// <summary>
    /// Nullable so a missing component can be told apart from a real value of 0.
    /// </summary>
    public double? X { get; set; }
    public double? Y { get; set; }
    public double? Z { get; set; }
}

public sealed class GnssGeographicCoordinate
{
    /// <summary>
    /// Each component is nullable, so an unknown latitude, longitude or height is null rather than
    /// 0.
    /// </summary>
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public double? EllipsoidHeight { get; set; }
}

public sealed class GnssProjectedCoordinate
{
    /// <summary>
    /// Nullable for the same reason as the other coordinate types; CrsId and Status are free
    /// strings that this class does not check.
    /// </summary>
    public double? Easting { get; set; }
    public double? Northing { get; set; }
    public double? Elevation { get; set; }
    public string CrsId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}
