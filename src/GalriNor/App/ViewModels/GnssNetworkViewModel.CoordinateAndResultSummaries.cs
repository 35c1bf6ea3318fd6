/*
 * Builds the display text for a GNSS baseline network: the static-results summary, the base and
 * rover coordinate descriptions, the validation summary against a reference dataset, and the log
 * reports. UpdateStaticResultsSummary is the hub. It picks the baseline to show, looks up its base
 * and rover stations by name, prefers values from the baseline's Result over the baseline's own
 * fields, and fills the StaticResultsSummary* properties through the Describe* helpers. For the
 * rover, coordinates stored on the station win over the ECEF triplet in the result. The fields
 * pendingDataset and referenceComparison are shared state: while a dataset is pending, the
 * validation summary compares the shown result with the dataset's reference result.
 */
using BaselineProcessing;
using GalriNor.App.Models.Gnss;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GalriNor.App.ViewModels;

public sealed partial class GnssNetworkViewModel : ViewModelBase
{
    // Texts of the baseline and station coordinate summaries.
    private const string BaseCoordinateUnavailableMessage = "Base coordinate unavailable";
    private const string RoverCoordinateUnavailableMessage = "Rover coordinate unavailable";
    private const string RoverCoordinateNotGeneratedMessage = "Rover coordinate not generated yet";
    private const string RoverCoordinateQualityUnavailableMessage = "ECEF coordinate unavailable";
    private const string RoverComputedQualityUnavailableText = "Geographic coordinate unavailable";
    private const string StaticResultsSummarySolutionPlaceholderText = "-";
    /// <summary>
    /// Multi-part coordinate texts put each coordinate form on its own line using the platform
    /// newline, which is "\r\n" on Windows.
    /// </summary>
    private static readonly string CoordinateLineSeparator = Environment.NewLine;

    // Status a baseline keeps until it is processed (GnssBaseline's initial Status), and the
    // solution types the solution label tells apart.
    private const string QueuedBaselineStatus = "-";
    private const string StandardSolutionType = "standard";
    private const string PppArSolutionType = "ppp-ar";

    /// <summary>
    /// Lists every complete coordinate form the station holds, in a fixed order: geographic, then
    /// projected, then ECEF. A null station and a station with no complete form give the same
    /// unavailable message.
    /// </summary>
    private static string DescribeStationCoordinates(GnssStation? station)
    {
        if (station == null)
        {
            return BaseCoordinateUnavailableMessage;
        }

        var parts = new List<string>();
        if (HasGeographicCoordinate(station))
        {
            parts.Add(DescribeGeographic(station));
        }

        if (HasProjectedCoordinate(station))
        {
            parts.Add(DescribeProjected(station));
        }

        if (HasEcefCoordinate(station))
        {
            parts.Add(DescribeEcef(station));
        }

        return parts.Count == 0
            ? BaseCoordinateUnavailableMessage
            : string.Join(CoordinateLineSeparator, parts);
    }

    /// <summary>
    /// Unlike the base description, this fills gaps from the result. A missing geographic
    /// coordinate is derived from the result's rover ECEF through coordinateTransformer, and
    /// missing station ECEF is taken from the result as is. For example, a rover station with only
    /// easting/northing, plus a result with all three ECEF values, gives three lines: transformed
    /// N/E/H, the projected E/N/H, and the result's X/Y/Z.
    /// </summary>
    private string ComputedCoordinateText(
        GnssBaseline? baseline,
        GnssBaselineResult? result,
        GnssStation? roverStation)
    {
        // Without a baseline there is nothing to report, even if a rover station is passed.
        if (baseline == null)
        {
            return RoverCoordinateUnavailableMessage;
        }

        var parts = new List<string>();
        if (HasGeographicCoordinate(roverStation))
        {
            parts.Add(DescribeGeographic(roverStation!));
        }
        else if (TryGetRoverEcef(result, out var ecefX, out var ecefY, out var ecefZ))
        {
            var (latitude, longitude, ellipsoidHeight) = coordinateTransformer.EcefToGeodetic(ecefX, ecefY, ecefZ);
            parts.Add($"N {latitude:F6}, E {longitude:F6}, H {ellipsoidHeight:F3} m");
        }

        if (HasProjectedCoordinate(roverStation))
        {
            parts.Add(DescribeProjected(roverStation!));
        }

        if (HasEcefCoordinate(roverStation))
        {
            parts.Add(DescribeEcef(roverStation!));
        }
        else if (TryGetRoverEcef(result, out var resultX, out var resultY, out var resultZ))
        {
            parts.Add($"X {resultX:F3}, Y {resultY:F3}, Z {resultZ:F3}");
        }

        // Nothing is known for the rover. The message then depends on IsDisplayable: a baseline
        // that has been processed or has a solution reads "not generated yet", and a queued one
        // reads "unavailable".
        if (parts.Count > 0)
        {
            return string.Join(CoordinateLineSeparator, parts);
        }

        return IsDisplayable(baseline)
            ? RoverCoordinateNotGeneratedMessage
            : RoverCoordinateUnavailableMessage;
    }

