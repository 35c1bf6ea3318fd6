/*
 * Builds a project's GNSS baselines from its usable stations, picks the network shape by workflow
 * type, and replaces the project's baseline list with the result. BuildBaselines filters the
 * stations, then hands them to one of three builders, which all append into one shared list. Each
 * station pair becomes a baseline through FindOrCreateBaseline, which reuses an existing baseline
 * for the same pair (in either direction, any letter case). It then resets that baseline and sets
 * its overlap window, enablement and status through ApplyOverlap and TryGetOverlap. The final list
 * is numbered in build order before it is stored.
 */
using BaselineProcessing;
using Localization;
using GalriNor.App.Models.Gnss;

namespace Core;

public sealed class BaselineBuilder
{
    /// <summary>
    /// A common observation window shorter than this (2700 s, i.e. 45 minutes) leaves a baseline
    /// disabled with an insufficient-overlap status.
    /// </summary>
    public const double MinimumOverlapSeconds = 2700;

    public List<GnssBaseline> BuildBaselines(GnssProject project)
    {
        var usableStations = project.Stations.Where(station => station.Use && !string.IsNullOrWhiteSpace(station.StationName)).ToList();
        // A copy of the old baselines, used only for lookup; matching baseline objects are reused
        // and changed in place, not cloned.
        var existingBaselines = project.Baselines.ToList();
        var builtBaselines = new List<GnssBaseline>();

        switch (project.WorkflowType)
        {
            case GnssControlWorkflowType.TwoKnownControls:
                BuildKnownControlWorkflow(usableStations, existingBaselines, builtBaselines, allowFreeVectors: true, buildRedundantUnknownBaselines: project.ProcessingSettings.BuildRedundantUnknownBaselines);
                break;
            case GnssControlWorkflowType.LeapfrogControl:
                BuildLeapfrogWorkflow(usableStations, existingBaselines, builtBaselines);
                break;
            case GnssControlWorkflowType.MixedControlNetwork:
                BuildKnownControlWorkflow(usableStations, existingBaselines, builtBaselines, allowFreeVectors: true, buildRedundantUnknownBaselines: project.ProcessingSettings.BuildRedundantUnknownBaselines);
                break;
            case GnssControlWorkflowType.StarNetwork:
                BuildStarWorkflow(project, usableStations, existingBaselines, builtBaselines, project.ProcessingSettings.BuildRedundantUnknownBaselines);
                break;
            // Any other workflow falls back to a plain star with no extra unknown-to-unknown
            // lines.
            default:
                BuildStarWorkflow(project, usableStations, existingBaselines, builtBaselines, removeRedundantLoopBaselines: false);
                break;
        }

        // Numbering is 1-based and follows append order, so the order in which the builders add
        // baselines is the processing order.
        RefreshOrder(builtBaselines);

        // Old baselines whose pair was not rebuilt are dropped from the project here.
        project.Baselines = builtBaselines;
        return builtBaselines;
    }

    private static void BuildStarWorkflow(
        GnssProject project,
        IReadOnlyList<GnssStation> stations,
        IReadOnlyList<GnssBaseline> existingBaselines,
        List<GnssBaseline> builtBaselines,
        bool removeRedundantLoopBaselines)
    {
        // The first known control in station order is the hub; with no known control nothing is
        // added and the project ends with an empty list.
        var referenceStation = stations.FirstOrDefault(static item => item.IsKnownControl);
        if (referenceStation is null)
        {
            return;
        }

        // Other known controls are left out of the star entirely and get no baseline.
        var unknownStations = stations.Where(station => station != referenceStation && !station.IsKnownControl).ToList();
        builtBaselines.AddRange(unknownStations.Select(unknownStation => FindOrCreateBaseline(referenceStation, unknownStation, existingBaselines)));

        if (!removeRedundantLoopBaselines)
        {
            return;
        }

        // When the flag is set, each pair of unknown stations is also joined, so 3 unknowns give 3
        // star lines plus 3 pair lines, 6 in all.
        for (var firstIndex = 0; firstIndex < unknownStations.Count; firstIndex++)
        {
            for (var secondIndex = firstIndex + 1; secondIndex < unknownStations.Count; secondIndex++)
            {
                if (ContainsStationPair(builtBaselines, unknownStations[firstIndex].StationName, unknownStations[secondIndex].StationName))
                {
                    continue;
                }

                builtBaselines.Add(FindOrCreateBaseline(unknownStations[firstIndex], unknownStations[secondIndex], existingBaselines));
            }
        }
    }

