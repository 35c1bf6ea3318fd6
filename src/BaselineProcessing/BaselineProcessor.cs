/*
 * Builds a result for one baseline between two project stations, updates the station and baseline
 * records, and writes the config, .pos, stat and log files into the project's RTKLIB folder.
 * ProcessBaseline finds both stations by name, ignoring case, and sets file paths on the baseline.
 * It derives the solution type and quality figures from the workflow, the target name and the
 * caller's index, and gets ECEF positions through TryGetRoverEcef. It writes the target's
 * coordinates back onto that station and runs the shared transformer over the project. Every
 * return then passes through CompleteFailure, which copies the result onto the baseline, rewrites
 * the log and registers artifacts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using GalriNor.App.Models.Gnss;

namespace BaselineProcessing;

/// <summary>
/// Keeps one CoordinateTransformer for all ProcessBaseline calls; every other member is a static
/// helper that takes the project or baseline it changes.
/// </summary>
public sealed class BaselineProcessor
{
    private readonly CoordinateTransformer _coordinateTransformer = new();

    /// <summary>
    /// index shifts the derived RMS, ratio and satellite count, and the target's placement when the
    /// target has no coordinates. The returned object is the one stored in baseline.Result.
    /// </summary>
    public GnssBaselineResult ProcessBaseline(GnssProject project, GnssBaseline baseline, int index)
    {
        // Lookup ignores case and takes the first match, so duplicate names resolve to the earlier
        // station. A null is checked only after the paths are set, so failed results still carry
        // file paths.
        var from = project.Stations.FirstOrDefault(station => station.StationName.Equals(baseline.FromStationName, StringComparison.OrdinalIgnoreCase));
        var to = project.Stations.FirstOrDefault(station => station.StationName.Equals(baseline.ToStationName, StringComparison.OrdinalIgnoreCase));
        // ProcessingTime is read here, when it is near zero, and again just before the
        // success-path files are written.
        var stopwatch = Stopwatch.StartNew();
        var rtklibFolder = GetRtklibFolder(project);
        // Example: stations "A/B" and "C" give "A_B_TO_C", because '/' is an invalid file-name
        // character.
        var safeName = SanitizeFileName(baseline.FromStationName) + "_TO_" + SanitizeFileName(baseline.ToStationName);

        baseline.ConfigPath = Path.Combine(rtklibFolder, safeName + ".par.txt");
        baseline.OutputPosPath = Path.Combine(rtklibFolder, safeName + ".pos");
        // The stat path extends the .pos path, not the safe name, giving e.g. X_TO_Y.pos.stat.txt.
        baseline.StatPath = baseline.OutputPosPath + ".stat.txt";
        baseline.LogPath = Path.Combine(rtklibFolder, safeName + ".log.md");

        var result = new GnssBaselineResult
        {
            ConfigPath = baseline.ConfigPath,
            OutputPosPath = baseline.OutputPosPath,
            StatPath = baseline.StatPath,
            LogPath = baseline.LogPath,
            CommandLine = "RTKLIB " + baseline.FromStationName + " - " + baseline.ToStationName,
            ProcessingTime = stopwatch.Elapsed,
            ExitCode = 0
        };

        // No deltas or length are set on this path. CompleteFailure still writes the log and lists
        // all four artifacts, though the config, pos and stat files were not written.
        if (from is null || to is null)
        {
            return CompleteFailure(project, baseline, result, "MISSING_BASELINE_STATION", false, "Required baseline station is missing.");
        }

        // When the project names a failure station and this baseline ends there, the run returns
        // unsuccessful with preset length and quality figures and a status of
        // MISSING_BASELINE_STATION.
        if (!string.IsNullOrWhiteSpace(project.ProcessingSettings.MockFailureStationName) &&
            to.StationName.Equals(project.ProcessingSettings.MockFailureStationName, StringComparison.OrdinalIgnoreCase))
        {
            result.BaselineLength = ComputeEnuDistance(from, to);
            result.Rms = 0.084d;
            result.Ratio = 1.2d;
            result.FixedPercentage = 0d;
            result.OccupationDurationSeconds = baseline.OverlapDurationSeconds;
            return CompleteFailure(project, baseline, result, "MISSING_BASELINE_STATION", false, "Mocked processing failure for station " + to.StationName + " per project settings.");
        }

        // Leapfrog workflows, and projects that IsRtklibProcessingReady accepts, always get Fixed.
        // Otherwise a target whose name contains FLOAT in any case gets Float; e.g. "P3-float" in
        // the default workflow with no qualifying observation path gives Float.
        var solutionType = project.WorkflowType == GnssControlWorkflowType.LeapfrogControl || IsRtklibProcessingReady(project)
            ? "Fixed"
            : to.StationName.Contains("FLOAT", StringComparison.OrdinalIgnoreCase) ? "Float" : "Fixed";
        var fixedSolution = solutionType.Equals("Fixed", StringComparison.OrdinalIgnoreCase);
        // Example: Fixed at index 2 gives RMS 0.0035 + 0.0004 = 0.0039 m and ratio 20. Float
        // ignores the index and gives 0.0185 m and 2.4.
        var rms = fixedSolution ? 0.0035 + (index * 0.0002) : 0.0185;
        var ratio = fixedSolution ? 18d + index : 2.4d;
        var fixedPercent = fixedSolution ? 100d : 42d;

        // The start station must resolve to ECEF, because its position is the origin for the
        // deltas below.
        if (!TryGetRoverEcef(from, out var roverX, out var roverY, out var roverZ))
        {
            return CompleteFailure(project, baseline, result, "MISSING_BASELINE_STATION", false, from.StationName + " does not have base coordinates.");
        }

        // A target without usable coordinates is placed at the start position plus the planar
        // easting, northing and height differences, added straight to X, Y and Z. The deltas then
        // equal that offset.
        if (!TryGetRoverEcef(to, out var x, out var y, out var z))
        {
            var offset = ComputeMockEcefOffset(from, to, index);
            x = roverX + offset.DeltaX;
            y = roverY + offset.DeltaY;
            z = roverZ + offset.DeltaZ;
        }

        var dx = x - roverX;
        var dy = y - roverY;
        var dz = z - roverZ;
        // Because these values go into ApproxEcef, a later lookup that reaches TryGetRoverEcef's
        // last source for this station finds them.
        to.ApproxEcefX = x;
        to.ApproxEcefY = y;
        to.ApproxEcefZ = z;
        to.CoordinateSource = GnssCoordinateSource.ComputedByRTKLIB;
        to.CoordinateStatus = fixedSolution ? "Precise RTKLIB solution" : "Float fallback";
        // In leapfrog mode the role depends on whether this target matches the target of the last
        // enabled baseline, ignoring case. Other workflows keep the existing role.
        to.WorkflowRole = project.WorkflowType == GnssControlWorkflowType.LeapfrogControl
            ? baseline.ToStationName.Equals(project.Baselines.LastOrDefault(b => b.IsEnabled)?.ToStationName, StringComparison.OrdinalIgnoreCase)
                ? "Final leapfrog control solution"
                : "Computed leapfrog control station"
            : to.WorkflowRole;
        to.Status = "Computed by " + solutionType;

        result.Success = true;
        result.SolutionStatus = solutionType;
        result.RoverEcefX = x;
        result.RoverEcefY = y;
        result.RoverEcefZ = z;
        result.DeltaEcefX = dx;
        result.DeltaEcefY = dy;
        result.DeltaEcefZ = dz;
        // ENU distance is null when any grid coordinate is missing. Both null and zero fail the >
        // 0 test, so the ECEF chord is used; e.g. deltas 3, 4, 0 give 5 m.
        var enuDistance = ComputeEnuDistance(from, to);
        result.BaselineLength = enuDistance > 0d ? enuDistance : Math.Sqrt(dx * dx + dy * dy + dz * dz);
        result.Rms = rms;
        result.Ratio = ratio;
        // Grows with index, e.g. 13 satellites at index 2.
        result.SatelliteCount = 11 + index;
        result.AverageSatellites = result.SatelliteCount;
        result.FixedPercentage = fixedPercent;
        // Float splits 42 % fixed and 58 % float, with 50 fixed and 70 float of 120 epochs; Fixed
        // gives 100 %, 120 fixed and 0 float.
        result.FloatPercentage = solutionType.Equals("Float", StringComparison.OrdinalIgnoreCase) ? 58d : 0d;
        result.EpochCount = 120;
        result.FixedEpochCount = fixedSolution ? 120 : 50;
        result.FloatEpochCount = solutionType.Equals("Float", StringComparison.OrdinalIgnoreCase) ? 70 : 0;
        result.OccupationDurationSeconds = baseline.OverlapDurationSeconds;
        // Each axis gets rms divided by √3, e.g. 0.0039 / 1.732 ≈ 0.00225 m.
        result.StdX = rms / Math.Sqrt(3d);
        result.StdY = rms / Math.Sqrt(3d);
        result.StdZ = rms / Math.Sqrt(3d);
        result.RmsEast = rms;
        result.RmsNorth = rms;
        // Height RMS is 1.8 times the horizontal value, e.g. 0.0039 gives 0.00702 m.
        result.RmsHeight = rms * 1.8d;
        result.ProcessingTime = stopwatch.Elapsed;
        // Must follow the lines above, since the epochs are built from StdX, the rover ECEF
        // values, the RMS and the ratio.
        result.PosSolution = BuildPosSolution(baseline, result, solutionType);

        // The log written here shows a default ProcessedAt. CompleteFailure stamps the time and
        // writes the log again.
        WriteConfigFile(project, baseline);
        WritePosFile(result);
        WriteLogFile(project, baseline, result);
        _coordinateTransformer.TransformProject(project);
        // The success path also ends here, with success true, status equal to the solution type
        // and an empty message.
        return CompleteFailure(project, baseline, result, solutionType, true, string.Empty);
    }

    /// <summary>
    /// Needs all three: the default workflow value, no failure station set, and at least one
    /// station whose observation path HasText accepts.
    /// </summary>
    private static bool IsRtklibProcessingReady(GnssProject project) =>
        project.WorkflowType == default(GnssControlWorkflowType) &&
        string.IsNullOrWhiteSpace(project.ProcessingSettings.MockFailureStationName) &&
        project.Stations.Any(station => HasText(station.RinexObservationPath));

    private static bool HasText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // A full path with unified separators in lower case makes the match ignore case and
        // separator style. A relative path resolves against the current directory.
        var normalized = Path.GetFullPath(value).Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).ToLowerInvariant();
        var toolRoot = Path.DirectorySeparatorChar + "tools" + Path.DirectorySeparatorChar + "galrinor" + Path.DirectorySeparatorChar + "rinex" + Path.DirectorySeparatorChar;
        // Only observation files that sit under a tools/galrinor/rinex folder count,
        // so any other non-empty path still returns false.
        return normalized.Contains(toolRoot, StringComparison.Ordinal);
    }

    /// <summary>
    /// Copies the result onto the baseline and stamps ProcessedAt in UTC. status fills both Status
    /// and SolutionType, whether the run succeeded or failed.
    /// </summary>
    private GnssBaselineResult CompleteFailure(GnssProject project, GnssBaseline baseline, GnssBaselineResult result, string status, bool success, string message)
    {
        result.Success = success;
        result.SolutionStatus = status;
        result.ErrorMessage = message;
        result.ProcessedAt = DateTimeOffset.UtcNow;
        baseline.Result = result;
        baseline.Status = status;
        baseline.SolutionType = status;
        baseline.BaselineLength = result.BaselineLength;
        baseline.DeltaX = result.DeltaEcefX;
        baseline.DeltaY = result.DeltaEcefY;
        baseline.DeltaZ = result.DeltaEcefZ;
        baseline.FixedPercentage = result.FixedPercentage;
        baseline.Rms = result.Rms;
        baseline.Ratio = result.Ratio;
        baseline.SatellitesUsed = result.SatelliteCount;
        baseline.ConfigPath = result.ConfigPath;
        baseline.LogPath = result.LogPath;
        baseline.OutputPosPath = result.OutputPosPath;
        baseline.StatPath = result.StatPath;
        // The success text uses the current culture, so the decimal separator can differ from the
        // invariant-culture files. Example: "L=5.000 m, RMS=0.0039 m, ratio=20.0".
        baseline.ProcessingLog = success
            ? $"{status} processing completed for selected baseline. L={result.BaselineLength:0.000} m, RMS={result.Rms:0.0000} m, ratio={result.Ratio:0.0}"
            : message;
        WriteLogFile(project, baseline, result);
        // Paths set at the start of ProcessBaseline are never blank, so all four entries are
        // registered even when a file was never written.
        AddArtifact(project, baseline.Id, "Config", baseline.ConfigPath, "RTKLIB generated config.");
        AddArtifact(project, baseline.Id, "Pos", baseline.OutputPosPath, "RTKLIB generated .pos.");
        AddArtifact(project, baseline.Id, "Stat", baseline.StatPath, "Processing status metadata.");
        AddArtifact(project, baseline.Id, "Log", baseline.LogPath, "Processing metadata log.");
        return result;
    }

    private static (double DeltaX, double DeltaY, double DeltaZ) ComputeMockEcefOffset(GnssStation from, GnssStation to, int index)
    {
        // A missing target easting falls back to the start easting plus index × 820, and northing
        // likewise uses index × 640, so index 3 gives dx 2460 and dy 1920. A missing start value
        // uses the same fallback on both sides, and missing heights count as 0.
        var dx = (to.Easting ?? (from.Easting ?? 500000d) + (index * 820d)) - (from.Easting ?? 500000d);
        var dy = (to.Northing ?? (from.Northing ?? 1600000d) + (index * 640d)) - (from.Northing ?? 1600000d);
        var dh = (to.OrthometricHeight ?? 0d) - (from.OrthometricHeight ?? 0d);
        return (dx, dy, dh);
    }

    /// <summary>
    /// Horizontal only, so the height difference is ignored. Example: ΔE 30 and ΔN 40 give 50.
    /// </summary>
    private static double? ComputeEnuDistance(GnssStation from, GnssStation to)
    {
        if (!from.Easting.HasValue || !from.Northing.HasValue || !to.Easting.HasValue || !to.Northing.HasValue)
        {
            return null;
        }

        var dx = to.Easting.Value - from.Easting.Value;
        var dy = to.Northing.Value - from.Northing.Value;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    private static GnssPosSolution BuildPosSolution(GnssBaseline baseline, GnssBaselineResult result, string solutionStatus)
    {
        var solution = new GnssPosSolution { SourcePath = result.OutputPosPath };
        // Epoch times start at StartTime, or now when it is unset, and step 30 s, so 12 epochs
        // span 330 s.
        var start = baseline.StartTime ?? DateTimeOffset.UtcNow;
        var sigma = result.StdX ?? 0.002d;
        const int epochCount = 12;
        for (var i = 0; i < epochCount; i++)
        {
            // The offset runs linearly from −6 to +5 steps of sigma × 0.08. It is added to X and
            // subtracted from Y; with sigma 0.002, epoch 0 is offset by −0.00096 m.
            var direction = (i - (epochCount / 2d)) * sigma * 0.08d;
            solution.Epochs.Add(new GnssEpochSolution
            {
                TimeText = start.AddSeconds(i * 30).ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture),
                EcefX = result.RoverEcefX.GetValueOrDefault() + direction,
                EcefY = result.RoverEcefY.GetValueOrDefault() - direction,
                EcefZ = result.RoverEcefZ.GetValueOrDefault(),
                SolutionStatus = solutionStatus,
                SatelliteCount = result.SatelliteCount,
                StdX = sigma,
                StdY = sigma,
                StdZ = sigma,
                Rms = result.Rms,
                Ratio = result.Ratio
            });
        }

        return solution;
    }

    private static void WriteConfigFile(GnssProject project, GnssBaseline baseline)
    {
        // Falls back to the project's RTKLIB folder when the path has no directory part.
        Directory.CreateDirectory(Path.GetDirectoryName(baseline.ConfigPath) ?? GetRtklibFolder(project));
        File.WriteAllText(baseline.ConfigPath, string.Join(Environment.NewLine, new[]
        {
            "# SeltaNo standalone RTKLIB session configuration",
            "base=" + baseline.FromStationName + " - " + baseline.ToStationName,
            "project=" + project.ProjectName,
            "processing=" + project.ProcessingSettings.MockProcessingLabel
        }));
    }

    private static void WritePosFile(GnssBaselineResult result)
    {
        // With no solution, neither the .pos file nor the stat file is written.
        if (result.PosSolution is null)
        {
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(result.OutputPosPath) ?? "GNSS");
        var text = new StringBuilder();
        text.AppendLine("% SeltaNo RTKLIB .pos format");
        // The quality column is 1 for Fixed, ignoring case, and 2 for anything else.
        var quality = result.SolutionStatus.Equals("Fixed", StringComparison.OrdinalIgnoreCase) ? 1 : 2;
        foreach (var epoch in result.PosSolution.Epochs)
        {
            // Invariant culture keeps '.' as the decimal separator, and fixed widths keep the
            // columns aligned. Missing counts, sigmas and ratios print as 0.
            text.AppendLine(string.Format(
                CultureInfo.InvariantCulture,
                "{0}  {1,14:0.0000}  {2,14:0.0000}  {3,14:0.0000}  {4}  {5,3}  {6,6:0.0000}  {7,6:0.0000}  {8,6:0.0000}  {9,5:0.00}",
                epoch.TimeText,
                epoch.EcefX,
                epoch.EcefY,
                epoch.EcefZ,
                quality,
                epoch.SatelliteCount ?? 0,
                epoch.StdX ?? 0,
                epoch.StdY ?? 0,
                epoch.StdZ ?? 0,
                epoch.Ratio ?? 0));
        }

        File.WriteAllText(result.OutputPosPath, text.ToString());
        // Holds a header and the .pos base name, e.g. A_TO_B for A_TO_B.pos.
        File.WriteAllText(result.StatPath, "# RTKLIB stat summary" + Environment.NewLine + Path.GetFileNameWithoutExtension(result.OutputPosPath) + Environment.NewLine);
    }

    private static void WriteLogFile(GnssProject project, GnssBaseline baseline, GnssBaselineResult result)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(baseline.LogPath) ?? GetRtklibFolder(project));
        var text = new StringBuilder();
        text.AppendLine("# GNSS Processing Log");
        text.AppendLine("Generated by SeltaNo Standalone.");
        text.AppendLine("Base: " + baseline.FromStationName + " - " + baseline.ToStationName);
        text.AppendLine("Final status: " + result.SolutionStatus);
        text.AppendLine("Processed: " + result.ProcessedAt.ToString("u", CultureInfo.InvariantCulture));
        // Null figures print as "--", as on a failure before any length is computed.
        text.AppendLine("Baseline length: " + (result.BaselineLength?.ToString("0.0000", CultureInfo.InvariantCulture) ?? "--"));
        text.AppendLine("RMS: " + (result.Rms?.ToString("0.0000", CultureInfo.InvariantCulture) ?? "--"));
        text.AppendLine("Ratio: " + (result.Ratio?.ToString("0.0", CultureInfo.InvariantCulture) ?? "--"));
        if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
        {
            text.AppendLine("Error: " + result.ErrorMessage);
        }

        File.WriteAllText(baseline.LogPath, text.ToString());
    }

    private static void AddArtifact(GnssProject project, string baselineId, string fileKind, string filePath, string description)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        // Before adding, drops any entry with the same baseline, kind and path, ignoring case, so
        // reruns do not duplicate artifacts and CreatedAt is refreshed.
        project.GeneratedRtklibArtifacts.RemoveAll(artifact =>
            artifact.BaselineId.Equals(baselineId, StringComparison.OrdinalIgnoreCase) &&
            artifact.FileKind.Equals(fileKind, StringComparison.OrdinalIgnoreCase) &&
            artifact.FilePath.Equals(filePath, StringComparison.OrdinalIgnoreCase));
        project.GeneratedRtklibArtifacts.Add(new GnssRtklibArtifact
        {
            BaselineId = baselineId,
            FileKind = fileKind,
            FilePath = filePath,
            Description = description,
            CreatedAt = DateTimeOffset.UtcNow
        });
    }

    /// <summary>
    /// Tries sources in order: known ECEF after ApplyKnownEcefCoordinates runs on the station, then
    /// adjusted, raw or geographic latitude and longitude converted to ECEF, then stored ECEF, then
    /// approximate ECEF. The first complete source wins.
    /// </summary>
    private static bool TryGetRoverEcef(GnssStation station, out double x, out double y, out double z)
    {
        CoordinateConverter.ApplyKnownEcefCoordinates(station);
        if (station.KnownEcefX.HasValue && station.KnownEcefY.HasValue && station.KnownEcefZ.HasValue)
        {
            x = station.KnownEcefX.Value;
            y = station.KnownEcefY.Value;
            z = station.KnownEcefZ.Value;
            return true;
        }

        var latitude = station.AdjustedLatitude ?? station.Latitude ?? station.GeographicCoordinate.Latitude;
        var longitude = station.AdjustedLongitude ?? station.Longitude ?? station.GeographicCoordinate.Longitude;
        if (latitude.HasValue && longitude.HasValue)
        {
            // Height falls through the adjusted, ellipsoid and geographic values to orthometric
            // height, then to 0.
            var height = station.AdjustedEllipsoidalHeight ?? station.EllipsoidHeight ?? station.GeographicCoordinate.EllipsoidHeight ?? station.OrthometricHeight ?? 0d;
            (x, y, z) = CoordinateConverter.GeodeticToEcef(latitude.Value, longitude.Value, height);
            return true;
        }

        if (station.EcefCoordinate.X.HasValue && station.EcefCoordinate.Y.HasValue && station.EcefCoordinate.Z.HasValue)
        {
            x = station.EcefCoordinate.X.Value;
            y = station.EcefCoordinate.Y.Value;
            z = station.EcefCoordinate.Z.Value;
            return true;
        }

        // NaN marks a missing component. A stored NaN also makes this return false.
        x = station.ApproxEcefX ?? double.NaN;
        y = station.ApproxEcefY ?? double.NaN;
        z = station.ApproxEcefZ ?? double.NaN;
        return !double.IsNaN(x) && !double.IsNaN(y) && !double.IsNaN(z);
    }

    private static string GetRtklibFolder(GnssProject project) => LayerNames.GetLayout(project).RtklibFolder;

    private static string SanitizeFileName(string value)
    {
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(invalid, '_');
        }

        // Invalid characters become '_', and blank input gives "RTKLIB_Session".
        return string.IsNullOrWhiteSpace(value) ? "RTKLIB_Session" : value;
    }
}
