/*
 * Builds identity records for RINEX observation files (name, marker, approximate ECEF, first and
 * last epoch, and three content hashes) and compares them to warn when two fixtures would give a
 * zero-length baseline. It also picks a rover position from station or baseline data, formats
 * validation, adjustment and control-export summaries, and refreshes the realtime-tool status and
 * the RTKLIB command preview. The identity builders read files from disk, and every hash helper
 * turns a read failure into an empty string. The duplicate check then ignores those empty strings
 * when it counts distinct values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BaselineProcessing;
using Core;
using GalriNor.App.Services.Gnss;
using GalriNor.App.Models.Gnss;

namespace GalriNor.App.ViewModels;

public sealed partial class GnssNetworkViewModel : ViewModelBase
{
    /// <summary>
    /// Each coordinate takes the first non-null of the projected or geographic coordinate, then the
    /// adjusted value, then the raw station value. The baseline result's ECEF values are only used
    /// when latitude or longitude is still missing.
    /// </summary>
    private (double? Latitude, double? Longitude, double? Easting, double? Northing) ResolveRoverPosition(
        GnssBaselineResult result,
        GnssStation? roverStation)
    {
        double? latitude = roverStation?.GeographicCoordinate.Latitude ?? roverStation?.AdjustedLatitude ?? roverStation?.Latitude;
        double? longitude = roverStation?.GeographicCoordinate.Longitude ?? roverStation?.AdjustedLongitude ?? roverStation?.Longitude;
        double? easting = roverStation?.ProjectedCoordinate.Easting ?? roverStation?.AdjustedEasting ?? roverStation?.Easting;
        double? northing = roverStation?.ProjectedCoordinate.Northing ?? roverStation?.AdjustedNorthing ?? roverStation?.Northing;

        // All three ECEF components must be present. The conversion then overwrites both latitude
        // and longitude, even if one of them was already known.
        if ((!latitude.HasValue || !longitude.HasValue) &&
            result.RoverEcefX is { } roverX &&
            result.RoverEcefY is { } roverY &&
            result.RoverEcefZ is { } roverZ)
        {
            (latitude, longitude, double height) = coordinateTransformer.EcefToGeodetic(roverX, roverY, roverZ);
            // The zone is chosen from longitude: 125.9 selects zone 51 and 126.0 selects zone 52.
            // Only the projected easting and northing are kept; the third value is discarded.
            var (utmEasting, utmNorthing, _) = coordinateTransformer.ProjectToUtm(
                latitude.Value,
                longitude.Value,
                height,
                longitude.Value < 126 ? 51 : 52);
            // Station easting and northing take precedence; the UTM values only fill gaps.
            easting ??= utmEasting;
            northing ??= utmNorthing;
        }

        return (latitude, longitude, easting, northing);
    }

    /// <summary>
    /// Paths are made absolute before de-duplication, so relative and absolute forms of one file
    /// collapse into one entry. The comparison ignores case.
    /// </summary>
    private void CollectBaselineObservations(IEnumerable<GnssBaseline> adoptedBaselines)
    {
        List<TutorialObservationIdentity> identities = adoptedBaselines
            .SelectMany(baseline => GetStationRinexPaths(baseline))
            .Where(path => File.Exists(path))
            .Select(path => Path.GetFullPath(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(CreateFallbackObservationIdentity)
            .ToList();
        // At least two distinct existing files are needed before any duplicate comparison makes
        // sense.
        if (identities.Count < 2)
        {
            return;
        }

        ComputeTimeSpanSeconds(identities);
    }

    /// <summary>
    /// Every existing project RINEX file is logged in path order, compared case-insensitively, and
    /// then passed to the same duplicate check. With no files, nothing is logged.
    /// </summary>
    private void WriteObservationDetails()
    {
        List<TutorialObservationIdentity> adoptedIdentities = Project.RinexFiles
            .Where(file => File.Exists(file.FilePath))
            .OrderBy(file => file.FilePath, StringComparer.OrdinalIgnoreCase)
            .Select(CreateObservationIdentity)
            .ToList();
        if (adoptedIdentities.Count == 0)
        {
            return;
        }

        AppendLog("Session was reset; adopted ECEF/hash receipt is empty.");
        foreach (TutorialObservationIdentity identity in adoptedIdentities)
        {
            AppendLog($"Rejected station: {identity.Station}");
            AppendLog($"RINEX marker: {identity.Marker}");
            AppendLog($"ApproxXyz: {identity.ApproxXyz}");
            AppendLog($"First OBS: {identity.FirstObs}");
            AppendLog($"Last OBS: {identity.LastObs}");
            AppendLog($"Rejected RINEX sha256: {identity.Hash}");
            AppendLog($"Rejected payload sha256: {identity.PayloadHash}");
        }

        ComputeTimeSpanSeconds(adoptedIdentities);
    }

    /// <summary>
    /// The file is read three separate times, once for each hash. A blank marker becomes "unknown",
    /// and missing ECEF or epoch values are formatted as "unknown".
    /// </summary>
    private TutorialObservationIdentity CreateObservationIdentity(GnssRinexFile file)
    {
        return new TutorialObservationIdentity(
            Path.GetFileNameWithoutExtension(file.FilePath),
            string.IsNullOrWhiteSpace(file.MarkerName) ? "unknown" : file.MarkerName,
            FormatEcefPosition(file.ApproxEcefX, file.ApproxEcefY, file.ApproxEcefZ),
            FormatOptionalValue(file.ObservationStart),
            FormatOptionalValue(file.ObservationEnd),
            ComputeFileSha256(file.FilePath),
            ComputePayloadHash(file.FilePath),
            ComputeSizedFileHash(file.FilePath),
            IsInTutorialFolder(file.FilePath));
    }

    /// <summary>
    /// A project file matches if its name without extension equals the path, or if its path ends
    /// with the path. If nothing matches, an identity is built from the file alone, with "unknown"
    /// metadata.
    /// </summary>
    private TutorialObservationIdentity CreateFallbackObservationIdentity(string path)
    {
        GnssRinexFile? observation = Project.RinexFiles
            .FirstOrDefault(file =>
                string.Equals(Path.GetFileNameWithoutExtension(file.FilePath), path, StringComparison.OrdinalIgnoreCase) ||
                file.FilePath.EndsWith(path, StringComparison.OrdinalIgnoreCase));
        if (observation is not null)
        {
            return CreateObservationIdentity(observation);
        }

        string fallbackName = Path.GetFileNameWithoutExtension(path);
        return new TutorialObservationIdentity(
            fallbackName,
            "unknown",
            "unknown",
            "unknown",
            "unknown",
            ComputeFileSha256(path),
            ComputePayloadHash(path),
            ComputeSizedFileHash(path),
            IsInTutorialFolder(path));
    }

    /// <summary>
    /// Only identities whose HasCalculableEcef is true are compared. Each flag is true when the
    /// number of distinct usable values is smaller than the number of identities. Blank or
    /// "unknown" values are dropped before counting, so one of them also sets the flag. Example:
    /// three identities with hashes A, B and empty give 2 &lt; 3, so the flag is true.
    /// </summary>
    private void ComputeTimeSpanSeconds(IReadOnlyList<TutorialObservationIdentity> identities)
    {
        List<TutorialObservationIdentity> distinctIdentities = identities
            .Where(identity => identity.HasCalculableEcef)
            .ToList();
        if (distinctIdentities.Count < 2)
        {
            return;
        }

        bool sameFile = distinctIdentities.Select(identity => identity.Signature).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.Ordinal).Count() < distinctIdentities.Count;
        bool sameEcef = distinctIdentities.Select(identity => identity.ApproxXyz).Where(value => !string.IsNullOrWhiteSpace(value) && !string.Equals(value, "unknown", StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).Count() < distinctIdentities.Count;
        bool samePayload = distinctIdentities.Select(identity => identity.PayloadHash).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.Ordinal).Count() < distinctIdentities.Count;
        // File-hash or ECEF duplicates log one message and payload duplicates log another, so both
        // can appear together.
        if (sameFile || sameEcef)
        {
            AppendLog("Baseline = 0: fixtures match same ECEF or same rinex hash.");
        }
        if (samePayload)
        {
            AppendLog("Baseline = 0: duplicate observation payload or identical ECEF.");
        }
    }

    private static string FormatEcefPosition(double? x, double? y, double? z)
    {
        // If any one component is null, the whole position is reported as "unknown".
        return x is null || y is null || z is null
            ? "unknown"
            : $"{FormatOptionalRaw(x)},{FormatOptionalRaw(y)},{FormatOptionalRaw(z)}";
    }

    private static string FormatOptionalValue(DateTimeOffset? value)
    {
        // The value is converted to UTC and formatted with the invariant culture, so the text does
        // not depend on the local time zone or the machine's locale.
        return value?.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss UTC", CultureInfo.InvariantCulture) ?? "unknown";
    }

    private static string ComputeFileSha256(string path)
    {
        try
        {
            // Convert.ToHexString yields upper-case hex. Any exception, such as a missing or
            // locked file, gives an empty string.
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.IO.File.ReadAllBytes(path)));
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string ComputeSizedFileHash(string path)
    {
        try
        {
            byte[] bytes = File.ReadAllBytes(path);
            // Prefixing the byte length makes truncated copies easy to spot in the log, even when
            // the hashes are not compared side by side.
            return $"{bytes.Length} bytes, sha256:{Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))}";
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string ComputePayloadHash(string path)
    {
        try
        {
            string[] lines = File.ReadAllLines(path);
            // The payload starts after the first line containing "END OF HEADER". If there is no
            // such line, or it is the last line, there is no payload to hash.
            int headerEndIndex = Array.FindIndex(lines, line => line.Contains("END OF HEADER", StringComparison.Ordinal));
            if (headerEndIndex < 0 || headerEndIndex >= lines.Length - 1)
            {
                return string.Empty;
            }

            // ReadAllLines strips line terminators and the lines are rejoined with '\n'. As a
            // result, CRLF and LF copies of the same data hash identically.
            string dataPayload = string.Join('\n', lines.Skip(headerEndIndex + 1));
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(dataPayload)));
        }
        catch
        {
            return string.Empty;
        }
    }

    private static bool IsInTutorialFolder(string path)
    {
        // The path is lower-cased and its separators unified, so the match ignores case and
        // separator style. Separators surround every segment, so a folder such as "data2" does not
        // match.
        string normalized = Path.GetFullPath(path)
            .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)
            .ToLowerInvariant();
        string marker = $"{Path.DirectorySeparatorChar}samples{Path.DirectorySeparatorChar}tutorial5{Path.DirectorySeparatorChar}data{Path.DirectorySeparatorChar}";
        return normalized.Contains(marker, StringComparison.Ordinal);
    }

    private static string SummarizeValidationErrors(GnssValidationResult result)
    {
        // Example: three errors give "first error (+2 more validation issues)", and an empty list
        // gives "Validation failed.".
        string firstError = result.Errors.FirstOrDefault() ?? "Validation failed.";
        int remainingCount = Math.Max(0, result.Errors.Count - 1);
        if (remainingCount != 0)
        {
            return $"{firstError} (+{remainingCount} more validation issues)";
        }

        return firstError;
    }

    private static string BuildAdjustmentSummary(GnssNetworkAdjustmentResult result)
    {
        // Every station that is not one of the fixed controls counts as adjusted.
        int adjustedStationCount = Math.Max(0, result.Stations.Count - result.FixedControlCount);
        var builder = new StringBuilder();
        builder.AppendLine("Network adjustment completed.");
        builder.AppendLine();
        builder.AppendLine($"Fixed controls: {result.FixedControlCount}");
        builder.AppendLine($"Adjusted stations: {adjustedStationCount}");
        builder.AppendLine($"Observations: {result.ObservationCount}");
        builder.AppendLine($"Unknowns: {result.UnknownComponentCount}");
        builder.AppendLine($"Degrees of freedom: {result.DegreesOfFreedom}");
        builder.AppendLine($"Redundancy: {result.Redundancy}");
        if (result.Warnings.Count > 0)
        {
            builder.AppendLine($"Warnings: {result.Warnings.Count}");
            // Only the first warning's text is shown; the rest are represented only by the count.
            builder.AppendLine(result.Warnings[0]);
        }

        return builder.ToString().TrimEnd();
    }

    private string BuildStatusSummary()
    {
        IReadOnlyList<ControlPoint> controlPoints = GnssCadExporter.BuildControlPoints(Project);
        // Points whose Kind is First count as fixed and FirstAlt as adjusted. Points of any other
        // kind appear in neither count.
        int fixedCount = controlPoints.Count(point => point.Kind == SubscriptionStatus.First);
        int adjustedCount = controlPoints.Count(point => point.Kind == SubscriptionStatus.FirstAlt);
        return string.Join(Environment.NewLine, new[]
        {
            "Control export",
            string.Empty,
            $"Fixed control points: {fixedCount}",
            $"Adjusted control points: {adjustedCount}",
            "Exports write DXF, CSV and JSON control files.",
            "Choose an output folder before exporting."
        });
    }

    private static IReadOnlyList<string> ListControlExportPaths(GnssControlExportResult result)
    {
        // The order is fixed, and callers receive exactly these five entries.
        return [result.DxfPath, result.CoordinateTableDxfPath, result.ControlDiagramDxfPath, result.CsvPath, result.JsonPath];
    }

    private static IReadOnlyList<string> ListReportExportPaths(GnssReportExportResult result)
    {
        return [result.HtmlPath, result.PdfPath, result.TextPath, result.BaselineCsvPath, result.ControlJsonPath, result.NetworkPlotPngPath, result.BaselineMapPngPath, result.ErrorEllipsePngPath];
    }

    private void UpdateRealtimeStatus()
    {
        RealtimeToolStatus resolution = realtimeToolResolver.ResolveRealtimeTools(Project);
        // When the tools are not ready, every resolver message is shown on its own line.
        RealtimeStatusText = resolution.Ready ? "Realtime tools are ready." : string.Join(Environment.NewLine, resolution.Messages);
    }

    /// <summary>
    /// Each early exit replaces the preview with a message, so the preview never keeps text from an
    /// earlier baseline.
    /// </summary>
    private void UpdateProcessingPreview()
    {
        // Runs before Project is read below, so the profile, tool paths and file lists see the
        // state pushed here. The baselines stay out: this runs from the baseline selection, which
        // a refill of the list clears, and the emptied list would replace the project's.
        PushStateToProject(false);
        // An explicit profile selection wins over the project's active profile.
        GnssProcessingProfile profile = SelectedProcessingProfile ?? rtklibConfigBuilder.GetActiveProfile(Project);
        // Without a selection, the first enabled baseline is previewed.
        GnssBaseline? baseline = SelectedBaseline ?? Baselines.FirstOrDefault(item => item.IsEnabled);
        if (baseline is null)
        {
            ProcessingCommandPreview = "No baseline output path is available.";
            return;
        }

        // The rover is the baseline's From station and the base is its To station. Names are
        // matched case-insensitively against the loaded stations.
        GnssStation? roverStation = Stations.FirstOrDefault(item => string.Equals(item.StationName, baseline.FromStationName, StringComparison.OrdinalIgnoreCase));
        GnssStation? baseStation = Stations.FirstOrDefault(item => string.Equals(item.StationName, baseline.ToStationName, StringComparison.OrdinalIgnoreCase));
        if (roverStation is null || baseStation is null)
        {
            ProcessingCommandPreview = "The selected baseline stations could not be resolved.";
            return;
        }

        if (!LayerNames.HasPostProcessorExecutable(Project))
        {
            ProcessingCommandPreview = "RTKLIB not installed. Set RTKLIB folder with rnx2rtkp.exe before running this baseline.";
            return;
        }

        string processingFolder = LayerNames.GetLayout(Project).RtklibFolder;
        // Example: rover "P01" and base "B02" give P01_B02.pos and P01_B02.conf inside the RTKLIB
        // folder, after each name passes through SanitizeFileName.
        string stem = SanitizeFileName(roverStation.StationName) + "_" + SanitizeFileName(baseStation.StationName);
        string outputPath = Path.Combine(processingFolder, stem + ".pos");
        string configPath = Path.Combine(processingFolder, stem + ".conf");
        // The base observation path is passed before the rover path. Navigation files are listed
        // ahead of the profile's product files.
        IReadOnlyList<string> arguments = rtklibConfigBuilder.BuildCommandArguments(
            profile,
            outputPath,
            configPath,
            baseStation.RinexObservationPath,
            roverStation.RinexObservationPath,
            Project.NavigationFilePaths.Concat(profile.ProductFilePaths));
        ProcessingCommandPreview = rtklibConfigBuilder.JoinArguments(Project.ProcessingSettings.Rnx2RtkpExecutablePath, arguments);
    }

    private async Task ViewOutputPosAsync()
    {
        // If no baseline is selected, a null path is passed along with the message.
        await OpenPathAsync(SelectedBaseline?.OutputPosPath, "Position output is not available.");
    }

    private async Task ViewConfigAsync()
    {
        await OpenPathAsync(SelectedBaseline?.ConfigPath, "Configuration file is not available.");
    }
}