    /// <summary>
    /// Single-line geographic text for the rover. Station latitude/longitude win. Otherwise the
    /// result's ECEF is converted. If neither exists, the geographic-unavailable text is returned.
    /// </summary>
    private string DescribeRoverComputedCoordinate(GnssBaselineResult? result, GnssStation? roverStation)
    {
        if (HasGeographicCoordinate(roverStation))
        {
            return DescribeGeographic(roverStation!);
        }

        if (!TryGetRoverEcef(result, out var ecefX, out var ecefY, out var ecefZ))
        {
            return RoverComputedQualityUnavailableText;
        }

        var (latitude, longitude, ellipsoidHeight) = coordinateTransformer.EcefToGeodetic(ecefX, ecefY, ecefZ);
        return $"N {latitude:F6}, E {longitude:F6}, H {ellipsoidHeight:F3} m";
    }

    /// <summary>
    /// ECEF counterpart of DescribeRoverComputedCoordinate: the station's full X/Y/Z first, then
    /// the result's rover ECEF, then the ECEF-unavailable text.
    /// </summary>
    private static string RoverEcefText(
        GnssBaselineResult? result,
        GnssStation? roverStation)
    {
        if (HasEcefCoordinate(roverStation))
        {
            return DescribeEcef(roverStation!);
        }

        if (TryGetRoverEcef(result, out var ecefX, out var ecefY, out var ecefZ))
        {
            return $"X {ecefX:F3}, Y {ecefY:F3}, Z {ecefZ:F3}";
        }

        return RoverCoordinateQualityUnavailableMessage;
    }

    /// <summary>
    /// A baseline counts as fixed when its result carries a complete rover ECEF. Otherwise it
    /// counts as fixed when the rover station has a fixed-like status and at least one complete
    /// coordinate form. A baseline with no Result is never fixed, whatever the station says.
    /// </summary>
    private bool IsFixedBaseline(GnssBaseline? baseline)
    {
        if (baseline?.Result == null)
        {
            return false;
        }

        if (TryGetRoverEcef(baseline.Result, out _, out _, out _))
        {
            return true;
        }

        var roverStation = FindStationByName(baseline.ToStationName);
        if (roverStation == null)
        {
            return false;
        }

        // CoordinateStatus must equal "Fixed" or "Computed" exactly, ignoring case, while Status
        // only has to contain "Fixed" as a substring.
        return (roverStation.CoordinateStatus.Equals("Fixed", StringComparison.OrdinalIgnoreCase) ||
                roverStation.CoordinateStatus.Equals("Computed", StringComparison.OrdinalIgnoreCase) ||
                roverStation.Status.Contains("Fixed", StringComparison.OrdinalIgnoreCase)) &&
               (HasEcefCoordinate(roverStation) ||
                HasGeographicCoordinate(roverStation) ||
                HasProjectedCoordinate(roverStation));
    }

