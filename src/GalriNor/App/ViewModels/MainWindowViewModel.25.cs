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
    /// Rewires every per-document event to the given document. Handlers are removed from the
    /// current Engine, command line and dispatcher before those fields are replaced, so the old
    /// drawing stops raising into this view model. If the unsubscribe steps ran after the field
    /// swap, they would target the new objects and the old document would keep firing into the
    /// shell.
    /// </summary>
    private void AttachDocument(CadOpenDocument document) {
        // Unsubscribing a handler that was never added is a no-op for C# events. This makes the
        // first attach and repeated attaches behave the same.
        CommandLineService.HistoryChanged -= RefreshCommandHistory;
        commandDispatcher2.StateChanged -= OnCommandStateChanged;
        commandDispatcher2.ViewCommandRequested -= ExecuteCommand;
        commandDispatcher2.AppCommandRequested -= ExecuteAppCommandAsync;
        commandDispatcher2.ZoomWindowRequested -= OnZoomWindowRequested;
        commandDispatcher2.TextEditRequested -= OnTextEditRequested;
        commandDispatcher2.MTextEditRequested -= OnMTextEditRequested;
        Engine.Selection.SelectionChanged -= OnSelectionChanged;
        Engine.Sketchpad.Changed -= OnSketchpadChanged;
        Engine.DraftingPropertiesChanged -= OnDraftingPropertiesChanged;

        // From here on every field points at the new document's services. Nothing may subscribe
        // before this block finishes, or the handler would land on the outgoing document.
        Engine = document.Engine;
        CommandLineService = document.CommandLine;
        commandDispatcher2 = document.CommandManager;
        gripService = document.GripService;
        // Prefers FilePath and uses BridgeSourceFilePath only when FilePath is null. An empty
        // FilePath is passed through as it is, unlike GetDocumentPath2, which also skips blank
        // paths.
        commandDispatcher2.SetClipboardText(
            document.DrawingName,
            document.FilePath ?? document.BridgeSourceFilePath);
        ConfigureEntityDisplay(Engine);

        // Subscribes in the same set as the removals above. Any event added to one list must be
        // added to the other, or switching drawings will either leak handlers or stop delivering
        // them.
        CommandLineService.HistoryChanged += RefreshCommandHistory;
        commandDispatcher2.StateChanged += OnCommandStateChanged;
        commandDispatcher2.ViewCommandRequested += ExecuteCommand;
        commandDispatcher2.AppCommandRequested += ExecuteAppCommandAsync;
        commandDispatcher2.ZoomWindowRequested += OnZoomWindowRequested;
        commandDispatcher2.TextEditRequested += OnTextEditRequested;
        commandDispatcher2.MTextEditRequested += OnMTextEditRequested;
        Engine.Selection.SelectionChanged += OnSelectionChanged;
        Engine.Sketchpad.Changed += OnSketchpadChanged;
        Engine.DraftingPropertiesChanged += OnDraftingPropertiesChanged;

        // Copies the tool once here, because OnSketchpadChanged only updates it when the new
        // sketchpad raises Changed.
        SelectedSketchTool = Engine.Sketchpad.ActiveTool;

        // Projection is applied before the location overlay and location state are refreshed, so
        // both read the new document's settings.
        ApplyProjectionSettings();
        DrawingSession.RefreshLocationOverlay();
        RefreshLocationState();

        // Raises change notifications under the names returned by the string table, so bound
        // display values re-read for the new drawing.
        OnPropertyChanged(StringTable.GetCadGridUnitDisplay());
        OnPropertyChanged(StringTable.GetCadGridSizeDisplay());
        OnPropertyChanged(StringTable.GetDrawingBoundsDisplay());
    }

    /// <summary>
    /// Routes every app-level command request from the dispatcher to SwitchProfileAsync, with the
    /// flag always set to true.
    /// </summary>
    private Task ExecuteAppCommandAsync(string input) {
        return SwitchProfileAsync(input, true);
    }

    /// <summary>
    /// Clears hover first so the redraw does not paint a highlight left over from the cancelled
    /// rotation. The same IsRotatingText flag picks the status text and two of the three
    /// command-line lines. The middle line is written in both cases.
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

    public void ClearHoverAndRefresh() {
        HoverEntity = null;
        RefreshViewState();
        redrawRequested?.Invoke();
    }

    /// <summary>
    /// Writes the same text to the status bar and to the command line.
    /// LastCompletedEditWasTextRotation picks between the text-rotation message and the tool
    /// message.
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
    /// Shows the start message for whichever grip mode is now active, then signals command
    /// completion so the command line returns to its prompt.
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
    /// Attaches the newly active document before any refresh. RefreshCommandHistory,
    /// RefreshViewState and SyncDocumentTabs all read the Engine and CommandLineService fields that
    /// AttachDocument replaces.
    /// </summary>
    private void OnDocumentSwitched() {
        AttachDocument(documentService.ActiveDocument);
        // Hover is cleared because the previous entity belongs to the drawing that was just
        // detached.
        HoverEntity = null;
        RefreshCommandHistory();
        RefreshViewState();
        SyncDocumentTabs();
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
    }

    private void OnDraftingPropertiesChanged() {
        RefreshViewState();
    }

    private void OnSketchpadChanged() {
        SelectedSketchTool = Engine.Sketchpad.ActiveTool;
        RefreshViewState();
        redrawRequested?.Invoke();
    }

    /// <summary>
    /// Builds the path reported to commands. FilePath is used if it is not blank, otherwise
    /// BridgeSourceFilePath. A path that is found is made absolute with Path.GetFullPath, which
    /// resolves a relative path against the current working directory. If both are null, empty or
    /// whitespace, DisplayName is returned instead of a path.
    /// </summary>
    private static string GetDocumentPath2(CadOpenDocument document) {
        var sourcePath = !string.IsNullOrWhiteSpace(document.FilePath)
            ? document.FilePath
            : document.BridgeSourceFilePath;
        return !string.IsNullOrWhiteSpace(sourcePath)
            ? Path.GetFullPath(sourcePath)
            : document.DisplayName;
    }

    /// <summary>
    /// Hover is only dropped when the dispatcher is back in idle select mode, so a command that is
    /// still running keeps its hover and grip highlight. The view refresh, redraw and completion
    /// callbacks still run on every state change.
    /// </summary>
    private void OnCommandStateChanged() {
        if (commandDispatcher2.IsIdleSelectMode) {
            HoverEntity = null;
            gripService.ClearHover();
        }
        RefreshViewState();
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
    }

    private void OnSelectionChanged() {
        RefreshViewState();
        redrawRequested?.Invoke();
    }

    private void OnZoomWindowRequested(ScPoint first, ScPoint second) {
        ZoomToWindow(first, second);
    }

    /// <summary>
    /// Only block references that have attributes qualify. When several are selected, the first one
    /// in selection order is edited.
    /// </summary>
    public Task EditSelectedBlockAttributesAsync() {
        var selected = Engine.Selection.SelectedEntities
            .OfType<ScBlockReference>()
            .FirstOrDefault(static blockRef => blockRef.HasAttributes());

        // With no qualifying block, the command reports this and signals completion anyway, so the
        // command line does not wait on a command that never started.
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
    /// Builds a new context on every call, wiring command names to shell handlers. The lambdas for
    /// the active document path, drawing name and NOD data below read
    /// documentService.ActiveDocument when the context is built or invoked, not at attach time.
    /// </summary>
    private GalriNor.App.Services.Commands.AppCommandContext BuildCommandContext(bool isUiCommandInvocation = false)
    {
        // The three dialog methods are captured as delegates once. Each lambda below then creates
        // a fresh dialog view model on every invocation, so the dialogs never share state between
        // uses.
        var insertRemoveCornerDialog = ShowInsertRemoveCornerActionDialogAsync;
        var modifyBoundaryVertexDialog = ShowModifyBoundaryVertexModeDialogAsync;
        var blockSelectionDialog = ShowBlockSelectionModeDialogAsync;
        // Property names and handler names differ in many entries. The handler on the right
        // decides what runs, so check it before changing a mapping.
        return new GalriNor.App.Services.Commands.AppCommandContext {
            IsUiCommandInvocation = isUiCommandInvocation,
            Engine = Engine,
            CadCommandManager = commandDispatcher2,
            ActiveNodData = documentService.ActiveDocument.NodSidecarData,
            CommandLine = CommandLineService,
            GetActiveDocumentPath = () => GetDocumentPath2(documentService.ActiveDocument),
            GetActiveDrawingName = () => documentService.ActiveDocument.DrawingName,
            GetDefaultProjectDirectory = () => ResolveProjectDocumentDirectory(),
            PickDxfFileAsync = PickDxfFileAsync,
            OpenDxfAsync = OpenDxfFileAsync,
            NewDrawingAsync = SyncSettingsAsync,
            SaveDrawingAsync = ImportDocumentAsync,
            SaveDrawingAsAsync = ExportDocumentAsync2,
            ShowSavePartialAsync = LoadProjectAsync,
            CloseDrawingAsync = SaveSessionAsync,
            ImportDrawingAsync = SaveProjectAsync,
            ExportDrawingAsync = ExportProjectAsync,
            ShowImportDwgDxfAsync = RecalculateAsync,
            ExportDwgDxfAsync = ResetSurveyAsync,
            TestCadPreviewAsync = RefreshSurveyAsync,
            TestImportDwgDxfAsync = InitializeAsync3,
            TestExportDwgDxfAsync = RestoreSessionAsync,
            ShowPlotDialogAsync = () => OpenPlot24JobDialogAsync(Plot24OutputMode.PdfFile),
            ShowMessageAsync = ShowMessageAsync,
            ShowCloudSyncCenterAsync = SignInAsync,
            ShowCloudLoginAsync = SignOutAsync,
            ShowCloudLogoutAsync = UploadCloudAsync,
            ShowCloudProjectsAsync = DownloadCloudAsync,
            PushCurrentProjectToCloudAsync = SaveDocumentAsync3,
            PullLatestCloudProjectAsync = OpenDocumentAsync2,
            ShowCloudSyncStatusAsync = CreateDocumentAsync,
            ShowPlotStyleManagerAsync = RefreshCommandStateAsync,
            ShowCurrentPlotStyleEditorAsync = ApplyViewSettingsAsync,
            ExitApplicationAsync = CloseDocumentAsync2,
            ShowAppSettingsAsync = ExportDrawingAsync,
            ShowLayerPropertiesAsync = ImportDrawingAsync2,
            ShowConvertLayerAsync = SaveDocumentAsync2,
            ShowLayerThawAsync = PrintDrawingAsync,
            ShowCurrentLayerAsync = OpenPreferencesDialogAsync,
            ShowColorSelectorAsync = ProcessSurveyAsync,
            ShowLineTypeSelectorAsync = RunLotCalculationAsync,
            ShowLineWeightSelectorAsync = ShowOsnapAsync,
            ShowLineWeightSettingsAsync = ExportCoordinatesAsync,
            ShowObjectSnapSettingsAsync = ImportCoordinatesAsync,
            ShowDrawingUnitsAsync = RecalculateAreasAsync,
            ShowXDataListAsync = SyncLayersAsync,
            ShowCenterParcelLabelAsync = RunAnnotationOperationAsync,
            ShowLabelParcelNoAsync = StartLabelParcelNoAsync,
            ShowLabelCornerNosAsync = RunDimensionOperationAsync,
            ShowUpdateCornerNoLabelsAsync = RunHatchOperationAsync,
            ShowUpdateTextHeightAsync = UpdateTextHeights,
            ShowChangeTextWidthFactorAsync = RunLayerOperationAsync,
            ShowCreatePointsAsync = SaveDocumentAsync,
            ShowCreateSurveyPointAsync = CloseDocumentAsync,
            ShowImportFieldDataAsync = ConfirmPlotScaleAsync,
            ShowTextToPointsAsync = ExportReportAsync,
            ShowPolylineByDirectionAsync = ImportSidecarAsync,
            ShowLabelAreaAsync = ExecuteCommandAsync,
            ShowCalloutLabelAsync = () => ShowCalloutLabelAsync(),
            ShowAddSpacesToTextAsync = RunSegmentOperationAsync,
            ShowFindTextAsync = RunBlockOperationAsync,
            ShowLabelDistanceOnlyAsync = RunOperationAsync,
            ShowNormalizeSpacedTextAsync = RunTextTransform,
            ShowToggleTextCaseAsync = RunTextReplaceTransform,
            StartAlignTextToSegmentAsync = RunAlignTextToSegment,
            ShowSegmentLabelerAsync = RefreshSelectionAsync,
            ShowGeographicCalculatorAsync = ShowGeographicCalculatorAsync,
            ShowGeoLabelAsync = ShowGeoLabelAsync,
            ShowClaimantLabelAsync = StartClaimantLabelsAsync,
            ShowTableClaimantAsync = RunCleanupOperationAsync,
            ShowLabelBlockParcelAsync = RunImportOperationAsync,
            ShowLabelPointCoordinatesAsync = RunMeasureOperationAsync,
            ShowArcToSegmentsAsync = RunSymbolOperationAsync,
            ShowCornerTreatmentAsync = RunViewportOperationAsync,
            ShowPartitionAsync = StartPartitionAsync,
            ShowLotInfoAsync = StartLotInfoAsync,
            ShowEditLotInfoAsync = LoadSettingsAsync,
            ShowPlanCertificationAsync = SaveSettingsAsync2,
            ShowTransmittalAsync = InitializeAsync4,
            ShowSurveyReturnsAsync = StartSurveyReturnsAsync,
            ShowOneProcessWorkflowAsync = ShutdownAsync,
            ShowSubdivisionComplianceAsync = ReloadDocumentsAsync,
            ShowAuditReportDrawingAsync = ProcessDrawingAsync,
            ShowMultiSketchPlanAsync = RunExportAsync,
            ShowNarrativeTechnicalDescriptionAsync = CloseDocumentAsync3,
            ShowBdryEncoderAsync = ReloadDocumentAsync,
            ShowSideshotEncoderAsync = ValidateProjectAsync,
            ShowTechDescBoundaryAsync = StartBoundaryTdAsync,
            ShowLotDescriptionAsync = OpenProjectAsync,
            ShowReportLdcAsync = InitializeAsync5,
            ShowLotReportComplexResultantAsync = CloseProjectAsync,
            ShowLotReportComplexAsync = SaveProjectAsync2,
            ShowCreateTdTableComplexAsync = ImportSurveyAsync,
            ShowTabularTdAsync = ExportPlanAsync,
            ShowTabularTdComplexConfAsync = ExportLotsAsync,
            ShowNarrativeTdComplexConfAsync = ResetWorkspaceAsync2,
            ShowGenerateEtdAsync = () => ShowGenerateEtdAsync(),
            CheckReportConsistencyAsync = ShowAboutAsync,
            ShowSurveyInfoAsync = ApplyLocationProjectionAsync,
            ShowPreferencesAsync = () => ShowPreferencesAsync(),
            ShowPreferencesPageAsync = ShowPreferencesPageAsync,
            ShowUserDefinedPlotScaleAsync = ImportDrawingAsync,
            ShowSimpleSketchAsync = CheckUpdatesAsync,
            ShowCreateSectionSquareAsync = ExportDataAsync,
            ShowCreateCornerMonAsync = RunValidationAsync,
            ShowComplexCornerMonAsync = ComputeComplexCorners,
            ShowGeodeticEngineerInfoAsync = InitializeAsync,
            ShowApprovingSignatoryAsync = RunStartupChecksAsync,
            ShowTiePointDatabaseAsync = SelectTiePointAsync,
            ShowMoreSettingsAsync = ConfirmSettingsAsync,
            ShowMoreSettingsOptionAsync = RunMoreSettingsOptionAsync,
            ShowCustomAttributesAsync = ApplySettingsAsync,
            ShowEditBlockAttributesAsync = EditSelectedBlockAttributesAsync,
            ImportNodJsonAsync = RunSurveyStartupAsync,
            ShowConvertLdxAsync = RunSupportRefreshAsync,
            ShowConvertTraverseAsync = RunTraverseConversionAsync,
            ShowTraverseEditorAsync = () => ShowTraverseEditorAsync(),
            ShowExportTraverseReportAsync = RunBatchOperationAsync,
            ShowExportDlsdXmlAsync = RunReportExportAsync,
            ShowExportSettingOutReportAsync = RunProjectExportAsync,
            ShowReportCompletionDialogAsync = ShowReportCompletionDialogAsync,
            ShowGenerateSettingPointsAsync = GenerateSettingPointsAsync,
            ShowCreateSetoutPointsAsync = CreateSetoutPointsAsync,
            ShowExportSetoutPointsAsync = RunStartupWorkflowAsync,
            PickExportPolyJsonFileAsync = PickExportPolyJsonFileAsync,
            ShowImportStakePointsAsync = RefreshTraversesAsync,
            ShowExportSelectedToDxfAsync = ExportReportAsync2,
            ShowConformanceReportAsync = RunSurveyOperationAsync,
            ShowConformityAsync = RunReportOperationAsync,
            ShowImportFileAsync = ImportFileAsync,
            ShowGenerateTinSurfaceAsync = RunGenerateTinWorkflowAsync,
            ShowCreateBreakLineAsync = RunExportWorkflowAsync,
            ShowSolarObservationAsync = ShowSolarObservationAsync,
            ShowGridConvergenceAsync = ShowGridConvergenceAsync,
            ShowScaleBlocksAsync = ShowScaleBlocksAsync,
            ShowRescaleDiagramAsync = ShowRescaleDiagramAsync,
            ShowMappingFileAsync = ShowMappingFileAsync,
            ShowPasteSurfaceAsync = ShowPasteSurfaceAsync,
            ShowScMultiBPolyAsync = RunSaveDocumentWorkflowAsync,
            ShowTrackElevationAsync = RunSaveAsWorkflowAsync,
            ShowAdjoiningParcelInfoAsync = ShowAdjoiningParcelInfoAsync,
            ShowLdcReconstructionAsync = CommitChangesAsync,
            ShowRiverWaterBodyAsync = RefreshLabelsAsync,
            ShowAdjoiningParcelLinesAsync = RunOpenDocumentWorkflowAsync,
            ShowTinMeshEditorAsync = RunCloseDocumentWorkflowAsync,
            ShowCreate3DPointGridAsync = RunNewDocumentWorkflowAsync,
            ShowOrthophotoImportAsync = ShowOrthophotoImportAsync,
            ShowInsertRemoveCornerActionDialogAsync = () => insertRemoveCornerDialog(new InsertRemoveCornerActionDialogViewModel()),
            ShowModifyBoundaryVertexModeDialogAsync = () => modifyBoundaryVertexDialog(new ModifyBoundaryVertexModeDialogViewModel()),
            ShowBlockSelectionModeDialogAsync = () => blockSelectionDialog(new BlockSelectionModeDialogViewModel()),
            ShowMapDataDownloadAsync = ShowMapDataDownloadAsync,
            ShowExportToKmlAsync = () => ShowExportToKmlAsync(),
            ShowMakeContoursAsync = RunSettingsWorkflowAsync,
            ShowTinSectionAsync = RunRecentFilesWorkflowAsync,
            ShowVolumeManagerAsync = SaveLayoutAsync,
            ShowDaylightingAsync = RunImportWorkflowAsync,
            ShowParcelCsvAsync = RunPolygonWorkflowAsync,
            ShowParcelDatabaseAsync = RunReloadWorkflowAsync,
            ShowImportTopoPointsAsync = ShowImportTopoPointsAsync,
            ShowViewTin3dAsync = RefreshLayersAsync2,
            ShowRaindropAsync = RefreshTinSurfacesAsync,
            ShowEditPointLabelsAsync = ShowEditPointLabelsAsync,
            ShowPointListAsync = ShowPointListAsync,
            ShowCreate3DPolyAsync = ShowCreate3DPolyAsync,
            ShowAdjoiningParcelAsync = ShowAdjoiningParcelAsync,
            ShowAlignParcelToMonumentsAsync = ShowAlignParcelToMonumentsAsync,
            ShowAdjustParcelAsync = StartAdjustParcelAsync,
            OpenDrawingDirectoryAsync = SyncProjectAsync,
            ShowTextStyleAsync = LoadStartupSettingsAsync,
            ShowCommandHistoryAsync = SaveSettingsAsync,
            ShowLicenseDashboardAsync = OpenDocumentAsync,
            ShowStandaloneLicenseAsync = ExportAsync,
            ShowStandaloneLicenseStatusAsync = SaveDocumentAsync4,
            OpenLogFolderAsync = ImportAsync,
            ShowCommandHelpAsync = RunCommandAsync,
            ShowGnssNetworkAsync = RunInitialLoad,
            ShowGnssWorkspaceAsync = RunStepAsync,
            ShowRinexConverterAsync = InitializeAsync6,
            InsertGnssControlPointsAsync = ReloadWorkspaceAsync,
            ExecuteGnssCadActionAsync = ExecuteWorkspaceActionAsync,
            ExportGnssReportAsync = SaveWorkspaceAsync,
            RunGnssDemoAsync = ResetWorkspaceAsync3,
            RunGnssSelfTestAsync = CloseProjectAsync2,
            ToggleOrthoMode = ToggleOrthoMode,
            TogglePolarTracking = TogglePolarTracking,
            ToggleSketchpadMode = ToggleSketchpad,
            ToggleLocationOverlayAsync = SyncAsync,
            ConnectLocationOverlayAsync = ResetAsync,
            DisconnectLocationOverlayAsync = ApplyProjectionAsync,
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
