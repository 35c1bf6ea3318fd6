/*
 * Bundles the current drawing, its input controller, sidecar data and command history with
 * host-supplied delegates for files, dialogs, cloud sync, licensing, GNSS, location overlay and
 * canvas updates. The object is built once with an object initializer. Every property except
 * IsUiCommandInvocation is required, so the compiler rejects any initializer that leaves one out.
 * All properties are init-only, so no member can be swapped after construction. Code that holds
 * the context reaches each operation by invoking its delegate, and needs no reference to the
 * object that supplied it.
 */
using Alignment;
using CadImport;
using Core;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Gnss;
using GalriNor.App.Services.Licensing;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Services.Commands;

/// <summary>
/// Sealed with only init-only members, so an instance cannot be subclassed or reassigned after
/// creation. Changing any required member's signature breaks every initializer that constructs the
/// context.
/// </summary>
public sealed class AppCommandContext
{
    /// <summary>
    /// This is the only optional member. When an initializer omits it, it stays false, so code
    /// reading it treats an unset flag as a non-UI invocation.
    /// </summary>
    public bool IsUiCommandInvocation { get; init; }

    /// <summary>
    /// These four are object references, not delegates. Code using them works directly on whatever
    /// instances were supplied at construction.
    /// </summary>
    public required CadDrawing Engine { get; init; }
    public required CadInputController CadCommandManager { get; init; }
    public required CadNodSidecarData ActiveNodData { get; init; }
    public required CommandHistory CommandLine { get; init; }

    /// <summary>
    /// These are delegates rather than stored strings. Each call evaluates the supplier again, so
    /// the path or name returned reflects the state at call time, not at construction. A caller
    /// that caches the result can go stale if the active document changes.
    /// </summary>
    public required Func<string> GetActiveDocumentPath { get; init; }
    public required Func<string> GetActiveDrawingName { get; init; }
    public required Func<string> GetDefaultProjectDirectory { get; init; }
    /// <summary>
    /// The result type is nullable, so a caller must check for null before passing the path on, for
    /// example to OpenDxfAsync, which takes a non-null string.
    /// </summary>
    public required Func<Task<string?>> PickDxfFileAsync { get; init; }
    /// <summary>
    /// The string and two float arguments are forwarded unchanged to the supplier. This context
    /// gives them no meaning or range, so callers must match whatever the supplier expects.
    /// </summary>
    public required Func<string, float, float, Task> OpenDxfAsync { get; init; }
    public required Func<Task> NewDrawingAsync { get; init; }
    public required Func<Task> SaveDrawingAsync { get; init; }
    public required Func<Task> SaveDrawingAsAsync { get; init; }
    public required Func<Task> ShowSavePartialAsync { get; init; }
    public required Func<Task> CloseDrawingAsync { get; init; }
    public required Func<Task> ImportDrawingAsync { get; init; }
    public required Func<Task> ExportDrawingAsync { get; init; }
    public required Func<Task> ShowImportDwgDxfAsync { get; init; }
    public required Func<Task> ExportDwgDxfAsync { get; init; }
    public required Func<Task> TestCadPreviewAsync { get; init; }
    public required Func<Task> TestImportDwgDxfAsync { get; init; }
    public required Func<Task> TestExportDwgDxfAsync { get; init; }
    public required Func<Task> ShowPlotDialogAsync { get; init; }
    /// <summary>
    /// Both string arguments are passed through as given. The delegate's type alone does not show
    /// their order or role, so check the supplier before swapping them.
    /// </summary>
    public required Func<string, string, Task> ShowMessageAsync { get; init; }
    public required Func<Task> ShowCloudSyncCenterAsync { get; init; }
    public required Func<Task> ShowCloudLoginAsync { get; init; }
    public required Func<Task> ShowCloudLogoutAsync { get; init; }
    public required Func<Task> ShowCloudProjectsAsync { get; init; }
    public required Func<Task> PushCurrentProjectToCloudAsync { get; init; }
    public required Func<Task> PullLatestCloudProjectAsync { get; init; }
    public required Func<Task> ShowCloudSyncStatusAsync { get; init; }
    public required Func<Task> ShowPlotStyleManagerAsync { get; init; }
    public required Func<Task> ShowCurrentPlotStyleEditorAsync { get; init; }
    public required Func<Task> ExitApplicationAsync { get; init; }

