/*
 * Part of GnssNetworkViewModel. It covers logging helpers, a full project reset, workflow
 * selection, and baseline upsert and merge logic that keeps Project.Baselines and the bound
 * Baselines collection in step. Each log entry goes into an in-memory builder that is copied to
 * LogText, and the QC panel status then shows the line count. Baseline identity is decided by
 * IndexOfBaseline and FindMatchingBaseline, so an upsert either replaces the matched entry in
 * place or appends. Several methods hold hasUnsavedChanges true around a refresh or selection and
 * set it back to false in a finally block, so the flag ends false even when that call throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BaselineProcessing;
using Localization;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Gnss;
using GalriNor.App.Services.Gnss;
using IOPath = System.IO.Path;

namespace GalriNor.App.ViewModels;

public sealed partial class GnssNetworkViewModel : ViewModelBase
{
    /// <summary>
    /// The bounds are fitted against a fixed 1000 by 600 viewport for the current map mode. Each
    /// numeric extent is logged on its own line using the current culture, and the extra line at
    /// the end is added only when the calculator flags a large extent.
    /// </summary>
    private void LogMapBounds()
    {
        GnssVisualFitBounds bounds = mapBoundsCalculator.FitBoundsToStations(MapStationPoints, MapBaselineLines, 1000d, 600d, IsProjectedGridMapMode);
        AppendLog(StringTable.dxy());
        AppendLog(StringTable.djd() + bounds.MinEasting.ToString(CultureInfo.CurrentCulture));
        AppendLog(StringTable.dxZ() + bounds.MaxEasting.ToString(CultureInfo.CurrentCulture));
        AppendLog(StringTable.dxz() + bounds.MinNorthing.ToString(CultureInfo.CurrentCulture));
        AppendLog(StringTable.dYA() + bounds.MaxNorthing.ToString(CultureInfo.CurrentCulture));
        AppendLog(StringTable.dYa() + bounds.Width.ToString(CultureInfo.CurrentCulture));
        AppendLog(StringTable.dYB() + bounds.Height.ToString(CultureInfo.CurrentCulture));
        AppendLog(StringTable.dYb() + bounds.Scale.ToString(CultureInfo.CurrentCulture));
        AppendLog(StringTable.dYC() + bounds.StationCount);
        AppendLog(StringTable.dYc() + bounds.BaselineCount);
        if (bounds.IsLargeNetworkExtent) AppendLog(StringTable.DCc());
    }

    /// <summary>
    /// Raises change notifications for three properties named through StringTable and for
    /// OutputFolder, so bindings that read project status refresh together.
    /// </summary>
    private void RaiseStatusProperties()
    {
        OnPropertyChanged(StringTable.agO());
        OnPropertyChanged(StringTable.agP());
        OnPropertyChanged(StringTable.afI());
        OnPropertyChanged(nameof(OutputFolder));
    }

    /// <summary>
    /// Every call copies the whole builder into LogText and splits it again to count lines, so the
    /// cost grows with the log's length. Empty lines are left out of the count. For example, after
    /// three single-line appends the QC panel shows 3 followed by the StringTable suffix.
    /// </summary>
    private void AppendLog(string message)
    {
        // Each entry is a prefix, the local time from DateTime.ToString() in the current culture,
        // a separator, and then the message.
        logBuilder.AppendLine(StringTable.Bbg() + DateTime.Now.ToString() + StringTable.btH() + message);
        LogText = logBuilder.ToString();
        int lineCount = LogText.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).Length;
        SetQcPanelStatus(StringTable.dYd(), lineCount + StringTable.dYE());
    }

    /// <summary>
    /// Writes a header line, then the context, the count before and the count after, each as its
    /// own log line.
    /// </summary>
    private void LogBaselineCounts(string context, int countBefore, int countAfter)
    {
        AppendLog(StringTable.dYe());
        AppendLog(StringTable.dYF() + context);
        AppendLog(StringTable.dYf() + countBefore);
        AppendLog(StringTable.dYG() + countAfter);
    }

    /// <summary>
    /// The builder and LogText are cleared together, so the next AppendLog cannot bring old entries
    /// back. The QC panel status is reset rather than showing a count.
    /// </summary>
    private void ClearLog()
    {
        logBuilder.Clear();
        LogText = string.Empty;
        SetQcPanelStatus(StringTable.dYd(), StringTable.dYg());
    }

    /// <summary>
    /// Any in-flight operation is cancelled through the shared cancellation source before state is
    /// cleared. Clearing then runs in this order: project collections, profile product files,
    /// results and report paths, view selections and collections, and status texts. Derived views,
    /// statistics, QC and command states are then recomputed from the now-empty data.
    /// </summary>
    public void ResetProject()
    {
        cancellationSource?.Cancel();
        ResetComparison();
        Project.ImportFiles.Clear();
        Project.DownloadedFiles.Clear();
        Project.RinexFiles.Clear();
        Project.NavigationFilePaths.Clear();
        Project.Stations.Clear();
        Project.Sessions.Clear();
        Project.Baselines.Clear();
        // Profiles from the project and from the view model are merged by ProfileId, so a profile that
        // appears in both lists is cleared only once.
        foreach (GnssProcessingProfile profile in Project.ProcessingProfiles
                     .Concat(ProcessingProfiles)
                     .DistinctBy(profile => profile.ProfileId))
        {
            // Only each profile's product file paths are emptied; the profiles themselves stay in
            // both lists.
            profile.ProductFilePaths.Clear();
        }

        Project.AdjustmentResult = null;
        Project.LastQcSummary = null;
        Project.GeneratedRtklibArtifacts.Clear();
        Project.ReportWarnings.Clear();
        Project.LastReportPath = string.Empty;
        Project.LastTextReportPath = string.Empty;
        Project.LastPdfReportPath = string.Empty;
        Project.LastBaselineCsvPath = string.Empty;
        Project.LastAdjustmentJsonPath = string.Empty;
        Project.LastNetworkPlotPngPath = string.Empty;
        Project.LastNetworkPlotPdfPath = string.Empty;
        Project.LastBaselineMapPngPath = string.Empty;
        Project.LastBaselineMapPdfPath = string.Empty;
        Project.LastErrorEllipsePngPath = string.Empty;
        Project.LastErrorEllipsePdfPath = string.Empty;
        Project.LastControlJsonPath = string.Empty;
        // The reset counts as a modification, so ModifiedAt is set to the current UTC time.
        Project.ModifiedAt = DateTimeOffset.UtcNow;
        // Selections are nulled before the bound collections below are cleared.
        SelectedImportFile = null;
        SelectedDownloadedFile = null;
        SelectedStation = null;
        SelectedBaseline = null;
        ImportFiles.Clear();
        DownloadedFiles.Clear();
        Stations.Clear();
        Baselines.Clear();
        BaselineQcRecords = Array.Empty<GnssBaselineQcRecord>();
        OccupationTimelineRows = Array.Empty<GnssOccupationTimelineRow>();
        NetworkDiagramNodes = Array.Empty<GnssNetworkDiagramNode>();
        NetworkDiagramEdges = Array.Empty<GnssNetworkDiagramEdge>();
        MapStationPoints = Array.Empty<GnssMapStationPoint>();
        MapBaselineLines = Array.Empty<GnssMapBaselineLine>();
        OccupationOverlapSummaryText = StringTable.dVp();
        // A fresh ReferenceComparison replaces the current one, in addition to the ResetComparison
        // call made at the start.
        referenceComparison = new ReferenceComparison();
        ProcessingProgressValue = 0d;
        ProcessingProgressText = StringTable.cIo();
        SummaryText = StringTable.aaK();
        ValidationSummaryText = StringTable.dYH();
        StaticWorkflowStatusText = StringTable.cUR();
        StaticWorkflowNextActionText = StringTable.dVh();
        StaticWorkflowWarningsText = StringTable.dVI();
        AdjustmentWorkflowStatusText = StringTable.cUR();
        AdjustmentWorkflowNextActionText = StringTable.dVi();
        AdjustmentWorkflowWarningsText = StringTable.dVJ();
        CadWorkflowStatusText = StringTable.cUR();
        CadWorkflowNextActionText = StringTable.dVj();
        CadWorkflowWarningsText = StringTable.dVK();
        ReportWorkflowStatusText = StringTable.cUR();
        ReportWorkflowNextActionText = StringTable.dVk();
        ReportWorkflowWarningsText = StringTable.dVL();
        StationSetupStatusText = StringTable.dVl();
        StationSetupDetailText = StringTable.dVM();
        // The flag is held true while RefreshStaticResults runs and is forced back to false
        // afterwards, even if that call throws, so the reset project ends with no unsaved changes.
        hasUnsavedChanges = true;
        try
        {
            RefreshStaticResults();
        }
        finally
        {
            hasUnsavedChanges = false;
        }
        ComputeSolutionStatistics();
        RebuildDerivedViews();
        RefreshQcSummary();
        // Cleared again after RefreshQcSummary, so nothing that refresh stores on the project
        // outlasts the reset.
        Project.LastQcSummary = null;
        UpdateWorkspaceStatuses();
        UpdateReportStatus();
        UpdateProcessingPreview();
        NotifyBaselineCommands();
        NotifyCommandsCanExecuteChanged();
        OnPropertyChanged(StringTable.aBD());
        OnPropertyChanged(StringTable.aBU());
        OnPropertyChanged(StringTable.abe());
        OnPropertyChanged(StringTable.aCZ());
        OnPropertyChanged(StringTable.aBd());
        OnPropertyChanged(StringTable.aBu());
        OnPropertyChanged(StringTable.abF());
        OnPropertyChanged(StringTable.aCz());
        OnPropertyChanged(StringTable.adc());
        OnPropertyChanged(StringTable.adD());
        OnPropertyChanged(StringTable.aGf());
        RaiseStatusProperties();
        NotifyAllProperties();
        // The log is cleared directly instead of through ClearLog. The panel status is therefore
        // set by the AppendLog that follows, and the reset leaves a log of exactly one line.
        logBuilder.Clear();
        LogText = string.Empty;
        AppendLog(StringTable.dYh());
    }

    /// <summary>
    /// Accepts a boxed int or a string that int.TryParse can read, so "2" selects index 2. Any
    /// other value, including null or "abc", leaves SelectedWorkflowIndex unchanged.
    /// </summary>
    private void SetWorkflowIndex(object value)
    {
        if (value is int index)
        {
            SelectedWorkflowIndex = index;
            return;
        }

        if (value is string text && int.TryParse(text, out int parsedIndex))
        {
            SelectedWorkflowIndex = parsedIndex;
        }
    }

    /// <summary>
    /// Copies the option's type, name and description into the project and builds the status text
    /// from name and description. It then marks the project modified and raises both the workflow
    /// and the full property notifications.
    /// </summary>
    private void ApplyWorkflowOption(GnssWorkflowOption option)
    {
        Project.WorkflowType = option.WorkflowType;
        Project.WorkflowLabel = option.Name;
        Project.WorkflowDescription = option.Description;
        SampleProjectStatusText = option.Name + StringTable.bIz() + option.Description;
        Project.ModifiedAt = DateTimeOffset.UtcNow;
        NotifyWorkflowChanged();
        NotifyAllProperties();
    }

    private void SelectControlWorkflow(GnssControlWorkflowType workflowType)
    {
        // When an option matches, the backing field is set directly and its notification is raised
        // by hand before the option is applied. Without a match, the project only gets the label
        // from GetControlWorkflowLabel and an empty description. In that case
        // SampleProjectStatusText and ModifiedAt are left unchanged, and only the workflow
        // notifications fire.
        GnssWorkflowOption? option = WorkflowOptions.FirstOrDefault(candidate => candidate.WorkflowType == workflowType);
        if (option != null)
        {
            selectedWorkflowOption = option;
            OnPropertyChanged(nameof(SelectedWorkflowOption));
            ApplyWorkflowOption(option);
            return;
        }

        Project.WorkflowType = workflowType;
        Project.WorkflowLabel = GetControlWorkflowLabel(workflowType);
        Project.WorkflowDescription = string.Empty;
        NotifyWorkflowChanged();
    }

    private void NotifyWorkflowChanged()
    {
        OnPropertyChanged(StringTable.aAR());
        OnPropertyChanged(StringTable.aDt());
        OnPropertyChanged(nameof(SelectedWorkflowOption));
    }

    /// <summary>
    /// Four workflow types have their own labels; any other value, including new enum members,
    /// falls through to the default label.
    /// </summary>
    private static string GetControlWorkflowLabel(GnssControlWorkflowType workflowType)
    {
        return workflowType switch
        {
            GnssControlWorkflowType.TwoKnownControls => StringTable.cxj(),
            GnssControlWorkflowType.StarNetwork => StringTable.cxL(),
            GnssControlWorkflowType.LeapfrogControl => StringTable.cxK(),
            GnssControlWorkflowType.MixedControlNetwork => StringTable.cxk(),
            _ => StringTable.cxl()
        };
    }

    /// <summary>
    /// All errors are logged before any warning, one line each with its own prefix; empty lists log
    /// nothing.
    /// </summary>
    private void LogValidationResult(GnssValidationResult validation)
    {
        foreach (string error in validation.Errors)
        {
            AppendLog(StringTable.bPV() + error);
        }

        foreach (string warning in validation.Warnings)
        {
            AppendLog(StringTable.GetString17819() + warning);
        }
    }

    /// <summary>
    /// Replaces the bound Stations wholesale from Project.Stations instead of diffing, then
    /// rebuilds the views derived from them.
    /// </summary>
    private void RefreshStations()
    {
        Stations.Clear();
        foreach (GnssStation station in Project.Stations)
        {
            Stations.Add(station);
        }
        RebuildDerivedViews();
    }

    /// <summary>
    /// Unlike the station and baseline refreshes, this one rebuilds no derived views.
    /// </summary>
    private void RefreshImportFiles()
    {
        ImportFiles.Clear();
        foreach (GnssImportFile importFile in Project.ImportFiles)
        {
            ImportFiles.Add(importFile);
        }
    }

    /// <summary>
    /// After copying Project.Baselines into the view, derived views are rebuilt and the baseline
    /// commands re-evaluated.
    /// </summary>
    private void RefreshBaselines()
    {
        Baselines.Clear();
        foreach (GnssBaseline baseline in Project.Baselines)
        {
            Baselines.Add(baseline);
        }
        RebuildDerivedViews();
        NotifyBaselineCommands();
    }

    /// <summary>
    /// The view collection is updated first and Project.Baselines second. The two lists are
    /// searched separately, so a baseline can be replaced in one and appended to the other. Derived
    /// views are not rebuilt here.
    /// </summary>
    private void UpsertBaseline(GnssBaseline baseline)
    {
        InsertOrReplaceBaselineInView(baseline);
        int index = IndexOfBaseline(Project.Baselines, baseline);
        if (index >= 0)
        {
            Project.Baselines[index] = baseline;
        }
        else
        {
            Project.Baselines.Add(baseline);
        }
        NotifyBaselineCommands();
    }

    /// <summary>
    /// A replacement in place logs nothing; only an append logs the counts. For example, adding a
    /// new baseline to four existing ones logs before 4 and after 5.
    /// </summary>
    private void InsertOrReplaceBaselineInView(GnssBaseline baseline)
    {
        int index = IndexOfBaseline(Baselines, baseline);
        if (index >= 0)
        {
            Baselines[index] = baseline;
            return;
        }

        int countBefore = Baselines.Count;
        Baselines.Add(baseline);
        LogBaselineCounts(StringTable.dYI(), countBefore, Baselines.Count);
    }

    /// <summary>
    /// Touches only the bound view collection; Project.Baselines is left as it is.
    /// </summary>
    private void UpsertBaselines(IEnumerable<GnssBaseline> baselines)
    {
        foreach (GnssBaseline baseline in baselines)
        {
            InsertOrReplaceBaselineInView(baseline);
        }
    }

    private GnssBaseline MergeBaselineResultIntoProject(GnssBaseline baseline, GnssBaselineResult result)
    {
        return MergeBaselineResult(baseline, result, Project.Baselines);
    }

    /// <summary>
    /// The incoming baseline is marked enabled. The target is the match found in targetList, or
    /// else a new baseline that copies Id and both station names. Enabled is set again after
    /// ApplyResult, so the target ends enabled whatever ApplyResult writes. The target is then
    /// upserted into targetList, logged, and upserted into the view. The final log line always
    /// reports Project.Baselines.Count, even when targetList is another list.
    /// </summary>
    private GnssBaseline MergeBaselineResult(GnssBaseline baseline, GnssBaselineResult result, IList<GnssBaseline> targetList)
    {
        baseline.IsEnabled = true;
        GnssBaseline target = FindMatchingBaseline(targetList, baseline) ?? new GnssBaseline
        {
            Id = baseline.Id,
            FromStationName = baseline.FromStationName,
            ToStationName = baseline.ToStationName,
            IsEnabled = true
        };
        ApplyResult(target, baseline, result);
        target.IsEnabled = true;
        int countBefore = targetList.Count;
        UpsertBaselineInList(targetList, target);
        LogBaselineCounts(StringTable.dYi() + target.FromStationName + StringTable.BBk() + target.ToStationName, countBefore, targetList.Count);
        InsertOrReplaceBaselineInView(target);
        AppendLog(StringTable.dYJ() + Project.Baselines.Count);
        return target;
    }

    /// <summary>
    /// A plain list upsert with no logging or notifications.
    /// </summary>
    private static void UpsertBaselineInList(IList<GnssBaseline> baselines, GnssBaseline baseline)
    {
        int index = IndexOfBaseline(baselines, baseline);
        if (index >= 0)
        {
            baselines[index] = baseline;
            return;
        }

        baselines.Add(baseline);
    }

    private static bool HasCompletedStatus(GnssBaseline baseline)
    {
        // Compares Status with a StringTable value, ignoring case; the same value is what
        // ResetProject assigns to ProcessingProgressText.
        return baseline.Status.Equals(StringTable.cIo(), StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsBaselineSuccessful(GnssBaseline baseline)
    {
        // True when the status matches or the result reports success. A baseline with a null
        // Result and any other status is not successful.
        return HasCompletedStatus(baseline)
               || baseline.Result?.Success == true;
    }

    /// <summary>
    /// Raises four property notifications and re-evaluates CanExecute for both processing commands.
    /// Each cast makes the call a no-op when that command is not an AsyncRelayCommand.
    /// </summary>
    private void NotifyBaselineCommands()
    {
        OnPropertyChanged(StringTable.dYj());
        OnPropertyChanged(StringTable.dYK());
        OnPropertyChanged(StringTable.acT());
        OnPropertyChanged(StringTable.act());
        (ProcessStaticBaselineCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (ProcessBaselinesCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }

    private GnssBaseline? SelectBaselineCandidate(IEnumerable<GnssBaseline> preferredBaselines)
    {
        // Project baselines take priority whenever there are any; the preferred list is used only
        // when the project holds none.
        GnssBaseline? candidate = OrderBaselineCandidates(Project.Baselines.Count > 0 ? Project.Baselines : preferredBaselines);
        if (candidate == null)
        {
            return null;
        }

        // Falls back to the candidate itself when ResolveBaseline finds nothing. The selection is
        // then set with hasUnsavedChanges held true and reset to false afterwards.
        GnssBaseline resolved = ResolveBaseline(candidate) ?? candidate;
        try
        {
            hasUnsavedChanges = true;
            SelectedBaseline = resolved;
        }
        finally
        {
            hasUnsavedChanges = false;
        }

        AppendLog(StringTable.dYk() + resolved.FromStationName + StringTable.BBk() + resolved.ToStationName);
        UpdateStaticResultsSummary(true);
        return resolved;
    }

    private GnssBaseline? OrderBaselineCandidates(IEnumerable<GnssBaseline> currentBaselines)
    {
        // Only baselines with a result are considered. They are sorted by ProcessingOrder, then by
        // From and To names ignoring case. Of two baselines with order 1, A-C sorts before B-A.
        List<GnssBaseline> ordered = currentBaselines
            .Where(baseline => baseline.Result != null)
            .OrderBy(baseline => baseline.ProcessingOrder)
            .ThenBy(baseline => baseline.FromStationName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(baseline => baseline.ToStationName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The first primary-role baseline wins, else the first secondary, else the first
        // successful, else the first in order. An empty list gives null.
        return ordered.FirstOrDefault(HasPrimaryBaselineRole)
               ?? ordered.FirstOrDefault(HasSecondaryBaselineRole)
               ?? ordered.FirstOrDefault(IsBaselineSuccessful)
               ?? ordered.FirstOrDefault();
    }

    /// <summary>
    /// True only when a result exists and its SolutionStatus or the baseline's SolutionType
    /// matches, ignoring case. Both station names must also resolve to stations, and the baseline
    /// must count as fixed.
    /// </summary>
    private bool MatchesSolutionStatus(GnssBaseline baseline, string solutionStatus)
    {
        if (baseline.Result == null)
        {
            return false;
        }

        if (!baseline.Result.SolutionStatus.Equals(solutionStatus, StringComparison.OrdinalIgnoreCase)
            && !baseline.SolutionType.Equals(solutionStatus, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return FindStationByName(baseline.FromStationName) != null
               && FindStationByName(baseline.ToStationName) != null
               && IsFixedBaseline(baseline);
    }

    /// <summary>
    /// The file stem joins both sanitized station names, and the error file goes into the RTKLIB
    /// folder from LayerNames.Ensure, replacing any file already there. Only the log file is
    /// written; StatPath is only computed. Any IO exception from File.WriteAllText propagates
    /// before the baseline is changed.
    /// </summary>
    private static GnssBaselineResult WriteBaselineLog(GnssProject project, GnssBaseline baseline, string error)
    {
        string rtklibFolder = LayerNames.Ensure(project).RtklibFolder;
        string safeFileStem = SanitizeFileName(baseline.FromStationName) + StringTable.Bbc() + SanitizeFileName(baseline.ToStationName);
        string logPath = IOPath.Combine(rtklibFolder, safeFileStem + StringTable.dYL());
        File.WriteAllText(logPath, StringTable.dYl() + Environment.NewLine + error);
        baseline.LogPath = logPath;
        baseline.StatPath = IOPath.Combine(rtklibFolder, safeFileStem + StringTable.dYM());
        baseline.ProcessingLog = error;

        // The returned result is always a failure that carries the same error text and the paths
        // just stored on the baseline.
        return new GnssBaselineResult
        {
            Success = false,
            SolutionStatus = StringTable.cwA(),
            ErrorMessage = error,
            LogPath = logPath,
            StatPath = baseline.StatPath,
            ProcessedAt = DateTimeOffset.UtcNow
        };
    }
}
