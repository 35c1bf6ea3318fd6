/*
 * Locates a GNSS reference dataset folder under the support-files root, reads its dataset.json and
 * reference_result.json, and resolves each file they name into an absolute path bundled in
 * DatasetPaths. CompareBaseline then checks a computed SeltaNo baseline result against the loaded
 * reference. It records signed differences for length, RMS and ratio, the rover coordinate
 * distance, and whether the solution label matches. It passes only when the run succeeded, the
 * labels match and each metric difference is within its fixed tolerance. FormatSummary renders the
 * same three metrics in invariant culture, with "NA" for missing values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using GalriNor.App.Models.Gnss;

namespace BaselineProcessing;

public sealed class GnssDatasetValidator
{
    /// <summary>
    /// Folder name under Gnss/reference_data; Load also tests against it to pick the default config
    /// file.
    /// </summary>
    public const string TutorialDatasetName = "RTKLIB_Tutorial";
    public const string StaticRinex2005DatasetId = "RTKLIB_Static_RINEX_2005";
    public const string StaticRinex2005FixtureId = "RTKLIB_Static_RINEX_2005";
    /// <summary>
    /// Tolerances are inclusive bounds on the magnitude of a signed difference, in the units of the
    /// reference values.
    /// </summary>
    public const double BaselineLengthTolerance = 0.02d;
    public const double RmsTolerance = 0.02d;
    public const double RatioTolerance = 0.10d;

    /// <summary>
    /// Supplies SupportFilesRoot; falls back to the shared locator when the constructor gets null.
    /// </summary>
    private readonly Alignment.SupportFileLocator _paths;
    /// <summary>
    /// Case-insensitive binding lets camelCase JSON keys fill the PascalCase properties below.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public GnssDatasetValidator(Alignment.SupportFileLocator? paths = null)
    {
        _paths = paths ?? Alignment.SupportFileLocator.Shared;
    }

    public DatasetPaths LoadTutorialPaths() => Load(TutorialDatasetName);

    public DatasetPaths LoadStaticRinex2005Paths() => Load(StaticRinex2005DatasetId);

    /// <summary>
    /// Passes the same dataset id as LoadStaticRinex2005Paths, so both return paths for the same
    /// folder.
    /// </summary>
    public DatasetPaths LoadStaticRinex2005FixturePaths() => Load(StaticRinex2005DatasetId);

    /// <summary>
    /// Both JSON files are checked before either is parsed, so a missing file raises
    /// FileNotFoundException carrying its full path.
    /// </summary>
    private DatasetPaths Load(string datasetId)
    {
        string root = Path.Combine(_paths.SupportFilesRoot, "Gnss", "reference_data", datasetId);
        string metadataPath = Path.Combine(root, "dataset.json");
        string referencePath = Path.Combine(root, "reference_result.json");

        if (!File.Exists(metadataPath))
        {
            throw new FileNotFoundException("GNSS 参考基线数据集清单不存在。", metadataPath);
        }

        if (!File.Exists(referencePath))
        {
            throw new FileNotFoundException("GNSS 参考基线结果不存在。", referencePath);
        }

        DatasetMetadata metadata = ReadJson<DatasetMetadata>(metadataPath);
        GalriNor.App.Services.Gnss.GnssReferenceResult reference = ReadJson<GalriNor.App.Services.Gnss.GnssReferenceResult>(referencePath);
        // A blank ReferenceConfigFile falls back to a file under test_configs: the tutorial ini
        // for the tutorial name, matched case-insensitively, and the 2005 ini for any other id.
        string referenceConfigFile = string.IsNullOrWhiteSpace(metadata.ReferenceConfigFile)
            ? Path.Combine("test_configs", datasetId.Equals(TutorialDatasetName, StringComparison.OrdinalIgnoreCase) ? "RTKLIB_Tutorial_rtk.ini" : "RTKLIB_Static_RINEX_2005_rtk_2005.ini")
            : metadata.ReferenceConfigFile;

        // Each name resolves against the dataset root. A blank name resolves to the root itself,
        // and a rooted name replaces the root because Path.Combine keeps a rooted second argument.
        return new DatasetPaths
        {
            DatasetId = datasetId,
            DatasetRoot = root,
            MetadataPath = metadataPath,
            ReferenceResultPath = referencePath,
            Metadata = metadata,
            ReferenceResult = reference,
            BaseObservationPath = ResolveDatasetFile(root, metadata.BaseObservationFile),
            RoverObservationPath = ResolveDatasetFile(root, metadata.RoverObservationFile),
            NavigationPath = ResolveDatasetFile(root, metadata.NavigationFile),
            ReferenceConfigPath = ResolveDatasetFile(root, referenceConfigFile),
            ReferencePosPath = ResolveDatasetFile(root, reference.ReferencePosFile),
            ReferenceStatPath = ResolveDatasetFile(root, reference.ReferenceStatFile)
        };
    }

    /// <summary>
    /// With no result, Status is "Not Calculated" and Passed keeps its default, so callers should
    /// read Status rather than only Passed.
    /// </summary>
    public ReferenceComparison CompareBaseline(GalriNor.App.Services.Gnss.GnssReferenceResult reference, GnssBaselineResult? seltaNoResult)
    {
        ReferenceComparison comparison = new() { Reference = reference };
        if (seltaNoResult is null)
        {
            comparison.Status = "Not Calculated";
            comparison.Notes = "No SeltaNo baseline result was supplied.";
            return comparison;
        }

        // These copies let a report show SeltaNo values beside the reference ones without keeping
        // the result object.
        comparison.SeltaNoSolution = string.IsNullOrWhiteSpace(seltaNoResult.SolutionStatus) ? "Unknown" : seltaNoResult.SolutionStatus;
        comparison.SeltaNoBaselineLength = seltaNoResult.BaselineLength;
        comparison.SeltaNoRms = seltaNoResult.Rms;
        comparison.SeltaNoRatio = seltaNoResult.Ratio;
        comparison.SeltaNoRoverEcefX = seltaNoResult.RoverEcefX;
        comparison.SeltaNoRoverEcefY = seltaNoResult.RoverEcefY;
        comparison.SeltaNoRoverEcefZ = seltaNoResult.RoverEcefZ;
        comparison.BaselineLengthDifference = Difference(seltaNoResult.BaselineLength, reference.BaselineLength);
        comparison.RmsDifference = Difference(seltaNoResult.Rms, reference.RMS);
        comparison.RatioDifference = Difference(seltaNoResult.Ratio, reference.Ratio);
        // The coordinate distance is recorded for reporting but plays no part in Passed below.
        comparison.RoverCoordinateDifference = CoordinateDistance(reference, seltaNoResult);
        // Solution labels are compared case-insensitively. A missing SeltaNo label became
        // "Unknown" above, which fails unless the reference also says "Unknown".
        comparison.SolutionMatches = comparison.SeltaNoSolution.Equals(reference.Solution, StringComparison.OrdinalIgnoreCase);
        // A metric SeltaNo left null gives a null difference, which WithinTolerance rejects. For
        // example, a length difference of +0.014 passes the 0.02 limit, while a ratio difference
        // of -0.15 fails the 0.10 limit.
        comparison.Passed =
            seltaNoResult.Success &&
            comparison.SolutionMatches &&
            WithinTolerance(comparison.BaselineLengthDifference, BaselineLengthTolerance) &&
            WithinTolerance(comparison.RmsDifference, RmsTolerance) &&
            WithinTolerance(comparison.RatioDifference, RatioTolerance);
        comparison.Status = comparison.Passed ? "Passed" : "Failed";
        comparison.Notes = comparison.Passed
            ? "SeltaNo baseline metrics are within the RTKLIB tutorial acceptance tolerances."
            : "SeltaNo baseline metrics differ beyond the RTKLIB tutorial acceptance tolerances.";
        return comparison;
    }

    /// <summary>
    /// The suffix, with a leading space, follows each of the three values, "NA" included. For
    /// example, suffix "m" with a null RMS gives "RMS NA m".
    /// </summary>
    public static string FormatSummary(string label, double? length, double? rms, double? ratio, string suffix = "")
    {
        string finalSuffix = string.IsNullOrWhiteSpace(suffix) ? string.Empty : " " + suffix;
        return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{label}: L {FormatNullable(length)}{finalSuffix}, RMS {FormatNullable(rms)}{finalSuffix}, Ratio {FormatNullable(ratio)}{finalSuffix}");
    }

    /// <summary>
    /// A document that deserializes to JSON null throws InvalidDataException naming the file
    /// instead of returning null.
    /// </summary>
    private T ReadJson<T>(string path)
    {
        using var stream = File.OpenRead(path);
        T? value = JsonSerializer.Deserialize<T>(stream, _jsonOptions);
        if (value is null)
        {
            throw new InvalidDataException($"{Path.GetFileName(path)} 内容为空。");
        }

        return value;
    }

    private static string ResolveDatasetFile(string root, string relativePath)
    {
        // Forward slashes from the JSON become the platform separator, and GetFullPath collapses
        // "." and ".." segments into an absolute path.
        return Path.GetFullPath(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));
    }

    private static double? Difference(double? actual, double expected)
    {
        // Signed actual minus expected, for example 1.234 against 1.220 gives +0.014. This is null
        // when SeltaNo produced no value.
        return actual.HasValue ? actual.Value - expected : null;
    }

    private static bool WithinTolerance(double? actual, double tolerance)
    {
        // The test is inclusive, so a difference of exactly 0.02 against 0.02 passes.
        return actual.HasValue && Math.Abs(actual.Value) <= tolerance;
    }

    /// <summary>
    /// Straight-line ECEF distance; for example, offsets of 3, 4 and 0 give 5. Null if any of the
    /// three SeltaNo axes is missing.
    /// </summary>
    private static double? CoordinateDistance(GalriNor.App.Services.Gnss.GnssReferenceResult reference, GnssBaselineResult result)
    {
        if (!result.RoverEcefX.HasValue || !result.RoverEcefY.HasValue || !result.RoverEcefZ.HasValue)
        {
            return null;
        }

        double dx = result.RoverEcefX.Value - reference.RoverCoordinate.EcefX;
        double dy = result.RoverEcefY.Value - reference.RoverCoordinate.EcefY;
        double dz = result.RoverEcefZ.Value - reference.RoverCoordinate.EcefZ;
        return Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
    }

    private static string FormatNullable(double? value)
    {
        return value.HasValue ? value.Value.ToString(GalriNor.App.Services.Gnss.GnssReferenceResult.NumberFormat, CultureInfo.InvariantCulture) : "NA";
    }
}

/// <summary>
/// Output of Load: absolute file paths plus the parsed metadata and reference; the defaults are
/// empty strings and empty objects.
/// </summary>
public sealed class DatasetPaths
{
    public string DatasetId { get; set; } = string.Empty;
    public string DatasetRoot { get; set; } = string.Empty;
    public string MetadataPath { get; set; } = string.Empty;
    public string ReferenceResultPath { get; set; } = string.Empty;
    public string BaseObservationPath { get; set; } = string.Empty;
    public string RoverObservationPath { get; set; } = string.Empty;
    public string NavigationPath { get; set; } = string.Empty;
    public string ReferenceConfigPath { get; set; } = string.Empty;
    public string ReferencePosPath { get; set; } = string.Empty;
    public string ReferenceStatPath { get; set; } = string.Empty;
    public DatasetMetadata Metadata { get; set; } = new();
    public GalriNor.App.Services.Gnss.GnssReferenceResult ReferenceResult { get; set; } = new();
}

/// <summary>
/// Bound from dataset.json. Load reads only the observation, navigation and config file names here;
/// CompareBaseline takes its expected values from reference_result.json, not from these Expected
/// fields.
/// </summary>
public sealed class DatasetMetadata
{
    public string DatasetName { get; set; } = string.Empty;
    public string DatasetKind { get; set; } = string.Empty;
    public string Workflow { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string SourceUrl { get; set; } = string.Empty;
    public string ArchiveUrl { get; set; } = string.Empty;
    public string RawRoverFile { get; set; } = string.Empty;
    public string RawBaseFile { get; set; } = string.Empty;
    public string RoverObservationFile { get; set; } = string.Empty;
    public string BaseObservationFile { get; set; } = string.Empty;
    public string NavigationFile { get; set; } = string.Empty;
    public string ReferenceConfigFile { get; set; } = string.Empty;
    public string BaseStationName { get; set; } = string.Empty;
    public string RoverStationName { get; set; } = string.Empty;
    public List<StationMetadata> Stations { get; set; } = new();
    public List<SequenceLink> Baselines { get; set; } = new();
    public string ObservationStart { get; set; } = string.Empty;
    public string ObservationEnd { get; set; } = string.Empty;
    public double ObservationDurationSeconds { get; set; }
    public string ExpectedSolution { get; set; } = string.Empty;
    public double ExpectedBaselineLength { get; set; }
    public double ExpectedRMS { get; set; }
    public double ExpectedRatio { get; set; }
    public string ExpectedCoordinates { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
}

/// <summary>
/// One entry of DatasetMetadata.Stations; the nullable numbers stay null when the JSON omits them.
/// </summary>
public sealed class StationMetadata
{
    public string Name { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public string ControlId { get; set; } = string.Empty;
    public string ObservationFile { get; set; } = string.Empty;
    public string CoordinateSource { get; set; } = string.Empty;
    public string Datum { get; set; } = string.Empty;
    public string Epoch { get; set; } = string.Empty;
    public string ObservationStartUtc { get; set; } = string.Empty;
    public string ObservationEndUtc { get; set; } = string.Empty;
    public double? IntervalSeconds { get; set; }
    public double? LatitudeDegrees { get; set; }
    public double? LongitudeDegrees { get; set; }
    public double? EllipsoidHeightMeters { get; set; }
    public double? EcefX { get; set; }
    public double? EcefY { get; set; }
    public double? EcefZ { get; set; }
}