    private static void BuildKnownControlWorkflow(
        IReadOnlyList<GnssStation> stations,
        IReadOnlyList<GnssBaseline> existingBaselines,
        List<GnssBaseline> builtBaselines,
        bool allowFreeVectors,
        bool buildRedundantUnknownBaselines)
    {
        // Known stations are joined to every unknown first, always in the known-to-unknown
        // direction.
        var knownStations = stations.Where(static item => item.IsKnownControl).ToList();
        var unknownStations = stations.Where(static item => !item.IsKnownControl).ToList();

        foreach (var unknownStation in unknownStations)
        {
            foreach (var knownStation in knownStations)
            {
                builtBaselines.Add(FindOrCreateBaseline(knownStation, unknownStation, existingBaselines));
            }
        }

        // Every pair of known stations is joined once, skipping any pair already in the list.
        if (allowFreeVectors)
        {
            for (var firstIndex = 0; firstIndex < knownStations.Count; firstIndex++)
            {
                for (var secondIndex = firstIndex + 1; secondIndex < knownStations.Count; secondIndex++)
                {
                    if (ContainsStationPair(builtBaselines, knownStations[firstIndex].StationName, knownStations[secondIndex].StationName))
                    {
                        continue;
                    }

                    builtBaselines.Add(FindOrCreateBaseline(knownStations[firstIndex], knownStations[secondIndex], existingBaselines));
                }
            }
        }

        if (!buildRedundantUnknownBaselines)
        {
            return;
        }

        // Optional unknown-to-unknown lines; with 2 known and 3 unknown stations the total is 6
        // radial + 1 known pair + 3 unknown pairs = 10.
        for (var firstIndex = 0; firstIndex < unknownStations.Count; firstIndex++)
        {
            for (var secondIndex = firstIndex + 1; secondIndex < unknownStations.Count; secondIndex++)
            {
                if (ContainsStationPair(builtBaselines, unknownStations[firstIndex].StationName, unknownStations[secondIndex].StationName))
                {
                    continue;
                }

                builtBaselines.Add(FindOrCreateBaseline(unknownStations[firstIndex], unknownStations[secondIndex], existingBaselines));
            }
        }
    }

    private static void BuildLeapfrogWorkflow(
        IReadOnlyList<GnssStation> stations,
        IReadOnlyList<GnssBaseline> existingBaselines,
        List<GnssBaseline> builtBaselines)
    {
        var referenceStation = stations.FirstOrDefault(static item => item.IsKnownControl);
        if (referenceStation is null)
        {
            return;
        }

        // The chain starts at the first known control, then runs through the unknowns by
        // observation start. Stations with no start sort last, and ties go by name, ignoring case.
        var orderedSetups = new List<GnssStation>
        {
            referenceStation,
        };

        orderedSetups.AddRange(stations
            .Where(station => station != referenceStation && !station.IsKnownControl)
            .OrderBy(static station => station.ObservationStart ?? DateTimeOffset.MaxValue)
            .ThenBy(static station => station.StationName, StringComparer.OrdinalIgnoreCase));

        // Consecutive setups are linked, so n setups give n-1 baselines.
        for (var index = 0; index < orderedSetups.Count - 1; index++)
        {
            var baseline = FindOrCreateBaseline(orderedSetups[index], orderedSetups[index + 1], existingBaselines);
            // This is set after FindOrCreateBaseline, which clears the dependency. The first leg
            // depends on nothing, and each later leg depends on its own from station, which the
            // previous leg reaches.
            baseline.DependsOnStationName = index == 0 ? string.Empty : orderedSetups[index].StationName;
            builtBaselines.Add(baseline);
        }
    }

    private static GnssBaseline FindOrCreateBaseline(GnssStation from, GnssStation to, IReadOnlyList<GnssBaseline> existingBaselines)
    {
        // The match ignores direction, so an existing B-to-A baseline is reused and rewritten as
        // A-to-B, keeping its other fields such as Result.
        var sourceBaseline = FindBaseline(existingBaselines, from.StationName, to.StationName);
        var baseline = sourceBaseline ?? new GnssBaseline();
        baseline.FromStationName = from.StationName;
        baseline.ToStationName = to.StationName;
        baseline.BaselineType = GnssValidator.ClassifyBaselineType(from, to);
        // Blocking and dependency are reset on every rebuild; only the leapfrog builder sets a
        // dependency again afterwards.
        baseline.IsBlocked = false;
        baseline.DependsOnStationName = string.Empty;
        ApplyOverlap(baseline, from, to);
        return baseline;
    }

