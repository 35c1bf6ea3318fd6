/*
 * Reports solved baseline results to the log, decides when leapfrog baselines must wait on a
 * dependency, spreads blocking down a leapfrog chain, copies solver results onto project baselines
 * and refreshes the bound collections. Baselines are matched by Id or by case-insensitive From/To
 * station names, a rule shared by FindMatchingBaseline, IsSameBaseline and IndexOfBaseline.
 * ApplyResult and UpdateStationStatus write into Project state. RefreshBaselineViews or
 * RefreshNetworkViews then copy Project stations into the view collections, re-resolve the
 * selection and rebuild the derived views. Leapfrog rules apply only when Project.WorkflowType is
 * LeapfrogControl.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Localization;
using GalriNor.App.Models.Gnss;

namespace GalriNor.App.ViewModels;

public sealed partial class GnssNetworkViewModel : ViewModelBase
{
    /// <summary>
    /// Writes a diagnostic report of every baseline that has a result: one summary line and one
    /// path line per baseline, counts of distinct output files and result objects, and warnings
    /// when all successful results share the same numbers. Nothing is logged when no baseline has a
    /// result.
    /// </summary>
    void PrintBaselineReport(IEnumerable<GnssBaseline> baselines)
    {
        // Sorting by processing order and then by station names keeps the report order stable, and
        // because names compare ignoring case, "ab" and "AB" sort together.
        var solved = baselines
            .Where(b => b.Result != null)
            .OrderBy(b => b.ProcessingOrder)
            .ThenBy(b => b.FromStationName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(b => b.ToStationName, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (solved.Count == 0)
            return;

        AppendLog(StringTable.BaselineReportHeader());
        foreach (var baseline in solved)
        {
            var result = baseline.Result!;
            // RuntimeHelpers.GetHashCode gives an identity hash of the result object, so two
            // baselines pointing at the same result instance print the same value even if the type
            // overrides GetHashCode.
            AppendLog($"{baseline.FromStationName}{StringTable.StationPairSeparator()}{baseline.ToStationName}{StringTable.ResultHashLabel()}{RuntimeHelpers.GetHashCode(result)}{StringTable.PosFileLabel()}{Path.GetFileName(result.OutputPosPath)}{StringTable.StatFileLabel()}{Path.GetFileName(result.StatPath)}{StringTable.LengthLabel()}{FormatOptionalRaw(result.BaselineLength)}{StringTable.RmsLabel()}{FormatOptionalRaw(result.Rms)}{StringTable.RatioLabel()}{FormatOptionalRaw(result.Ratio)}");
        }

        AppendLog(StringTable.BaselinePathsHeader());
        foreach (var baseline in solved)
        {
            var result = baseline.Result!;
            AppendLog($"{baseline.FromStationName}{StringTable.StationPairSeparator()}{baseline.ToStationName}{StringTable.PosPathLabel()}{result.OutputPosPath}{StringTable.StatPathLabel()}{result.StatPath}{StringTable.StatusLabel()}{result.SolutionStatus}{StringTable.RatioLabel()}{FormatOptionalRaw(result.Ratio)}{StringTable.RmsLabel()}{FormatOptionalRaw(result.Rms)}");
        }

        // Blank paths are left out of the distinct counts, and paths that differ only in case
        // count once. For example, three baselines writing a.pos, A.POS and b.pos give 2 of 3.
        int distinctPosFiles = solved
            .Select(b => b.Result!.OutputPosPath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        int distinctStatFiles = solved
            .Select(b => b.Result!.StatPath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        int distinctResults = solved
            .Select(b => b.Result)
            .Where(r => r != null)
            .Distinct()
            .Count();
        // Counts baselines whose own OutputPosPath equals the path stored in their result,
        // ignoring case.
        int matchingOutputPaths = solved.Count(b => string.Equals(b.OutputPosPath, b.Result!.OutputPosPath, StringComparison.OrdinalIgnoreCase));

        AppendLog($"{StringTable.DistinctPosFilesLabel()}{distinctPosFiles}{StringTable.CountSeparator()}{solved.Count}");
        AppendLog($"{StringTable.DistinctStatFilesLabel()}{distinctStatFiles}{StringTable.CountSeparator()}{solved.Count}");
        AppendLog($"{StringTable.DistinctResultsLabel()}{distinctResults}{StringTable.CountSeparator()}{solved.Count}");
        AppendLog($"{StringTable.MatchingOutputPathsLabel()}{matchingOutputPaths}{StringTable.CountSeparator()}{solved.Count}");

        // Each successful result becomes a length|dX|dY|dZ string formatted with the invariant
        // culture, so the comparison does not depend on the decimal separator. The warning fires
        // only when there are two or more successes and they all produce the same string; a single
        // success never warns.
        var summaries = solved
            .Where(b => b.Result!.Success)
            .Select(b => FormattableString.Invariant($"{b.Result!.BaselineLength}|{b.Result.DeltaEcefX}|{b.Result.DeltaEcefY}|{b.Result.DeltaEcefZ}"))
            .ToList();
        if (summaries.Count > 1 && summaries.Distinct(StringComparer.Ordinal).Count() == 1)
            AppendLog(StringTable.IdenticalSummariesWarning());

        // Applies the same check to RMS and ratio pairs. Null values format as empty, so two
        // results with no RMS and no ratio both give "|" and count as identical.
        var rmsRatios = solved
            .Where(b => b.Result!.Success)
            .Select(b => FormattableString.Invariant($"{b.Result!.Rms}|{b.Result.Ratio}"))
            .ToList();
        if (rmsRatios.Count > 1 && rmsRatios.Distinct(StringComparer.Ordinal).Count() == 1)
            AppendLog(StringTable.IdenticalRmsRatioWarning());
    }

    /// <summary>
    /// Returns true only in leapfrog workflows, and only when the baseline names a dependency
    /// station that is not known control, is not marked solved or computed, and is not the
    /// destination of another successful baseline. In any other workflow, and for any baseline
    /// without a dependency, the result is false.
    /// </summary>
    bool IsBaselinePending(GnssBaseline baseline)
    {
        if (Project.WorkflowType != GnssControlWorkflowType.LeapfrogControl || string.IsNullOrWhiteSpace(baseline.DependsOnStationName))
            return false;

        var dependency = FindStationByName(baseline.DependsOnStationName);
        // A dependency flagged as known control releases the baseline at once, whatever its status
        // text says.
        if (dependency?.IsKnownControl == true)
            return false;

        // A missing station counts as unsolved. Solved state is read from CoordinateStatus by a
        // case-insensitive equality check or from Status by substring, so any status text that
        // contains the solved word also counts.
        bool isSolved = dependency != null
            && (dependency.CoordinateStatus.Equals(StringTable.SolvedStatus(), StringComparison.OrdinalIgnoreCase)
                || dependency.CoordinateStatus.Equals(StringTable.ComputedStatus(), StringComparison.OrdinalIgnoreCase)
                || dependency.Status.Contains(StringTable.SolvedStatus(), StringComparison.OrdinalIgnoreCase));
        // The baseline itself is excluded so that its own earlier result cannot release it. For
        // example, if B→C depends on B, a successful A→B result makes B→C not pending even when
        // station B's status was never updated.
        bool hasSolvedPredecessor = Project.Baselines.Any(b =>
            !ReferenceEquals(b, baseline)
            && b.ToStationName.Equals(baseline.DependsOnStationName, StringComparison.OrdinalIgnoreCase)
            && b.Result?.Success == true);
        return !isSolved && !hasSolvedPredecessor;
    }

    /// <summary>
    /// Marks the baseline as blocked but still enabled and clears its result. It then drops out of
    /// PrintBaselineReport and out of counts based on results until it is solved again.
    /// </summary>
    static void ResetBaseline(GnssBaseline baseline)
    {
        baseline.IsBlocked = true;
        baseline.IsEnabled = true;
        baseline.Status = StringTable.BlockedStatus();
        baseline.SolutionType = StringTable.PendingSolutionType();
        baseline.ProcessingLog = StringTable.BlockedStatus();
        baseline.Result = null;
    }

    /// <summary>
    /// Walks the leapfrog chain breadth first from stationName. Each unblocked baseline that starts
    /// at the current station is reset and its destination is queued, so blocking spreads to all
    /// downstream baselines. Because ResetBaseline sets IsBlocked before the destination is queued,
    /// already-blocked baselines are skipped and a cycle ends the walk. Example: starting from A
    /// with A→B, B→C and C→A blocks all three, then stops when A is revisited.
    /// </summary>
    void ResetDependentBaselines(IList<GnssBaseline> baselines, string stationName)
    {
        if (Project.WorkflowType != GnssControlWorkflowType.LeapfrogControl)
            return;

        var pending = new Queue<string>();
        pending.Enqueue(stationName);
        while (pending.Count > 0)
        {
            var current = pending.Dequeue();
            foreach (var baseline in baselines.Where(b => !b.IsBlocked && string.Equals(b.FromStationName, current, StringComparison.OrdinalIgnoreCase)))
            {
                ResetBaseline(baseline);
                pending.Enqueue(baseline.ToStationName);
            }
        }
    }

    /// <summary>
    /// Updates the baseline's destination station from the result and leaves it alone if no station
    /// has that name. On success the coordinate is marked solved and the status prefix shows
    /// whether mock processing produced it. On failure both statuses are set to failure texts.
    /// </summary>
    void UpdateStationStatus(GnssBaseline baseline, GnssBaselineResult result)
    {
        var station = Project.Stations.FirstOrDefault(s => s.Name.Equals(baseline.ToStationName, StringComparison.OrdinalIgnoreCase));
        if (station == null)
            return;

        if (result.Success)
        {
            station.CoordinateStatus = StringTable.SolvedStatus();
            station.Status = Project.ProcessingSettings.UseDeterministicMockProcessing
                ? StringTable.MockStatusPrefix() + result.SolutionStatus
                : StringTable.ProcessedStatusPrefix() + result.SolutionStatus;
            // In leapfrog work, a solved station that starts some baseline and is not already in a
            // reference role is promoted to the reference role.
            if (Project.WorkflowType == GnssControlWorkflowType.LeapfrogControl
                && !station.WorkflowRole.Contains(StringTable.ReferenceRoleKeyword(), StringComparison.OrdinalIgnoreCase)
                && Project.Baselines.Any(b => b.FromStationName.Equals(station.Name, StringComparison.OrdinalIgnoreCase)))
            {
                station.WorkflowRole = StringTable.ReferenceRole();
            }
            return;
        }

        station.CoordinateStatus = StringTable.FailedCoordinateStatus();
        station.Status = StringTable.BaselineFailedStatus();
    }

    /// <summary>
    /// Prefers a match by Id and falls back to the From/To name pair ignoring case, so a copy with
    /// a different Id still finds its project baseline. Direction matters: A→B does not match B→A.
    /// </summary>
    static GnssBaseline? FindMatchingBaseline(IEnumerable<GnssBaseline> baselines, GnssBaseline baseline)
    {
        return baselines.FirstOrDefault(b => b.Id == baseline.Id)
            ?? baselines.FirstOrDefault(b => b.FromStationName.Equals(baseline.FromStationName, StringComparison.OrdinalIgnoreCase)
                && b.ToStationName.Equals(baseline.ToStationName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Maps a baseline, such as a copy from a processing run, onto the instance held in
    /// Project.Baselines. When nothing matches, the given object comes back unchanged, so the
    /// result is null only for null input.
    /// </summary>
    GnssBaseline? ResolveBaseline(GnssBaseline? baseline)
    {
        if (baseline == null)
            return null;
        return FindMatchingBaseline(Project.Baselines, baseline) ?? baseline;
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this means Id equality or both names matching.
    /// Unlike FindMatchingBaseline, it gives no priority to the Id.
    /// </summary>
    static bool IsSameBaseline(GnssBaseline left, GnssBaseline right)
    {
        return left.Id == right.Id
            || left.FromStationName.Equals(right.FromStationName, StringComparison.OrdinalIgnoreCase)
            && left.ToStationName.Equals(right.ToStationName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the first index matching under the IsSameBaseline rule, or -1 when none matches.
    /// Since the first hit wins, a name match earlier in the list is chosen over an Id match later.
    /// </summary>
    static int IndexOfBaseline(IList<GnssBaseline> baselines, GnssBaseline baseline)
    {
        for (int i = 0; i < baselines.Count; i++)
        {
            var candidate = baselines[i];
            if (candidate.Id == baseline.Id
                || candidate.FromStationName.Equals(baseline.FromStationName, StringComparison.OrdinalIgnoreCase)
                && candidate.ToStationName.Equals(baseline.ToStationName, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Copies the run's baseline settings and result onto the project baseline. Measured values
    /// from the result win when present and fall back to the source's values when null. The target
    /// keeps its own Id unless that Id is blank.
    /// </summary>
    static void ApplyResult(GnssBaseline target, GnssBaseline source, GnssBaselineResult result)
    {
        target.Id = string.IsNullOrWhiteSpace(target.Id) ? source.Id : target.Id;
        target.IsEnabled = source.IsEnabled;
        target.FromStationName = source.FromStationName;
        target.ToStationName = source.ToStationName;
        target.StartTime = source.StartTime;
        target.EndTime = source.EndTime;
        target.OverlapDurationSeconds = result.OccupationDurationSeconds ?? source.OverlapDurationSeconds;
        target.ProcessingOrder = source.ProcessingOrder;
        target.DependsOnStationName = source.DependsOnStationName;
        target.IsBlocked = source.IsBlocked;
        target.Result = result;
        // Failed results get the generic failed status, and SolutionType falls back to that status
        // text when the solver reported no solution text.
        target.Status = result.Success ? result.SolutionStatus : StringTable.FailedStatus();
        target.SolutionType = string.IsNullOrWhiteSpace(result.SolutionStatus) ? target.Status : result.SolutionStatus;
        target.BaselineLength = result.BaselineLength ?? source.BaselineLength;
        target.DeltaX = result.DeltaEcefX ?? source.DeltaX;
        target.DeltaY = result.DeltaEcefY ?? source.DeltaY;
        target.DeltaZ = result.DeltaEcefZ ?? source.DeltaZ;
        // East, north and height deltas are taken from the source only.
        target.DeltaEasting = source.DeltaEasting;
        target.DeltaNorthing = source.DeltaNorthing;
        target.DeltaHeight = source.DeltaHeight;
        target.FixedPercentage = result.FixedPercentage ?? source.FixedPercentage;
        target.Rms = result.Rms ?? source.Rms;
        target.Ratio = result.Ratio ?? source.Ratio;
        target.SatellitesUsed = result.SatelliteCount ?? source.SatellitesUsed;
        // An existing log on the source is kept; a freshly built summary is used only when the
        // source log is blank.
        target.ProcessingLog = string.IsNullOrWhiteSpace(source.ProcessingLog) ? BuildResultLog(result) : source.ProcessingLog;
        target.ConfigPath = string.IsNullOrWhiteSpace(result.ConfigPath) ? source.ConfigPath : result.ConfigPath;
        target.LogPath = string.IsNullOrWhiteSpace(result.LogPath) ? source.LogPath : result.LogPath;
        target.OutputPosPath = string.IsNullOrWhiteSpace(result.OutputPosPath) ? source.OutputPosPath : result.OutputPosPath;
    }

    /// <summary>
    /// Builds a one-line log. A failure gives the error message, or a generic failure text when
    /// there is none. A success gives the solution status followed by length, RMS and ratio, with a
    /// not-available text for any missing value.
    /// </summary>
    static string BuildResultLog(GnssBaselineResult result)
    {
        if (!result.Success)
        {
            if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
                return result.ErrorMessage;
            return StringTable.ProcessingFailedMessage();
        }

        // Length and RMS use the current culture's ToString, while ratio uses the invariant
        // culture, so on a comma-decimal system the length may print as 12,5 and the ratio as 3.2.
        string length = result.BaselineLength.HasValue
            ? result.BaselineLength.Value.ToString() + StringTable.MeterSuffix()
            : StringTable.NotAvailable();
        string rms = result.Rms.HasValue
            ? result.Rms.Value.ToString() + StringTable.MeterSuffix()
            : StringTable.NotAvailable();
        string ratio = result.Ratio.HasValue
            ? result.Ratio.Value.ToString(CultureInfo.InvariantCulture)
            : StringTable.NotAvailable();
        return $"{result.SolutionStatus}{StringTable.LengthPrefix()}{length}{StringTable.RmsPrefix()}{rms}{StringTable.RatioPrefix()}{ratio}";
    }

    /// <summary>
    /// Rebuilds the bound station and baseline collections from Project and logs the baseline count
    /// before and after. It then reselects the preferred baseline and refreshes derived views, QC,
    /// static results and bindings in that order. With showMap set it also switches to the map tab
    /// and workflow step 6 and resets the zoom.
    /// </summary>
    void RefreshBaselineViews(GnssBaseline? preferredBaseline, bool showMap)
    {
        Stations.Clear();
        foreach (var station in Project.Stations)
            Stations.Add(station);

        int previousCount = Baselines.Count;
        Baselines.Clear();
        foreach (var baseline in Project.Baselines)
            Baselines.Add(baseline);
        LogBaselineCounts(StringTable.BaselineRefreshLabel(), previousCount, Baselines.Count);

        // The selection is mapped to the project's own instance so that it refers to an object
        // held in the refilled collection.
        if (preferredBaseline != null)
            SelectedBaseline = ResolveBaseline(preferredBaseline) ?? SelectedBaseline;

        RebuildDerivedViews();
        RefreshQcSummary();
        RefreshStaticResults();
        NotifyAllProperties();
        NotifyBaselineCommands();
        if (showMap)
        {
            SelectedMapVisualTabIndex = 0;
            SelectedWorkflowIndex = 6;
            ResetMapZoom();
        }
    }

    /// <summary>
    /// Works like RefreshBaselineViews, but merges the updated baselines through UpsertBaselines
    /// instead of clearing and refilling Baselines, and also logs the QC summary.
    /// </summary>
    void RefreshNetworkViews(GnssBaseline? preferredBaseline, IEnumerable<GnssBaseline> updatedBaselines, bool showMap)
    {
        UpsertBaselines(updatedBaselines);
        Stations.Clear();
        foreach (var station in Project.Stations)
            Stations.Add(station);

        if (preferredBaseline != null)
            SelectedBaseline = ResolveBaseline(preferredBaseline) ?? SelectedBaseline;

        RebuildDerivedViews();
        RefreshQcSummary();
        RefreshStaticResults();
        NotifyAllProperties();
        NotifyBaselineCommands();
        // Runs after the refresh calls so that the counts it reads come from the updated state.
        LogQcSummary();
        if (showMap)
        {
            SelectedMapVisualTabIndex = 0;
            SelectedWorkflowIndex = 6;
            ResetMapZoom();
        }
    }

    /// <summary>
    /// Logs project, view, QC, map and network counts side by side, so a mismatch between the
    /// project and its views shows in the log. The QC count comes from the last QC summary or, when
    /// there is none, from the enabled and unblocked baselines.
    /// </summary>
    void LogQcSummary()
    {
        var summary = Project.LastQcSummary;
        int qcCount = summary == null
            ? Project.Baselines.Count(b => b.IsEnabled && !b.IsBlocked)
            : summary.EnabledBaselineCount;
        // Counts enabled baselines with any result, whether it succeeded or failed.
        int enabledWithResult = Project.Baselines.Count(b => b.IsEnabled && b.Result != null);

        AppendLog($"{StringTable.ProjectBaselineCountLabel()}{Project.Baselines.Count}");
        AppendLog($"{StringTable.EnabledWithResultCountLabel()}{enabledWithResult}");
        AppendLog($"{StringTable.ViewBaselineCountLabel()}{Baselines.Count}");
        AppendLog($"{StringTable.QcBaselineCountLabel()}{qcCount}");
        AppendLog($"{StringTable.MapBaselineLinesLabel()}{MapBaselineLines.Count}");
        AppendLog($"{StringTable.NetworkEdgesLabel()}{NetworkDiagramEdges.Count}");
        AppendLog($"{StringTable.MapStationPointsLabel()}{MapStationPoints.Count}");
        AppendLog($"{StringTable.MapLinesLabel()}{MapBaselineLines.Count}");
        AppendLog($"{StringTable.MapVectorCountLabel()}{MapVectorCount}");
        AppendLog($"{StringTable.NetworkVectorCountLabel()}{NetworkVectorCount}");
        AppendLog($"{StringTable.QcCountLabel()}{QcBaselineCount}");
        AppendLog(BuildMapFitText());
        AppendLog(BuildMapScaleText());
    }
}
