/*
 * Builds quality-control reports for a GNSS baseline project: a summary of station and baseline
 * counts, collected warnings and an overall verdict, plus one record per enabled baseline.
 * BuildQcSummary counts stations and baselines by role and result, gathers warning texts in a
 * fixed order, then derives the overall status from those counts and warnings and stores the
 * summary on the project. BuildBaselineQcRecords grades each enabled baseline through
 * GetBaselineQcStatus and writes the status, PDOP and residual RMS back onto the baseline before
 * copying values into a record. The QcStatus written back is also read by the mask check, so once
 * a baseline is graded MaskedOut it keeps that grade on every later run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalriNor.App.Models.Gnss;

namespace BaselineProcessing;

public sealed class GnssQcReporter
{
    /// <summary>
    /// A Fixed solution is graded Good only when its RMS is at or below this value, so an RMS of
    /// exactly 0.03 still passes.
    /// </summary>
    private const double GoodRms = 0.03;
    /// <summary>
    /// Results with fewer epochs than this are graded Blocked whatever their solution type, so a
    /// single-epoch result is Blocked.
    /// </summary>
    private const int MinimumEpochs = 2;

    public GnssQcSummary BuildQcSummary(GnssProject project)
    {
        // A null Result matches neither the fixed nor the float count, and the failed count needs
        // a Result with Success false, so an unsolved baseline is neither successful nor failed.
        // The blocked count, unlike the other baseline counts, does not filter on IsEnabled.
        var summary = new GnssQcSummary
        {
            EnabledStationCount = project.Stations.Count(item => item.Use),
            EnabledBaselineCount = project.Baselines.Count(item => item.IsEnabled),
            SuccessfulBaselineCount = project.Baselines.Count(item => item.IsEnabled && item.Result?.Success == true),
            FixedBaselineCount = project.Baselines.Count(item => item.IsEnabled && string.Equals(item.Result?.SolutionStatus, GnssSolutionStatus.Fixed, StringComparison.OrdinalIgnoreCase)),
            FloatBaselineCount = project.Baselines.Count(item => item.IsEnabled && string.Equals(item.Result?.SolutionStatus, GnssSolutionStatus.Float, StringComparison.OrdinalIgnoreCase)),
            FailedBaselineCount = project.Baselines.Count(item => item.IsEnabled && item.Result is { Success: false }),
            KnownControlCount = project.Stations.Count(item => item.Use && item.Role == GnssStationRole.KnownControl),
            UnknownControlCount = project.Stations.Count(item => item.Use && (item.Role == GnssStationRole.UnknownControl || item.Role == GnssStationRole.CheckPoint || item.Role == GnssStationRole.ComputedControl)),
            SolvedControlCount = project.Stations.Count(item => item.Use && IsSolvedControl(item)),
            FailedControlCount = project.Stations.Count(item => item.Use && IsFailedControl(item)),
            BlockedBaselineCount = project.Baselines.Count(item => item.IsBlocked || item.Status.StartsWith(GnssBaselineStatus.Blocked, StringComparison.OrdinalIgnoreCase)),
            UnitWeightStdDev = project.AdjustmentResult?.UnitWeightStdDev
        };
        // A missing adjustment is treated as an empty residual list, so the maximum residual stays
        // null instead of Max throwing on an empty sequence.
        var residuals = project.AdjustmentResult?.Residuals ?? new List<GnssBaselineResidual>();
        summary.MaximumResidualMeters = residuals.Count == 0 ? null : residuals.Max(item => item.ResidualLength);

        // Warnings are appended in this order: failed, blocked, masked, non-fixed, residual, then
        // adjustment warnings. One baseline can contribute several lines.
        foreach (var baseline in project.Baselines.Where(item => item.IsEnabled && item.Result is { Success: false }))
        {
            // An empty or whitespace error message falls back to a generic failure text.
            var warning = !string.IsNullOrWhiteSpace(baseline.Result?.ErrorMessage)
                ? $"{baseline.FromStationName}-{baseline.ToStationName}: {baseline.Result!.ErrorMessage}"
                : baseline.FromStationName + "-" + baseline.ToStationName + ": baseline solution failed and was not used in the final network.";
            summary.Warnings.Add(warning);
        }
        // Disabled baselines are included here and in the mask loop below.
        foreach (var baseline in project.Baselines.Where(item => item.IsBlocked))
            summary.Warnings.Add($"{baseline.FromStationName}-{baseline.ToStationName}: {baseline.Status}.");
        foreach (var baseline in project.Baselines.Where(IsBlockedByMask))
            summary.Warnings.Add(baseline.FromStationName + "-" + baseline.ToStationName + ": baseline is blocked by Auto-Mask rules.");
        // A successful result whose status is anything but Fixed, for example Float, gets a status
        // warning, plus a second line when a float reason is given.
        foreach (var baseline in project.Baselines.Where(item => item.IsEnabled && item.Result is { Success: true } && !string.Equals(item.Result.SolutionStatus, GnssSolutionStatus.Fixed, StringComparison.OrdinalIgnoreCase)))
        {
            summary.Warnings.Add($"{baseline.FromStationName}-{baseline.ToStationName}: solution status is {baseline.Result!.SolutionStatus}.");
            if (!string.IsNullOrWhiteSpace(baseline.Result.FloatReason))
                summary.Warnings.Add($"{baseline.FromStationName}-{baseline.ToStationName}: {baseline.Result.FloatReason}");
        }
        foreach (var residual in residuals.Where(item => item.IsWarning))
            summary.Warnings.Add($"{residual.FromStationName}-{residual.ToStationName}: residual {residual.ResidualLength:F3} m exceeds the warning threshold.");
        // Only adjustment warnings are deduplicated, case-insensitively, against everything
        // collected so far; the earlier sections may repeat each other.
        foreach (var warning in project.AdjustmentResult?.Warnings ?? new List<string>())
            if (!summary.Warnings.Contains(warning, StringComparer.OrdinalIgnoreCase)) summary.Warnings.Add(warning);
        // Runs after all warnings are collected, because the Passed or Warning choice depends on
        // the warning count.
        summary.OverallStatus = DetermineOverall(summary, project);
        project.LastQcSummary = summary;
        return summary;
    }

    public IReadOnlyList<GnssBaselineQcRecord> BuildBaselineQcRecords(GnssProject project)
    {
        var records = new List<GnssBaselineQcRecord>();
        foreach (var baseline in project.Baselines.Where(item => item.IsEnabled))
        {
            var result = baseline.Result;
            var status = GetBaselineQcStatus(baseline);
            // Pdop and ResidualRms on the baseline are overwritten only when the result supplies a
            // value; otherwise the existing value is kept.
            baseline.QcStatus = status;
            baseline.Pdop = result?.Pdop ?? baseline.Pdop;
            baseline.ResidualRms = result?.ResidualRms ?? result?.Rms ?? baseline.ResidualRms;
            // Satellites falls back from common count to satellite count to the baseline's
            // SatellitesUsed, then to the rounded average. Math.Round rounds halves to even, so
            // 7.5 gives 8 and 6.5 gives 6.
            records.Add(new GnssBaselineQcRecord
            {
                BaselineId = baseline.Id,
                BaseStationName = baseline.FromStationName,
                RoverStationName = baseline.ToStationName,
                LengthMeters = result?.BaselineLength ?? baseline.BaselineLength,
                DurationSeconds = result?.OccupationDurationSeconds ?? baseline.OverlapDurationSeconds,
                Solution = result?.SolutionStatus ?? baseline.SolutionType,
                Rms = result?.Rms ?? baseline.Rms,
                Ratio = result?.Ratio ?? baseline.Ratio,
                FixedPercentage = result?.FixedPercentage ?? baseline.FixedPercentage,
                FixedEpochs = result?.FixedEpochCount ?? 0,
                Epochs = result?.EpochCount ?? 0,
                FinalQualityCode = result?.FinalQualityCode,
                Pdop = result?.Pdop ?? baseline.Pdop,
                Satellites = result?.CommonSatelliteCount ?? result?.SatelliteCount ?? baseline.SatellitesUsed ?? DistanceToCount(result?.AverageSatellites),
                FloatReason = result?.FloatReason ?? string.Empty,
                ResidualRms = result?.ResidualRms ?? result?.Rms ?? baseline.ResidualRms,
                Status = status
            });
        }
        return records;
    }

    /// <summary>
    /// Checks run in order and the first match wins: mask, block flag or text, missing result,
    /// failed or too few epochs, then grading by status, ratio and RMS.
    /// </summary>
    public string GetBaselineQcStatus(GnssBaseline baseline)
    {
        var result = baseline.Result;
        if (IsBlockedByMask(baseline))
            return GnssBaselineStatus.MaskedOut;
        if (baseline.IsBlocked || baseline.Status.StartsWith(GnssBaselineStatus.Blocked, StringComparison.OrdinalIgnoreCase))
            return GnssBaselineStatus.Blocked;
        if (result is null)
            return GnssBaselineStatus.NotSolved;
        if (!result.Success || result.SolutionStatus.Equals(GnssSolutionStatus.SolverFailed, StringComparison.OrdinalIgnoreCase) || result.EpochCount < MinimumEpochs)
            return GnssBaselineStatus.Blocked;
        // A missing ratio counts as 0 and a missing RMS as infinity, so neither can reach Good.
        var ratio = result.Ratio ?? 0;
        var rms = result.Rms ?? result.ResidualRms ?? double.PositiveInfinity;
        // Fixed with ratio 3.5 and RMS 0.02 is Good. Fixed with ratio 3.5 and RMS 0.05 falls
        // through to the last line and becomes FloatSolution. Fixed with ratio 1.2 ends up
        // Blocked.
        if (result.SolutionStatus.Equals(GnssSolutionStatus.Fixed, StringComparison.OrdinalIgnoreCase) && ratio > 3.0 && rms <= GoodRms)
            return GnssBaselineStatus.Good;
        // Float is always FloatSolution whatever its ratio, and any status with a ratio from 1.5
        // to 3.0 inclusive is FloatSolution too.
        if (result.SolutionStatus.Equals(GnssSolutionStatus.Float, StringComparison.OrdinalIgnoreCase) || ratio is >= 1.5 and <= 3.0)
            return GnssBaselineStatus.FloatSolution;
        return ratio < 1.5 ? GnssBaselineStatus.Blocked : GnssBaselineStatus.FloatSolution;
    }

    /// <summary>
    /// Priority: missing inputs, any masked baseline, failed or blocked counts, a failed
    /// adjustment, then Passed only when there are no warnings.
    /// </summary>
    private static string DetermineOverall(GnssQcSummary summary, GnssProject project)
    {
        if (summary.EnabledStationCount == 0 || summary.EnabledBaselineCount == 0)
            return "Missing Inputs";
        // Any masked baseline, enabled or not, gives MaskedOut before the failure checks are
        // reached.
        if (project.Baselines.Any(IsBlockedByMask))
            return GnssBaselineStatus.MaskedOut;
        if (summary.SuccessfulBaselineCount == 0 || summary.FailedBaselineCount > 0 || summary.BlockedBaselineCount > 0)
            return "Failed";
        if (project.AdjustmentResult?.Success == false)
            return "Failed";
        return summary.Warnings.Count == 0 ? "Passed" : "Warning";
    }

    /// <summary>
    /// Rounds an average satellite count to an integer count; null stays null.
    /// </summary>
    private static int? DistanceToCount(double? value) => value.HasValue ? (int)Math.Round(value.Value) : null;

    /// <summary>
    /// A baseline counts as masked when either its Status or its QcStatus equals MaskedOut.
    /// </summary>
    private static bool IsBlockedByMask(GnssBaseline baseline) =>
        baseline.Status.Equals(GnssBaselineStatus.MaskedOut, StringComparison.OrdinalIgnoreCase) ||
        baseline.QcStatus.Equals(GnssBaselineStatus.MaskedOut, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A station counts as solved when it is not known control, its coordinate status is neither
    /// NotSolved nor BlockedByMask, and its Status text does not contain NotSolved.
    /// </summary>
    private static bool IsSolvedControl(GnssStation item) =>
        !item.IsKnownControl &&
        !(item.CoordinateStatus.Equals(GnssControlCoordinateStatus.NotSolved, StringComparison.OrdinalIgnoreCase) ||
        item.CoordinateStatus.Equals(GnssControlCoordinateStatus.BlockedByMask, StringComparison.OrdinalIgnoreCase) ||
        item.Status.Contains(GnssControlCoordinateStatus.NotSolved, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A station counts as failed when its coordinate status is Failed or its Status text contains
    /// the baseline Failed text.
    /// </summary>
    private static bool IsFailedControl(GnssStation item) =>
        item.CoordinateStatus.Equals(GnssControlCoordinateStatus.Failed, StringComparison.OrdinalIgnoreCase) ||
        item.Status.Contains(GnssBaselineStatus.Failed, StringComparison.OrdinalIgnoreCase);
}
