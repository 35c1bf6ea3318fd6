/*
 * Binds the main window view model to the active CAD document and reacts to that document's
 * events. AttachDocument moves every event subscription from the previous document's engine,
 * command line and input controller to the new document's, so handlers only respond to the
 * document being shown. OnDocumentSwitched calls AttachDocument and then refreshes history, view
 * state and tabs. Most handlers follow one pattern: adjust status or hover state, call
 * RefreshViewState, then invoke redrawRequested and often commandCompleted. BuildCommandContext
 * gathers view-model methods and lambdas into an AppCommandContext; some of its values are fixed
 * when it is built, and others read documentService.ActiveDocument each time they are called.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase {
    /// <summary>
    /// Swaps the view model's per-document services in three phases: unsubscribe from the current
    /// objects, replace the fields, then subscribe to the new objects. The first phase runs against
    /// the fields' current values, so Engine, CommandLineService and cadInputController must
    /// already hold objects before the first call. Removing a handler that was never added does
    /// nothing.
    /// </summary>
    private void AttachDocument(CadOpenDocument document) {
        // Handlers must be removed before the fields are reassigned. If the order were reversed,
        // the old document's objects would keep calling into this view model and would stay
        // referenced by it.
        CommandLineService.HistoryChanged -= RefreshCommandHistory;
        cadInputController.StateChanged -= OnCommandStateChanged;
        cadInputController.ViewCommandRequested -= ExecuteCommand;
        cadInputController.AppCommandRequested -= ExecuteAppCommandAsync;
        cadInputController.ZoomWindowRequested -= OnZoomWindowRequested;
        cadInputController.TextEditRequested -= OnTextEditRequested;
        cadInputController.MTextEditRequested -= OnMTextEditRequested;
        Engine.Selection.SelectionChanged -= OnSelectionChanged;
        Engine.Sketchpad.Changed -= OnSketchpadChanged;
        Engine.DraftingPropertiesChanged -= OnDraftingPropertiesChanged;

        // From here on, every handler in this file reads these fields, so they reflect the newly
        // active document.
        Engine = document.Engine;
        CommandLineService = document.CommandLine;
        cadInputController = document.CommandManager;
        gripService = document.GripService;
        // Prefers FilePath and uses BridgeSourceFilePath only when FilePath is null. An empty
        // FilePath is passed through as it is, unlike GetFullDocumentPathOrDisplayName, which also skips blank
        // paths.
        cadInputController.SetClipboardText(
            document.DrawingName,
            document.FilePath ?? document.BridgeSourceFilePath);
        // Runs after the fields are reassigned, so it configures the new document's engine and not
        // the previous one.
        ConfigureEntityDisplay(Engine);

        // Each += in this block pairs with a -= above. A handler added here without a matching
        // removal would be attached again on every switch and would run once per past attach.
        CommandLineService.HistoryChanged += RefreshCommandHistory;
        cadInputController.StateChanged += OnCommandStateChanged;
        cadInputController.ViewCommandRequested += ExecuteCommand;
        cadInputController.AppCommandRequested += ExecuteAppCommandAsync;
        cadInputController.ZoomWindowRequested += OnZoomWindowRequested;
        cadInputController.TextEditRequested += OnTextEditRequested;
        cadInputController.MTextEditRequested += OnMTextEditRequested;
        Engine.Selection.SelectionChanged += OnSelectionChanged;
        Engine.Sketchpad.Changed += OnSketchpadChanged;
        Engine.DraftingPropertiesChanged += OnDraftingPropertiesChanged;

        // Brings the tool selection in line with the new engine's sketchpad. OnSketchpadChanged
        // keeps it in step after this.
        SelectedSketchTool = Engine.Sketchpad.ActiveTool;

        ApplyProjectionSettings();
        LocationOverlay.RefreshLocationOverlay();
        RefreshLocationState();

        // The property name raised is whatever each StringTable call returns, so those names must
        // match the bound properties for the display to update.
        OnPropertyChanged(StringTable.GetCadGridUnitDisplay());
        OnPropertyChanged(StringTable.GetCadGridSizeDisplay());
        OnPropertyChanged(StringTable.GetDrawingBoundsDisplay());
    }

    /// <summary>
    /// Adapts AppCommandRequested's single string argument to SwitchProfileAsync, always passing
    /// true as the second argument.
    /// </summary>
    private Task ExecuteAppCommandAsync(string input) {
        return SwitchProfileAsync(input, true);
    }

    /// <summary>
    /// Clears the hover entity, then reads IsRotatingText once into a local. The status text and
    /// the last two history entries therefore use the same branch. Three entries are recorded, and
    /// the first is the same in both cases. It finishes like the other handlers, with a refresh, a
    /// redraw request and commandCompleted.
    /// </summary>
    public void OnTextRotationStateChanged() {
        HoverEntity = null;

        var isRotating = gripService.IsRotatingText;
        StatusText = isRotating ? StringTable.CtrlZPolylineRotateCancelled() : StringTable.CtrlZPolylineRotateToolCancelled();
        CommandLineService.Record(StringTable.CmdRotateTextCancel());
        CommandLineService.Record(isRotating ? StringTable.MsgRotateTextCancel() : StringTable.MsgRotateTool());
        CommandLineService.Record(isRotating ? StringTable.MsgCancelledTextRotation() : StringTable.MsgCancelledToolText());

        RefreshViewState();
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
    }

    /// <summary>
    /// Like the other handlers, but it does not invoke commandCompleted, so it can refresh the view
    /// without signalling the end of a command.
    /// </summary>
    public void ClearHoverAndRefresh() {
        HoverEntity = null;
        RefreshViewState();
        redrawRequested?.Invoke();
    }

    /// <summary>
    /// The status string is chosen by LastCompletedEditWasTextRotation and then recorded as it is.
    /// The status bar and the command history therefore show the same text.
    /// </summary>
    public void OnGripEditCompleted() {
        StatusText = gripService.LastCompletedEditWasTextRotation
            ? StringTable.CtrlZPolylineRotateCompleted()
            : StringTable.CtrlZPolylineRotateToolCompleted();
        CommandLineService.Record(StatusText);

        RefreshViewState();
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
    }

    /// <summary>
    /// Same shape as OnGripEditCompleted, but the message is chosen by IsRotatingText, the current
    /// grip mode, rather than by the last completed edit.
    /// </summary>
    public void OnGripModeChanged() {
        StatusText = gripService.IsRotatingText
            ? StringTable.CtrlZPolylineRotateStarted()
            : StringTable.CtrlZPolylineRotateToolStarted();
        CommandLineService.Record(StatusText);
        RefreshViewState();
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
    }

    /// <summary>
    /// AttachDocument comes first so that every later refresh reads the new document's services.
    /// Hover is cleared because it refers to an entity of the previous engine. History is refreshed
    /// explicitly because HistoryChanged only fires on later changes, not on attach.
    /// </summary>
    private void OnDocumentSwitched() {
        AttachDocument(documentService.ActiveDocument);
        HoverEntity = null;
        RefreshCommandHistory();
        RefreshViewState();
        SyncDocumentTabs();
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
    }

    /// <summary>
    /// Only refreshes view state. Unlike the selection and sketchpad handlers, it requests no
    /// redraw.
    /// </summary>
    private void OnDraftingPropertiesChanged() {
        RefreshViewState();
    }

    /// <summary>
    /// Re-reads the active tool because the change event carries no arguments.
    /// </summary>
    private void OnSketchpadChanged() {
        SelectedSketchTool = Engine.Sketchpad.ActiveTool;
        RefreshViewState();
        redrawRequested?.Invoke();
    }

    /// <summary>
    /// Chooses FilePath unless it is null, empty or whitespace, then falls back to
    /// BridgeSourceFilePath. For example, a FilePath of "  " and a BridgeSourceFilePath of "a.dxf"
    /// returns Path.GetFullPath("a.dxf"), which resolves against the process's current directory.
    /// If both paths are blank, DisplayName is returned unchanged, so callers may receive a name
    /// rather than a path.
    /// </summary>
    private static string GetFullDocumentPathOrDisplayName(CadOpenDocument document) {
        var sourcePath = !string.IsNullOrWhiteSpace(document.FilePath)
            ? document.FilePath
            : document.BridgeSourceFilePath;
        return !string.IsNullOrWhiteSpace(sourcePath)
            ? Path.GetFullPath(sourcePath)
            : document.DisplayName;
    }

    /// <summary>
    /// Hover is cleared only when the controller reports idle select mode. In every other state the
    /// hover entity and the grip hover are left as they are. Refresh, redraw and commandCompleted
    /// run in every case.
    /// </summary>
    private void OnCommandStateChanged() {
        if (cadInputController.IsIdleSelectMode) {
            HoverEntity = null;
            gripService.ClearHover();
        }
        RefreshViewState();
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
    }

    /// <summary>
    /// Refreshes the view and requests a redraw, but does not signal command completion.
    /// </summary>
    private void OnSelectionChanged() {
        RefreshViewState();
        redrawRequested?.Invoke();
    }

    /// <summary>
    /// Adapts the controller's two-point event to ZoomWindow.
    /// </summary>
    private void OnZoomWindowRequested(ScPoint first, ScPoint second) {
        ZoomWindow(first, second);
    }

    /// <summary>
    /// Scans the selection in enumeration order and takes the first block reference that has
    /// attributes. Other entity types and blocks without attributes are skipped. If none is found,
    /// a message is recorded, commandCompleted is invoked and a completed task is returned. When a
    /// block is found, this method invokes no commandCompleted itself and returns the task from
    /// EditBlockAttributesCoreAsync.
    /// </summary>
    public Task EditSelectedBlockAttributesAsync() {
        var selected = Engine.Selection.SelectedEntities
            .OfType<ScBlockReference>()
            .FirstOrDefault(static blockRef => blockRef.HasAttributes());

        if (selected == null) {
            CommandLineService.Record(StringTable.NoBlockReferenceSelected());
            commandCompleted?.Invoke();
            return Task.CompletedTask;
        }

        return EditBlockAttributesCoreAsync(selected);
    }

    private void RefreshAfterEdit() {
        RefreshViewState();
    }

    /// <summary>
    /// Each call builds a new context. Engine, CadCommandManager, CommandLine and ActiveNodData are
    /// copied from the current fields and active document at build time. GetActiveDocumentPath,
    /// GetActiveDrawingName, GetDefaultProjectDirectory and ShowPlotDialogAsync read
    /// documentService.ActiveDocument when invoked. A context kept across a document switch
    /// therefore pairs the old engine with the new document's path and name.
    /// </summary>
    private GalriNor.App.Services.Commands.AppCommandContext BuildCommandContext(bool isUiCommandInvocation = false)
    {
        // Converts the three dialog methods to delegates once. The lambdas near the end of the
        // initializer capture these locals and create a fresh dialog view model on every
        // invocation.
        var insertRemoveCornerDialog = ShowInsertRemoveCornerActionDialogAsync;
        var modifyBoundaryVertexDialog = ShowModifyBoundaryVertexModeDialogAsync;
        var blockSelectionDialog = ShowBlockSelectionModeDialogAsync;
        // In this initializer, ImportDrawingAsync opens a document only when the picked path is
        // non-null and non-empty, because the Length pattern fails on null. ShowPlotDialogAsync
        // returns a completed task when its source delegate is null. InvalidateCanvas reads
        // redrawRequested at call time, so later subscribers are still reached.
        // ShowPreferencesAsync and ShowPreferencesPageAsync are wrapped in lambdas so that one
        // calls with no argument and the other passes a page.
        return new GalriNor.App.Services.Commands.AppCommandContext {
            IsUiCommandInvocation = isUiCommandInvocation,
            Engine = Engine,
            CadCommandManager = cadInputController,
            ActiveNodData = documentService.ActiveDocument.NodSidecarData,
            CommandLine = CommandLineService,
            GetActiveDocumentPath = () => GetFullDocumentPathOrDisplayName(documentService.ActiveDocument),
            GetActiveDrawingName = () => documentService.ActiveDocument.DrawingName,
            GetDefaultProjectDirectory = () => ResolveProjectFilePath(documentService.ActiveDocument),
            PickDxfFileAsync = PickDxfFileAsync,
            OpenDxfAsync = TryOpenChooserSelectionAsync,
            NewDrawingAsync = CreateDocumentAsync,
            SaveDrawingAsync = SaveDocumentAsync,
            SaveDrawingAsAsync = SaveDocumentAsAsync,
            ShowSavePartialAsync = SavePartialSelectionAsync,
            CloseDrawingAsync = CloseActiveDocumentAsync,
            ImportDrawingAsync = async () => { if (await PickImportDxfFileAsync!() is { Length: > 0 } path) await OpenDocumentAsync(path, null, default); },
            ExportDrawingAsync = ExportDxfAsync,
            ShowImportDwgDxfAsync = ImportDwgDxfModelSpaceAsync,
            ExportDwgDxfAsync = ExportDwgDxfBridgeAsync,
            TestCadPreviewAsync = ExecuteCadDwgDxfPreviewCommandAsync,
            TestImportDwgDxfAsync = ExecuteCadImportCommandAsync,
            TestExportDwgDxfAsync = ExecuteCadExportCommandAsync,
            ShowPlotDialogAsync = () => ShowPlotDialogAsync?.Invoke(Engine, documentService.ActiveDocument.DrawingName) ?? Task.CompletedTask,
            ShowMessageAsync = ShowMessageAsync,
            ShowCloudSyncCenterAsync = ShowCloudSyncAsync,
            ShowCloudLoginAsync = CheckCloudStatusAsync,
            ShowCloudLogoutAsync = RunConfirmedCloudActionAsync,
            ShowCloudProjectsAsync = OpenCloudProjectAsync,
            PushCurrentProjectToCloudAsync = SyncActiveDocumentToCloudAsync,
            PullLatestCloudProjectAsync = SyncCloudAsync,
            ShowCloudSyncStatusAsync = CheckCloudStatusAsync,
            ShowPlotStyleManagerAsync = ManagePlotStylesAsync,
            ShowCurrentPlotStyleEditorAsync = EditPlotStyleAsync,
            ExitApplicationAsync = ConfirmExitAndCloseAsync,
            ShowAppSettingsAsync = OpenSettingsAsync,
            ShowLayerPropertiesAsync = ShowLayerPropertiesAsync,
            ShowConvertLayerAsync = CreateConvertLayerAsync,
            ShowLayerThawAsync = ThawLayerAsync,
            ShowCurrentLayerAsync = SelectCurrentLayerAsync,
            ShowColorSelectorAsync = PickCadColorOptionAsync,
            ShowLineTypeSelectorAsync = SelectLineTypeAsync,
            ShowLineWeightSelectorAsync = SelectLineWeightAsync,
            ShowLineWeightSettingsAsync = SetDisplayLineWeightAsync,
            ShowObjectSnapSettingsAsync = ShowOsnapSettingsAsync,
            ShowDrawingUnitsAsync = EditDrawingUnitsAsync,
            ShowXDataListAsync = ExecuteXDataListCommandAsync,
            ShowCenterParcelLabelAsync = RunAnnotationOperationAsync,
            ShowLabelParcelNoAsync = StartLabelParcelNoAsync,
            ShowLabelCornerNosAsync = LabelCornerNosAsync,
            ShowUpdateCornerNoLabelsAsync = RunUpdateCornerNoLabelsAsync,
            ShowUpdateTextHeightAsync = UpdateTextHeights,
            ShowChangeTextWidthFactorAsync = ChangeTextWidthFactorAsync,
            ShowCreatePointsAsync = CreatePointsAsync,
            ShowCreateSurveyPointAsync = CreateSurveyPointAsync,
            ShowImportFieldDataAsync = ImportFieldDataAsync,
            ShowTextToPointsAsync = TextToPointsAsync,
            ShowPolylineByDirectionAsync = PolylineByDirectionAsync,
            ShowLabelAreaAsync = LabelAreaAsync,
            ShowCalloutLabelAsync = StartCalloutLabelAsync,
            ShowAddSpacesToTextAsync = ExecuteAddSpacesToTextWorkflowAsync,
            ShowFindTextAsync = FindTextAsync,
            ShowLabelDistanceOnlyAsync = LabelDistanceOnlyAsync,
            ShowNormalizeSpacedTextAsync = RunTextTransform,
            ShowToggleTextCaseAsync = RunTextReplaceTransform,
            StartAlignTextToSegmentAsync = RunAlignTextToSegment,
            ShowSegmentLabelerAsync = StartTemporarySegmentLabelerAsync,
            ShowGeographicCalculatorAsync = ShowGeographicCalculatorAsync,
            ShowGeoLabelAsync = ShowGeoLabelAsync,
            ShowClaimantLabelAsync = StartClaimantLabelsAsync,
            ShowTableClaimantAsync = RunTableClaimantAsync,
            ShowLabelBlockParcelAsync = LabelParcelBlockAsync,
            ShowLabelPointCoordinatesAsync = LabelPointCoordinatesAsync,
            ShowArcToSegmentsAsync = ConvertArcToSegmentsAsync,
            ShowCornerTreatmentAsync = CreateCornerTreatmentAsync,
            ShowPartitionAsync = StartPartitionAsync,
            ShowLotInfoAsync = StartLotInfoAsync,
            ShowEditLotInfoAsync = EditLotInfoAsync,
            ShowPlanCertificationAsync = PlanCertificationAsync,
            ShowTransmittalAsync = RunTransmittalAsync,
            ShowSurveyReturnsAsync = StartSurveyReturnsAsync,
            ShowOneProcessWorkflowAsync = ShowOneProcessWorkflowAsync,
            ShowSubdivisionComplianceAsync = RunSubdivisionComplianceAsync,
            ShowAuditReportDrawingAsync = ShowAuditReportAsync,
            ShowMultiSketchPlanAsync = OpenSketchPlanCreationDialogAsync,
            ShowNarrativeTechnicalDescriptionAsync = RunNarrativeTechnicalDescriptionAsync,
            ShowBdryEncoderAsync = StartBoundaryEncoderAsync,
            ShowSideshotEncoderAsync = RunSideshotEncoderAsync,
            ShowTechDescBoundaryAsync = StartBoundaryTdAsync,
            ShowTitleTechDescAsync = RunTitleTechDescAsync,
            ShowLotDescriptionAsync = GenerateLotDescriptionAsync,
            ShowReportLdcAsync = ExportLdcReportAsync,
            ShowLotReportComplexResultantAsync = GenerateLotReportResultantAsync,
            ShowLotReportComplexAsync = GenerateLotReportAsync,
            ShowCreateTdTableComplexAsync = CreateTdTableComplexAsync,
            ShowTabularTdAsync = () => ExportTabularTechDescAsync(StringTable.TabularTdName(), StringTable.TabularTdName()),
            ShowTabularTdComplexConfAsync = () => ExportTabularTechDescAsync(StringTable.TabularTdComplexConfName(), StringTable.TabularTdComplexConfName(), true),
            ShowNarrativeTdComplexConfAsync = RunNarrativeTdComplexConformanceAsync,
            ShowGenerateEtdAsync = GenerateEtdAsync,
            CheckReportConsistencyAsync = RunDocumentCheckAsync,
            ShowSurveyInfoAsync = EditSurveyInfoAsync,
            ShowPreferencesAsync = () => ShowPreferencesAsync(),
            ShowPreferencesPageAsync = page => ShowPreferencesAsync(page),
            ShowUserDefinedPlotScaleAsync = RunUserDefinedPlotScaleAsync,
            ShowSimpleSketchAsync = AdvanceCombinedOneProcessWorkflowAsync,
            ShowCreateSectionSquareAsync = CreateSectionSquareAsync,
            ShowCreateCornerMonAsync = CreateCornerMonumentsAsync,
            ShowComplexCornerMonAsync = ComputeComplexCorners,
            ShowGeodeticEngineerInfoAsync = ShowGeodeticEngineerInfoAsync,
            ShowApprovingSignatoryAsync = ShowApprovingSignatoryAsync,
            ShowTiePointDatabaseAsync = OpenTiePointDatabaseAsync,
            ShowMoreSettingsAsync = OpenMoreSettingsLauncherDialogAsync,
            ShowMoreSettingsOptionAsync = RunMoreSettingsOptionAsync,
            ShowCustomAttributesAsync = EditCustomAttributesAsync,
            ShowEditBlockAttributesAsync = EditSelectedBlockAttributesAsync,
            ImportNodJsonAsync = LoadNodJsonAsync,
            ShowConvertLdxAsync = MigrateExistingDrawingAsync,
            ShowConvertTraverseAsync = ConvertOldDataTraverseAsync,
            ShowTraverseEditorAsync = StartDefaultWorkflowAsync,
            ShowExportTraverseReportAsync = ExportTraverseReportAsync,
            ShowExportDlsdXmlAsync = exportSelectedCadEntitiesToDlsdXmlDialogAsync,
            ShowExportSettingOutReportAsync = GenerateSettingOutReportAsync,
            ShowReportCompletionDialogAsync = ShowReportCompletionDialogAsync,
            ShowGenerateSettingPointsAsync = GenerateSettingPointsAsync,
            ShowCreateSetoutPointsAsync = CreateSetoutPointsAsync,
            ShowExportSetoutPointsAsync = exportSelectedCadEntitiesToSetoutPointsDlsdXmlDialogAsync,
            PickExportPolyJsonFileAsync = PickExportPolyJsonFileAsync,
            ShowImportStakePointsAsync = ImportStakePointsAsync,
            ShowExportSelectedToDxfAsync = exportSelectedCadEntitiesToDxfDialogAsync,
            ShowConformanceReportAsync = CreateConformanceReportAsync,
            ShowConformityAsync = CreateConformityNamesAsync,
            ShowImportFileAsync = ImportFileAsync,
            ShowGenerateTinSurfaceAsync = GenerateTinSurfaceAsync,
            ShowCreateBreakLineAsync = CreateBreakLineAsync,
            ShowSolarObservationAsync = RunSolarObservationAsync,
            ShowGridConvergenceAsync = ShowGridConvergenceAsync,
            ShowScaleBlocksAsync = ShowScaleBlocksAsync,
            ShowRescaleDiagramAsync = RescaleDiagramAsync,
            ShowMappingFileAsync = OpenMappingFileDialogAsync,
            ShowPasteSurfaceAsync = PasteSurfaceAsync,
            ShowScMultiBPolyAsync = RunScMultiBPolyAsync,
            ShowTrackElevationAsync = RunTrackElevationAsync,
            ShowAdjoiningParcelInfoAsync = ExecuteAdjoiningParcelInfoAsync,
            ShowLdcReconstructionAsync = StartLdcReconstructionAsync,
            ShowRiverWaterBodyAsync = DrawRiverWaterBodyAsync,
            ShowAdjoiningParcelLinesAsync = ExecuteAdjoiningParcelLinesAsync,
            ShowTinMeshEditorAsync = EditTinSurfaceAsync,
            ShowCreate3DPointGridAsync = Create3DPointGridAsync,
            ShowOrthophotoImportAsync = ImportOrthophotosAsync,
            ShowInsertRemoveCornerActionDialogAsync = () => insertRemoveCornerDialog(new InsertRemoveCornerActionDialogViewModel()),
            ShowModifyBoundaryVertexModeDialogAsync = () => modifyBoundaryVertexDialog(new ModifyBoundaryVertexModeDialogViewModel()),
            ShowBlockSelectionModeDialogAsync = () => blockSelectionDialog(new BlockSelectionModeDialogViewModel()),
            ShowMapDataDownloadAsync = OpenMapDataDownloadDialogAsync,
            ShowExportToKmlAsync = ExportToKmlAsync,
            ShowMakeContoursAsync = GenerateContoursAsync,
            ShowTinSectionAsync = RunTinSectionAsync,
            ShowVolumeManagerAsync = ExecuteVolumeManagerCommandAsync,
            ShowDaylightingAsync = DaylightingAsync,
            ShowParcelCsvAsync = ImportParcelCsvAsync,
            ShowParcelDatabaseAsync = RunParcelDatabaseAsync,
            ShowImportTopoPointsAsync = ImportTopoPointsAsync,
            ShowViewTin3dAsync = ExecuteViewTin3dCommandAsync,
            ShowRaindropAsync = RaindropAsync,
            ShowEditPointLabelsAsync = EditPointLabelsAsync,
            ShowPointListAsync = ShowPointListAsync,
            ShowCreate3DPolyAsync = CreateBuildingPadAsync,
            ShowAdjoiningParcelAsync = OpenAdjoiningParcelAsync,
            ShowAlignParcelToMonumentsAsync = StartAlignParcelToMonumentsAsync,
            ShowAdjustParcelAsync = StartAdjustParcelAsync,
            OpenDrawingDirectoryAsync = async () =>
            {
                // The browser starts at the project path resolved from the document that is active
                // when the command runs, not when the context was built.
                var browseResult = await ShowDrawingDirectoryBrowserAsync!(ResolveProjectFilePath(documentService.ActiveDocument));
                // A null browse result ends the command without calling
                // HandleDirectoryBrowseAsync.
                if (browseResult is not null)
                {
                    await HandleDirectoryBrowseAsync(browseResult);
                }
            },
            ShowTextStyleAsync = AssignTextStyleAsync,
            ShowCommandHistoryAsync = ShowCommandHistoryAsync,
            ShowLicenseDashboardAsync = OpenLicenseDashboardAsync,
            ShowStandaloneLicenseAsync = ShowStandaloneLicenseAsync,
            ShowStandaloneLicenseStatusAsync = ExportAsync,
            OpenLogFolderAsync = OpenLogFolderAsync,
            ShowCommandHelpAsync = ShowCommandHelpAsync,
            ShowGnssNetworkAsync = ShowGnssNetworkFirstTabAsync,
            ShowGnssWorkspaceAsync = ShowGnssNetworkAsync,
            ShowRinexConverterAsync = OpenRinexConverterAsync,
            InsertGnssControlPointsAsync = ReloadGnssWorkspaceAsync,
            ExecuteGnssCadActionAsync = ExecuteWorkspaceActionAsync,
            ExportGnssReportAsync = ExportGnssCoordinatesAsync,
            RunGnssDemoAsync = RunGnssDemoInternalAsync,
            RunGnssSelfTestAsync = RunLdcEnvironmentCheckAsync,
            ToggleOrthoMode = ToggleOrthoMode,
            TogglePolarTracking = TogglePolarTracking,
            ToggleSketchpadMode = ToggleSketchpad,
            ToggleLocationOverlayAsync = ExecuteLocationPanelCommandAsync,
            ConnectLocationOverlayAsync = ApplyLocationSettingsAsync,
            DisconnectLocationOverlayAsync = StopLocationOverlayOnExitAsync,
            CenterToLocation = ZoomToLocation,
            ShowLocationProjectionSettings = ShowLocationProjection,
            ShowObjectProperties = ShowObjectProperties,
            RequestViewCommand = ExecuteCommand,
            RecordCommandExecution = SendCommandLineInput,
            CheckCommandLicenseAsync = GetLicenseGate,
            ReportLicenseRequiredAsync = ShowLicenseBlockAsync,
            GetCanvasSize = GetCanvasSize,
            InvalidateCanvas = () => redrawRequested?.Invoke(),
            RefreshShell = RefreshViewState,
            CancelCurrentCommandFromEscAsync = CancelActiveCommand,
        };
    }
}