    private static void RefreshOrder(IReadOnlyList<GnssBaseline> baselines)
    {
        for (var index = 0; index < baselines.Count; index++)
        {
            baselines[index].ProcessingOrder = index + 1;
        }
    }

    private static void ApplyOverlap(GnssBaseline baseline, GnssStation from, GnssStation to)
    {
        // Missing times or a window of zero or less clear the times and disable the baseline.
        if (!TryGetOverlap(from, to, out var overlapStart, out var overlapEnd, out var overlapSeconds))
        {
            baseline.StartTime = null;
            baseline.EndTime = null;
            baseline.OverlapDurationSeconds = 0;
            baseline.IsEnabled = false;
            baseline.Status = StringTable.GnssBaselineNoOverlapShort();
            baseline.SolutionType = StringTable.GnssSolutionNone();
            return;
        }

        baseline.StartTime = overlapStart;
        baseline.EndTime = overlapEnd;
        baseline.OverlapDurationSeconds = overlapSeconds;

        // For example, a 40-minute common window is 2400 s, below 2700, so the baseline is
        // disabled.
        if (overlapSeconds < MinimumOverlapSeconds)
        {
            baseline.IsEnabled = false;
            baseline.Status = StringTable.GnssBaselineInsufficientOverlapShort();
            baseline.SolutionType = StringTable.GnssSolutionNone();
            return;
        }

        baseline.IsEnabled = true;
        // A baseline that already holds a successful result keeps it: the status is the result's
        // SolutionStatus, or the current SolutionType if that is blank. SolutionType is then set
        // to match the status.
        if (baseline.Result?.Success == true)
        {
            baseline.Status = string.IsNullOrWhiteSpace(baseline.Result.SolutionStatus)
                ? baseline.SolutionType
                : baseline.Result.SolutionStatus;
            baseline.SolutionType = baseline.Status;
            return;
        }

        // An enabled baseline with no successful result is marked ready.
        baseline.Status = StringTable.GnssBaselineReadyShort();
        baseline.SolutionType = StringTable.GnssSolutionNone();
    }

    private static bool TryGetOverlap(GnssStation from, GnssStation to, out DateTimeOffset overlapStart, out DateTimeOffset overlapEnd, out double overlapSeconds)
    {
        overlapStart = default;
        overlapEnd = default;
        overlapSeconds = 0;

        if (from.ObservationStart is not DateTimeOffset fromStart ||
            from.ObservationEnd is not DateTimeOffset fromEnd ||
            to.ObservationStart is not DateTimeOffset toStart ||
            to.ObservationEnd is not DateTimeOffset toEnd)
        {
            return false;
        }

        // The overlap runs from the later start to the earlier end. For example, 10:00–11:00 and
        // 10:20–11:30 give 10:20–11:00, which is 2400 s.
        overlapStart = fromStart > toStart ? fromStart : toStart;
        overlapEnd = fromEnd < toEnd ? fromEnd : toEnd;
        overlapSeconds = (overlapEnd - overlapStart).TotalSeconds;
        // Windows that only touch or do not meet give zero or a negative length and return false,
        // though the out values are still filled in.
        return overlapSeconds > 0;
    }

    private static GnssBaseline? FindBaseline(IEnumerable<GnssBaseline> baselines, string first, string second)
    {
        return baselines.FirstOrDefault(item => MatchesPair(item, first, second));
    }

    private static bool ContainsStationPair(IEnumerable<GnssBaseline> baselines, string first, string second)
    {
        return baselines.Any(item => MatchesPair(item, first, second));
    }

    private static bool MatchesPair(GnssBaseline baseline, string first, string second)
    {
        // Matches in either direction with an ordinal, case-insensitive compare, so "ab" and "AB"
        // count as the same station.
        return (baseline.FromStationName.Equals(first, StringComparison.OrdinalIgnoreCase) && baseline.ToStationName.Equals(second, StringComparison.OrdinalIgnoreCase)) ||
            (baseline.FromStationName.Equals(second, StringComparison.OrdinalIgnoreCase) && baseline.ToStationName.Equals(first, StringComparison.OrdinalIgnoreCase));
    }
}