    /// <summary>
    /// Most members from here on have the same shape, Func&lt;Task&gt; with no arguments. A caller
    /// can only await completion; no result or cancellation flows back through the delegate.
    /// </summary>
    public required Func<Task> ShowAppSettingsAsync { get; init; }
    public required Func<Task> ShowLayerPropertiesAsync { get; init; }
    public required Func<Task> ShowConvertLayerAsync { get; init; }
    public required Func<Task> ShowLayerThawAsync { get; init; }
    public required Func<Task> ShowCurrentLayerAsync { get; init; }
    public required Func<Task> ShowColorSelectorAsync { get; init; }
    public required Func<Task> ShowLineTypeSelectorAsync { get; init; }
    public required Func<Task> ShowLineWeightSelectorAsync { get; init; }
    public required Func<Task> ShowLineWeightSettingsAsync { get; init; }
    public required Func<Task> ShowObjectSnapSettingsAsync { get; init; }
    public required Func<Task> ShowDrawingUnitsAsync { get; init; }
    public required Func<Task> ShowXDataListAsync { get; init; }
    public required Func<Task> ShowCenterParcelLabelAsync { get; init; }
    public required Func<Task> ShowLabelParcelNoAsync { get; init; }
    public required Func<Task> ShowLabelCornerNosAsync { get; init; }
    public required Func<Task> ShowUpdateCornerNoLabelsAsync { get; init; }
    public required Func<Task> ShowUpdateTextHeightAsync { get; init; }
    public required Func<Task> ShowChangeTextWidthFactorAsync { get; init; }
    public required Func<Task> ShowLabelAreaAsync { get; init; }
    public required Func<Task> ShowCalloutLabelAsync { get; init; }
    public required Func<Task> ShowAddSpacesToTextAsync { get; init; }
    public required Func<Task> ShowFindTextAsync { get; init; }
    public required Func<Task> ShowLabelDistanceOnlyAsync { get; init; }
    public required Func<Task> ShowNormalizeSpacedTextAsync { get; init; }
    public required Func<Task> ShowToggleTextCaseAsync { get; init; }
    public required Func<Task> StartAlignTextToSegmentAsync { get; init; }
    public required Func<Task> ShowSegmentLabelerAsync { get; init; }
    public required Func<Task> ShowGeographicCalculatorAsync { get; init; }
    public required Func<Task> ShowGeoLabelAsync { get; init; }
    public required Func<Task> ShowClaimantLabelAsync { get; init; }
    public required Func<Task> ShowTableClaimantAsync { get; init; }
    public required Func<Task> ShowLabelBlockParcelAsync { get; init; }
    public required Func<Task> ShowLabelPointCoordinatesAsync { get; init; }
    public required Func<Task> ShowArcToSegmentsAsync { get; init; }
    public required Func<Task> ShowCornerTreatmentAsync { get; init; }
    public required Func<Task> ShowPartitionAsync { get; init; }
    public required Func<Task> ShowLotInfoAsync { get; init; }
    public required Func<Task> ShowEditLotInfoAsync { get; init; }
    public required Func<Task> ShowPlanCertificationAsync { get; init; }
    public required Func<Task> ShowTransmittalAsync { get; init; }
    public required Func<Task> ShowSurveyReturnsAsync { get; init; }
    public required Func<Task> ShowOneProcessWorkflowAsync { get; init; }
    public required Func<Task> ShowSubdivisionComplianceAsync { get; init; }
    public required Func<Task> ShowAuditReportDrawingAsync { get; init; }
    public required Func<Task> ShowMultiSketchPlanAsync { get; init; }
    public required Func<Task> ShowNarrativeTechnicalDescriptionAsync { get; init; }
    public required Func<Task> ShowSurveyInfoAsync { get; init; }
    public required Func<Task> ShowPreferencesAsync { get; init; }
    /// <summary>
    /// This overload-like member takes a PreferencesPage, so a caller can open preferences at a
    /// chosen page instead of using the argument-free ShowPreferencesAsync.
    /// </summary>
    public required Func<PreferencesPage, Task> ShowPreferencesPageAsync { get; init; }
    public required Func<Task> ShowUserDefinedPlotScaleAsync { get; init; }
    public required Func<Task> ShowSimpleSketchAsync { get; init; }
    public required Func<Task> ShowCreateSectionSquareAsync { get; init; }
    public required Func<Task> ShowCreateCornerMonAsync { get; init; }
    public required Func<Task> ShowComplexCornerMonAsync { get; init; }
    public required Func<Task> ShowGeodeticEngineerInfoAsync { get; init; }
    public required Func<Task> ShowApprovingSignatoryAsync { get; init; }
    public required Func<Task> ShowTiePointDatabaseAsync { get; init; }
    public required Func<Task> ShowMoreSettingsAsync { get; init; }
    /// <summary>
    /// This member takes a MoreSettingsOption, letting a caller target one option rather than the
    /// general ShowMoreSettingsAsync entry.
    /// </summary>
    public required Func<MoreSettingsOption, Task> ShowMoreSettingsOptionAsync { get; init; }
    public required Func<Task> ShowCustomAttributesAsync { get; init; }
    public required Func<Task> ShowEditBlockAttributesAsync { get; init; }
    public required Func<Task> ImportNodJsonAsync { get; init; }
    public required Func<Task> ShowConvertLdxAsync { get; init; }
    public required Func<Task> ShowConvertTraverseAsync { get; init; }
    public required Func<Task> ShowTraverseEditorAsync { get; init; }
    public required Func<Task> ShowExportTraverseReportAsync { get; init; }
    public required Func<Task> ShowExportDlsdXmlAsync { get; init; }
    public required Func<Task> ShowExportSettingOutReportAsync { get; init; }
    /// <summary>
    /// Unlike most neighbours, this member takes a ReportCompletionRequest, so report-producing
    /// code supplies its own data for the completion dialog to show.
    /// </summary>
    public required Func<ReportCompletionRequest, Task> ShowReportCompletionDialogAsync { get; init; }
    public required Func<Task> ShowGenerateSettingPointsAsync { get; init; }
    public required Func<Task> ShowCreateSetoutPointsAsync { get; init; }
    public required Func<Task> ShowExportSetoutPointsAsync { get; init; }
    /// <summary>
    /// This takes a string and may return null. A caller must handle a null result before using it
    /// as a file path.
    /// </summary>
    public required Func<string, Task<string?>> PickExportPolyJsonFileAsync { get; init; }
    public required Func<Task> ShowImportStakePointsAsync { get; init; }
    public required Func<Task> ShowExportSelectedToDxfAsync { get; init; }
    public required Func<Task> ShowConformanceReportAsync { get; init; }
    public required Func<Task> ShowConformityAsync { get; init; }
    public required Func<Task> ShowImportFileAsync { get; init; }
    public required Func<Task> ShowGenerateTinSurfaceAsync { get; init; }
    public required Func<Task> ShowCreateBreakLineAsync { get; init; }
    public required Func<Task> ShowSolarObservationAsync { get; init; }
    public required Func<Task> ShowGridConvergenceAsync { get; init; }
    public required Func<Task> ShowScaleBlocksAsync { get; init; }
    public required Func<Task> ShowRescaleDiagramAsync { get; init; }
    public required Func<Task> ShowMappingFileAsync { get; init; }
    public required Func<Task> ShowPasteSurfaceAsync { get; init; }
    public required Func<Task> ShowScMultiBPolyAsync { get; init; }
    public required Func<Task> ShowTrackElevationAsync { get; init; }
    public required Func<Task> ShowAdjoiningParcelInfoAsync { get; init; }
    public required Func<Task> ShowAdjoiningParcelLinesAsync { get; init; }
    public required Func<Task> ShowTinMeshEditorAsync { get; init; }
    public required Func<Task> ShowCreate3DPointGridAsync { get; init; }
    public required Func<Task> ShowOrthophotoImportAsync { get; init; }
    public required Func<Task> ShowMapDataDownloadAsync { get; init; }
    public required Func<Task> ShowExportToKmlAsync { get; init; }
    public required Func<Task> ShowMakeContoursAsync { get; init; }
    public required Func<Task> ShowTinSectionAsync { get; init; }
    public required Func<Task> ShowVolumeManagerAsync { get; init; }
    public required Func<Task> ShowCreatePointsAsync { get; init; }
    public required Func<Task> ShowCreateSurveyPointAsync { get; init; }
    public required Func<Task> ShowImportFieldDataAsync { get; init; }
    public required Func<Task> ShowTextToPointsAsync { get; init; }
    public required Func<Task> ShowPolylineByDirectionAsync { get; init; }
    public required Func<Task> ShowImportTopoPointsAsync { get; init; }
    public required Func<Task> ShowViewTin3dAsync { get; init; }
    public required Func<Task> ShowRaindropAsync { get; init; }
    public required Func<Task> ShowBdryEncoderAsync { get; init; }
    public required Func<Task> ShowSideshotEncoderAsync { get; init; }
    public required Func<Task> ShowTechDescBoundaryAsync { get; init; }
    public required Func<Task> ShowTitleTechDescAsync { get; init; }
    public required Func<Task> ShowLotDescriptionAsync { get; init; }
    public required Func<Task> ShowReportLdcAsync { get; init; }
    public required Func<Task> ShowLotReportComplexResultantAsync { get; init; }
    public required Func<Task> ShowLotReportComplexAsync { get; init; }
    public required Func<Task> ShowCreateTdTableComplexAsync { get; init; }
    public required Func<Task> ShowTabularTdAsync { get; init; }
    public required Func<Task> ShowTabularTdComplexConfAsync { get; init; }
    public required Func<Task> ShowNarrativeTdComplexConfAsync { get; init; }
    public required Func<Task> ShowGenerateEtdAsync { get; init; }
    public required Func<Task> CheckReportConsistencyAsync { get; init; }
    public required Func<Task> ShowLdcReconstructionAsync { get; init; }
    /// <summary>
    /// These three dialogs return typed result objects rather than a bare Task. Callers await them
    /// and branch on the result, so changing a result type affects every caller that reads it.
    /// </summary>
    public required Func<Task<InsertRemoveCornerActionDialogResult>> ShowInsertRemoveCornerActionDialogAsync { get; init; }
    public required Func<Task<ModifyBoundaryVertexModeDialogResult>> ShowModifyBoundaryVertexModeDialogAsync { get; init; }
    public required Func<Task<BlockSelectionModeDialogResult>> ShowBlockSelectionModeDialogAsync { get; init; }
    public required Func<Task> ShowRiverWaterBodyAsync { get; init; }
    public required Func<Task> ShowEditPointLabelsAsync { get; init; }
    public required Func<Task> ShowPointListAsync { get; init; }
    public required Func<Task> ShowDaylightingAsync { get; init; }
    public required Func<Task> ShowParcelCsvAsync { get; init; }
    public required Func<Task> ShowParcelDatabaseAsync { get; init; }
    public required Func<Task> ShowCreate3DPolyAsync { get; init; }
    public required Func<Task> ShowAdjoiningParcelAsync { get; init; }
    public required Func<Task> ShowAlignParcelToMonumentsAsync { get; init; }
    public required Func<Task> ShowAdjustParcelAsync { get; init; }
    public required Func<Task> OpenDrawingDirectoryAsync { get; init; }
    public required Func<Task> ShowTextStyleAsync { get; init; }
    public required Func<Task> ShowCommandHistoryAsync { get; init; }
    public required Func<Task> ShowLicenseDashboardAsync { get; init; }
    public required Func<Task> ShowStandaloneLicenseAsync { get; init; }
    public required Func<Task> ShowStandaloneLicenseStatusAsync { get; init; }
    public required Func<Task> OpenLogFolderAsync { get; init; }
    /// <summary>
    /// This takes a string argument, so help can be shown for a specific entry rather than in
    /// general.
    /// </summary>
    public required Func<string, Task> ShowCommandHelpAsync { get; init; }
    public required Func<Task> ShowGnssNetworkAsync { get; init; }
    /// <summary>
    /// The int argument is passed straight to the supplier. This class applies no range check, so
    /// any validation happens on the supplier's side.
    /// </summary>
    public required Func<int, Task> ShowGnssWorkspaceAsync { get; init; }
    public required Func<Task> ShowRinexConverterAsync { get; init; }
    public required Func<Task> InsertGnssControlPointsAsync { get; init; }
    /// <summary>
    /// This is the only GNSS member that takes an input, a ControlActionPair, and returns a result,
    /// a GnssCadWorkspaceActionResult. Callers must await it to learn the outcome.
    /// </summary>
    public required Func<ControlActionPair, Task<GnssCadWorkspaceActionResult>> ExecuteGnssCadActionAsync { get; init; }
    public required Func<Task> ExportGnssReportAsync { get; init; }
    public required Func<Task> RunGnssDemoAsync { get; init; }
    public required Func<Task> RunGnssSelfTestAsync { get; init; }
    /// <summary>
    /// These members are synchronous Actions. They run to completion on the calling thread and give
    /// the caller nothing to await, unlike the async overlay members that follow.
    /// </summary>
    public required Action ToggleOrthoMode { get; init; }
    public required Action TogglePolarTracking { get; init; }
    public required Action ToggleSketchpadMode { get; init; }
    /// <summary>
    /// The three overlay members are async, while CenterToLocation and
    /// ShowLocationProjectionSettings below are plain Actions. A caller may need to await a connect
    /// before the synchronous members have anything to act on.
    /// </summary>
    public required Func<Task> ToggleLocationOverlayAsync { get; init; }
    public required Func<Task> ConnectLocationOverlayAsync { get; init; }
    public required Func<Task> DisconnectLocationOverlayAsync { get; init; }
    public required Action CenterToLocation { get; init; }
    public required Action ShowLocationProjectionSettings { get; init; }
    public required Action ShowObjectProperties { get; init; }
    /// <summary>
    /// This takes a single string and returns nothing, so the caller gets no direct confirmation
    /// that the requested view change happened.
    /// </summary>
    public required Action<string> RequestViewCommand { get; init; }
    /// <summary>
    /// This takes four arguments by position: three strings and a bool. Positional types give no
    /// protection against swapping the string arguments, so keep their order consistent with the
    /// supplier.
    /// </summary>
    public required Action<string, string, bool, string> RecordCommandExecution { get; init; }
    /// <summary>
    /// CheckCommandLicenseAsync returns a LicenseGateResult. ReportLicenseRequiredAsync takes the
    /// same CadCommandInfo plus that result. Their signatures fit an order of checking first, then
    /// passing the result on to be reported.
    /// </summary>
    public required Func<CadCommandInfo, Task<LicenseGateResult>> CheckCommandLicenseAsync { get; init; }
    public required Func<CadCommandInfo, LicenseGateResult, Task> ReportLicenseRequiredAsync { get; init; }
    /// <summary>
    /// This returns a named tuple of two floats, read fresh on each call. Code sizing things from
    /// the canvas should call it when needed rather than keep an old value.
    /// </summary>
    public required Func<(float Width, float Height)> GetCanvasSize { get; init; }
    /// <summary>
    /// These are fire-and-forget Actions. A caller that changes the drawing or the shell state
    /// invokes them afterwards to request a redraw or refresh; nothing is returned.
    /// </summary>
    public required Action InvalidateCanvas { get; init; }
    public required Action RefreshShell { get; init; }
    /// <summary>
    /// This is async, so a caller must await it before assuming the current command has been
    /// cancelled.
    /// </summary>
    public required Func<Task> CancelCurrentCommandFromEscAsync { get; init; }
}
