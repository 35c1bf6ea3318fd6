/*
 * Holds the state behind a GNSS network workspace: the project, the chosen import files, stations,
 * baselines, processing profiles and map or view options, plus the collections a view binds to.
 * Host-supplied delegates for file pickers, CAD actions, saving and closing are kept in nullable
 * fields, so the view model calls back into the host without creating dialogs itself. Commands are
 * stored as read-only ICommand fields. ProcessNetworkAsync either hands off to a full network
 * reload or pushes state to the project and then refreshes the derived views, QC summary, statuses
 * and static results in that order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using BaselineProcessing;
using Core;
using GalriNor.App.Models.Gnss;
using GalriNor.App.Services.Gnss;

namespace GalriNor.App.ViewModels;

public sealed partial class GnssNetworkViewModel : ViewModelBase
{
    /// <summary>
    /// Internal rather than private, so other code in the same assembly can show this exact text or
    /// compare against it.
    /// </summary>
    internal const string StationRolesChangedMessage = "Station roles changed. Rebuild baselines and reprocess the GNSS network before exporting final results.";
    /// <summary>
    /// Read-only and never reassigned after construction; the one-argument constructor fills it
    /// with a store created from a null argument.
    /// </summary>
    private readonly CustomCrsStore crsStore;
    private readonly GnssCrsCatalog crsCatalog;
    /// <summary>
    /// Nullable, so any code that cancels or disposes through it has to handle the case where no
    /// token source exists yet.
    /// </summary>
    private CancellationTokenSource? cancellationSource;
    private int activeStepIndex;
    private GnssImportFile? selectedImportFile;
    private GnssDownloadedFile? selectedDownloadedFile;
    private GnssStation? selectedStation;
    private GnssBaseline? selectedBaseline;
    private GnssProcessingProfile? selectedProcessingProfile;
    private bool isBusy;
    /// <summary>
    /// Kept as a double rather than an int, so progress can carry fractional values.
    /// </summary>
    private double progressValue;
    private GnssPosSolution? selectedPosSolution;
    private GnssBaseline? comparisonBaseline;
    /// <summary>
    /// These four counts are doubles, so an average such as 7.5 satellites can be held without
    /// rounding.
    /// </summary>
    private double satelliteAverageCount;
    private double satelliteMinimumCount;
    private double satelliteMaximumCount;
    private double satelliteLastCount;
    private GnssVisualPrototypeScenario? selectedVisualPrototypeScenario;
    private GnssWorkflowOption? selectedWorkflowOption;
    private GnssMapProviderOption? selectedMapProvider;
    private GnssMapScaleOption? selectedMapScale;
    private GnssViewModeOption? selectedViewMode;
    private GnssViewModeOption? secondaryViewMode;
    /// <summary>
    /// The three request tokens are plain ints, not flags; the shown code only declares them.
    /// </summary>
    private int mapFitRequestToken;
    private int mapZoomRequestToken;
    private int networkFitRequestToken;
    private int selectedMapVisualTabIndex;
    /// <summary>
    /// Starts as false by field default, and nothing in the shown code sets it.
    /// </summary>
    private bool hasUnsavedChanges;
    private DatasetPaths pendingDataset;
    private string? selectedTraverseControlA;
    private string? selectedTraverseControlB;
    /// <summary>
    /// Read-only reference to the project; its contents can still change, but the field never
    /// points at another project after construction.
    /// </summary>
    private readonly GnssProject project;
    /// <summary>
    /// Each collection field is read-only, so its reference never changes and bound views keep the
    /// same instance; ObservableCollection raises change notifications when items are added or
    /// removed, which keeps bindings current without replacing the collection.
    /// </summary>
    private readonly ObservableCollection<GnssImportFile> importFiles;
    private readonly ObservableCollection<GnssDownloadedFile> downloadedFiles;
    private readonly ObservableCollection<GnssStation> stations;
    private readonly ObservableCollection<GnssBaseline> baselines;
    private readonly ObservableCollection<GnssProcessingProfile> processingProfiles;
    private readonly ObservableCollection<GnssWorkspaceStepViewModel> workspaceSteps;
    private readonly ObservableCollection<GnssDownloadSourceViewModel> downloadSources;
    private readonly ObservableCollection<GnssPlotPanelViewModel> plotPanels;
    private readonly ObservableCollection<GnssVisualPrototypeScenario> sampleScenarios;
    private readonly ObservableCollection<GnssWorkflowOption> workflowOptions;
    private readonly ObservableCollection<GnssMapProviderOption> mapProviderOptions;
    private readonly ObservableCollection<GnssMapScaleOption> mapScaleOptions;
    private readonly ObservableCollection<GnssViewModeOption> mapViewModeOptions;
    private readonly ObservableCollection<GnssViewModeOption> networkViewModeOptions;
    private readonly ObservableCollection<GnssCrsOption> crsOptions;
    private readonly ObservableCollection<GnssDashboardCard> dashboardCards;
    /// <summary>
    /// Every callback from here down is nullable and null by default, so each call site must allow
    /// for a host that never supplied it.
    /// </summary>
    private Func<Task<IReadOnlyList<string>>>? pickRinexFilesAsync;
    private Func<Task<IReadOnlyList<string>>>? pickImportFilesAsync;
    private Func<Task<string?>>? pickStationCsvFileAsync;
    private Func<Task<string?>>? pickBaselineCsvFileAsync;
    private Func<Task<string?>>? pickGnssProjectFolderAsync;
    private Func<GnssStationCsvFormat, Task<string?>>? pickStationCsvSavePathAsync;
    private Func<GnssStation, Task<bool>>? requestEditStationAsync;
    private Func<Task<string?>>? pickOutputFolderAsync;
    private Func<GnssProject, Task<int>>? requestInsertToCadAsync;
    /// <summary>
    /// Takes the project and a ControlActionPair and returns a GnssCadWorkspaceActionResult, so one
    /// delegate serves several CAD actions and the pair chooses which one runs.
    /// </summary>
    private Func<GnssProject, ControlActionPair, Task<GnssCadWorkspaceActionResult>>? runCadWorkspaceAction;
    private Func<GnssProject, Task>? requestSaveProjectAsync;
    private Func<CustomCoordinateSystemDefinition, Task<CustomCoordinateSystemDefinition?>>? editCoordinateSystem;
    private Func<Task<string?>>? pickCoordinateSystemFile;
    private Func<CustomCoordinateSystemDefinition, Task<string?>>? exportCoordinateSystem;
    private Func<GnssProject, Task<bool>>? requestSaveProjectFileAsync;
    /// <summary>
    /// A plain Action with no result, unlike the other callbacks, which return tasks.
    /// </summary>
    private Action? requestClose;
    /// <summary>
    /// Command fields are read-only, so each ICommand instance a view binds to stays the same for
    /// the life of the view model.
    /// </summary>
    private readonly ICommand addStationCommand;
    private readonly ICommand editStationCommand;
    private readonly ICommand updateStationSetupCommand;
    private readonly ICommand removeStationCommand;
    private readonly ICommand importStationsCsvCommand;
    private readonly ICommand importGnssProjectFolderCommand;
    private readonly ICommand importBaselinesCsvCommand;
    private readonly ICommand importNavigationFileCommand;
    private readonly ICommand exportStationsCsvCommand;
    private readonly ICommand exportStationsGeographicCsvCommand;
    private readonly ICommand promoteStationToKnownCommand;
    private readonly ICommand zoomToStationCommand;
    private readonly ICommand addImportFilesCommand;
    private readonly ICommand convertImportFilesCommand;
    private readonly ICommand downloadCorsDataCommand;
    private readonly ICommand importRinexCommand;
    private readonly ICommand clearGnssProjectCommand;
    private readonly ICommand autoBuildBaselinesCommand;
    private readonly ICommand processStaticBaselineCommand;
    private readonly ICommand processBaselinesCommand;
    private readonly ICommand adjustNetworkCommand;
    private readonly ICommand insertPointsToCadCommand;
    private readonly ICommand createControlBlocksCommand;
    private readonly ICommand createCoordinateTableCommand;
    private readonly ICommand createControlDiagramCommand;
    private readonly ICommand exportGnssToPointsCommand;
    private readonly ICommand createTinFromGnssControlsCommand;
    private readonly ICommand createTraverseFromGnssControlsCommand;
    private readonly ICommand exportGnssControlsToStakeoutCommand;
    private readonly ICommand exportControlFilesCommand;
    private readonly ICommand exportGnssControlsCommand;
    private readonly ICommand exportReportCommand;
    private readonly ICommand runRuntimeCheckCommand;
    private readonly ICommand checkRealtimeCapabilityCommand;
    private readonly ICommand previewProcessingCommand;
    private readonly ICommand newCustomCrsCommand;
    private readonly ICommand editCustomCrsCommand;
    private readonly ICommand saveAsCustomCrsCommand;
    private readonly ICommand deleteCustomCrsCommand;
    private readonly ICommand importCustomCrsCommand;
    private readonly ICommand exportCustomCrsCommand;
    private readonly ICommand navigateWorkflowCommand;
    private readonly ICommand loadSampleProjectCommand;
    private readonly ICommand loadRtklibSampleWorkflowCommand;
    private readonly ICommand loadMultiSessionSampleWorkflowCommand;
    private readonly ICommand loadSingleBaseSampleWorkflowCommand;
    private readonly ICommand loadTwoKnownControlsSampleWorkflowCommand;
    private readonly ICommand loadLeapfrogSampleWorkflowCommand;
    private readonly ICommand loadMixedControlNetworkSampleWorkflowCommand;
    private readonly ICommand loadNetworkAdjustmentValidationDatasetCommand;
    private readonly ICommand exportDemoAssetsCommand;
    private readonly ICommand fitMapToProjectCommand;
    private readonly ICommand zoomMapToSelectedCommand;
    private readonly ICommand zoomMapInCommand;
    private readonly ICommand zoomMapOutCommand;
    private readonly ICommand saveProjectCommand;
    private readonly ICommand clearLogCommand;
    private readonly ICommand openOutputFolderCommand;
    private readonly ICommand openRtklibOutputCommand;
    private readonly ICommand openGeneratedConfigCommand;
    private readonly ICommand browseOutputFolderCommand;
    private readonly ICommand cancelProcessingCommand;
    private readonly ICommand closeCommand;

    /// <summary>
    /// Chains to the two-argument constructor and passes a CustomCrsStore built with null, so
    /// callers that have no store of their own still get one.
    /// </summary>
    public GnssNetworkViewModel(GnssProject project)
        : this(project, new CustomCrsStore(null))
    {
    }

    /// <summary>
    /// Brings the network views in line with the project after a change. With rebuildBaselines the
    /// baseline vectors are rebuilt from the stations first, keeping the vectors that still fit
    /// and their results; otherwise the current state is pushed to the project and the derived
    /// views, QC summary and statuses are refreshed.
    /// </summary>
    private Task ProcessNetworkAsync(bool rebuildBaselines)
    {
        // The rebuild path returns straight after ReloadNetwork; the push and refresh calls below
        // run only when no rebuild is asked for.
        if (rebuildBaselines)
        {
            ReloadNetwork();
            // The method is not marked async and does its work synchronously, so it returns an
            // already-completed task, and any exception from the calls above reaches the caller
            // directly instead of being stored in the task.
            return Task.CompletedTask;
        }

        // The call passes true to PushStateToProject and runs before the three refresh calls, so
        // those refreshes come after the push.
        PushStateToProject(true);
        RefreshQcSummary();
        UpdateWorkspaceStatuses();
        RefreshStaticResults();
        // Reached only on the non-rebuild path, after all three refreshes have run synchronously;
        // awaiting this task does not yield.
        return Task.CompletedTask;
    }
}
