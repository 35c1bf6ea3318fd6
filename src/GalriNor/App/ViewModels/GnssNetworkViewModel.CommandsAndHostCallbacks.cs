/*
 * Exposes the GNSS network tab's state, host-supplied callbacks and commands as public properties
 * over fields of this partial class. Each collection getter returns whatever instance its field
 * holds at that moment, so bindings see items added to or removed from it. The callback properties
 * are nullable delegates the host assigns to supply file pickers, dialogs, CAD actions, saving and
 * OS launching. The selection setters raise change notifications only on a real change. On such a
 * change they also trigger follow-up work: a full property refresh and possible map fit for the
 * workflow index, and role, setup text and command refreshes for the station.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using Alignment;
using BaselineProcessing;
using Core;
using GalriNor.App.Models.Gnss;
using GalriNor.App.Services.Gnss;

namespace GalriNor.App.ViewModels;

/// <summary>
/// GNSS ネットワーク解析タブ用の ViewModel。
/// </summary>
public sealed partial class GnssNetworkViewModel : ViewModelBase
{
    /// <summary>
    /// The getter returns the field directly and raises no notification itself, so a binding sees a
    /// replaced project only if a change notification for Project is raised.
    /// </summary>
    public GnssProject Project => project;

    /// <summary>
    /// Binding to these ObservableCollection properties relies on the collection's own change
    /// events, so code that edits the field's items updates the view without any notification here.
    /// </summary>
    public ObservableCollection<GnssImportFile> ImportFiles => importFiles;

    public ObservableCollection<GnssDownloadedFile> DownloadedFiles => downloadedFiles;

    public ObservableCollection<GnssStation> Stations => stations;

    public ObservableCollection<GnssBaseline> Baselines => baselines;

    public ObservableCollection<GnssProcessingProfile> ProcessingProfiles => processingProfiles;

    public ObservableCollection<GnssWorkspaceStepViewModel> WorkspaceSteps => workspaceSteps;

    public ObservableCollection<GnssDownloadSourceViewModel> DownloadSources => downloadSources;

    public ObservableCollection<GnssPlotPanelViewModel> QcPlotPanels => plotPanels;

    public ObservableCollection<GnssVisualPrototypeScenario> SampleScenarios => sampleScenarios;

    public ObservableCollection<GnssWorkflowOption> WorkflowOptions => workflowOptions;

    public ObservableCollection<GnssMapProviderOption> MapProviderOptions => mapProviderOptions;

    public ObservableCollection<GnssMapScaleOption> MapScaleOptions => mapScaleOptions;

    public ObservableCollection<GnssViewModeOption> MapViewModeOptions => mapViewModeOptions;

    public ObservableCollection<GnssViewModeOption> NetworkViewModeOptions => networkViewModeOptions;

    public ObservableCollection<GnssCrsOption> ProjectCrsOptions => crsOptions;

    public ObservableCollection<GnssDashboardCard> DashboardCards => dashboardCards;

    /// <summary>
    /// Typed as IReadOnlyList, so binding code gets a read-only view of the role options rather
    /// than a collection it can add to.
    /// </summary>
    public IReadOnlyList<GnssStationRole> StationRoleOptions => stationRoles;

    public IReadOnlyList<GnssControlType> StationControlTypeOptions => controlTypes;

    public IReadOnlyList<GnssCoordinateSource> StationCoordinateSourceOptions => coordinateSources;

    public IReadOnlyList<GnssAdjustmentMode> AdjustmentModeOptions => adjustmentModes;

    /// <summary>
    /// Adding or removing a RequestClose handler actually adds it to or removes it from
    /// requestClose. Any invocation of requestClose reaches every RequestClose subscriber.
    /// </summary>
    public event Action? RequestClose
    {
        // Subscribing combines the handler into the requestClose field, so earlier subscribers
        // stay attached.
        add => requestClose += value;
        // Removing a handler that was never added leaves requestClose unchanged, and removing the
        // last one sets it to null, so any invocation must check for null.
        remove => requestClose -= value;
    }

    /// <summary>Returns multiple RINEX file paths. Returns null if the user cancels.</summary>
    public Func<Task<IReadOnlyList<string>?>>? PickRinexFilesAsync
    {
        // Both accessors pass straight through to the field, so assigning null removes the host
        // callback.
        get => pickRinexFilesAsync;
        set => pickRinexFilesAsync = value;
    }

    public Func<Task<IReadOnlyList<string>?>>? PickImportFilesAsync
    {
        get => pickImportFilesAsync;
        set => pickImportFilesAsync = value;
    }

    public Func<Task<string?>>? PickStationCsvFileAsync
    {
        get => pickStationCsvFileAsync;
        set => pickStationCsvFileAsync = value;
    }

    public Func<Task<string?>>? PickBaselineCsvFileAsync
    {
        get => pickBaselineCsvFileAsync;
        set => pickBaselineCsvFileAsync = value;
    }

    public Func<Task<string?>>? PickGnssProjectFolderAsync
    {
        get => pickGnssProjectFolderAsync;
        set => pickGnssProjectFolderAsync = value;
    }

    public Func<GnssStationCsvFormat, Task<string?>>? PickStationCsvSavePathAsync
    {
        get => pickStationCsvSavePathAsync;
        set => pickStationCsvSavePathAsync = value;
    }

    public Func<GnssStation, Task<bool>>? RequestEditStationAsync
    {
        get => requestEditStationAsync;
        set => requestEditStationAsync = value;
    }

    /// <summary>Returns the output folder path. Returns null if the user cancels.</summary>
    public Func<Task<string?>>? PickOutputFolderAsync
    {
        get => pickOutputFolderAsync;
        set => pickOutputFolderAsync = value;
    }

    public Func<GnssProject, Task<int>>? RequestInsertToCadAsync
    {
        get => requestInsertToCadAsync;
        set => requestInsertToCadAsync = value;
    }

    /// <summary>
    /// The backing field here is runCadWorkspaceAction, not a field named after the property; the
    /// same naming gap applies to the custom CRS and confirmation callbacks below.
    /// </summary>
    public Func<GnssProject, ControlActionPair, Task<GnssCadWorkspaceActionResult>>? RequestCadActionAsync
    {
        get => runCadWorkspaceAction;
        set => runCadWorkspaceAction = value;
    }

    public Func<GnssProject, Task>? RequestSaveProjectAsync
    {
        get => requestSaveProjectAsync;
        set => requestSaveProjectAsync = value;
    }

    public Func<CustomCoordinateSystemDefinition, Task<CustomCoordinateSystemDefinition?>>? RequestEditCustomCrsAsync
    {
        // Backed by editCoordinateSystem; it returns a definition, or null.
        get => editCoordinateSystem;
        set => editCoordinateSystem = value;
    }

    public Func<Task<string?>>? PickCustomCrsImportPathAsync
    {
        // Backed by pickCoordinateSystemFile.
        get => pickCoordinateSystemFile;
        set => pickCoordinateSystemFile = value;
    }

    public Func<CustomCoordinateSystemDefinition, Task<string?>>? PickCustomCrsExportPathAsync
    {
        // Backed by exportCoordinateSystem; the definition to export is passed in and a path, or
        // null, comes back.
        get => exportCoordinateSystem;
        set => exportCoordinateSystem = value;
    }

    public Func<Task<bool>>? RequestConfirmSaveProjectAsync
    {
        // Backed by confirmSaveProjectFunc.
        get => confirmSaveProjectFunc;
        set => confirmSaveProjectFunc = value;
    }

    public Func<Task<bool>>? RequestConfirmClearGnssProjectAsync
    {
        // Backed by confirmDiscardFunc.
        get => confirmDiscardFunc;
        set => confirmDiscardFunc = value;
    }

    public Func<GnssProject, Task<bool>>? RequestSaveProjectFileAsync
    {
        get => requestSaveProjectFileAsync;
        set => requestSaveProjectFileAsync = value;
    }

    public Func<string, string, Task>? ShowMessageAsync
    {
        get => showMessageAsync;
        set => showMessageAsync = value;
    }

    /// <summary>Opens a folder path in the OS. Returns null if opening fails.</summary>
    public Func<string, Task<GnssPathOpenResult?>>? LaunchFolderPathAsync
    {
        get => launchFolderPathAsync;
        set => launchFolderPathAsync = value;
    }

    /// <summary>Opens a file path in the OS using its associated application.</summary>
    public Func<string, Task<GnssPathOpenResult?>>? LaunchFilePathAsync
    {
        get => launchFilePathAsync;
        set => launchFilePathAsync = value;
    }

    public Func<GnssValidationResult, Task<GnssStationSetupDecision>>? RequestStationSetupReviewAsync
    {
        get => requestStationSetupReviewAsync;
        set => requestStationSetupReviewAsync = value;
    }

    /// <summary>Shows the export completion dialog.</summary>
    public Func<ExportCompletionOptions, Task>? ShowExportCompletionDialogAsync
    {
        // Backed by showExportCompletionDialogFunc, and takes an ExportCompletionOptions value.
        get => showExportCompletionDialogFunc;
        set => showExportCompletionDialogFunc = value;
    }

    /// <summary>
    /// Each command property returns the instance held in its field, so the view binds to that same
    /// object.
    /// </summary>
    public ICommand AddStationCommand => addStationCommand;

    public ICommand EditStationCommand => editStationCommand;

    public ICommand UpdateStationSetupCommand => updateStationSetupCommand;

    public ICommand RemoveStationCommand => removeStationCommand;

    public ICommand ImportStationsCsvCommand => importStationsCsvCommand;

    public ICommand ImportGnssProjectFolderCommand => importGnssProjectFolderCommand;

    public ICommand ImportBaselinesCsvCommand => importBaselinesCsvCommand;

    public ICommand ImportNavigationFileCommand => importNavigationFileCommand;

    public ICommand ExportStationsCsvCommand => exportStationsCsvCommand;

    public ICommand ExportStationsGeographicCsvCommand => exportStationsGeographicCsvCommand;

    public ICommand PromoteStationToKnownCommand => promoteStationToKnownCommand;

    public ICommand ZoomToStationCommand => zoomToStationCommand;

    public ICommand AddImportFilesCommand => addImportFilesCommand;

    public ICommand ConvertImportFilesCommand => convertImportFilesCommand;

    public ICommand DownloadCorsDataCommand => downloadCorsDataCommand;

    public ICommand ImportRinexCommand => importRinexCommand;

    public ICommand ClearGnssProjectCommand => clearGnssProjectCommand;

    public ICommand AutoBuildBaselinesCommand => autoBuildBaselinesCommand;

    public ICommand ProcessStaticBaselineCommand => processStaticBaselineCommand;

    public ICommand ProcessBaselinesCommand => processBaselinesCommand;

    public ICommand AdjustNetworkCommand => adjustNetworkCommand;

    public ICommand InsertPointsToCadCommand => insertPointsToCadCommand;

    public ICommand CreateControlBlocksCommand => createControlBlocksCommand;

    public ICommand CreateCoordinateTableCommand => createCoordinateTableCommand;

    public ICommand CreateControlDiagramCommand => createControlDiagramCommand;

    public ICommand ExportGnssToPointsCommand => exportGnssToPointsCommand;

    public ICommand CreateTinFromGnssControlsCommand => createTinFromGnssControlsCommand;

    public ICommand CreateTraverseFromGnssControlsCommand => createTraverseFromGnssControlsCommand;

    public ICommand ExportGnssControlsToStakeoutCommand => exportGnssControlsToStakeoutCommand;

    public ICommand ExportControlFilesCommand => exportControlFilesCommand;

    public ICommand ExportGnssControlsCommand => exportGnssControlsCommand;

    public ICommand ExportReportCommand => exportReportCommand;

    public ICommand RunRuntimeCheckCommand => runRuntimeCheckCommand;

    public ICommand CheckRealtimeCapabilityCommand => checkRealtimeCapabilityCommand;

    public ICommand PreviewProcessingCommand => previewProcessingCommand;

    public ICommand NewCustomCrsCommand => newCustomCrsCommand;

    public ICommand EditCustomCrsCommand => editCustomCrsCommand;

    public ICommand SaveAsCustomCrsCommand => saveAsCustomCrsCommand;

    public ICommand DeleteCustomCrsCommand => deleteCustomCrsCommand;

    public ICommand ImportCustomCrsCommand => importCustomCrsCommand;

    public ICommand ExportCustomCrsCommand => exportCustomCrsCommand;

    public ICommand NavigateWorkflowCommand => navigateWorkflowCommand;

    public ICommand LoadSampleProjectCommand => loadSampleProjectCommand;

    public ICommand LoadRtklibSampleWorkflowCommand => loadRtklibSampleWorkflowCommand;

    public ICommand LoadMultiSessionSampleWorkflowCommand => loadMultiSessionSampleWorkflowCommand;

    public ICommand LoadSingleBaseSampleWorkflowCommand => loadSingleBaseSampleWorkflowCommand;

    public ICommand LoadTwoKnownControlsSampleWorkflowCommand => loadTwoKnownControlsSampleWorkflowCommand;

    public ICommand LoadLeapfrogSampleWorkflowCommand => loadLeapfrogSampleWorkflowCommand;

    public ICommand LoadMixedControlNetworkSampleWorkflowCommand => loadMixedControlNetworkSampleWorkflowCommand;

    public ICommand LoadNetworkAdjustmentValidationDatasetCommand => loadNetworkAdjustmentValidationDatasetCommand;

    public ICommand ExportDemoAssetsCommand => exportDemoAssetsCommand;

    public ICommand FitMapToProjectCommand => fitMapToProjectCommand;

    public ICommand ZoomMapToSelectedCommand => zoomMapToSelectedCommand;

    public ICommand ZoomMapInCommand => zoomMapInCommand;

    public ICommand ZoomMapOutCommand => zoomMapOutCommand;

    public ICommand SaveProjectCommand => saveProjectCommand;

    public ICommand ClearLogCommand => clearLogCommand;

    public ICommand OpenOutputFolderCommand => openOutputFolderCommand;

    public ICommand OpenRtklibOutputCommand => openRtklibOutputCommand;

    public ICommand OpenGeneratedConfigCommand => openGeneratedConfigCommand;

    public ICommand BrowseOutputFolderCommand => browseOutputFolderCommand;

    public ICommand CancelProcessingCommand => cancelProcessingCommand;

    public ICommand CloseCommand => closeCommand;

    public int SelectedWorkflowIndex
    {
        // The workflow index is stored in activeStepIndex; the getter returns it without clamping,
        // while the setter clamps before storing.
        get => activeStepIndex;
        set
        {
            // XAML または TabStrip から渡された値を GnssWorkspaceTabs.ClampTabIndex でガード
            var clamped = GalriNor.App.Models.Gnss.GnssWorkspaceTabs.ClampTabIndex(value);
            // SetProperty compares the clamped value with activeStepIndex and returns false when
            // they match. Setting the same tab twice therefore skips the refresh and the map fit
            // on the second call. Two raw values that clamp to the same index also count as no
            // change.
            if (SetProperty(ref activeStepIndex, clamped))
            {
                // NotifyAllProperties is called before the map fit, so other bound properties are
                // refreshed for the new step first.
                NotifyAllProperties();
                // The check uses the stored, clamped index, so a map fit is requested only when
                // that index equals 6, passing false to RequestMapFit.
                if (activeStepIndex == 6)
                {
                    RequestMapFit(false);
                }
            }
        }
    }

    public GnssImportFile? SelectedImportFile
    {
        get => selectedImportFile;
        // Only raises a change notification, with no further refresh, unlike SelectedStation
        // below.
        set => SetProperty(ref selectedImportFile, value);
    }

    public GnssDownloadedFile? SelectedDownloadedFile
    {
        get => selectedDownloadedFile;
        set => SetProperty(ref selectedDownloadedFile, value);
    }

    public GnssStation? SelectedStation
    {
        get => selectedStation;
        set
        {
            // The follow-up calls run only when the selected station reference actually changes.
            // They run in this order: role notification, setup text update, then command
            // can-execute refresh.
            if (SetProperty(ref selectedStation, value))
            {
                // SelectedStationRole reads SelectedStation in its getter, so it must be
                // re-announced whenever the selection changes.
                OnPropertyChanged(nameof(SelectedStationRole));
                UpdateStationSetupText();
                NotifyCommandsCanExecuteChanged();
            }
        }
    }

    public GnssStationRole SelectedStationRole
    {
        // With no selection, UnknownControl is still passed through ResolveEffectiveRole rather
        // than returned as is, so the getter always yields an effective role.
        get => ResolveEffectiveRole(SelectedStation?.Role ?? GnssStationRole.UnknownControl);
        set
        {
            var station = SelectedStation;
            // The comparison uses the effective role, not the raw Role. A station whose stored
            // role differs from the value but resolves to it is left untouched. A null selection
            // is ignored in the same way.
            if (station is null || ResolveEffectiveRole(station.Role) == value)
            {
                return;
            }

            // This setter raises no property notification itself and hands the station and the
            // requested role to ChangeStationRole.
            ChangeStationRole(station, value);
        }
    }
}