    /// <summary>
    /// Succeeds only when all three rover ECEF components are present. If any one is null, the
    /// outputs are set to zero and false is returned, so callers must check the return value rather
    /// than the zeros.
    /// </summary>
    private static bool TryGetRoverEcef(GnssBaselineResult? result, out double ecefX, out double ecefY, out double ecefZ)
    {
        if (result?.RoverEcefX is double x && result.RoverEcefY is double y && result.RoverEcefZ is double z)
        {
            ecefX = x;
            ecefY = y;
            ecefZ = z;
            return true;
        }

        ecefX = 0d;
        ecefY = 0d;
        ecefZ = 0d;
        return false;
    }

    private GnssStation? SelectedFromStation()
    {
        return FindStationByName(SelectedBaseline?.FromStationName);
    }

    /// <summary>
    /// Prefers the selected baseline's from-station when it is known control. Otherwise it takes
    /// the first station that passes IsUsedKnownControlStation, then the first that passes
    /// IsBaseStation, in Stations order. It returns null when none match.
    /// </summary>
    private GnssStation? FindBaseStation()
    {
        if (SelectedBaseline != null)
        {
            var fromStation = FindStationByName(SelectedBaseline.FromStationName);
            if (fromStation?.IsKnownControl == true)
            {
                return fromStation;
            }
        }

        return Stations.FirstOrDefault(station => IsUsedKnownControlStation(station))
               ?? Stations.FirstOrDefault(IsBaseStation);
    }

    private GnssStation? SelectedToStation()
    {
        return FindStationByName(SelectedBaseline?.ToStationName);
    }

    /// <summary>
    /// Missing ellipsoid height is shown as 0, so "H 0.000 m" can mean either an absent height or a
    /// real zero. The number formats follow the current culture, because interpolation does not
    /// pass CultureInfo.InvariantCulture.
    /// </summary>
    private static string DescribeGeographic(GnssStation? station)
    {
        if (station?.GeographicCoordinate.Latitude is not double latitude ||
            station.GeographicCoordinate.Longitude is not double longitude)
        {
            return RoverComputedQualityUnavailableText;
        }

        var ellipsoidHeight = station.GeographicCoordinate.EllipsoidHeight ?? 0d;
        return $"N {latitude:F6}, E {longitude:F6}, H {ellipsoidHeight:F3} m";
    }

    /// <summary>
    /// Height is not required here; only latitude and longitude decide whether a geographic form
    /// exists.
    /// </summary>
    private static bool HasGeographicCoordinate(GnssStation? station)
    {
        return station?.GeographicCoordinate.Latitude is not null &&
               station.GeographicCoordinate.Longitude is not null;
    }

    /// <summary>
    /// When easting or northing is missing, the projected coordinate's own Status is put in the
    /// message. "unknown" is used when the station or that status is null.
    /// </summary>
    private static string DescribeProjected(GnssStation? station)
    {
        if (station?.ProjectedCoordinate.Easting is not double easting ||
            station.ProjectedCoordinate.Northing is not double northing)
        {
            var status = station?.ProjectedCoordinate.Status ?? "unknown";
            return "Survey coordinate unavailable (" + status + ")";
        }

        var elevation = station.ProjectedCoordinate.Elevation ?? 0d;
        return $"E {easting:F3}, N {northing:F3}, H {elevation:F3} m";
    }

    private static bool HasProjectedCoordinate(GnssStation? station)
    {
        return station?.ProjectedCoordinate.Easting is not null &&
               station.ProjectedCoordinate.Northing is not null;
    }

    /// <summary>
    /// All three axes are required; a partial ECEF triplet is treated as absent.
    /// </summary>
    private static string DescribeEcef(GnssStation? station)
    {
        if (station?.EcefCoordinate.X is not double x ||
            station.EcefCoordinate.Y is not double y ||
            station.EcefCoordinate.Z is not double z)
        {
            return RoverCoordinateQualityUnavailableMessage;
        }

        return $"X {x:F3}, Y {y:F3}, Z {z:F3}";
    }

    private static bool HasEcefCoordinate(GnssStation? station)
    {
        return station?.EcefCoordinate.X is not null &&
               station.EcefCoordinate.Y is not null &&
               station.EcefCoordinate.Z is not null;
    }

