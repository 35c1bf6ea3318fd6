/*
 * Builds the quality-control and solution-statistics text that the GNSS network view shows, along
 * with the map-extent lines. RefreshQcSummary drives the main path: it gets a summary and
 * per-baseline records from qcReporter, then calls ComputeSolutionStatistics. That method uses
 * FindFirstPosSolution to pick the first enabled baseline whose position solution is in memory or
 * can be loaded from its pos path. It then stores that baseline and solution in the shared fields
 * comparisonBaseline and selectedPosSolution and fills the bound plot series and text properties.
 * After these updates, panels and workspace statuses are refreshed, and
 * NotifyCommandsCanExecuteChanged lets every listed command re-query whether it can run.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Newtonsoft.Json;
using BaselineProcessing;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using GalriNor.App.Helpers;
using GalriNor.App.Models;
using GalriNor.App.Models.Gnss;
using GalriNor.App.Services;
using System.Globalization;

namespace GalriNor.App.ViewModels;

public sealed partial class GnssNetworkViewModel : ViewModelBase
{
    /// <summary>
    /// Formats the fitted map extent: easting and northing ranges, then width by height, all to
    /// three decimals, and the scale to at most one decimal. The station and baseline counts come
    /// from the bounds result, not from the collections directly. With no station points it returns
    /// the empty-network message and never calls the calculator.
    /// </summary>
    private string BuildMapFitText()
    {
        if (MapStationPoints.Count == 0)
        {
            return "当前没有网络点可显示。";
        }

        // Bounds are fitted to a fixed nominal 1000 x 600 view, not the control's actual size. The
        // scale shown here therefore does not follow the control's actual size; BuildMapScaleText uses the same size.
        var bounds = mapBoundsCalculator.FitBoundsToStations(MapStationPoints, MapBaselineLines, 1000, 600, IsProjectedGridMapMode);
        return $"H = {bounds.MinEasting:0.000}-{bounds.MaxEasting:0.000} m；V = {bounds.MinNorthing:0.000}-{bounds.MaxNorthing:0.000} m" +
               $"\u3002\u56fe\u9762\u8303\u56f4 = {bounds.Width:0.000} x {bounds.Height:0.000} m；\u6bd4\u4f8b = {bounds.Scale:0.#}" +
               $"\uFF1B\u70B9 {bounds.StationCount} \u4e2A\uFF1B\u7ebf {bounds.BaselineCount}";
    }

    /// <summary>
    /// Runs the same fit with the same arguments but keeps only bounds.StationCount, so the count
    /// shown here matches the one in BuildMapFitText.
    /// </summary>
    private string BuildMapScaleText()
    {
        if (MapStationPoints.Count == 0)
        {
            return "当前显示 0 个点";
        }

        var bounds = mapBoundsCalculator.FitBoundsToStations(MapStationPoints, MapBaselineLines, 1000, 600, IsProjectedGridMapMode);
        return $"当前显示 {bounds.StationCount} 个点";
    }

    private static string BuildOccupationDurationText(GnssProject project)
    {
        // Prefers the first enabled baseline whose result reports success, then falls back to the
        // first enabled baseline of any state; disabled baselines are never used.
        var baseline = project.Baselines.FirstOrDefault(item => item.IsEnabled && item.Result?.Success == true)
            ?? project.Baselines.FirstOrDefault(item => item.IsEnabled);
        // Takes the first non-null value, so the result's occupation time wins over the baseline's
        // overlap time. A zero from an earlier source is not skipped and leads to the no-duration
        // text.
        var elapsedSeconds = baseline?.Result?.OccupationDurationSeconds
            ?? baseline?.OverlapDurationSeconds
            ?? 0d;
        if (elapsedSeconds <= 0)
        {
            return "当前未提供可确定的解算时长";
        }

        // Example: 3725 seconds is shown as 01:02:05, using invariant culture so the separators do
        // not depend on the user's locale.
        return "本次解算 " + TimeSpan.FromSeconds(elapsedSeconds).ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Recomputes the QC summary, baseline QC records and solution statistics, writes the summary
    /// strings, then pushes the summary to the panels and refreshes workspace statuses; both
    /// branches end with the same two calls.
    /// </summary>
    private void RefreshQcSummary()
    {
        if (!HasProjectData())
        {
            // With no project data the Baselines collection is empty, so FindFirstPosSolution
            // finds nothing and this call resets every plot series and statistics text to its
            // empty state.
            ComputeSolutionStatistics();
            BaselineQcRecords = Array.Empty<GnssBaselineQcRecord>();
            QcSummaryText = "暂无质量评价";
            SummaryText = "暂无质量评价";
            // The panels still receive a summary built from the current, empty project instead of
            // being left with stale values.
            UpdateQcPanels(qcReporter.BuildQcSummary(Project));
            UpdateWorkspaceStatuses();
            return;
        }

        var qcSummary = qcReporter.BuildQcSummary(Project);
        BaselineQcRecords = qcReporter.BuildBaselineQcRecords(Project);
        ComputeSolutionStatistics();
        // Counts enabled baselines with any result, failed ones included, read from
        // Project.Baselines rather than the view's Baselines collection; it is shown against the
        // enabled count, for example 3/5.
        var resolvedBaselineCount = Project.Baselines.Count(item => item.IsEnabled && item.Result is not null);
        QcSummaryText =
            $"{qcSummary.OverallStatus}；启用评汇总 {qcSummary.EnabledStationCount} 点；已知控制值 {qcSummary.KnownControlCount} 点；" +
            $"未知点 {qcSummary.UnknownControlCount} 点；平差解算 {qcSummary.SolvedControlCount} 点；" +
            $"未定位/平差{qcSummary.FailedControlCount} 点；" +
            $"启用时段 {qcSummary.EnabledBaselineCount} 条；可识别时段 {resolvedBaselineCount}/{qcSummary.EnabledBaselineCount} 条；" +
            $"启用固定 {qcSummary.FixedBaselineCount} 条；浮动解 {qcSummary.FloatBaselineCount} 条；失败 {qcSummary.FailedBaselineCount} 条；未匹配到 {qcSummary.BlockedBaselineCount} 条；警告 {qcSummary.Warnings.Count}";
        // SummaryText carries only the overall status; the detailed counts live in QcSummaryText.
        SummaryText = qcSummary.OverallStatus;
        UpdateQcPanels(qcSummary);
        UpdateWorkspaceStatuses();
    }

    /// <summary>
    /// True when any one of the six station, baseline, session, import-file, RINEX or
    /// navigation-path collections is non-empty, mixing view collections with Project collections.
    /// </summary>
    private bool HasProjectData()
    {
        return Stations.Count > 0
            || Baselines.Count > 0
            || Project.Sessions.Count > 0
            || ImportFiles.Count > 0
            || Project.RinexFiles.Count > 0
            || Project.NavigationFilePaths.Count > 0;
    }

    /// <summary>
    /// Fills the plot series and statistics texts from the first available position solution, or
    /// resets them all when there is none or it has no epochs.
    /// </summary>
    private void ComputeSolutionStatistics()
    {
        var (baseline, solution) = FindFirstPosSolution();
        // These fields are shared state that other members read, so they are overwritten on every
        // call, with null when nothing is found.
        comparisonBaseline = baseline;
        selectedPosSolution = solution;

        if (selectedPosSolution?.Epochs.Count > 0)
        {
            var epochs = selectedPosSolution.Epochs;
            // The reference point is the mean ECEF position of all epochs, so every east, north
            // and height value below is a deviation about that average position, not about a
            // surveyed coordinate.
            var referenceEcefX = epochs.Average(item => item.EcefX);
            var referenceEcefY = epochs.Average(item => item.EcefY);
            var referenceEcefZ = epochs.Average(item => item.EcefZ);
            var scatterPoints = new List<GnssPlotPoint>();
            var eastSeries = new List<double>();
            var northSeries = new List<double>();
            var heightSeries = new List<double>();
            foreach (var epoch in epochs)
            {
                var (east, north, height) = CoordinateConverter.EcefDeltaToEnu(epoch.EcefX, epoch.EcefY, epoch.EcefZ, referenceEcefX, referenceEcefY, referenceEcefZ);
                scatterPoints.Add(new GnssPlotPoint(east, north));
                eastSeries.Add(east);
                northSeries.Add(north);
                heightSeries.Add(height);
            }

            PositionScatterPoints = scatterPoints;
            EastResidualSeries = eastSeries;
            NorthResidualSeries = northSeries;
            HeightResidualSeries = heightSeries;
            TimelineEpochs = epochs;

            // Only epochs that report a satellite count take part, and an empty list yields zeros.
            // The last count is the last reported value, not necessarily the last epoch's: for
            // counts null, 8, 9, null the average is 8.5, the minimum 8, the maximum 9 and the
            // last 9.
            var satelliteCounts = epochs.Select(item => item.SatelliteCount).Where(item => item.HasValue).Select(item => item!.Value).ToList();
            SatelliteAverageCount = satelliteCounts.Count == 0 ? 0 : satelliteCounts.Average();
            SatelliteMinimumCount = satelliteCounts.Count == 0 ? 0 : satelliteCounts.Min();
            SatelliteMaximumCount = satelliteCounts.Count == 0 ? 0 : satelliteCounts.Max();
            SatelliteLastCount = satelliteCounts.Count == 0 ? 0 : satelliteCounts[^1];

            // Status codes 1 and 2 and an unset status are each mapped through
            // InterpretSolutionStatus before counting, so the three counts follow that mapping.
            var fixedCount = CountMatchingEpochs(epochs, InterpretSolutionStatus(1));
            var floatCount = CountMatchingEpochs(epochs, InterpretSolutionStatus(2));
            var otherCount = CountMatchingEpochs(epochs, InterpretSolutionStatus(null));
            // Percentages are taken over all epochs, including those in the other bucket; for
            // example 90 fixed of 120 epochs gives 75, printed as 75%.
            var fixedPercent = ComputePercent(fixedCount, epochs.Count);
            var floatPercent = ComputePercent(floatCount, epochs.Count);
            var rmsEast = RootMeanSquare(eastSeries);
            var rmsNorth = RootMeanSquare(northSeries);
            var rmsHeight = RootMeanSquare(heightSeries);
            // Horizontal distance of each epoch from the mean position; east 0.003 and north 0.004
            // give 0.005.
            var scatterValues = scatterPoints.Select(item => Math.Sqrt(item.X * item.X + item.Y * item.Y)).ToList();
            var occupationSeconds = ComputeTimeSpanSeconds(epochs);
            var statistics = StatisticsCalculator.Compute(selectedPosSolution);
            // Statistics are copied onto the baseline only when it has a result object; a solution
            // read from a file for a baseline without a result is summarised here but stored
            // nowhere.
            if (comparisonBaseline?.Result is not null)
            {
                StatisticsCalculator.CopyStatisticsToBaseline(comparisonBaseline.Result, statistics);
            }

            PositionScatterStatsText = FormatStatistics(scatterValues, BuildMetricUnit());
            EastResidualStatsText = FormatStatistics(eastSeries, BuildMetricUnit());
            NorthResidualStatsText = FormatStatistics(northSeries, BuildMetricUnit());
            HeightResidualStatsText = FormatStatistics(heightSeries, BuildMetricUnit());

            TimelineStatsText =
                $"历元数 {epochs.Count}；固定历元 {fixedCount}；固定解比例 {fixedPercent:0.#}%；" +
                $"浮动历元 {floatCount}；浮动解比例 {floatPercent:0.#}%；" +
                $"其他历元 {otherCount}";
            SatelliteStatsText =
                $"平均 {FormatRatio(SatelliteAverageCount)} 颗；最少 {FormatRatio(SatelliteMinimumCount)} 颗；" +
                $"最多 {FormatRatio(SatelliteMaximumCount)} 颗；最后一历元 {FormatRatio(SatelliteLastCount)}";
            // Shows the comparison baseline's processed length when its result has one, otherwise
            // the placeholder.
            BaselineLengthQcText = comparisonBaseline?.Result?.BaselineLength is double resultBaselineLength
                ? $"{resultBaselineLength:0.000} m"
                : "暂无";
            OccupationDurationText = occupationSeconds > 0
                ? TimeSpan.FromSeconds(occupationSeconds).ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture)
                : "暂无";
            FixedPercentText = $"{fixedPercent:0.#}%";
            FloatPercentText = $"{floatPercent:0.#}%";
            AverageSatellitesQcText = FormatRatio(SatelliteAverageCount);
            // Uses the ratio of the last epoch that has one, which may be earlier than the final
            // epoch.
            RatioQcText = epochs.LastOrDefault(item => item.Ratio.HasValue)?.Ratio is double lastRatio
                ? lastRatio.ToString("0.#", CultureInfo.InvariantCulture)
                : "暂无";
            // Start and end times are taken from the first and last list entries, so they rely on
            // the epochs being held in time order.
            ProcessingStartTimeText = FormatEpochTime(epochs[0]);
            ProcessingEndTimeText = FormatEpochTime(epochs[^1]);
            ProcessingEpochCountText = epochs.Count.ToString(CultureInfo.InvariantCulture);
            ProcessingRmsEastText = FormatMeters(rmsEast);
            ProcessingRmsNorthText = FormatMeters(rmsNorth);
            ProcessingRmsHeightText = FormatMeters(rmsHeight);
            // The three spread figures repeat the RootMeanSquare values of the deviation series
            // computed above.
            EpochDiagnosticsText =
                $"历元级诊断：共 {epochs.Count} 条历元；固定 {fixedCount} 条；浮动 {floatCount} 条；未知 {otherCount} 条。" +
                $"卫星数 均值 {FormatRatio(SatelliteAverageCount)} 颗；东向散点样本标准差 {FormatMeters(RootMeanSquare(eastSeries))}；" +
                $"北向散点样本标准差 {FormatMeters(RootMeanSquare(northSeries))}；高程散点样本标准差 {FormatMeters(RootMeanSquare(heightSeries))}";
        }
        else
        {
            // Empty arrays instead of null keep the bound plots and lists able to render nothing.
            PositionScatterPoints = Array.Empty<GnssPlotPoint>();
            EastResidualSeries = Array.Empty<double>();
            NorthResidualSeries = Array.Empty<double>();
            HeightResidualSeries = Array.Empty<double>();
            TimelineEpochs = Array.Empty<GnssEpochSolution>();
            SatelliteAverageCount = 0;
            SatelliteMinimumCount = 0;
            SatelliteMaximumCount = 0;
            SatelliteLastCount = 0;
            PositionScatterStatsText = "暂无解算点";
            EastResidualStatsText = "暂无解算点";
            NorthResidualStatsText = "暂无解算点";
            HeightResidualStatsText = "暂无解算点";
            TimelineStatsText = "暂无历元数据。处理后可查看固定/浮动历元比例。";
            SatelliteStatsText = "暂无卫星数统计。处理后可查看最少/最多/均值卫星数。";
            BaselineLengthQcText = "暂无";
            OccupationDurationText = "暂无";
            FixedPercentText = "暂无";
            FloatPercentText = "暂无";
            AverageSatellitesQcText = "暂无";
            RatioQcText = "暂无";
            ProcessingStartTimeText = "暂无";
            ProcessingEndTimeText = "暂无";
            // The epoch count shows 0 rather than the placeholder text used by the other fields.
            ProcessingEpochCountText = "0";
            ProcessingRmsEastText = "暂无";
            ProcessingRmsNorthText = "暂无";
            ProcessingRmsHeightText = "暂无";
            EpochDiagnosticsText = "暂无历元级诊断。";
        }

        // Raised after both branches, so bindings to these two collections are notified on every
        // call whatever their setters do.
        OnPropertyChanged(nameof(TimelineEpochs));
        OnPropertyChanged(nameof(PositionScatterPoints));
    }

    /// <summary>
    /// Walks enabled baselines in order and returns the first one with a usable solution, paired
    /// with that solution; (null, null) means none was found.
    /// </summary>
    private (GnssBaseline? baseline, GnssPosSolution? solution) FindFirstPosSolution()
    {
        foreach (var baseline in Baselines.Where(item => item.IsEnabled))
        {
            var solution = baseline.Result?.PosSolution;
            // An in-memory solution counts only if it has at least one epoch; otherwise the pos
            // file is tried.
            if (solution?.Epochs is { Count: > 0 })
            {
                return (baseline, solution);
            }

            // The result's output path takes priority over the path stored on the baseline itself.
            var posPath = baseline.Result?.OutputPosPath ?? baseline.OutputPosPath;
            if (!string.IsNullOrWhiteSpace(posPath) && posFileReader.TryLoadSolution(posPath, out var loaded, out _))
            {
                // The loaded solution is cached on the result so later calls skip the file read;
                // with no result it is returned but not kept.
                if (baseline.Result is not null)
                {
                    baseline.Result.PosSolution = loaded;
                }

                // A file that loads returns at once, even with no epochs, ending the search; the
                // caller then shows the empty state. A failed read discards its error and moves on
                // to the next baseline.
                return (baseline, loaded);
            }
        }

        return (null, null);
    }

    /// <summary>
    /// Each command is cast to the concrete type it must have been created as; if the cast fails,
    /// the null-conditional call skips it without error and that command's enabled state is not
    /// refreshed.
    /// </summary>
    private void NotifyCommandsCanExecuteChanged()
    {
        (EditStationCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (UpdateStationSetupCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (RemoveStationCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ImportStationsCsvCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (ImportGnssProjectFolderCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (ImportBaselinesCsvCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (ImportNavigationFileCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (ExportStationsCsvCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (ExportStationsGeographicCsvCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (PromoteStationToKnownCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ZoomToStationCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (AddImportFilesCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (ConvertImportFilesCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (DownloadCorsDataCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (ImportRinexCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (ClearGnssProjectCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (AutoBuildBaselinesCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ProcessStaticBaselineCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (ProcessBaselinesCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (AdjustNetworkCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (InsertPointsToCadCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (CreateControlBlocksCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (CreateCoordinateTableCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (CreateControlDiagramCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (ExportGnssToPointsCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (CreateTinFromGnssControlsCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (CreateTraverseFromGnssControlsCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (ExportGnssControlsToStakeoutCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (ExportControlFilesCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (ExportGnssControlsCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (ExportReportCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (RunRuntimeCheckCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (CheckRealtimeCapabilityCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (PreviewProcessingCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (LoadSampleProjectCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (LoadRtklibSampleWorkflowCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (LoadMultiSessionSampleWorkflowCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (LoadSingleBaseSampleWorkflowCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (LoadTwoKnownControlsSampleWorkflowCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (LoadLeapfrogSampleWorkflowCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (LoadMixedControlNetworkSampleWorkflowCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (LoadNetworkAdjustmentValidationDatasetCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (ExportDemoAssetsCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (FitMapToProjectCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ZoomMapToSelectedCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (ZoomMapInCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ZoomMapOutCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (SaveProjectCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (BrowseOutputFolderCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (OpenRtklibOutputCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (OpenGeneratedConfigCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (CancelProcessingCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }
}
