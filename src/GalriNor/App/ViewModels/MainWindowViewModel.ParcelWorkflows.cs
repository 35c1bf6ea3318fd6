/*
 * Connects the parcel-related commands of the main window to their workflows and dialogs. Each
 * public Start method runs its workflow with no one-process state, and each Apply…StateToDialog
 * method copies a saved one-process workflow state into the matching dialog view model. State
 * strings are trimmed and compared case-insensitively, and blank values generally leave the
 * dialog's own values in place. Another group of helpers gathers deduplicated candidate
 * directories from the open CAD document, its metadata and the Android project root, then picks
 * the first that holds survey-returns sidecar files. The rest starts the boundary encoder and the
 * sideshot station pick from the current CAD selection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Project;
using GalriNor.App.Services.Report;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    private static ClaimantLabelOptions CreateDefaultClaimantLabelOptions()
    {
        // The default has an empty claimant text and a plain lot with neither title case nor the
        // parcel-definition source set.
        return new ClaimantLabelOptions(
            ClaimantText: string.Empty,
            IsTitleCase: false,
            FromParcelDefinition: false,
            ParcelType: ClaimantLabelParcelType.Lot);
    }

    /// <summary>
    /// Passing null runs the partition workflow with no one-process state, so nothing is prefilled.
    /// </summary>
    public Task StartPartitionAsync()
    {
        return RunPartitionWorkflowAsync(null);
    }

    /// <summary>
    /// A mode of Complex in any letter case selects complex mode. Any other value, null included,
    /// selects simple mode and then chooses between offset and main, so "offset" gives
    /// IsOffsetOperation true and IsMainOperation false. A subdivision method other than Area or
    /// Portions leaves both flags as they were.
    /// </summary>
    internal static void ApplyPartitionStateToDialog(PartitionDialogViewModel viewModel, OneProcessWorkflowPartitionState workflowState)
    {
        if (string.Equals(workflowState.PartitionMode, OneProcessPartitionMode.Complex, StringComparison.OrdinalIgnoreCase))
        {
            viewModel.IsComplexMode = true;
        }
        else
        {
            viewModel.IsSimpleMode = true;
            viewModel.IsOffsetOperation = string.Equals(workflowState.PartitionMode, OneProcessPartitionMode.Offset, StringComparison.OrdinalIgnoreCase);
            viewModel.IsMainOperation = !viewModel.IsOffsetOperation;
        }

        if (string.Equals(workflowState.SubdivisionMethod, OneProcessSubdivisionMethod.Area, StringComparison.OrdinalIgnoreCase))
        {
            viewModel.IsByArea = true;
        }
        else if (string.Equals(workflowState.SubdivisionMethod, OneProcessSubdivisionMethod.Portions, StringComparison.OrdinalIgnoreCase))
        {
            viewModel.IsByPortions = true;
        }

        // With hectares as the unit the text is shown in square metres; see FormatAreaPerPortion.
        viewModel.AreaPerPortionText = FormatAreaPerPortion(workflowState.AreaPerPortion, workflowState.AreaUnit);
        viewModel.NumberOfPortionsText = workflowState.PortionCount?.Trim() ?? string.Empty;
        viewModel.BoundaryCleanup = workflowState.CleanupAndDefineMotherLot;
        viewModel.CreateConsolidationBoundary = workflowState.CreateConsolidationBoundary;
        viewModel.DistributeRemainder = workflowState.DistributeRemainder;
        // Boundary controls are shown and the button text is reset on every prefill, whatever the
        // mode.
        viewModel.AreBoundaryControlsVisible = true;
        viewModel.BoundarySelectionButtonText = "Select Polyline";
    }

    /// <summary>
    /// Converts only when the unit is hectares and the trimmed text parses as an invariant-culture
    /// number. For example, "1.25" in hectares becomes "12500" and "0.5" becomes "5000". Text that
    /// does not parse, or that has any other unit, comes back trimmed but unchanged. The format
    /// writes up to 16 decimals with no trailing zeros, and it always uses a dot as the separator.
    /// </summary>
    private static string FormatAreaPerPortion(string? value, string? areaUnit)
    {
        string normalized = value?.Trim() ?? string.Empty;
        if (!string.Equals(areaUnit, OneProcessAreaUnits.Hectares, StringComparison.OrdinalIgnoreCase) ||
            !double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out double hectares))
        {
            return normalized;
        }

        return (hectares * 10000d).ToString("0.################", CultureInfo.InvariantCulture);
    }

    public Task StartAdjustParcelAsync()
    {
        // The cast gives the null its state type so that the adjust-parcel overload taking a
        // workflow state is called.
        return ExecuteAdjustParcelWorkflowAsync((OneProcessWorkflowAdjustParcelState?)null);
    }

    private Task RunAdjustParcelWorkflowAsync(OneProcessWorkflowAdjustParcelState? workflowState)
    {
        return ExecuteAdjustParcelWorkflowAsync(workflowState);
    }

    internal static void ApplyAdjustParcelStateToDialog(AdjustParcelDialogViewModel viewModel, OneProcessWorkflowAdjustParcelState workflowState)
    {
        // The target area from the workflow goes into the dialog's resultant-lot selection.
        SetIfPresent(workflowState.TargetArea, value => viewModel.SelectedResultantLot = value);

        string resultsText = BuildAdjustParcelSummary(workflowState);
        if (!string.IsNullOrWhiteSpace(resultsText))
        {
            // The summary is shown as the dialog's status line.
            viewModel.ActivateFromReport(resultsText);
        }
    }

    /// <summary>
    /// Lines come in a fixed order of six fields, and blank fields are skipped. For example, a
    /// target area of " 500 " and a result of "OK" give a header line, then "Target Area: 500" and
    /// "Result: OK", joined by newlines. If every field is blank the result is an empty string, so
    /// no status is activated.
    /// </summary>
    private static string BuildAdjustParcelSummary(OneProcessWorkflowAdjustParcelState workflowState)
    {
        var lines = new List<string>();
        AddSummaryLine(lines, "Parcel Layer", workflowState.ParcelLayer);
        AddSummaryLine(lines, "Target Area", workflowState.TargetArea);
        AddSummaryLine(lines, "Tolerance", workflowState.Tolerance);
        AddSummaryLine(lines, "Computed Area", workflowState.ComputedArea);
        AddSummaryLine(lines, "Area Difference", workflowState.AreaDifference);
        AddSummaryLine(lines, "Result", workflowState.CheckResult);

        return lines.Count == 0
            ? string.Empty
            : "One-process prefill:" + Environment.NewLine + string.Join(Environment.NewLine, lines);
    }

    private static void AddSummaryLine(List<string> lines, string label, string? value)
    {
        string normalized = value?.Trim() ?? string.Empty;
        if (normalized.Length > 0)
        {
            lines.Add(label + ": " + normalized);
        }
    }

    public Task StartLotInfoAsync()
    {
        return ShowLotInfoWorkflowAsync(null);
    }

    private Task RunLotInfoWorkflowAsync(OneProcessWorkflowLotInfoState? workflowState)
    {
        return ShowLotInfoWorkflowAsync(workflowState);
    }

    internal static void ApplyLotInfoStateToDialog(LotInfoDialogViewModel viewModel, OneProcessWorkflowLotInfoState workflowState)
    {
        // Any procedure other than Complex, null included, falls back to Simple.
        if (string.Equals(workflowState.Procedure, OneProcessLotInfoProcedure.Complex, StringComparison.OrdinalIgnoreCase))
        {
            viewModel.IsComplex = true;
        }
        else
        {
            viewModel.IsSimple = true;
        }

        // The class is first mapped to its constant and then looked up case-insensitively in the
        // dialog's list. The list's own entry is assigned, so its casing wins, and a class missing
        // from the list leaves the current selection unchanged.
        string? workflowParcelClass = NormalizeParcelClass(workflowState.ParcelClass);
        if (!string.IsNullOrWhiteSpace(workflowParcelClass) &&
            viewModel.ParcelClasses.Any(p => string.Equals(p, workflowParcelClass, StringComparison.OrdinalIgnoreCase)))
        {
            viewModel.SelectedParcelClass = viewModel.ParcelClasses.First(p => string.Equals(p, workflowParcelClass, StringComparison.OrdinalIgnoreCase));
        }

        SetIfPresent(workflowState.LotNumber, value => viewModel.LotNumber = value);
        SetIfPresent(workflowState.Claimant, value => viewModel.Claimant = value);
    }

    /// <summary>
    /// The switch matches only the exact display names, which are case-sensitive after trimming.
    /// Any other text, such as "original lot", is returned trimmed, and the caller's
    /// case-insensitive lookup still matches it.
    /// </summary>
    private static string? NormalizeParcelClass(string? value)
    {
        string normalized = value?.Trim() ?? string.Empty;
        return normalized switch
        {
            "Original Lot" => OneProcessLotInfoParcelClass.OriginalLot,
            "Subdivision Lot" => OneProcessLotInfoParcelClass.SubdivisionLot,
            "Public Road" => OneProcessLotInfoParcelClass.PublicRoad,
            "Works Lot" => OneProcessLotInfoParcelClass.WorksLot,
            "Library Lot" => OneProcessLotInfoParcelClass.LibraryLot,
            "Superlot" => OneProcessLotInfoParcelClass.Superlot,
            _ => normalized
        };
    }

    /// <summary>
    /// The order is the document file path, its bridge source path, then the metadata values under
    /// the sidecar lookup keys, then the Android project root. This order matters because
    /// PickPreferredSurveyReturnsSidecarRoot falls back to the first entry.
    /// </summary>
    private IReadOnlyList<string> CollectSourcePaths(CadOpenDocument document)
    {
        var directories = new List<string>();
        AddSourcePath(directories, document.FilePath);
        AddSourcePath(directories, document.BridgeSourceFilePath);

        foreach (string key in CadLayerMetadataKeys.SidecarDirectoryLookup)
        {
            // Missing keys are skipped; a key present with a null value yields null and is then
            // ignored by AddSourcePath.
            if (!document.AppMetadata.TryGetValue(key, out object? value))
            {
                continue;
            }

            AddSourcePath(directories, value?.ToString());
        }

        if (!string.IsNullOrWhiteSpace(appSettings.AndroidProjectStorage?.ProjectRootPath))
        {
            AddSourcePath(directories, appSettings.AndroidProjectStorage.ProjectRootPath);
        }

        return directories;
    }

    /// <summary>
    /// Each path can add two candidates: its own directory and its normalised Android project
    /// directory. Any exception from normalising is swallowed, so a path it rejects still leaves
    /// its plain directory in the list.
    /// </summary>
    private static void AddSourcePath(List<string> directories, string? sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            return;
        }

        AddDirectoryCandidate(directories, sourcePath);

        try
        {
            string? androidProjectDirectory = AndroidProjectStorageService.NormalizeProjectPath(sourcePath);
            AddDirectoryCandidate(directories, androidProjectDirectory);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Paths that look like files are reduced to their parent folder, then made absolute, and any
    /// that cannot be made absolute are dropped. For example, "C:\Jobs\Lot5\plan.dwg" adds
    /// "C:\Jobs\Lot5", and a later "c:\jobs\lot5\notes.txt" is ignored as a case-insensitive
    /// duplicate.
    /// </summary>
    private static void AddDirectoryCandidate(List<string> directories, string? candidatePath)
    {
        if (string.IsNullOrWhiteSpace(candidatePath))
        {
            return;
        }

        string normalized = candidatePath.Trim();
        if (!LooksLikeDirectory(normalized))
        {
            normalized = Path.GetDirectoryName(normalized) ?? string.Empty;
        }

        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        try
        {
            normalized = Path.GetFullPath(normalized);
        }
        catch
        {
            return;
        }

        if (!directories.Any(existing => string.Equals(existing, normalized, StringComparison.OrdinalIgnoreCase)))
        {
            directories.Add(normalized);
        }
    }

    /// <summary>
    /// Falls back to the first candidate when none has sidecar files, and to an empty string when
    /// the list is empty.
    /// </summary>
    private static string PickPreferredSurveyReturnsSidecarRoot(IReadOnlyList<string> directories)
    {
        return directories.FirstOrDefault(HasSurveyReturnsSidecarFiles)
            ?? directories.FirstOrDefault()
            ?? string.Empty;
    }

    /// <summary>
    /// A path counts as a directory if it ends in a separator, exists as a folder, or has no
    /// extension. So a missing "C:\Jobs\Lot5" counts as a directory, while a missing "C:\Jobs\v1.2"
    /// counts as a file with the extension ".2".
    /// </summary>
    private static bool LooksLikeDirectory(string path)
    {
        if (path.EndsWith(Path.DirectorySeparatorChar) || path.EndsWith(Path.AltDirectorySeparatorChar))
        {
            return true;
        }

        if (Directory.Exists(path))
        {
            return true;
        }

        return string.IsNullOrWhiteSpace(Path.GetExtension(path));
    }

    /// <summary>
    /// Unmapped modes return null.
    /// </summary>
    private static string? GetPlanCertificationText(PlanCertificationMode mode)
    {
        return mode switch
        {
            PlanCertificationMode.A => "LF Survey",
            PlanCertificationMode.B => "Draft Title Plan",
            PlanCertificationMode.C => "Planned Title Plan",
            PlanCertificationMode.D => "ePlan",
            PlanCertificationMode.E => "PlanMaker",
            PlanCertificationMode.F => "Signed ePlan File",
            _ => null
        };
    }

    /// <summary>
    /// Only the first selected polyline is used. Returning false lets the caller take another path
    /// when nothing suitable is selected.
    /// </summary>
    private bool TryApplyPolylineEncoding(BdryEncoderDialogViewModel viewModel, global::Alignment.BoundaryEncoderService encoder)
    {
        ScPolyline? polyline = Engine.Selection.SelectedEntities
            .OfType<ScPolyline>()
            .FirstOrDefault();

        if (polyline == null)
        {
            return false;
        }

        viewModel.LoadRows(encoder.ReadPolylineRows(polyline, 2));

        CommandLineService.Record("Selected polyline detected. Starting TechDescBoundary now.");
        return true;
    }

    /// <summary>
    /// Non-polyline entities only log a message, but the encoder still starts with its existing
    /// rows. The task is discarded, so this method returns before the encoder finishes.
    /// </summary>
    private void ApplyEncodingToEntity(BdryEncoderDialogViewModel viewModel, global::Alignment.BoundaryEncoderService encoder, ScEntity entity)
    {
        if (entity is ScPolyline polyline)
        {
            viewModel.LoadRows(encoder.ReadPolylineRows(polyline, 2));
            CommandLineService.Record("Selected polyline detected. Starting TechDescBoundary now.");
        }
        else
        {
            CommandLineService.Record("Selected entity is not a polyline.");
        }

        _ = RunBoundaryEncoderAsync(viewModel);
    }

    /// <summary>
    /// The station callback completes asynchronously and its task is discarded, and status messages
    /// are posted as they arrive. The view is refreshed and commandCompleted is raised right after
    /// the command starts, not after a point is picked.
    /// </summary>
    private void StartSideshotStationPick(SideshotEncoderRequest request)
    {
        CommandLineService.Record("Pick sideshot station point:");
        cadInputController.StartCommand(
            new SideshotStationPickCommand(
                CommandLineService,
                point => _ = CompleteSideshotStationAsync(request, point),
                message => PostStatusMessage(message)),
            global::Collections.CadToolKind.Text,
            false);
        RefreshViewState();
        commandCompleted?.Invoke();
    }

    public Task StartBoundaryTdAsync()
    {
        // Passing no state with ShowDialog opens the boundary technical-description dialog for
        // manual entry.
        return ExportTechDescBoundaryAsync(null, OneProcessWorkflowBoundaryTdAction.ShowDialog);
    }

    private Task RunBoundaryTdWorkflowAsync(OneProcessWorkflowBoundaryTdState? workflowState, OneProcessWorkflowBoundaryTdAction action)
    {
        return ExportTechDescBoundaryAsync(workflowState, action);
    }

    internal static void ApplyBoundaryTdStateToDialog(TechDescBoundaryDialogViewModel viewModel, OneProcessWorkflowBoundaryTdState workflowState)
    {
        // ApplyConformance is always copied, even when no rows survive the filter below.
        viewModel.ApplyConformance = workflowState.ApplyConformance;

        SetIfPresent(workflowState.SelectedLotNumber, value => viewModel.LotNumber = value);

        // Rows where every field is blank are dropped, and null fields become empty strings.
        TechDescBoundaryLineRow[] rows = workflowState.Rows
            .Where(row =>
                !string.IsNullOrWhiteSpace(row.From) ||
                !string.IsNullOrWhiteSpace(row.To) ||
                !string.IsNullOrWhiteSpace(row.Ns) ||
                !string.IsNullOrWhiteSpace(row.Degrees) ||
                !string.IsNullOrWhiteSpace(row.Minutes) ||
                !string.IsNullOrWhiteSpace(row.Ew) ||
                !string.IsNullOrWhiteSpace(row.Distance))
            .Select(row => new TechDescBoundaryLineRow
            {
                From = row.From ?? string.Empty,
                To = row.To ?? string.Empty,
                Ns = row.Ns ?? string.Empty,
                Degrees = row.Degrees ?? string.Empty,
                Minutes = row.Minutes ?? string.Empty,
                Ew = row.Ew ?? string.Empty,
                Distance = row.Distance ?? string.Empty
            })
            .ToArray();

        // If no row has data the dialog keeps its current rows instead of being cleared.
        if (rows.Length == 0)
        {
            return;
        }

        viewModel.Rows.Clear();
        foreach (TechDescBoundaryLineRow row in rows)
        {
            viewModel.Rows.Add(row);
        }

        // The list is padded with empty rows to at least 13, so 3 rows with data give 3 filled and
        // 10 blank. Lists longer than 13 are not cut.
        while (viewModel.Rows.Count < 13)
        {
            viewModel.Rows.Add(new TechDescBoundaryLineRow());
        }
    }

    /// <summary>
    /// Matches the six display names case-insensitively, without trimming, so surrounding spaces
    /// make a name unknown.
    /// </summary>
    private static bool IsKnownParcelClass(string value)
    {
        return value.Equals("Original Lot", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("Subdivision Lot", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("Public Road", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("Works Lot", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("Library Lot", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("Superlot", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The active directory is used only when it has sidecar files. Otherwise the Returns folder
    /// under the default project folder in My Documents is returned, whether or not it exists.
    /// </summary>
    private static string ResolveActiveDirectory(string activeDirectory)
    {
        if (!string.IsNullOrWhiteSpace(activeDirectory) && HasSurveyReturnsSidecarFiles(activeDirectory))
            return activeDirectory;
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            SettingsService.DefaultProjectFolderName,
            "Returns");
    }

    /// <summary>
    /// A folder holds survey-returns files when it has a Returns subfolder or a top-level file
    /// ending in Adj.txt; a missing folder holds none.
    /// </summary>
    private static bool HasSurveyReturnsSidecarFiles(string directory)
    {
        if (!Directory.Exists(directory))
            return false;
        return Directory.Exists(Path.Combine(directory, "Returns")) ||
               Directory.EnumerateFiles(directory, "*Adj.txt", SearchOption.TopDirectoryOnly).Any();
    }

    public Task StartSurveyReturnsAsync()
    {
        // Passing null runs the survey-returns workflow with no one-process state.
        return RunSurveyReturnsWorkflowAsync(null);
    }

}