    /// <summary>
    /// solutionType must not be null, since Equals is called on it. Only "standard" with dual
    /// frequency gives "G + C + E"; "ppp-ar", single-frequency standard and any other value all
    /// give "G".
    /// </summary>
    private static string SolutionTypeLabel(string solutionType, bool useDualFrequency)
    {
        if (solutionType.Equals(StandardSolutionType, StringComparison.OrdinalIgnoreCase))
        {
            return useDualFrequency ? "G + C + E" : "G";
        }

        if (solutionType.Equals(PppArSolutionType, StringComparison.OrdinalIgnoreCase))
        {
            return "G";
        }

        return "G";
    }

    /// <summary>
    /// Zero and negative ratios show as "-". Positive ones use two decimals with invariant culture,
    /// so 3.456 becomes "3.46" on any locale.
    /// </summary>
    private static string FormatRatio(double value)
    {
        return value <= 0 ? "-" : value.ToString("F2", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Null gives "N/A". The offset is not part of the format, so two instants in different offsets
    /// can print the same text.
    /// </summary>
    private static string FormatOptionalUnits(DateTimeOffset? value)
    {
        return value?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? "N/A";
    }

    /// <summary>
    /// Durations of one hour or more are shown as hours:minutes, and shorter ones as
    /// minutes:seconds. For example, 1 h 5 min 30 s has TotalHours 1.09, giving "1:05", while 45
    /// min 7 s gives "45:07". The output has no unit marker, so callers must label which form
    /// applies.
    /// </summary>
    private static string FormatDuration(TimeSpan duration)
    {
        if (duration.TotalHours >= 1d)
        {
            return $"{(int)duration.TotalHours}:{duration.Minutes:00}";
        }

        return $"{duration.Minutes}:{duration.Seconds:00}";
    }

    /// <summary>
    /// Only the search name is trimmed, not the stored station names, and matching ignores case. "
    /// b01 " finds "B01", but a station stored as "B01 " is not found. With duplicate names, the
    /// first in Stations wins.
    /// </summary>
    private GnssStation? FindStationByName(string? stationName)
    {
        if (string.IsNullOrWhiteSpace(stationName))
        {
            return null;
        }

        return Stations.FirstOrDefault(station =>
            station.StationName.Equals(stationName.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The four ECEF triplets are checked only after CoordinateConverter.ApplyKnownEcefCoordinates
    /// has run on the station, so they are read as that call leaves them. Any one complete triplet
    /// is enough.
    /// </summary>
    private static bool HasKnownCoordinates(GnssStation? station)
    {
        if (station == null)
        {
            return false;
        }

        CoordinateConverter.ApplyKnownEcefCoordinates(station);
        return (station.KnownEcefX.HasValue && station.KnownEcefY.HasValue && station.KnownEcefZ.HasValue) ||
               (station.ApproxEcefX.HasValue && station.ApproxEcefY.HasValue && station.ApproxEcefZ.HasValue) ||
               (station.EcefX.HasValue && station.EcefY.HasValue && station.EcefZ.HasValue) ||
               (station.EcefCoordinate.X.HasValue && station.EcefCoordinate.Y.HasValue && station.EcefCoordinate.Z.HasValue);
    }

    private string GetRinexObservationPath(string? stationName)
    {
        var station = FindStationByName(stationName);
        if (station != null && !string.IsNullOrWhiteSpace(station.RinexObservationPath))
        {
            return station.RinexObservationPath;
        }

        return "(no RINEX file)";
    }

    private static string NonBlankOrDefault(string? path)
    {
        return string.IsNullOrWhiteSpace(path) ? "-" : path;
    }

    /// <summary>
    /// With no pending dataset, the plain baseline summary is shown. With one,
    /// BuildValidationSummary runs and also refreshes referenceComparison.
    /// </summary>
    private void UpdateValidationSummary()
    {
        var selectedBaseline = ResolveSelectedOrDisplayBaseline();
        ValidationSummaryText = pendingDataset == null
            ? BuildBaselineSummary(selectedBaseline)
            : BuildValidationSummary(selectedBaseline);
    }

    /// <summary>
    /// Without a pending dataset there is no reference to compare with, so the call does nothing
    /// and keeps the current comparison.
    /// </summary>
    private void ApplyReferenceComparison(GnssBaselineResult? result)
    {
        if (pendingDataset == null)
        {
            return;
        }

        referenceComparison = datasetValidator.CompareBaseline(pendingDataset.ReferenceResult, result);
        RaiseSummaryPropertiesChanged();
    }

    /// <summary>
    /// Clears both pieces of shared comparison state. Later summaries then fall back to the plain
    /// baseline summary until a new dataset is set.
    /// </summary>
    private void ResetComparison()
    {
        pendingDataset = null;
        referenceComparison = new ReferenceComparison();
        RaiseSummaryPropertiesChanged();
    }

    /// <summary>
    /// Only ValidationSummaryText is announced; other comparison-dependent properties must be
    /// raised elsewhere if they are bound.
    /// </summary>
    private void RaiseSummaryPropertiesChanged()
    {
        OnPropertyChanged(nameof(ValidationSummaryText));
    }

    private string BuildValidationSummary(GnssBaseline? baseline)
    {
        if (pendingDataset == null)
        {
            return BuildBaselineSummary(baseline);
        }

        // No computed result yet: only the reference values are listed, on lines separated by
        // "\n", and referenceComparison is left as it was.
        if (baseline?.Result == null)
        {
            return $"Dataset: {pendingDataset.Metadata.DatasetName}\nReference solution: {pendingDataset.ReferenceResult.Solution}\nReference length: {pendingDataset.ReferenceResult.BaselineLength:F3} m\nReference RMS: {pendingDataset.ReferenceResult.RMS:F3} m\nReference ratio: {pendingDataset.ReferenceResult.Ratio:F2}";
        }

        // Besides returning text, this replaces referenceComparison and raises the summary
        // notifications, so building the summary also refreshes the comparison-dependent bindings.
        var comparison = datasetValidator.CompareBaseline(pendingDataset.ReferenceResult, baseline.Result);
        referenceComparison = comparison;
        RaiseSummaryPropertiesChanged();

        return $"Judgment: {comparison.Status}\nJudgment Evidence: {comparison.Notes}\nLength Difference {FormatOptionalWith(comparison.BaselineLengthDifference, "F3")} m / RMS Difference {FormatOptionalWith(comparison.RmsDifference, "F3")} m / Ratio Difference {FormatOptionalWith(comparison.RatioDifference, "F2")}";
    }

    private void RefreshStaticResults()
    {
        UpdateStaticResultsSummary(refreshAnalysis: false);
    }

    /// <summary>
    /// Result fields take precedence over the baseline's own length, solution, ratio and RMS. The
    /// base station comes from the displayed baseline's from-station, or from FindBaseStation when
    /// that lookup fails. The rover is null when nothing is displayed.
    /// </summary>
    private void UpdateStaticResultsSummary(bool refreshAnalysis)
    {
        var displayBaseline = ResolveDisplayBaseline();
        var result = displayBaseline?.Result;
        var baseStation = FindStationByName(displayBaseline?.FromStationName) ?? FindBaseStation();
        var roverStation = displayBaseline == null ? null : FindStationByName(displayBaseline.ToStationName);

        var baselineLength = result?.BaselineLength ?? displayBaseline?.BaselineLength;
        StaticResultsSummaryBaselineLengthText = FormatOptionalValue(baselineLength);
        StaticResultsSummarySolutionText = NormalizeSolutionStatus(result?.SolutionStatus ?? displayBaseline?.SolutionType);
        var ratio = result?.Ratio ?? displayBaseline?.Ratio;
        // Unlike FormatRatio, a ratio of 0 prints as "0.00" here; only a missing ratio prints "-".
        StaticResultsSummaryRatioText = ratio?.ToString("F2", CultureInfo.InvariantCulture) ?? "-";
        var rms = result?.Rms ?? displayBaseline?.Rms;
        StaticResultsSummaryRmsText = FormatOptionalValue(rms);

        StaticResultsSummaryBaseStationText = baseStation == null
            ? "-"
            : $"{baseStation.StationName} (-)";
        StaticResultsSummaryBaseCoordinateText = baseStation == null
            ? "Base coordinate unavailable"
            : DescribeStationCoordinates(baseStation);
        StaticResultsSummaryBaseGeographicText = DescribeGeographic(baseStation);
        StaticResultsSummaryBaseSurveyCoordinateText = DescribeProjected(baseStation);
        StaticResultsSummaryBaseEcefText = DescribeEcef(baseStation);
        StaticResultsSummaryRoverStationText = displayBaseline == null
            ? "-"
            : $"{displayBaseline.ToStationName} (-)";
        StaticResultsSummaryComputedCoordinateText = ComputedCoordinateText(displayBaseline, result, roverStation);
        StaticResultsSummaryRoverGeographicText = DescribeRoverComputedCoordinate(result, roverStation);
        StaticResultsSummaryRoverSurveyCoordinateText = DescribeProjected(roverStation);
        StaticResultsSummaryRoverEcefText = RoverEcefText(result, roverStation);

        // These run only after every summary text above has been assigned.
        RefreshLocalizedText();
        UpdateValidationSummary();
        UpdateProcessingPreview();

        // Logging is optional, so RefreshStaticResults can update the texts without adding to the
        // log.
        if (refreshAnalysis)
        {
            AppendBaselineSummary(displayBaseline);
        }
    }

    /// <summary>
    /// Blank or null becomes "-". Anything else is upper-cased with invariant rules, so "fix" shows
    /// as "FIX".
    /// </summary>
    private static string NormalizeSolutionStatus(string? solution)
    {
        return string.IsNullOrWhiteSpace(solution)
            ? StaticResultsSummarySolutionPlaceholderText
            : solution.ToUpperInvariant();
    }

    /// <summary>
    /// The selection is kept when it is displayable. Otherwise the candidate
    /// SelectBaselineCandidate picks from Project.Baselines is used if displayable. Failing both,
    /// the selection is returned anyway, which may be null or a queued baseline.
    /// </summary>
    private GnssBaseline? ResolveDisplayBaseline()
    {
        var selected = ResolveBaseline(SelectedBaseline);
        if (IsDisplayable(selected))
        {
            return selected;
        }

        var candidate = SelectBaselineCandidate(Project.Baselines);
        return IsDisplayable(candidate) ? candidate : selected;
    }

    private GnssBaseline? ResolveSelectedOrDisplayBaseline()
    {
        var selected = ResolveBaseline(SelectedBaseline);
        return IsDisplayable(selected)
            ? selected
            : ResolveDisplayBaseline();
    }

    /// <summary>
    /// A baseline is displayable when any of these holds: it has a result, it has left the queued
    /// "-" status, it has a real solution type, or IsFixedBaseline accepts it.
    /// </summary>
    private bool IsDisplayable(GnssBaseline? baseline)
    {
        if (baseline == null)
        {
            return false;
        }

        return baseline.Result != null ||
               !baseline.Status.Equals(QueuedBaselineStatus, StringComparison.OrdinalIgnoreCase) ||
               HasSolutionType(baseline) ||
               IsFixedBaseline(baseline);
    }

    /// <summary>
    /// Null, blank and "Unsolved" (in any case) all count as having no solution type.
    /// </summary>
    private static bool HasSolutionType(GnssBaseline? baseline)
    {
        return !string.IsNullOrWhiteSpace(baseline?.SolutionType) &&
               !baseline.SolutionType.Equals("Unsolved", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The solution line falls back from the result status to the baseline's solution type, then to
    /// "Unsolved". RMS falls back the same way and is formatted by FormatOptionalValue.
    /// </summary>
    private void AppendBaselineSummary(GnssBaseline? baseline)
    {
        if (baseline == null)
        {
            return;
        }

        AppendLog("Baseline: " + baseline.FromStationName + "-" + baseline.ToStationName);
        AppendLog("Solution: " + (baseline.Result?.SolutionStatus ?? baseline.SolutionType ?? "Unsolved"));
        AppendLog("RMS: " + FormatOptionalValue(baseline.Result?.Rms ?? baseline.Rms));
        AppendLog("Rover: " + baseline.ToStationName);
    }

    /// <summary>
    /// Writes a diagnostic report to the log: the first solved baseline, the resolved selection,
    /// the display baseline, one line per baseline, and details of the selection.
    /// </summary>
    private void BuildBaselineReport()
    {
        // Ties in ProcessingOrder are broken by from-station and then to-station name, ignoring
        // case, so the pick is repeatable for a given set of baselines.
        var firstSolvedBaseline = Project.Baselines
            .Where(baseline => baseline.Result != null)
            .OrderBy(baseline => baseline.ProcessingOrder)
            .ThenBy(baseline => baseline.FromStationName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(baseline => baseline.ToStationName, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
        var resolvedSelection = ResolveBaseline(SelectedBaseline);
        // Here the selection is used only when it has a Result. This is stricter than
        // IsDisplayable, so the logged display baseline can differ from the one the summary shows.
        var displayBaseline = resolvedSelection != null && resolvedSelection.Result != null
            ? resolvedSelection
            : SelectBaselineCandidate(Project.Baselines);

        AppendLog("First solved baseline: " + BaselineName(firstSolvedBaseline));
        AppendLog("Resolved selected baseline: " + BaselineName(resolvedSelection));
        AppendLog("Display baseline: " + BaselineName(displayBaseline));
        AppendLog("Baselines:");

        var orderedBaselines = Project.Baselines
            .OrderBy(baseline => baseline.ProcessingOrder)
            .ThenBy(baseline => baseline.FromStationName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(baseline => baseline.ToStationName, StringComparer.OrdinalIgnoreCase);
        foreach (var baseline in orderedBaselines)
        {
            var name = baseline.FromStationName + "-" + baseline.ToStationName;
            var solution = string.IsNullOrWhiteSpace(baseline.Result?.SolutionStatus)
                ? baseline.SolutionType
                : baseline.Result.SolutionStatus;
            // "Selected" compares object identity, so a different instance with the same station
            // names is reported as not selected.
            AppendLog($"{name} | Status: {baseline.Status} | Solution: {solution} | Coordinates: {BoolToYesNo(IsFixedBaseline(baseline))} | Selected: {BoolToYesNo(ReferenceEquals(baseline, SelectedBaseline))}");
        }

        // With no selection, every detail line is printed as "-", but the summary solution text is
        // still logged.
        if (SelectedBaseline == null)
        {
            AppendLog("Selected baseline: -");
            AppendLog("Status: -");
            AppendLog("Result solution: -");
            AppendLog("Displayed solution: -");
            AppendLog("Coordinates computed: -");
            AppendLog("Rover coordinate available: -");
            AppendLog("Summary solution: " + StaticResultsSummarySolutionText);
            return;
        }

        AppendLog("Selected baseline: " + SelectedBaseline.FromStationName + "-" + SelectedBaseline.ToStationName);
        AppendLog("Status: " + SelectedBaseline.Status);
        AppendLog("Result solution: " + SelectedBaselineResultSolutionTypeText);
        AppendLog("Displayed solution: " + SelectedBaselineResultSolutionTypeText);
        AppendLog("Coordinates computed: " + BoolToYesNo(IsFixedBaseline(SelectedBaseline)));
        AppendLog("Rover coordinate available: " + BoolToYesNo(IsFixedBaseline(SelectedBaseline)));
        AppendLog("Summary solution: " + StaticResultsSummarySolutionText);
        AppendLog("Summary solution text: " + StaticResultsSummarySolutionText);
        AppendLog("Selected solution text: " + SelectedBaselineResultSolutionTypeText);
        AppendLog("Selected baseline id: " + SelectedBaselineId);
        AppendLog("Baseline id: " + SelectedBaselineId);
        AppendLog("Selected in list: " + BoolToYesNo(Project.Baselines.Any(IsSelectedBaseline)));
    }

    /// <summary>
    /// Gives "FROM-TO", or "(none)" for null, matching the naming used in the per-baseline log
    /// lines.
    /// </summary>
    private static string BaselineName(GnssBaseline? baseline)
    {
        return baseline != null
            ? baseline.FromStationName + "-" + baseline.ToStationName
            : "(none)";
    }

    private static string BoolToYesNo(bool value)
    {
        return value ? "Yes" : "No";
    }
}
