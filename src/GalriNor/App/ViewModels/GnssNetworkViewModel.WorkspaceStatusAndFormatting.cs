/*
 * Builds the fixed lists behind the GNSS workspace (steps, download sources, plot panels, report
 * deliverables) and turns current project, baseline and station state into the status strings
 * those lists and workflow cards show. UpdateWorkspaceStatuses writes one status per step, then
 * NotifyAllProperties recomputes the workflow texts through UpdateWorkflowStatuses before raising
 * change notifications, so bindings re-read fresh values. UpdateQcPanels works the same way for QC
 * panels, finding each panel by title. The static helpers at the end compute statistics and format
 * optional numbers, epoch times and durations, each falling back to a StringTable placeholder when
 * a value is missing.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using BaselineProcessing;
using Localization;
using GalriNor.App.Models.Gnss;
using GalriNor.App.Services.Gnss;

namespace GalriNor.App.ViewModels;

public sealed partial class GnssNetworkViewModel : ViewModelBase
{
    /// <summary>
    /// The first argument of each step is the TabIndex that SetWorkspaceStatus searches for, so
    /// reordering this list is harmless, but renumbering a step changes which status it receives;
    /// UpdateWorkspaceStatuses fills indices 0 to 12 and leaves 13 untouched.
    /// </summary>
    private static ObservableCollection<GnssWorkspaceStepViewModel> CreateWorkspaceSteps() =>
        new()
        {
            new GnssWorkspaceStepViewModel(0, StringTable.aAF()),
            new GnssWorkspaceStepViewModel(1, StringTable.dyt()),
            new GnssWorkspaceStepViewModel(2, StringTable.dyU()),
            new GnssWorkspaceStepViewModel(3, StringTable.abe()),
            new GnssWorkspaceStepViewModel(4, StringTable.aCZ()),
            new GnssWorkspaceStepViewModel(5, StringTable.acr()),
            new GnssWorkspaceStepViewModel(6, StringTable.aDv()),
            new GnssWorkspaceStepViewModel(7, StringTable.dyu()),
            new GnssWorkspaceStepViewModel(8, StringTable.dyV()),
            new GnssWorkspaceStepViewModel(9, StringTable.dyv()),
            new GnssWorkspaceStepViewModel(10, StringTable.dyW()),
            new GnssWorkspaceStepViewModel(11, StringTable.Hl()),
            new GnssWorkspaceStepViewModel(12, StringTable.dyw()),
            new GnssWorkspaceStepViewModel(13, StringTable.dMr())
        };

    private static ObservableCollection<GnssDownloadSourceViewModel> CreateDownloadSources() =>
        new()
        {
            new GnssDownloadSourceViewModel(StringTable.DZy(), StringTable.dyX(), StringTable.dyx()),
            new GnssDownloadSourceViewModel(StringTable.dyY(), StringTable.dyy(), StringTable.dyx()),
            new GnssDownloadSourceViewModel(StringTable.dyZ(), StringTable.dyz(), StringTable.dZA())
        };

    /// <summary>
    /// UpdateQcPanels looks panels up by Title using the same five StringTable calls that appear
    /// first here, so both places must stay in step or a panel's status is never set.
    /// </summary>
    private static ObservableCollection<GnssPlotPanelViewModel> CreatePlotPanels() =>
        new()
        {
            new GnssPlotPanelViewModel(StringTable.dZa(), StringTable.dZB()),
            new GnssPlotPanelViewModel(StringTable.dZb(), StringTable.dZC()),
            new GnssPlotPanelViewModel(StringTable.dZc(), StringTable.dZD()),
            new GnssPlotPanelViewModel(StringTable.dZd(), StringTable.dZE()),
            new GnssPlotPanelViewModel(StringTable.dYd(), StringTable.dYg())
        };

    /// <summary>
    /// Each call reads the current Project paths and checks the disk, so the list is a snapshot;
    /// build it again after an export to see updated statuses. Entries that share a name differ
    /// only by their format argument.
    /// </summary>
    private IReadOnlyList<GnssReportDeliverable> BuildReportDeliverables() =>
        [
            CreateDeliverable(StringTable.czk(), StringTable.dZe(), Project.LastReportPath),
            CreateDeliverable(StringTable.dZF(), StringTable.dZf(), Project.LastPdfReportPath),
            CreateDeliverable(StringTable.dZG(), StringTable.dZg(), Project.LastTextReportPath),
            CreateDeliverable(StringTable.czr(), StringTable.ue(), Project.LastBaselineCsvPath),
            CreateDeliverable(StringTable.dZH(), StringTable.dZh(), Project.LastAdjustmentJsonPath),
            CreateDeliverable(StringTable.dZI(), StringTable.dZh(), Project.LastControlJsonPath),
            CreateDeliverable(StringTable.cyG(), StringTable.dZi(), Project.LastNetworkPlotPngPath),
            CreateDeliverable(StringTable.cyG(), StringTable.dZf(), Project.LastNetworkPlotPdfPath),
            CreateDeliverable(StringTable.cyH(), StringTable.dZi(), Project.LastBaselineMapPngPath),
            CreateDeliverable(StringTable.cyH(), StringTable.dZf(), Project.LastBaselineMapPdfPath),
            CreateDeliverable(StringTable.cyI(), StringTable.dZi(), Project.LastErrorEllipsePngPath),
            CreateDeliverable(StringTable.cyI(), StringTable.dZf(), Project.LastErrorEllipsePdfPath)
        ];

    /// <summary>
    /// A null or blank path never reaches File.Exists; it gets the same missing status as a path
    /// whose file was deleted.
    /// </summary>
    private static GnssReportDeliverable CreateDeliverable(string name, string format, string path) =>
        new()
        {
            Name = name,
            Format = format,
            Path = path,
            Status = !string.IsNullOrWhiteSpace(path) && File.Exists(path) ? StringTable.bub() : StringTable.DZZ()
        };

    /// <summary>
    /// Every call targets a different step, so the order of these calls does not affect the result.
    /// </summary>
    private void UpdateWorkspaceStatuses()
    {
        SetWorkspaceStatus(0, string.IsNullOrWhiteSpace(ProjectName) ? StringTable.dZJ() : ProjectName);
        // Each count is the number followed directly by its StringTable suffix, e.g. 3 import
        // files gives "3" plus the dZj text.
        SetWorkspaceStatus(1, $"{ImportFiles.Count}{StringTable.dZj()}");
        SetWorkspaceStatus(6, MapBaselineLines.Count == 0 ? StringTable.dZk() : $"{MapBaselineLines.Count}{StringTable.dZK()}");
        SetWorkspaceStatus(2, $"{DownloadedFiles.Count}{StringTable.dZL()}");
        // Counts only stations whose Use flag is set, regardless of how many baselines refer to
        // them.
        SetWorkspaceStatus(3, $"{Stations.Count(static x => x.Use)}{StringTable.dZl()}");
        SetWorkspaceStatus(4, $"{Baselines.Count(IsSelectedForAdjustment)}{StringTable.dZM()}");
        // Both this step and step 7 show the fixed-out-of-selected count built by
        // BuildBaselineCountText.
        SetWorkspaceStatus(5, BuildBaselineCountText(true));
        SetWorkspaceStatus(7, BuildBaselineCountText(false));
        // Before any QC run or adjustment, the null-conditional falls back to the StringTable
        // placeholder instead of an empty status.
        SetWorkspaceStatus(8, Project.LastQcSummary?.OverallStatus ?? StringTable.cWk());
        SetWorkspaceStatus(9, Project.AdjustmentResult?.Summary ?? StringTable.cXF());
        SetWorkspaceStatus(10, $"{Project.CadOutputSettings.ControlLayerName}{StringTable.bnH()}{Project.CadOutputSettings.BaselineLayerName}");
        SetWorkspaceStatus(11, string.IsNullOrWhiteSpace(Project.LastReportPath) ? StringTable.DZZ() : Path.GetFileName(Project.LastReportPath));
        // Path.GetFileName returns null for a null path and interpolation renders null as empty,
        // so an unset executable still yields the separator with one side blank.
        SetWorkspaceStatus(12, $"{Path.GetFileName(Project.ProcessingSettings.Rnx2RtkpExecutablePath)}{StringTable.bnH()}{Path.GetFileName(Project.ProcessingSettings.ConvbinExecutablePath)}");
        NotifyAllProperties();
    }

    private void NotifyAllProperties()
    {
        // These two run before any notification so that the workflow texts and traverse selection
        // already hold their new values when bindings re-read them.
        EnsureTraverseControlSelection();
        UpdateWorkflowStatuses();
        // Property names come from StringTable calls and nameof alike; a new bound property that
        // depends on project state needs its name raised here or in one of the helper methods
        // called below.
        OnPropertyChanged(StringTable.agh());
        OnPropertyChanged(nameof(ProjectDescription));
        OnPropertyChanged(nameof(ProjectLocation));
        OnPropertyChanged(nameof(GeoidModel));
        OnPropertyChanged(nameof(ProjectNotes));
        OnPropertyChanged(StringTable.agJ());
        OnPropertyChanged(StringTable.agj());
        OnPropertyChanged(StringTable.agK());
        OnPropertyChanged(StringTable.agk());
        OnPropertyChanged(StringTable.agL());
        OnPropertyChanged(StringTable.agM());
        OnPropertyChanged(StringTable.dZm());
        OnPropertyChanged(StringTable.dZN());
        OnPropertyChanged(StringTable.dZn());
        OnPropertyChanged(StringTable.afZ());
        OnPropertyChanged(StringTable.afz());
        OnPropertyChanged(StringTable.aGA());
        OnPropertyChanged(StringTable.afe());
        OnPropertyChanged(StringTable.aff());
        OnPropertyChanged(StringTable.afG());
        OnPropertyChanged(StringTable.afH());
        OnPropertyChanged(StringTable.afI());
        OnPropertyChanged(StringTable.dZO());
        OnPropertyChanged(StringTable.aef());
        OnPropertyChanged(StringTable.dyT());
        OnPropertyChanged(nameof(EpochDiagnosticsText));
        OnPropertyChanged(StringTable.aeG());
        OnPropertyChanged(StringTable.aeI());
        OnPropertyChanged(StringTable.aeK());
        OnPropertyChanged(StringTable.ael());
        OnPropertyChanged(StringTable.aeN());
        OnPropertyChanged(StringTable.aeo());
        OnPropertyChanged(StringTable.aeP());
        OnPropertyChanged(StringTable.aep());
        OnPropertyChanged(StringTable.aeQ());
        OnPropertyChanged(StringTable.dZo());
        OnPropertyChanged(StringTable.agm());
        OnPropertyChanged(StringTable.agi());
        OnPropertyChanged(nameof(BaselineQcRecords));
        OnPropertyChanged(StringTable.aeW());
        NotifyWorkspaceProperties();
        OnPropertyChanged(StringTable.agq());
        OnPropertyChanged(StringTable.acW());
        OnPropertyChanged(StringTable.acv());
        OnPropertyChanged(StringTable.agQ());
        OnPropertyChanged(StringTable.agR());
        OnPropertyChanged(StringTable.dZP());
        OnPropertyChanged(StringTable.aAK());
        OnPropertyChanged(StringTable.dvH());
        OnPropertyChanged(StringTable.aAG());
        NotifyWorkflowChanged();
        OnPropertyChanged(StringTable.adi());
        OnPropertyChanged(StringTable.adl());
        OnPropertyChanged(StringTable.adM());
        OnPropertyChanged(StringTable.adb());
        OnPropertyChanged(StringTable.adC());
        OnPropertyChanged(StringTable.aDV());
        OnPropertyChanged(StringTable.adG());
        OnPropertyChanged(StringTable.adN());
        OnPropertyChanged(StringTable.adE());
        OnPropertyChanged(StringTable.adm());
        OnPropertyChanged(StringTable.adJ());
        OnPropertyChanged(StringTable.aan());
        OnPropertyChanged(StringTable.aaj());
        NotifyReportProperties();
        RefreshLocalizedText();
        OnPropertyChanged(StringTable.adc());
        OnPropertyChanged(StringTable.adD());
        NotifyDerivedProperties();
    }

    private void NotifyReportProperties()
    {
        OnPropertyChanged(StringTable.dZp());
        OnPropertyChanged(StringTable.dZQ());
        OnPropertyChanged(StringTable.dZq());
        OnPropertyChanged(StringTable.dZR());
        OnPropertyChanged(StringTable.dZr());
    }

    private void NotifyWorkspaceProperties()
    {
        OnPropertyChanged(StringTable.aeX());
        OnPropertyChanged(StringTable.aey());
        OnPropertyChanged(StringTable.aFI());
        OnPropertyChanged(StringTable.aFJ());
        OnPropertyChanged(StringTable.aFK());
        OnPropertyChanged(StringTable.aFL());
        OnPropertyChanged(StringTable.aFM());
        OnPropertyChanged(StringTable.aFO());
        OnPropertyChanged(StringTable.aFn());
        OnPropertyChanged(StringTable.dZS());
        OnPropertyChanged(StringTable.aFN());
        OnPropertyChanged(StringTable.aFm());
        OnPropertyChanged(StringTable.aeu());
        OnPropertyChanged(StringTable.aFE());
        OnPropertyChanged(StringTable.aFQ());
        OnPropertyChanged(StringTable.aFU());
        OnPropertyChanged(StringTable.aAF());
        OnPropertyChanged(nameof(CoordinateComparisons));
        OnPropertyChanged(nameof(AdjustmentResultStations));
        OnPropertyChanged(nameof(AdjustmentResiduals));
        OnPropertyChanged(nameof(AdjustmentObservationCount));
        OnPropertyChanged(nameof(AdjustmentKnownControlCount));
        OnPropertyChanged(nameof(AdjustmentUnknownControlCount));
        OnPropertyChanged(nameof(AdjustmentUnknownComponentCount));
        OnPropertyChanged(nameof(AdjustmentDegreesOfFreedom));
        OnPropertyChanged(nameof(AdjustmentRedundancy));
        OnPropertyChanged(nameof(AdjustmentNetworkTypeText));
        OnPropertyChanged(nameof(HasNoAdjustmentRedundancy));
        OnPropertyChanged(nameof(AdjustmentRedundancyWarningText));
        OnPropertyChanged(nameof(HasAdjustmentResult));
        OnPropertyChanged(nameof(HasAdjustmentRedundancy));
        OnPropertyChanged(nameof(AdjustmentRedundancyStatusText));
        OnPropertyChanged(nameof(AdjustmentOverviewText));
        OnPropertyChanged(nameof(BaselineCount));
    }

    /// <summary>
    /// The aAF name raised here is also raised by NotifyWorkspaceProperties, so calling both raises
    /// it twice.
    /// </summary>
    private void NotifyDownloadProperties()
    {
        OnPropertyChanged(StringTable.aGD());
        OnPropertyChanged(StringTable.aGf());
        OnPropertyChanged(StringTable.aAF());
    }

    private void UpdateWorkflowStatuses()
    {
        // Three validation passes, one per stage: the import state, readiness for adjustment and
        // the adjustment result; each feeds the warnings text of its workflow card.
        var importReady = gnssValidator.Validate(Project);
        var networkReady = gnssValidator.ValidateForAdjustment(Project);
        var cadReady = gnssValidator.ValidateAdjustmentResult(Project);
        // Selected means enabled and not blocked, succeeded means enabled with a successful
        // result, and skipped means enabled but blocked.
        var selectedBaselineCount = Baselines.Count(IsSelectedForAdjustment);
        var successfulBaselineCount = Baselines.Count(HasSucceededResult);
        var skippedBaselineCount = Baselines.Count(static x => x.IsEnabled && x.IsBlocked);

        // Skipped baselines take precedence over everything else. Past that branch no enabled
        // baseline is blocked, so succeeded ones are a subset of selected ones. Example: 5
        // selected, 3 succeeded, 0 skipped gives the partial text "dZs 3 BBL 5 Bbb"; 5 of 5 gives
        // dZT; none gives cUR.
        StaticWorkflowStatusText = skippedBaselineCount > 0
            ? $"{StringTable.dZt()}{skippedBaselineCount}{StringTable.Bbb()}"
            : successfulBaselineCount > 0 && successfulBaselineCount == selectedBaselineCount
                ? StringTable.dZT()
                : successfulBaselineCount > 0
                    ? $"{StringTable.dZs()}{successfulBaselineCount}{StringTable.BBL()}{selectedBaselineCount}{StringTable.Bbb()}"
                    : StringTable.cUR();
        StaticWorkflowNextActionText = successfulBaselineCount == 0
            ? StringTable.dZu()
            : StringTable.dZU();
        StaticWorkflowWarningsText = BuildValidationSummary(importReady);

        // Three-way on the result: success, failure, or cUR when no adjustment has run.
        AdjustmentWorkflowStatusText = Project.AdjustmentResult?.Success == true
            ? StringTable.dZT()
            : Project.AdjustmentResult?.Success == false
                ? StringTable.cwA()
                : StringTable.cUR();
        AdjustmentWorkflowNextActionText = Project.AdjustmentResult?.Success == true
            ? StringTable.dZW()
            : successfulBaselineCount == 0
                ? StringTable.dZv()
                : StringTable.dZV();
        // With no result, the null-conditional makes the comparison null > 0, which is false, so
        // validation messages are shown instead. At most two adjustment warnings are joined.
        AdjustmentWorkflowWarningsText = Project.AdjustmentResult?.Warnings.Count > 0
            ? string.Join(StringTable.bIZ(), Project.AdjustmentResult.Warnings.Take(2))
            : BuildValidationSummary(networkReady);

        // The CAD card counts as done only when the adjustment succeeded and the result also
        // passes validation; the next-action text depends on success alone.
        CadWorkflowStatusText = Project.AdjustmentResult?.Success == true && cadReady.IsValid
            ? StringTable.cIo()
            : StringTable.cUR();
        CadWorkflowNextActionText = Project.AdjustmentResult?.Success == true
            ? StringTable.dZX()
            : StringTable.dZw();
        CadWorkflowWarningsText = BuildValidationSummary(cadReady);

        // Either a main or a text report path marks the report step as done.
        ReportWorkflowStatusText = string.IsNullOrWhiteSpace(Project.LastReportPath) &&
                                   string.IsNullOrWhiteSpace(Project.LastTextReportPath)
            ? StringTable.cUR()
            : StringTable.dZT();
        // Compares against the same StringTable call assigned above, so the branch follows the
        // status just set.
        ReportWorkflowNextActionText = ReportWorkflowStatusText == StringTable.dZT()
            ? StringTable.dZY()
            : StringTable.dZx();
        // Only the main report path is shown here; when only a text report exists, the dZy text
        // still appears.
        ReportWorkflowWarningsText = string.IsNullOrWhiteSpace(Project.LastReportPath)
            ? StringTable.dZy()
            : Path.GetFileName(Project.LastReportPath);
    }

    /// <summary>
    /// Errors hide warnings entirely. At most two messages of the chosen kind are joined, and DZZ
    /// is returned when the validation holds neither.
    /// </summary>
    private static string BuildValidationSummary(GnssValidationResult validation)
    {
        if (validation.Errors.Count > 0)
        {
            return string.Join(StringTable.bIZ(), validation.Errors.Take(2));
        }

        if (validation.Warnings.Count > 0)
        {
            return string.Join(StringTable.bIZ(), validation.Warnings.Take(2));
        }

        return StringTable.dZZ();
    }

    /// <summary>
    /// Steps are found by their TabIndex value, not by position. An unknown index is ignored without
    /// error.
    /// </summary>
    private void SetWorkspaceStatus(int index, string status)
    {
        var step = WorkspaceSteps.FirstOrDefault(x => x.TabIndex == index);
        if (step is not null)
        {
            step.Status = status;
        }
    }

    private string BuildBaselineCountText(bool fixedOnly)
    {
        var selectedBaselines = Baselines.Where(IsSelectedForAdjustment);
        // Materialised once so the empty check and both counts see the same set of baselines.
        var items = selectedBaselines.ToList();
        if (items.Count == 0)
        {
            return StringTable.dZz();
        }

        var fixedCount = items.Count(IsFixSolution);
        // Example: 4 selected baselines, 3 with a successful fixed result, give "3" + BBL + "4" +
        // dzA.
        return $"{fixedCount}{StringTable.BBL()}{items.Count}{StringTable.dzA()}";
    }

    private void UpdateQcPanels(GnssQcSummary qcSummary)
    {
        // The first number counts every baseline whose result has more than one epoch, enabled or
        // not, while the second comes from the QC summary's successful count.
        var densityText = Baselines.Count != 0
            ? $"{Baselines.Count(static x => x.Result is { EpochCount: > 1 })}{StringTable.dza()}{qcSummary.SuccessfulBaselineCount}{StringTable.dzB()}"
            : StringTable.dzb();

        // ProcessingRateSeconds runs twice per baseline here, once for Any and once for Count,
        // each time searching stations by the rover name.
        var intervalText = Baselines.Any(x => ProcessingRateSeconds(x) > 0)
            ? $"{Baselines.Count(x => ProcessingRateSeconds(x) > 0)}{StringTable.dzc()}"
            : StringTable.dzC();

        var epochText = HasEpochQcData
            ? $"{EpochCount}{StringTable.dzd()}"
            : StringTable.dzD();

        var solutionText = $"{StringTable.dzE()}{qcSummary.FixedBaselineCount}{StringTable.dyj()}{qcSummary.FloatBaselineCount}{StringTable.dyK()}{qcSummary.FailedBaselineCount}";
        // Counts non-empty lines split on Environment.NewLine; blank lines are dropped, and lines
        // separated by another newline convention count as one.
        var logText = $"{LogText.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).Length}{StringTable.dYE()}";
        SetQcPanelStatus(StringTable.dZa(), densityText);
        SetQcPanelStatus(StringTable.dZb(), intervalText);
        SetQcPanelStatus(StringTable.dZc(), epochText);
        SetQcPanelStatus(StringTable.dZd(), solutionText);
        SetQcPanelStatus(StringTable.dYd(), logText);
    }

    private void SetQcPanelStatus(string panelTitle, string summary)
    {
        // Titles are compared with exact ordinal string equality; the first match wins and an
        // unknown title is ignored.
        var panel = QcPlotPanels.FirstOrDefault(x => x.Title == panelTitle);
        if (panel is not null)
        {
            panel.Status = summary;
        }
    }

    /// <summary>
    /// Quality labels are matched ordinally and ignoring case.
    /// </summary>
    /// <summary>
    /// A baseline takes part in the adjustment when it is enabled and not blocked.
    /// </summary>
    private static bool IsSelectedForAdjustment(GnssBaseline baseline) => baseline.IsEnabled && !baseline.IsBlocked;

    /// <summary>
    /// Unlike IsSelectedForAdjustment this does not check IsBlocked, so a blocked baseline with a
    /// successful result still counts as succeeded.
    /// </summary>
    private static bool HasSucceededResult(GnssBaseline baseline) => baseline.IsEnabled && baseline.Result?.Success == true;

    /// <summary>
    /// IsEnabled is not checked here; BuildBaselineCountText only passes baselines that are already
    /// selected.
    /// </summary>
    private static bool IsFixSolution(GnssBaseline baseline) =>
        baseline.Result?.Success == true &&
        string.Equals(baseline.Result.SolutionStatus, GnssSolutionStatus.Fixed, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The observation interval of the baseline's rover station, or 0 when it is unknown.
    /// </summary>
    private double ProcessingRateSeconds(GnssBaseline baseline) =>
        FindStationByName(baseline.ToStationName)?.ObservationIntervalSeconds ?? 0;

    /// <summary>
    /// Matching ignores case, so "fix" and "FIX" both count for quality "Fix"; an epoch with a null
    /// status never matches a non-null quality.
    /// </summary>
    private static int CountMatchingEpochs(IEnumerable<GnssEpochSolution> solutions, string quality) =>
        solutions.Count(x => string.Equals(x.SolutionStatus, quality, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The solution status label the POS reader gives an epoch for a quality code: 1 fixed,
    /// 2 float, 3 SBAS, 4 DGPS, 5 single, 6 PPP; any other or missing code gets the default label.
    /// </summary>
    private static string InterpretSolutionStatus(int? qualityCode) => qualityCode switch
    {
        1 => "Fix",
        2 => "Float",
        3 => "SBAS",
        4 => "DGPS",
        5 => "Single",
        6 => "PPP",
        _ => "????"
    };

    /// <summary>
    /// Unit shown after the residual and scatter statistics, all of which are in metres.
    /// </summary>
    private static string BuildMetricUnit() => "m";

    /// <summary>
    /// The guard is needed because Average throws on an empty sequence. Example: {3, 4} gives
    /// sqrt((9 + 16) / 2) = sqrt(12.5) ≈ 3.536.
    /// </summary>
    private static double RootMeanSquare(IReadOnlyCollection<double> values)
    {
        if (values.Count == 0)
        {
            return 0;
        }

        return Math.Sqrt(values.Average(x => x * x));
    }

    private static double ComputePercent(int fixCount, int totalCount)
    {
        // Example: 7 fixed of 8 gives 87.5; a total of zero or less gives 0 instead of dividing by
        // zero.
        return totalCount > 0 ? fixCount * 100.0 / totalCount : 0;
    }

    private static double ComputeTimeSpanSeconds(IReadOnlyList<GnssEpochSolution> solutions)
    {
        // Precondition: solutions must be non-empty, or the index throws. Only the first and last
        // items are used, in the order given, with no sorting.
        var first = solutions[0];
        var last = solutions[^1];
        if (first.GpstWeek.HasValue &&
            last.GpstWeek.HasValue &&
            first.GpstSeconds.HasValue &&
            last.GpstSeconds.HasValue)
        {
            // A GPS week is 604800 seconds. Example: week 100 second 604790 to week 101 second 10
            // gives 604800 + (10 − 604790) = 20 seconds. The result is negative if the last epoch
            // is earlier than the first.
            return (last.GpstWeek.Value - first.GpstWeek.Value) * 604800.0 +
                   (last.GpstSeconds.Value - first.GpstSeconds.Value);
        }

        // Without full GPST stamps the span is the epoch count minus one, as if epochs were one
        // second apart; a single epoch gives 0.
        return Math.Max(0, solutions.Count - 1);
    }

    private static string FormatStatistics(
        IReadOnlyCollection<double> values,
        string label)
    {
        // The guard matters because Average, Min and Max all throw on an empty collection.
        if (values.Count == 0)
        {
            return StringTable.dVm();
        }

        var average = values.Average();
        var rms = RootMeanSquare(values);
        var minimum = values.Min();
        var maximum = values.Max();
        // Each of average, RMS, minimum and maximum is followed by bDQ and the caller's unit
        // label. double.ToString() uses the current culture, so the decimal separator varies with
        // the user's locale.
        return $"{StringTable.dyl()}{values.Count}{StringTable.dze()}{average.ToString()}{StringTable.bDQ()}{label}{StringTable.DDZ()}{rms.ToString()}{StringTable.bDQ()}{label}{StringTable.dyn()}{minimum.ToString()}{StringTable.bDQ()}{label}{StringTable.dyO()}{maximum.ToString()}{StringTable.bDQ()}{label}";
    }

    private static string FormatEpochTime(GnssEpochSolution solution)
    {
        // The week/seconds form is used only when both parts are present; otherwise the free-text
        // time is shown, and BBk when that is blank as well.
        if (solution.GpstWeek.HasValue && solution.GpstSeconds.HasValue)
        {
            return $"{StringTable.dzF()}{solution.GpstWeek.Value}{StringTable.bnH()}{solution.GpstSeconds.Value.ToString()}{StringTable.bTa()}";
        }

        return string.IsNullOrWhiteSpace(solution.TimeText)
            ? StringTable.BBk()
            : solution.TimeText;
    }

    private static string FormatMeters(double value)
    {
        // Zero, negative values and NaN (NaN > 0 is false) all show the BBk placeholder, so zero
        // is treated as missing here.
        return value > 0
            ? $"{value.ToString()}{StringTable.Cxk()}"
            : StringTable.BBk();
    }

    private static string FormatOptionalValue(double? value)
    {
        // Unlike FormatMeters, only null is treated as missing, so 0 and negative values are shown
        // with the Cxk suffix.
        return value.HasValue
            ? $"{value.Value.ToString()}{StringTable.Cxk()}"
            : StringTable.BBk();
    }

    private static string FormatOptionalUnits(double? value)
    {
        return value.HasValue
            ? $"{value.Value.ToString()}{StringTable.BBz()}"
            : StringTable.BBk();
    }

    private static string FormatOptionalRaw(double? value)
    {
        // Invariant culture with no suffix, so a point is always the decimal separator; a missing
        // value gets dzf rather than the BBk placeholder the other formatters use.
        return value?.ToString(CultureInfo.InvariantCulture) ?? StringTable.dzf();
    }

    private static string FormatDurationText(double? seconds)
    {
        // Null, zero and negative durations give the BBk placeholder.
        if (!seconds.HasValue || seconds.Value <= 0)
        {
            return StringTable.BBk();
        }

        // TimeSpan.ToString() uses the constant [d.]hh:mm:ss[.fffffff] form, e.g. 3725.5 seconds
        // gives "01:02:05.5000000", followed by bKD, the raw seconds and dzG.
        var span = TimeSpan.FromSeconds(seconds.Value);
        return $"{span.ToString()}{StringTable.bKD()}{seconds.Value.ToString()}{StringTable.dzG()}";
    }

    private static string FormatOptionalWith(
        double? value,
        string format = "0.0000")
    {
        // The default format gives four decimals in invariant culture, e.g. 2.5 becomes "2.5000";
        // callers may pass any numeric format string.
        return value?.ToString(format, CultureInfo.InvariantCulture) ?? StringTable.BBk();
    }

    private string FormatStationInfo(GnssStation? station)
    {
        if (station is null)
        {
            return StringTable.dWh();
        }

        // The geographic, projected and ECEF descriptions are joined by CWp in that fixed order; a
        // null station gives dWh instead.
        return $"{DescribeGeographic(station)}{StringTable.CWp()}{DescribeProjected(station)}{StringTable.CWp()}{DescribeEcef(station)}";
    }
}
