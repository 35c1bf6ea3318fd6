using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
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
    private readonly RinexFileReader stationSolver = new();
    private readonly BaselineBuilder mapSupport = new();
    private readonly BaselineProcessor2 occupationTracker = new();
    private readonly BaselineProcessor diagramBuilder = new();
    private readonly RtklibInstallChecker adjustmentRunner = new();
    private readonly ConvbinRunner baselineProcessor = new();
    private readonly RtklibConfigBuilder rtklibConfigBuilder = new();
    private readonly GnssQcReporter exportWriter = new();
    private readonly RealtimeToolResolver readinessEvaluator = new();
    private readonly GnssNetworkAdjuster cadBridge = new();
    private readonly GnssReportExporter outputPathResolver = new();
    private readonly GnssExporter authorizationService = new();
    private readonly GnssValidator mapPresenter = new();
    private readonly PosFileReader crsCatalog = new();
    private readonly GnssSampleFactory optionFactory = new();
    private readonly MapViewFitter mapBoundsCalculator = new();
    private readonly GnssReportWriter networkFileFinder = new();
    private readonly CoordinateTransformer coordinateTransformer = new();
    private readonly GnssStationManager projectService = new();
    private readonly GnssProjectImporter fileScanner = new();
    private readonly GnssDatasetValidator baselineComparer = new(null);
    private readonly StringBuilder logBuilder = new();
    private string logText = string.Empty;
    private string crsIdText = StringTable.NotSetText();
    private string datumText = StringTable.DatumDefaultText();
    private string statusTextF = StringTable.CoordinateStatusDefaultText();
    private string heightText = StringTable.HeightDefaultText();
    private string geoidText = StringTable.GeoidDefaultText();
    private string noteText = string.Empty;
    private string epochText = StringTable.EpochDefaultText();
    private string elevationMaskText = StringTable.ElevationMaskDefaultText();
    private string corsDownloadStatusText = StringTable.CorsDownloadIdleText();
    private string reportStatusText = StringTable.ReportIdleText();
    private string sessionText = StringTable.NotStartedText();
    private string rateText = StringTable.RateDefaultText();
    private string antennaText = StringTable.AntennaDefaultText();
    private string adjustmentWorkflowStatusText = StringTable.NotStartedText();
    private string adjustmentWorkflowNextActionText = StringTable.AdjustmentNextActionText();
    private string adjustmentWorkflowWarningsText = StringTable.AdjustmentWarningsText();
    private string cadWorkflowStatusText = StringTable.NotStartedText();
    private string cadWorkflowNextActionText = StringTable.CadNextActionText();
    private string cadWorkflowWarningsText = StringTable.CadWarningsText();
    private string reportWorkflowStatusText = StringTable.NotStartedText();
    private string reportWorkflowNextActionText = StringTable.ReportNextActionText();
    private string reportWorkflowWarningsText = StringTable.ReportWarningsText();
    private string qualityText = StringTable.QualityDefaultText();
    private string stationSetupDetailText = StringTable.StationSetupDetailText();
    /// <summary>
    /// These start as empty lists, not null, so bindings and counts work before any data is loaded.
    /// </summary>
    private IReadOnlyList<GnssPlotPoint> plotPoints = [];
    private IReadOnlyList<double> plotValuesX = [];
    private IReadOnlyList<double> plotValuesY = [];
    private IReadOnlyList<double> plotValuesZ = [];
    private IReadOnlyList<GnssEpochSolution> epochSolutions = [];
    private string detailTextM = StringTable.NoPlotDataText();
    private string detailTextN = StringTable.NoPlotDataText();
    private string detailTextO = StringTable.NoPlotDataText();
    private string detailTextP = StringTable.NoPlotDataText();
    private string axisText = StringTable.AxisDefaultText();
    private string detailTextR = StringTable.PlotDetailDefaultText();
    private string detailTextS = StringTable.DashText();
    private string detailTextT = StringTable.DashText();
    private string detailTextU = StringTable.DashText();
    private string detailTextV = StringTable.DashText();
    private string detailTextW = StringTable.DashText();
    private string detailTextX = StringTable.DashText();
    private string detailTextY = StringTable.DashText();
    private string detailTextZ = StringTable.DashText();
    private string pathTextA = StringTable.NoPathText();
    private string baselineIdText = StringTable.DashText();
    private string baselineFromText = StringTable.DashText();
    private string baselineToText = StringTable.DashText();
    private string baselineLengthText = StringTable.BaselineLengthDefaultText();
    private string baselineStatusText = StringTable.BaselineStatusDefaultText();
    private string baselineNoteText = StringTable.BaselineNoteDefaultText();
    private string baselineSessionText = StringTable.NotSetText();
    private IReadOnlyList<GnssOccupationTimelineRow> occupationTimelineRows = [];
    private IReadOnlyList<GnssNetworkDiagramNode> diagramNodes = [];
    private IReadOnlyList<GnssNetworkDiagramEdge> diagramEdges = [];
    private IReadOnlyList<GnssMapStationPoint> mapStationPoints = [];
    private IReadOnlyList<GnssMapBaselineLine> mapBaselineLines = [];
    private string labelTextT = StringTable.MapStatusDefaultText();
    private string labelTextU = string.Empty;
    private string filterText = string.Empty;
    private string exportText = StringTable.ExportDefaultText();
    private string importText = StringTable.DashText();
    private string downloadText = StringTable.DownloadDefaultText();
    private string labelTextE = StringTable.ResultLabelText();
    private string labelTextF = StringTable.ResultDetailText();
    private string labelTextG = StringTable.ResultHintText();
    private string labelTextH = StringTable.DashText();
    private string labelTextI = StringTable.ResultStatusText();
    private string labelTextJ = StringTable.ResultLabelText();
    private string labelTextK = StringTable.ResultDetailText();
    private string labelTextL = StringTable.ResultHintText();
    private string labelTextM = StringTable.DashText();
    private string labelTextN = StringTable.ResultNoteText();
    private string labelTextO = StringTable.DashText();
    private string labelTextP = StringTable.DashText();
    private ReferenceComparison baselineQcBuilder = new();
    private IReadOnlyList<GnssBaselineQcRecord> baselineQcRecords = [];
    private string crsSearchText = string.Empty;
    private string qcStatusText = StringTable.QcStatusDefaultText();
    /// <summary>
    /// A fixed list, unlike the enum-wide lists below, so only these three roles are offered, in
    /// this order.
    /// </summary>
    private readonly IReadOnlyList<GnssStationRole> stationRoles = [GnssStationRole.KnownControl, GnssStationRole.UnknownControl, GnssStationRole.CheckPoint];
    /// <summary>
    /// Enum.GetValues returns every defined value, ordered by underlying numeric value.
    /// </summary>
    private readonly IReadOnlyList<GnssControlType> controlTypes = Enum.GetValues<GnssControlType>();
    private readonly IReadOnlyList<GnssCoordinateSource> coordinateSources = Enum.GetValues<GnssCoordinateSource>();
    private readonly IReadOnlyList<GnssAdjustmentMode> adjustmentModes = Enum.GetValues<GnssAdjustmentMode>();
    /// <summary>
    /// Every delegate starts bound to a static default, so it can be invoked without a null check
    /// from the moment the view model exists.
    /// </summary>
    private Func<Task<bool>> confirmSaveProjectFunc = ReturnsFalseAsync;
    private Func<Task<bool>> confirmDiscardFunc = ReturnsFalseTaskAsync;
    private Func<string, string, Task> pathPromptFunc = CompleteTaskAsync;
    private Func<string, Task<GnssPathOpenResult>> launchFolderPathAsync = OpenFolderDefaultAsync;
    private Func<string, Task<GnssPathOpenResult>> launchFilePathAsync = RevealFileDefaultAsync;
    private Func<GnssValidationResult, Task<GnssStationSetupDecision>> requestStationSetupReviewAsync = ContinueAfterValidation;
    private Func<ExportCompletionOptions, Task> showExportCompletionDialogFunc = CompleteMessageAsync;

    public GnssNetworkViewModel(GnssProject project, CustomCrsStore customCrsStore)
    {
        // networkSession and the CRS catalog are built on the same store, so custom CRS changes
        // made through either are seen by both.
        networkSession = customCrsStore;
        networkResults = new GnssCrsCatalog(customCrsStore);
        this.project = project;
        // Null, empty and whitespace-only ids are all replaced by the default before any station
        // or CRS work reads the metadata.
        if (string.IsNullOrWhiteSpace(Project.CoordinateMetadata.CrsId))
        {
            Project.CoordinateMetadata.CrsId = StringTable.DefaultCoordinateCrsId();
        }

        // Runs before the layer upgrade and before the station collection is copied, so both see
        // the prepared stations.
        projectService.PrepareAllStations(Project);

        // The upgrade runs only when the check asks for it, so a project already in the current
        // form is left untouched.
        if (LayerNames.NeedsLayerNameUpgrade(Project))
        {
            LayerNames.UpgradeLayerNames(Project);
        }

        // Runs before ProcessingProfiles is built below, so built-in profiles added here are part
        // of that collection and can be picked as SelectedProcessingProfile.
        rtklibConfigBuilder.EnsureBuiltInProfiles(Project);
        // Writes the combined flag back into the project, so the CAD setting ends up true only
        // when both flags were true. A false processing setting therefore switches the CAD option
        // off for good, not just for this view.
        Project.CadOutputSettings.InsertCoordinateTable =
            Project.CadOutputSettings.InsertCoordinateTable && Project.ProcessingSettings.InsertCoordinateTable;
        // Each collection is a new copy of the project's list, taken after the station
        // preparation, layer upgrade and profile steps above. Adding to or removing from these
        // collections does not change the project's own lists.
        importFiles = new ObservableCollection<GnssImportFile>(project.ImportFiles);
        downloadedFiles = new ObservableCollection<GnssDownloadedFile>(project.DownloadedFiles);
        stations = new ObservableCollection<GnssStation>(project.Stations);
        baselines = new ObservableCollection<GnssBaseline>(project.Baselines);
        processingProfiles = new ObservableCollection<GnssProcessingProfile>(project.ProcessingProfiles);
        workspaceSteps = CreateWorkspaceSteps();
        downloadSources = CreateDownloadSources();
        plotPanels = CreatePlotPanels();

        sampleScenarios = new ObservableCollection<GnssVisualPrototypeScenario>(optionFactory.GetVisualPrototypeScenarios());
        selectedVisualPrototypeScenario = SampleScenarios.FirstOrDefault();
        workflowOptions = new ObservableCollection<GnssWorkflowOption>(optionFactory.GetWorkflowOptions());
        // Prefers an option matching IsProjectWorkflowType, then the first option. The selection
        // stays null only when the factory returns no options; the same rule applies to each
        // selection below.
        selectedWorkflowOption = WorkflowOptions.FirstOrDefault(IsProjectWorkflowType)
            ?? WorkflowOptions.FirstOrDefault();
        mapProviderOptions = new ObservableCollection<GnssMapProviderOption>(optionFactory.GetMapProviderOptions());
        selectedMapProvider = MapProviderOptions.FirstOrDefault(IsDefaultMapProvider) ?? MapProviderOptions.FirstOrDefault();
        mapScaleOptions = new ObservableCollection<GnssMapScaleOption>(CreateMapScaleOptions());
        selectedMapScale = MapScaleOptions.FirstOrDefault(IsDefaultMapScale) ?? MapScaleOptions.FirstOrDefault();
        mapViewModeOptions = new ObservableCollection<GnssViewModeOption>(optionFactory.GetViewModeOptions());
        selectedViewMode = MapViewModeOptions.FirstOrDefault(IsDefaultViewMode) ?? MapViewModeOptions.FirstOrDefault();
        networkViewModeOptions = new ObservableCollection<GnssViewModeOption>(optionFactory.GetSecondaryViewModeOptions());
        secondaryViewMode = NetworkViewModeOptions.FirstOrDefault(IsAlternateViewMode) ?? NetworkViewModeOptions.FirstOrDefault();
        // Network availability is read once, here; the label does not follow later connectivity
        // changes. With no map provider selected, the default provider id is used instead.
        labelTextT = SolutionTypeLabel(selectedMapProvider?.Id ?? StringTable.DefaultMapProviderId(), NetworkInterface.GetIsNetworkAvailable());
        // Created empty so RebuildProjectCrsOptions has a collection to fill;
        // ResolveCoordinateMetadata then runs against the filled options.
        crsOptions = new ObservableCollection<GnssCrsOption>();
        RebuildProjectCrsOptions();
        ResolveCoordinateMetadata();
        dashboardCards = new ObservableCollection<GnssDashboardCard>();
        // Falls back to the first profile when none matches IsActiveProfile, and stays null only
        // if the project has no profiles.
        SelectedProcessingProfile = ProcessingProfiles.FirstOrDefault(IsActiveProfile)
            ?? ProcessingProfiles.FirstOrDefault();

        // A null second argument leaves the command always enabled; otherwise the predicate
        // decides when it can run.
        addStationCommand = new RelayCommand(InvokeCommand01, null);
        editStationCommand = new AsyncRelayCommand(StartTask01, CanRun01, null);
        addStationCommand2 = new RelayCommand(InvokeCommand02, CanRunWithSelection01);
        removeStationCommand = new RelayCommand(InvokeCommand03, CanRunWithSelection02);
        addBaselineCommand = new AsyncRelayCommand(StartTask02, CanRun02, null);
        importGnssProjectFolderCommand = new AsyncRelayCommand(Export, CanRun03, null);
        importBaselinesCsvCommand = new AsyncRelayCommand(InvokeCommand04, CanRun04, null);
        exportResultsCommand = new AsyncRelayCommand(StartTask04, CanRun05, null);
        exportStationsCsvCommand = new AsyncRelayCommand(StartExportStationsProjected, CanRun06, null);
        exportStationsGeographicCsvCommand = new AsyncRelayCommand(StartExportStationsGeographic, CanRun07, null);
        closeProjectCommand = new RelayCommand(InvokeCommand05, CanRunWithSelection03);
        downloadDataCommand = new RelayCommand(InvokeCommand06, CanRunWithSelection04);
        addImportFilesCommand = new AsyncRelayCommand(StartTask05, CanRun08, null);
        addProfileCommand = new AsyncRelayCommand(StartTask06, CanRun09, null);
        downloadCorsDataCommand = new AsyncRelayCommand(StartTask07, CanRun10, null);
        importRinexCommand = new AsyncRelayCommand(StartTask08, CanRun11, null);
        clearGnssProjectCommand = new AsyncRelayCommand(StartTask09, CanRun12, null);
        autoBuildBaselinesCommand = new RelayCommand(InvokeCommand07, CanRun13);
        processStaticBaselineCommand = new AsyncRelayCommand(StartTask10, CanRunSelectedBaseline, null);
        processBaselinesCommand = new AsyncRelayCommand(StartTask11, CanRunReadyBaselines, null);
        adjustNetworkCommand = new AsyncRelayCommand(StartTask12, CanRun14, null);
        insertPointsToCadCommand = new AsyncRelayCommand(StartTask13, CanRun15, null);
        createControlBlocksCommand = new AsyncRelayCommand(StartTaskFormatA, CanRun16, null);
        createCoordinateTableCommand = new AsyncRelayCommand(StartTaskFormatB, CanRun17, null);
        createControlDiagramCommand = new AsyncRelayCommand(StartTaskFormatC, CanRun18, null);
        exportGnssToPointsCommand = new AsyncRelayCommand(StartTaskFormatD, CanRun19, null);
        createTinFromGnssControlsCommand = new AsyncRelayCommand(StartTaskFormatE, CanRun20, null);
        createTraverseFromGnssControlsCommand = new AsyncRelayCommand(StartTaskFormatF, CanRun21, null);
        exportGnssControlsToStakeoutCommand = new AsyncRelayCommand(StartTaskFormatG, CanRun22, null);
        exportControlFilesCommand = new AsyncRelayCommand(StartExportDialogA, CanRun23, null);
        exportGnssControlsCommand = new AsyncRelayCommand(StartExportDialogB, CanRun24, null);
        exportReportCommand = new AsyncRelayCommand(StartTask14, CanRun25, null);
        copyResultsCommand = new AsyncRelayCommand(StartTask15, CanRun26, null);
        checkRealtimeCapabilityCommand = new RelayCommand(InvokeCommand08, CanRun27);
        editCrsCommand = new RelayCommand(InvokeCommand09, CanRun28);
        importCrsCommand = new AsyncRelayCommand(StartTask16, CanRun29, null);
        editCustomCrsCommand = new AsyncRelayCommand(StartTask17, CanEditSelectedCustomCrs2, null);
        addDashboardCardCommand = new AsyncRelayCommand(StartTask18, CanSaveSelectedCrsAsCustom2, null);
        deleteCustomCrsCommand = new AsyncRelayCommand(StartTask19, CanDeleteSelectedCustomCrs2, null);
        importCustomCrsCommand = new AsyncRelayCommand(StartTask20, CanRun30, null);
        exportCustomCrsCommand = new AsyncRelayCommand(StartTask21, CanExportSelectedCustomCrs2, null);
        closePlotPanelCommand = new RelayCommand(InvokeCommand10, null);
        loadSampleProjectCommand = new RelayCommand(InvokeCommand11, CanRun31);
        loadRtklibSampleWorkflowCommand = new RelayCommand(InvokeCommand12, CanRun32);
        loadMultiSessionSampleWorkflowCommand = new RelayCommand(InvokeCommand13, CanRun33);
        loadSingleBaseSampleWorkflowCommand = new RelayCommand(SetWorkflowSingleKnownBase, CanRun34);
        loadTwoKnownControlsSampleWorkflowCommand = new RelayCommand(SetWorkflowTwoKnownControls, CanRun35);
        clearDownloadsCommand = new RelayCommand(SetWorkflowLeapfrog, CanRun36);
        loadMixedControlNetworkSampleWorkflowCommand = new RelayCommand(SetWorkflowMixedNetwork, CanRun37);
        loadNetworkAdjustmentValidationDatasetCommand = new AsyncRelayCommand(StartTask22, CanRun38, null);
        adjustNetworkCommand2 = new RelayCommand(InvokeCommand14, CanRun39);
        applyProfileCommand = new RelayCommand(InvokeCommand15, CanRunWithPrototypeData01);
        saveProfileCommand = new AsyncRelayCommand(StartTask23, CanRunWithPrototypeData02, null);
        loadProfileCommand = new RelayCommand(InvokeDialogA, CanRunWithPrototypeData03);
        resetProfileCommand = new RelayCommand(InvokeDialogB, CanRunWithPrototypeData04);
        exportStationsCommand = new AsyncRelayCommand(StartTaskWithFlag, CanRun40, null);
        clearLogCommand = new RelayCommand(InvokeCommand16, null);
        // No predicate, so opening the output folder is always enabled.
        openOutputFolderCommand = new AsyncRelayCommand(StartTask24, null, null);
        // Enabled only when the output position file exists; the generated-config command below
        // likewise requires its config file.
        moveStationCommand = new AsyncRelayCommand(StartTask25, OutputPosFileExists, null);
        openGeneratedConfigCommand = new AsyncRelayCommand(StartTask26, ConfigFileExists, null);
        browseOutputFolderCommand = new AsyncRelayCommand(StartTask27, CanRun41, null);
        // Enabled only while IsBusy is true, so cancelling is offered only during a running
        // operation.
        cancelProcessingCommand = new RelayCommand(CancelCurrentOperation, _ => IsBusy);
        closeCommand = new RelayCommand(RaiseStateChanged, null);

        // The refresh steps run only after every collection, selection and command has been
        // assigned, so each of them sees the fully built state.
        EnsureTraverseControlSelection();
        ApplyCoordinateTransform();
        RebuildDerivedViews();
        UpdateWorkspaceStatuses();
        RefreshQcSummary();
        UpdateReportStatus();
        UpdateRealtimeStatus();
        RefreshStaticResults();
        // Logged last, once all initial refreshes have finished.
        AppendLog(StringTable.ReadyLogText());
    }

    // Answers given while no host has set its handler: confirmations decline, messages and the
    // export completion need no reply, and a station setup with warnings goes on.
    private static Task<bool> ReturnsFalseAsync() => Task.FromResult(false);

    private static Task<bool> ReturnsFalseTaskAsync() => Task.FromResult(false);

    private static Task CompleteTaskAsync(string title, string message) => Task.CompletedTask;

    private static Task<GnssStationSetupDecision> ContinueAfterValidation(GnssValidationResult validationResult) =>
        Task.FromResult(GnssStationSetupDecision.Continue);

    private static Task CompleteMessageAsync(ExportCompletionOptions options) => Task.CompletedTask;
}
