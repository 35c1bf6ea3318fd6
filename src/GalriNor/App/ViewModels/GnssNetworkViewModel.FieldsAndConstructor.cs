/*
 * Sets up the view model behind the interactive GNSS network adjustment view for one project and
 * one custom CRS store. The constructor first tidies the project: it fills a missing CRS id,
 * prepares stations, upgrades layer names when needed, adds built-in processing profiles and
 * aligns a CAD setting. It then copies the project's lists into observable collections, picks a
 * starting item for each option list and builds every command. Last, it runs the refresh steps and
 * logs a ready line. Each view model creates its own helper services, and the host-facing
 * callbacks start with static defaults that give fixed answers until the host replaces them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using Alignment;
using BaselineProcessing;
using Core;
using Localization;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Gnss;
using GalriNor.App.Services.Gnss;

namespace GalriNor.App.ViewModels;

/// <summary>
/// Interactive GNSS Network Adjustment feature module.
/// </summary>
public sealed partial class GnssNetworkViewModel : ViewModelBase
{
    /// <summary>
    /// Each view model creates its own instance of every helper service here, once, when the view
    /// model is built; the readonly fields are never reassigned afterwards.
    /// </summary>
    private readonly RinexFileReader rinexFileReader = new();
    private readonly BaselineBuilder baselineBuilder = new();
    private readonly RtklibBaselineSolver rtklibBaselineSolver = new();
    private readonly BaselineProcessor baselineProcessor = new();
    private readonly RtklibInstallChecker rtklibInstallChecker = new();
    private readonly ConvbinRunner convbinRunner = new();
    private readonly RtklibConfigBuilder rtklibConfigBuilder = new();
    private readonly GnssQcReporter qcReporter = new();
    private readonly RealtimeToolResolver realtimeToolResolver = new();
    private readonly GnssNetworkAdjuster networkAdjuster = new();
    private readonly GnssReportExporter reportExporter = new();
    private readonly GnssExporter gnssExporter = new();
    private readonly GnssValidator gnssValidator = new();
    private readonly PosFileReader posFileReader = new();
    private readonly GnssSampleFactory optionFactory = new();
    private readonly MapViewFitter mapBoundsCalculator = new();
    private readonly GnssReportWriter reportWriter = new();
    private readonly CoordinateTransformer coordinateTransformer = new();
    private readonly GnssStationManager stationManager = new();
    private readonly GnssProjectImporter projectImporter = new();
    private readonly GnssDatasetValidator datasetValidator = new(null);
    private readonly StringBuilder logBuilder = new();
    private string logText = string.Empty;
    /// <summary>
    /// Each display text starts with a StringTable value, so the view shows a default before any
    /// step has run; the dash texts stand in for QC, processing and result figures that are not
    /// computed yet.
    /// </summary>
    private string summaryText = StringTable.NotSetText();
    private string processingProgressText = StringTable.DatumDefaultText();
    private string validationSummaryText = StringTable.CoordinateStatusDefaultText();
    private string runtimeStatusText = StringTable.HeightDefaultText();
    private string realtimeStatusText = StringTable.GeoidDefaultText();
    private string processingCommandPreview = string.Empty;
    private string qcSummaryText = StringTable.EpochDefaultText();
    private string epochDiagnosticsText = StringTable.ElevationMaskDefaultText();
    private string corsDownloadStatusText = StringTable.CorsDownloadIdleText();
    private string reportStatusText = StringTable.ReportIdleText();
    private string staticWorkflowStatusText = StringTable.NotStartedText();
    private string staticWorkflowNextActionText = StringTable.RateDefaultText();
    private string staticWorkflowWarningsText = StringTable.AntennaDefaultText();
    private string adjustmentWorkflowStatusText = StringTable.NotStartedText();
    private string adjustmentWorkflowNextActionText = StringTable.AdjustmentNextActionText();
    private string adjustmentWorkflowWarningsText = StringTable.AdjustmentWarningsText();
    private string cadWorkflowStatusText = StringTable.NotStartedText();
    private string cadWorkflowNextActionText = StringTable.CadNextActionText();
    private string cadWorkflowWarningsText = StringTable.CadWarningsText();
    private string reportWorkflowStatusText = StringTable.NotStartedText();
    private string reportWorkflowNextActionText = StringTable.ReportNextActionText();
    private string reportWorkflowWarningsText = StringTable.ReportWarningsText();
    private string stationSetupStatusText = StringTable.QualityDefaultText();
    private string stationSetupDetailText = StringTable.StationSetupDetailText();
    /// <summary>
    /// Plot series, diagram items and map items start as empty lists rather than null, so bindings
    /// and enumerations see zero items until data is loaded.
    /// </summary>
    private IReadOnlyList<GnssPlotPoint> plotPoints = [];
    private IReadOnlyList<double> plotValuesX = [];
    private IReadOnlyList<double> plotValuesY = [];
    private IReadOnlyList<double> plotValuesZ = [];
    private IReadOnlyList<GnssEpochSolution> epochSolutions = [];
    private string positionScatterStatsText = StringTable.NoPlotDataText();
    private string eastResidualStatsText = StringTable.NoPlotDataText();
    private string northResidualStatsText = StringTable.NoPlotDataText();
    private string heightResidualStatsText = StringTable.NoPlotDataText();
    private string timelineStatsText = StringTable.AxisDefaultText();
    private string satelliteStatsText = StringTable.PlotDetailDefaultText();
    private string baselineLengthQcText = StringTable.DashText();
    private string occupationDurationText = StringTable.DashText();
    private string fixedPercentText = StringTable.DashText();
    private string floatPercentText = StringTable.DashText();
    private string averageSatellitesQcText = StringTable.DashText();
    private string ratioQcText = StringTable.DashText();
    private string processingStartTimeText = StringTable.DashText();
    private string processingEndTimeText = StringTable.DashText();
    private string processingEpochCountText = StringTable.NoPathText();
    private string processingRmsEastText = StringTable.DashText();
    private string processingRmsNorthText = StringTable.DashText();
    private string processingRmsHeightText = StringTable.DashText();
    private string skyPlotStatusText = StringTable.BaselineLengthDefaultText();
    private string satelliteTrackStatusText = StringTable.BaselineStatusDefaultText();
    private string snrPlotStatusText = StringTable.BaselineNoteDefaultText();
    private string sampleProjectStatusText = StringTable.NotSetText();
    private IReadOnlyList<GnssOccupationTimelineRow> occupationTimelineRows = [];
    private IReadOnlyList<GnssNetworkDiagramNode> diagramNodes = [];
    private IReadOnlyList<GnssNetworkDiagramEdge> diagramEdges = [];
    private IReadOnlyList<GnssMapStationPoint> mapStationPoints = [];
    private IReadOnlyList<GnssMapBaselineLine> mapBaselineLines = [];
    private string mapTileStatusText = StringTable.MapStatusDefaultText();
    private string mapRenderDiagnosticsText = string.Empty;
    private string mapZoomActionId = string.Empty;
    private string occupationOverlapSummaryText = StringTable.ExportDefaultText();
    private string staticResultsSummaryBaseStationText = StringTable.DashText();
    private string staticResultsSummaryBaseCoordinateText = StringTable.DownloadDefaultText();
    private string staticResultsSummaryBaseGeographicText = StringTable.ResultLabelText();
    private string staticResultsSummaryBaseSurveyCoordinateText = StringTable.ResultDetailText();
    private string staticResultsSummaryBaseEcefText = StringTable.ResultHintText();
    private string staticResultsSummaryRoverStationText = StringTable.DashText();
    private string staticResultsSummaryComputedCoordinateText = StringTable.ResultStatusText();
    private string staticResultsSummaryRoverGeographicText = StringTable.ResultLabelText();
    private string staticResultsSummaryRoverSurveyCoordinateText = StringTable.ResultDetailText();
    private string staticResultsSummaryRoverEcefText = StringTable.ResultHintText();
    private string staticResultsSummaryBaselineLengthText = StringTable.DashText();
    private string staticResultsSummarySolutionText = StringTable.ResultNoteText();
    private string staticResultsSummaryRatioText = StringTable.DashText();
    private string staticResultsSummaryRmsText = StringTable.DashText();
    private ReferenceComparison referenceComparison = new();
    private IReadOnlyList<GnssBaselineQcRecord> baselineQcRecords = [];
    private string crsSearchText = string.Empty;
    private string suggestedCrsText = StringTable.QcStatusDefaultText();
    /// <summary>
    /// Only these three roles are offered for a station. The other three lists hold every value of
    /// their enum, in the order Enum.GetValues returns them, which is sorted by underlying value.
    /// </summary>
    private readonly IReadOnlyList<GnssStationRole> stationRoles = [GnssStationRole.KnownControl, GnssStationRole.UnknownControl, GnssStationRole.CheckPoint];
    private readonly IReadOnlyList<GnssControlType> controlTypes = Enum.GetValues<GnssControlType>();
    private readonly IReadOnlyList<GnssCoordinateSource> coordinateSources = Enum.GetValues<GnssCoordinateSource>();
    private readonly IReadOnlyList<GnssAdjustmentMode> adjustmentModes = Enum.GetValues<GnssAdjustmentMode>();
    /// <summary>
    /// Host-facing callbacks for dialogs, messages and opening paths. Each starts as a static
    /// default, so calling one before the host sets its handler never meets a null delegate.
    /// </summary>
    private Func<Task<bool>> confirmSaveProjectFunc = ReturnsFalseAsync;
    private Func<Task<bool>> confirmDiscardFunc = ReturnsFalseTaskAsync;
    private Func<string, string, Task> showMessageAsync = CompleteTaskAsync;
    private Func<string, Task<GnssPathOpenResult>> launchFolderPathAsync = OpenFolderDefaultAsync;
    private Func<string, Task<GnssPathOpenResult>> launchFilePathAsync = RevealFileDefaultAsync;
    private Func<GnssValidationResult, Task<GnssStationSetupDecision>> requestStationSetupReviewAsync = ContinueAfterValidation;
    private Func<ExportCompletionOptions, Task> showExportCompletionDialogFunc = CompleteMessageAsync;

    /// <summary>
    /// The order of steps matters here. The store and project are assigned before anything reads
    /// them, the project is tidied before its lists are copied, and the commands exist before the
    /// closing refresh steps run.
    /// </summary>
    public GnssNetworkViewModel(GnssProject project, CustomCrsStore customCrsStore)
    {
        // crsStore and the CRS catalog are built on the same store, so custom CRS changes
        // made through either are seen by both.
        crsStore = customCrsStore;
        crsCatalog = new GnssCrsCatalog(customCrsStore);
        this.project = project;
        // A null, empty or whitespace CRS id is replaced with the default id, so building CRS
        // options and resolving coordinate metadata later in the constructor always have an id to
        // work with.
        if (string.IsNullOrWhiteSpace(Project.CoordinateMetadata.CrsId))
        {
            Project.CoordinateMetadata.CrsId = StringTable.DefaultCoordinateCrsId();
        }

        // Stations are prepared while still in the project, before the project lists are copied
        // into observable collections, so the copied collection holds the prepared stations.
        stationManager.PrepareAllStations(Project);

        // The layer names are rewritten only when the check reports that they need it; a project
        // that passes the check is left unchanged.
        if (LayerNames.NeedsLayerNameUpgrade(Project))
        {
            LayerNames.UpgradeLayerNames(Project);
        }

        // Built-in profiles are added to the project before ProcessingProfiles is copied from it,
        // so the later pick of the active profile can find them.
        rtklibConfigBuilder.EnsureBuiltInProfiles(Project);
        // The coordinate table stays enabled only when both the CAD output setting and the
        // processing setting are true. For example, CAD true and processing false gives false.
        // Because this is an AND, the step can turn the setting off but never on.
        Project.CadOutputSettings.InsertCoordinateTable =
            Project.CadOutputSettings.InsertCoordinateTable && Project.ProcessingSettings.InsertCoordinateTable;
        // The ObservableCollection constructor copies the project's items at this moment. Later
        // edits to these collections are written back through PushStateToProject, as
        // RemoveSelectedStation does.
        importFiles = new ObservableCollection<GnssImportFile>(project.ImportFiles);
        downloadedFiles = new ObservableCollection<GnssDownloadedFile>(project.DownloadedFiles);
        stations = new ObservableCollection<GnssStation>(project.Stations);
        baselines = new ObservableCollection<GnssBaseline>(project.Baselines);
        processingProfiles = new ObservableCollection<GnssProcessingProfile>(project.ProcessingProfiles);
        workspaceSteps = CreateWorkspaceSteps();
        downloadSources = CreateDownloadSources();
        plotPanels = CreatePlotPanels();

        // For each option list, the starting item is the first one matching the preferred
        // predicate. If none matches, it falls back to the first item, or to null when the list is
        // empty. For example, if no map provider id equals the default id (ignoring case), the
        // first provider is selected.
        sampleScenarios = new ObservableCollection<GnssVisualPrototypeScenario>(optionFactory.GetVisualPrototypeScenarios());
        selectedVisualPrototypeScenario = SampleScenarios.FirstOrDefault();
        workflowOptions = new ObservableCollection<GnssWorkflowOption>(optionFactory.GetWorkflowOptions());
        selectedWorkflowOption = WorkflowOptions.FirstOrDefault(IsProjectWorkflow)
            ?? WorkflowOptions.FirstOrDefault();
        mapProviderOptions = new ObservableCollection<GnssMapProviderOption>(optionFactory.GetMapProviderOptions());
        selectedMapProvider = MapProviderOptions.FirstOrDefault(IsDefaultMapProvider) ?? MapProviderOptions.FirstOrDefault();
        mapScaleOptions = new ObservableCollection<GnssMapScaleOption>(CreateMapScaleOptions());
        selectedMapScale = MapScaleOptions.FirstOrDefault(IsDefaultMapScale) ?? MapScaleOptions.FirstOrDefault();
        mapViewModeOptions = new ObservableCollection<GnssViewModeOption>(optionFactory.GetViewModeOptions());
        selectedViewMode = MapViewModeOptions.FirstOrDefault(IsDefaultViewMode) ?? MapViewModeOptions.FirstOrDefault();
        networkViewModeOptions = new ObservableCollection<GnssViewModeOption>(optionFactory.GetSecondaryViewModeOptions());
        secondaryViewMode = NetworkViewModeOptions.FirstOrDefault(IsAlternateViewMode) ?? NetworkViewModeOptions.FirstOrDefault();
        // The tile status text is built from the selected provider's id, or from the default id
        // when nothing is selected, together with whether any network connection is available
        // right now. It is computed only once, here.
        mapTileStatusText = SolutionTypeLabel(selectedMapProvider?.Id ?? StringTable.DefaultMapProviderId(), NetworkInterface.GetIsNetworkAvailable());
        // The CRS option list starts empty and is filled from the project before the coordinate
        // metadata is resolved.
        crsOptions = new ObservableCollection<GnssCrsOption>();
        RebuildProjectCrsOptions();
        ResolveCoordinateMetadata();
        dashboardCards = new ObservableCollection<GnssDashboardCard>();
        // Unlike the selections above, which are stored in their fields directly, the processing
        // profile is assigned through its property. If no profile matches the active-profile
        // predicate, the first profile is used, or null when there are none.
        SelectedProcessingProfile = ProcessingProfiles.FirstOrDefault(IsActiveProcessingProfile)
            ?? ProcessingProfiles.FirstOrDefault();

        // Each command runs its step of the view; a command with a predicate is enabled only while
        // no processing runs and the step has what it needs.
        addStationCommand = new RelayCommand(_ => AddStation());
        editStationCommand = new AsyncRelayCommand(_ => EditStationAsync(), _ => IsIdleWithStation());
        updateStationSetupCommand = new RelayCommand(_ => SaveSelectedStation(), _ => IsIdleWithStation());
        removeStationCommand = new RelayCommand(_ => RemoveSelectedStation(), _ => IsIdleWithStation());
        importStationsCsvCommand = new AsyncRelayCommand(_ => ImportStationCsvFileAsync(), _ => !IsProcessing);
        importGnssProjectFolderCommand = new AsyncRelayCommand(_ => ImportGnssProjectFolderAsync(), _ => !IsProcessing);
        importBaselinesCsvCommand = new AsyncRelayCommand(_ => ImportBaselineCsvAsync(), _ => !IsProcessing);
        importNavigationFileCommand = new AsyncRelayCommand(_ => ImportNavigationFilesAsync(), _ => !IsProcessing);
        // Both station exports require at least one station, and they differ only in the CSV
        // format passed in.
        exportStationsCsvCommand = new AsyncRelayCommand(_ => ExportStationsCsvAsync(GnssStationCsvFormat.Projected), _ => !IsProcessing && Stations.Count > 0);
        exportStationsGeographicCsvCommand = new AsyncRelayCommand(_ => ExportStationsCsvAsync(GnssStationCsvFormat.Geographic), _ => !IsProcessing && Stations.Count > 0);
        // The null-forgiving SelectedStation relies on the predicate, which enables this command
        // only while a station is selected.
        promoteStationToKnownCommand = new RelayCommand(_ => ChangeStationRole(SelectedStation!, GnssStationRole.KnownControl), _ => IsIdleWithStation());
        zoomToStationCommand = new RelayCommand(_ => ShowStationMap(), _ => IsIdleWithStation());
        addImportFilesCommand = new AsyncRelayCommand(_ => ImportFilesAsync(), _ => !IsProcessing);
        convertImportFilesCommand = new AsyncRelayCommand(_ => ConvertImportFilesAsync(), _ => !IsProcessing && ImportFiles.Count > 0);
        downloadCorsDataCommand = new AsyncRelayCommand(_ => QueueCorsDownloadAsync(), _ => !IsProcessing);
        importRinexCommand = new AsyncRelayCommand(_ => ImportRinexFilesAsync(), _ => !IsProcessing);
        clearGnssProjectCommand = new AsyncRelayCommand(_ => ClearProjectAsync(), _ => !IsProcessing);
        // Rebuilding the network requires at least two stations, since a baseline joins a pair of
        // them.
        autoBuildBaselinesCommand = new RelayCommand(_ => ReloadNetwork(), _ => !IsProcessing && Stations.Count > 1);
        // Single-baseline processing, batch processing and adjustment each check their own
        // readiness flag in addition to the idle check, so they become available in that order as
        // work progresses.
        processStaticBaselineCommand = new AsyncRelayCommand(_ => ProcessSelectedBaselineAsync(), _ => !IsProcessing && CanProcessSelectedBaseline);
        processBaselinesCommand = new AsyncRelayCommand(_ => ProcessBaselinesAsync(), _ => !IsProcessing && HasReadyBaselinesForProcessing);
        adjustNetworkCommand = new AsyncRelayCommand(_ => RunAdjustmentAsync(), _ => !IsProcessing && HasProcessedSolutions);
        // The CAD outputs go through one action, told apart by the licensed feature they use.
        insertPointsToCadCommand = new AsyncRelayCommand(_ => RunCadActionAsync(LicenseFeature.First), _ => IsIdleWithStations());
        createControlBlocksCommand = new AsyncRelayCommand(_ => RunCadActionAsync(LicenseFeature.FirstAlt), _ => IsIdleWithStations());
        createCoordinateTableCommand = new AsyncRelayCommand(_ => RunCadActionAsync(LicenseFeature.Second), _ => IsIdleWithStations());
        createControlDiagramCommand = new AsyncRelayCommand(_ => RunCadActionAsync(LicenseFeature.SecondAlt), _ => IsIdleWithStations());
        exportGnssToPointsCommand = new AsyncRelayCommand(_ => RunCadActionAsync(LicenseFeature.Third), _ => IsIdleWithStations());
        createTinFromGnssControlsCommand = new AsyncRelayCommand(_ => RunCadActionAsync(LicenseFeature.ThirdAlt), _ => IsIdleWithStations());
        createTraverseFromGnssControlsCommand = new AsyncRelayCommand(_ => RunCadActionAsync(LicenseFeature.Fourth), _ => IsIdleWithStations());
        exportGnssControlsToStakeoutCommand = new AsyncRelayCommand(_ => RunCadActionAsync(LicenseFeature.FourthAlt), _ => IsIdleWithStations());
        exportControlFilesCommand = new AsyncRelayCommand(_ => ExportControlsAsync(GnssControlExportDialogKind.Standard), _ => IsIdleWithStations());
        exportGnssControlsCommand = new AsyncRelayCommand(_ => ExportControlsAsync(GnssControlExportDialogKind.ControlCsv), _ => IsIdleWithStations());
        exportReportCommand = new AsyncRelayCommand(_ => ExportReportAsync(), _ => !IsProcessing);
        runRuntimeCheckCommand = new AsyncRelayCommand(_ => CheckRuntimeAsync(), _ => !IsProcessing);
        checkRealtimeCapabilityCommand = new RelayCommand(_ => UpdateRealtimeStatus(), _ => !IsProcessing);
        previewProcessingCommand = new RelayCommand(_ => UpdateProcessingPreview(), _ => !IsProcessing);
        newCustomCrsCommand = new AsyncRelayCommand(_ => CreateCustomCrsFromSelectionAsync(), _ => !IsProcessing);
        editCustomCrsCommand = new AsyncRelayCommand(_ => ApplyUserDefinedCrsAsync(), _ => !IsProcessing && CanEditSelectedCustomCrs);
        saveAsCustomCrsCommand = new AsyncRelayCommand(_ => SaveSelectedCrsAsCustomAsync(), _ => !IsProcessing && CanSaveSelectedCrsAsCustom);
        deleteCustomCrsCommand = new AsyncRelayCommand(_ => DeleteCustomCrsAsync(), _ => !IsProcessing && CanDeleteSelectedCustomCrs);
        importCustomCrsCommand = new AsyncRelayCommand(_ => ImportCustomCrsAsync(), _ => !IsProcessing);
        exportCustomCrsCommand = new AsyncRelayCommand(_ => ExportCustomCrsAsync(), _ => !IsProcessing && CanExportSelectedCustomCrs);
        // Navigation has no predicate, so it stays enabled even while processing runs. The
        // parameter is passed on with the null-forgiving operator.
        navigateWorkflowCommand = new RelayCommand(parameter => SetWorkflowIndex(parameter!));
        loadSampleProjectCommand = new RelayCommand(_ => LoadSampleProject(), _ => !IsProcessing);
        loadRtklibSampleWorkflowCommand = new AsyncRelayCommand(_ => LoadSampleProjectAsync(), _ => !IsProcessing);
        loadMultiSessionSampleWorkflowCommand = new RelayCommand(_ => LoadWorkflowProject(GnssControlWorkflowType.StarNetwork), _ => !IsProcessing);
        loadSingleBaseSampleWorkflowCommand = new RelayCommand(_ => LoadWorkflowProject(GnssControlWorkflowType.SingleKnownBase), _ => !IsProcessing);
        loadTwoKnownControlsSampleWorkflowCommand = new RelayCommand(_ => LoadWorkflowProject(GnssControlWorkflowType.TwoKnownControls), _ => !IsProcessing);
        loadLeapfrogSampleWorkflowCommand = new RelayCommand(_ => LoadWorkflowProject(GnssControlWorkflowType.LeapfrogControl), _ => !IsProcessing);
        loadMixedControlNetworkSampleWorkflowCommand = new RelayCommand(_ => LoadWorkflowProject(GnssControlWorkflowType.MixedControlNetwork), _ => !IsProcessing);
        loadNetworkAdjustmentValidationDatasetCommand = new RelayCommand(_ => ApplySingleKnownBaseWorkflow(), _ => !IsProcessing);
        exportDemoAssetsCommand = new AsyncRelayCommand(_ => ExportPrototypeCapturesAsync(), _ => !IsProcessing);
        // The map commands depend only on whether visual data exists, not on IsProcessing, so they
        // stay usable during processing.
        fitMapToProjectCommand = new RelayCommand(_ => RequestMapFit(true), _ => HasVisualPrototypeData);
        zoomMapToSelectedCommand = new AsyncRelayCommand(_ => ZoomMapToSelectedAsync(), _ => HasVisualPrototypeData);
        zoomMapInCommand = new RelayCommand(_ => SetMapZoomAction(GnssMapZoomActions.ZoomIn), _ => HasVisualPrototypeData);
        zoomMapOutCommand = new RelayCommand(_ => SetMapZoomAction(GnssMapZoomActions.ZoomOut), _ => HasVisualPrototypeData);
        // Saving first pushes the collection state back into the project; the true argument is
        // forwarded to PushAndSaveProjectAsync.
        saveProjectCommand = new AsyncRelayCommand(_ => PushAndSaveProjectAsync(true), _ => !IsProcessing);
        // Clearing the log and opening the output folder have no predicate, so they are always
        // enabled.
        clearLogCommand = new RelayCommand(_ => ClearLog());
        openOutputFolderCommand = new AsyncRelayCommand(_ => OpenProjectFolderAsync());
        // The two output views are enabled only once the selected baseline's file exists.
        openRtklibOutputCommand = new AsyncRelayCommand(_ => ViewOutputPosAsync(), _ => File.Exists(SelectedBaseline?.OutputPosPath));
        openGeneratedConfigCommand = new AsyncRelayCommand(_ => ViewConfigAsync(), _ => File.Exists(SelectedBaseline?.ConfigPath));
        browseOutputFolderCommand = new AsyncRelayCommand(_ => BrowseOutputFolderAsync(), _ => !IsProcessing);
        // Cancelling is offered only while processing runs.
        cancelProcessingCommand = new RelayCommand(_ => cancellationSource?.Cancel(), _ => IsProcessing);
        // Closing raises the view's RequestClose, whose handlers are kept in requestClose.
        closeCommand = new RelayCommand(_ => requestClose?.Invoke());

        // The refresh steps run last, once every collection, selection and command is in place, so
        // each step sees the fully built state. The ready line is logged only after all of them
        // finish.
        EnsureTraverseControlSelection();
        ApplyCoordinateTransform();
        RebuildDerivedViews();
        UpdateWorkspaceStatuses();
        RefreshQcSummary();
        UpdateReportStatus();
        UpdateRealtimeStatus();
        RefreshStaticResults();
        AppendLog(StringTable.ReadyLogText());
    }

    // The starting choices of the option lists.
    private static bool IsDefaultMapProvider(GnssMapProviderOption option)
        => option.Id.Equals(StringTable.DefaultMapProviderId(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The default scale is the fit-all option rather than a fixed zoom level.
    /// </summary>
    private static bool IsDefaultMapScale(GnssMapScaleOption option) => option.IsFitAll;

    private static bool IsDefaultViewMode(GnssViewModeOption option)
        => option.Id.Equals(GnssViewModeIds.GeographicMap, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The secondary view defaults to the network diagram, while the main view defaults to the
    /// geographic map. Both id comparisons ignore case.
    /// </summary>
    private static bool IsAlternateViewMode(GnssViewModeOption option)
        => option.Id.Equals(GnssViewModeIds.NetworkDiagram, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// These are the shared predicates for commands that act on the selected station or on the
    /// station list; both also require that no processing is running.
    /// </summary>
    private bool IsIdleWithStation() => !IsProcessing && SelectedStation is not null;

    private bool IsIdleWithStations() => !IsProcessing && Stations.Count > 0;

    /// <summary>
    /// Takes the selected station out of the network view and the project.
    /// </summary>
    private void RemoveSelectedStation()
    {
        // With no selected station this returns without changing anything and without writing a
        // log line.
        if (SelectedStation is not GnssStation station)
        {
            return;
        }

        // The station is removed from the collection first and then the state is pushed, so the
        // project matches the view. After that, the selection moves to the first remaining
        // station, or to null when the list is now empty, and the removed station's name is
        // logged.
        Stations.Remove(station);
        PushStateToProject();
        SelectedStation = Stations.FirstOrDefault();
        AppendLog(station.StationName);
    }

    // Answers given while no host has set its handler: confirmations decline, messages and the
    // export completion need no reply, and a station setup with warnings goes on.
    private static Task<bool> ReturnsFalseAsync() => Task.FromResult(false);

    private static Task<bool> ReturnsFalseTaskAsync() => Task.FromResult(false);

    /// <summary>
    /// The default message handler ignores its title and message and completes at once.
    /// </summary>
    private static Task CompleteTaskAsync(string title, string message) => Task.CompletedTask;

    private static Task<GnssStationSetupDecision> ContinueAfterValidation(GnssValidationResult validationResult) =>
        Task.FromResult(GnssStationSetupDecision.Continue);

    /// <summary>
    /// The default export completion handler ignores its options and completes at once.
    /// </summary>
    private static Task CompleteMessageAsync(ExportCompletionOptions options) => Task.CompletedTask;
}
