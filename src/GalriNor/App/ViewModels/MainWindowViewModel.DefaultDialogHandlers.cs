/*
 * Gives the main window view model a set of nullable delegate hooks for dialogs and pickers, plus
 * a nested singleton whose methods give fixed answers in the same shapes. Each hook is a Func: its
 * arguments carry what a dialog starts from, and its Task carries the answer back, so the view
 * model awaits a dialog without naming any window type. The DelegateCache methods finish at once
 * with null, false, a fixed enum value or a completed task. The exception is OpenFileFromShell,
 * which forwards a path to FileOpenerService.Current. Several cache methods match a field by
 * signature, such as ConfirmAction with confirmActionAsync and HasPendingChanges with
 * isApplicationExitBlocked.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Alignment;
using App.Validation;
using CadImport;
using CloudSync2;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Shell;
using Workflows;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// A field with no initializer starts out null until assigned. Calling a null Func throws
    /// NullReferenceException, and ?.Invoke on one of these async hooks yields a null Task, which
    /// also throws when awaited. A caller therefore needs an explicit null check before using any
    /// field below.
    /// </summary>
    private Func<string, Task<DrawingDirectoryBrowserResult?>>? browseDrawingDirectory;
    /// <summary>
    /// Takes no input and answers with a plain bool. DelegateCache.ConfirmAction has the same shape
    /// and always answers false.
    /// </summary>
    private Func<Task<bool>>? confirmActionAsync;
    /// <summary>
    /// The only input is an int, so the dialog gets a number rather than a document.
    /// ShowSaveChangesForIndex has this exact shape and answers Discard whatever the number is.
    /// </summary>
    private Func<int, Task<SaveChangesChoice>>? confirmExitUnsavedAsync;
    /// <summary>
    /// The per-document counterpart of the hook above. It receives the open document itself, and
    /// ShowSaveChangesForCadDocument matches it.
    /// </summary>
    private Func<CadOpenDocument, Task<SaveChangesChoice>>? confirmSaveChangesAsync;
    private Func<string, Task<CreateProjectResult?>>? createProjectDialog;
    /// <summary>
    /// Takes the current settings and returns a replacement or null. EditAppSettings matches this
    /// shape but returns null rather than handing the input back unchanged.
    /// </summary>
    private Func<AppSettings, Task<AppSettings?>>? editAppSettings;
    private Func<SurveyInfoRecord, Task<SurveyInfoRecord?>>? editSurveyInfo;
    /// <summary>
    /// The only hook here that returns its bool directly instead of a Task, so it can be queried
    /// without awaiting. HasPendingChanges matches it and answers false.
    /// </summary>
    private Func<bool>? isApplicationExitBlocked;
    /// <summary>
    /// Unlike the pickers, its Task result is not nullable, so an implementation must always
    /// produce a FileOpenResult. OpenFileFromShell matches this shape by passing the path on to
    /// FileOpenerService.
    /// </summary>
    private Func<string, Task<FileOpenResult>>? openDrawingDirectoryExternalFileAsync;
    private Func<string, Task<string?>>? pickCloudSyncRootFolderAsync;
    /// <summary>
    /// The pickers come in two shapes: with a string argument and without one. Both return a
    /// nullable path. PromptForName fits the string form and PromptForText the parameterless form,
    /// and both answer null.
    /// </summary>
    private Func<Task<string?>>? pickDxfFileAsync;
    private Func<string, Task<string?>>? pickExportDwgDxfFileAsync;
    private Func<string, Task<string?>>? pickExportDxfFileAsync;
    private Func<Task<string?>>? pickGeoCalcBatchFileAsync;
    private Func<string, Task<string?>>? pickImportDwgDxfFileAsync;
    private Func<Task<string?>>? pickImportDxfFileAsync;
    /// <summary>
    /// Given the list of cloud items, it returns one of them or null. SelectFromItemList matches it
    /// and returns null even for a non-empty list.
    /// </summary>
    private Func<IReadOnlyList<CloudItemInfo>, Task<CloudItemInfo?>>? showCloudProjectsDialogAsync;
    /// <summary>
    /// The result is not nullable, so any implementation must pick a resolution and cannot report
    /// "no answer". ResolveItem has this shape.
    /// </summary>
    private Func<ProjectConflict, Task<CloudConflictResolution>>? showCloudSyncConflictDialogAsync;
    private Func<string, Task<SaveAsDialogResult?>>? pickSaveDrawingFileAsync;
    private Func<string, Task<string?>>? pickSupportFilesFolderAsync;
    private Func<SurveyInfoRecord, Task<SurveyLocationSelection?>>? pickSurveyLocation;
    /// <summary>
    /// Three inputs and one nullable string out. PromptForTemplateText matches them in order
    /// (title, options, default value) and ignores all three.
    /// </summary>
    private Func<string, IEnumerable<string>, string, Task<string?>>? showOptionSelectorDialogAsync;
    private Func<string, Task<string?>>? resolvePrefixHandler;
    /// <summary>
    /// Returns a bare Task, so it only signals completion. ApplyTextSettings has the same
    /// three-string shape.
    /// </summary>
    private Func<string, string, string, Task>? showTextViewerDialogAsync;
    /// <summary>
    /// From here on, most hooks take a dialog view model and return that dialog's nullable result
    /// type. A cache method of the same shape ignores the view model and returns null.
    /// </summary>
    private Func<AddSpacesToTextDialogViewModel, Task<AddSpacesToTextDialogResult?>>? showAddSpacesDialog;
    private Func<ArcToSegmentsDialogViewModel, Task<ArcToSegmentsDialogResult?>>? showArcToSegmentsDialog;
    private Func<CalloutLabelDialogViewModel, Task<CalloutLabelDialogResult?>>? showCalloutLabelDialog;
    private Func<CenterParcelLabelDialogViewModel, Task<CenterParcelLabelDialogResult?>>? showCenterParcelLabelDialog;
    private Func<ChangeTextWidthFactorDialogViewModel, Task<ChangeTextWidthFactorDialogResult?>>? showChangeTextWidthDialog;
    private Func<ClaimantLabelManualViewModel, Task<ClaimantLabelDialogResult?>>? showClaimantLabelDialog;
    /// <summary>
    /// This hook returns no value, so any outcome of the dialog can only come back through the view
    /// model object, read after the await. The cache's Run methods of this shape return
    /// Task.CompletedTask without touching the view model.
    /// </summary>
    private Func<CloudSyncViewModel, Task>? showCloudSyncDialog;
    private Func<ConformanceReportDialogViewModel, Task<ConformanceReportDialogResult?>>? showConformanceReportDialog;
    private Func<ConformityDialogViewModel, Task<ConformityDialogResult?>>? showConformityDialog;
    private Func<ConvertLayerDialogViewModel, Task<ConvertLayerDialogResult?>>? showConvertLayerDialog;
    private Func<CornerTreatmentDialogViewModel, Task<CornerTreatmentDialogResult?>>? showCornerTreatmentDialog;
    private Func<CreatePointsDialogViewModel, Task<CreatePointsDialogResult?>>? showCreatePointsDialog;
    private Func<CreateSurveyPointDialogViewModel, Task<CreateSurveyPointDialogResult?>>? showCreateSurveyPointDialog;
    /// <summary>
    /// Answers with CadDrawingUnitsSettings? directly instead of a dialog result record.
    /// EditDrawingUnits matches it and returns null.
    /// </summary>
    private Func<DrawingUnitsDialogViewModel, Task<CadDrawingUnitsSettings?>>? showDrawingUnitsDialog;
    private Func<EditLotInfoDialogViewModel, Task<EditLotInfoDialogResult?>>? showEditLotInfoDialog;
    /// <summary>
    /// Takes an existing text entity, while showMTextEditorDialogAsync below builds from two
    /// points, a float and a string. Both yield MTextEditorResult?, matched by
    /// ShowMTextEditorForText and ShowMTextEditorAt.
    /// </summary>
    private Func<ScText, Task<MTextEditorResult?>>? showEditTextDialogAsync;
    private Func<FindTextViewModel, Task>? showFindTextDialog;
    private Func<GeoLabelDialogViewModel, Task<GeoLabelDialogResult?>>? showGeoLabelDialog;
    /// <summary>
    /// Answers with a bool rather than a result record, like the cache's Confirm methods, which all
    /// return false.
    /// </summary>
    private Func<GeodeticEngineerInfoDialogViewModel, Task<bool>>? showGeodeticEngineerDialog;
    private Func<GnssNetworkViewModel, Task>? showGnssNetworkDialog;
    private Func<GridConvergenceDialogViewModel, Task<GridConvergenceDialogResult?>>? showGridConvergenceDialog;
    private Func<ImportFieldDataDialogViewModel, Task<ImportFieldDataDialogResult?>>? showImportFieldDataDialog;
    private Func<LabelAreaDialogViewModel, Task<LabelAreaDialogResult?>>? showLabelAreaDialog;
    private Func<LabelBlockParcelDialogViewModel, Task<LabelBlockParcelDialogResult?>>? showLabelBlockParcelDialog;
    private Func<LabelCornerNosDialogViewModel, Task<LabelCornerNosDialogResult?>>? showLabelCornerNosDialog;
    private Func<LabelDistanceOnlyDialogViewModel, Task<LabelDistanceOnlyDialogResult?>>? showLabelDistanceDialog;
    private Func<LabelParcelNoDialogViewModel, Task<LabelParcelNoDialogResult?>>? showLabelParcelNoDialog;
    private Func<LabelPointCoordinatesDialogViewModel, Task<PointCoordinateLabelDialogResult?>>? showLabelPointCoordinatesDialogAsync;
    /// <summary>
    /// These two hooks take the drawing itself rather than a view model. ApplyLayerChanges and
    /// ShowLayerThawDialog have their shapes.
    /// </summary>
    private Func<CadDrawing, Task>? showLayerDetails;
    private Func<CadDrawing, Task<LayerThawDialogResult?>>? showLayerThawDialog;
    /// <summary>
    /// The inputs are a bool, the current value and the option strings. ShowLineWeightSettings
    /// takes them in the same order.
    /// </summary>
    private Func<bool, string, IEnumerable<string>, Task<LineWeightSettingsResult?>>? showLineWeightSettings;
    private Func<LotInfoDialogViewModel, Task<LotInfoDialogResult?>>? showLotInfoDialog;
    private Func<ScPoint, ScPoint, float, string, Task<MTextEditorResult?>>? showMTextEditorDialogAsync;
    /// <summary>
    /// Settings go in and the edited settings (or null) come back. EditOsnapSettings matches this
    /// shape.
    /// </summary>
    private Func<OsnapSettings, Task<OsnapSettings?>>? showObjectSnapSettingsDialogAsync;
    private Func<PartitionDialogViewModel, Task<PartitionDialogResult?>>? showPartitionDialog;
    private Func<PlanCertificationDialogViewModel, Task<PlanCertificationDialogResult?>>? showPlanCertificationDialog;
    private Func<PolyDirCoordinatesDialogViewModel, Task<PolyDirCoordinatesDialogResult?>>? showPolyDirCoordinatesDialog;
    /// <summary>
    /// The answer is a nullable PolylineByDirectionStartMethod. ShowPolyDirStartMethodDialog
    /// returns default for it, which for a nullable type is null.
    /// </summary>
    private Func<PolyDirStartMethodDialogViewModel, Task<PolylineByDirectionStartMethod?>>? showPolyDirStartDialog;
    private Func<ProjectNotInSyncFolderViewModel, Task<ProjectNotInSyncFolderDialogResult>>? showProjectNotInSyncDialog;
    private Func<RinexConverterViewModel, Task>? showRinexConverterDialog;
    private Func<SegmentLabelerDialogViewModel, Task<SegmentLabelerDialogResult?>>? showSegmentLabelerDialog;
    private Func<TableClaimantDialogViewModel, Task<TableClaimantDialogResult?>>? showTableClaimantDialog;
    /// <summary>
    /// Takes the available text styles plus the current style name. ShowTextStyleDialog has this
    /// shape.
    /// </summary>
    private Func<IEnumerable<CadTextStyle>, string, Task<TextStyleDialogResult?>>? showTextStyleDialog;
    private Func<TextToPointsDialogViewModel, Task<TextToPointsDialogResult?>>? showTextToPointsDialog;
    private Func<TitleTechDescDialogViewModel, Task<TitleTechDescDialogResult?>>? showTitleTechDescDialog;
    private Func<UpdateCornerNoLabelsDialogViewModel, Task<UpdateCornerNoLabelsDialogResult?>>? showUpdateCornerNoDialog;
    private Func<UpdateTextHeightDialogViewModel, Task<UpdateTextHeightOptions?>>? showUpdateTextHeightDialog;
    private Func<VolumeManagerDialogViewModel, Task>? showVolumeManagerDialog;
    /// <summary>
    /// The last hook shown, and like the other Task-only hooks it returns nothing but completion.
    /// </summary>
    private Func<XDataListViewModel, Task>? showXDataListDialog;

    private sealed partial class DelegateCache
    {
        /// <summary>
        /// Created once by the static initializer, and readonly stops it being replaced. No fields
        /// are shown on the class and its methods read none, so every user of Instance gets the
        /// same answers. Its methods are instance members, so a delegate made from
        /// Instance.SomeMethod captures this object as its target.
        /// </summary>
        public static readonly DelegateCache Instance = new DelegateCache();

        /// <summary>
        /// Task.FromResult hands back an already completed task, so an await on it continues
        /// straight away with no UI shown. The caller receives null as the answer.
        /// </summary>
        internal Task<string?> PromptForText() => Task.FromResult<string?>(null);

        internal Task<string?> PromptForFilePath() => Task.FromResult<string?>(null);

        /// <summary>
        /// The string argument is accepted only to match a Func&lt;string, Task&lt;string?&gt;&gt;
        /// hook. It is never read, so every input produces the same null.
        /// </summary>
        internal Task<string?> PromptForName(string value) => Task.FromResult<string?>(null);

        internal Task<string?> PromptForSavePath(string value) => Task.FromResult<string?>(null);

        internal Task<string?> PromptForExistingFile(string value) => Task.FromResult<string?>(null);

        /// <summary>
        /// Returns null whatever start path is passed in, so code awaiting a browse result gets no
        /// selection.
        /// </summary>
        internal Task<DrawingDirectoryBrowserResult?> BrowseDrawingDirectory(string value) =>
            Task.FromResult<DrawingDirectoryBrowserResult?>(null);

        /// <summary>
        /// The only member here that does real work. FileOpenerService.Current is read on each
        /// call, so whatever instance it holds at that moment handles the path. The method is not
        /// async, so an exception thrown synchronously by OpenFileAsync reaches the caller directly
        /// instead of being stored in a task.
        /// </summary>
        internal Task<FileOpenResult> OpenFileFromShell(string path) => FileOpenerService.Current.OpenFileAsync(path);

        /// <summary>
        /// The string input is dropped and null comes back, so no CreateProjectResult is ever
        /// produced here.
        /// </summary>
        internal Task<CreateProjectResult?> PromptCreateProject(string value) =>
            Task.FromResult<CreateProjectResult?>(null);

        internal Task<string?> PromptForDirectory(string value) => Task.FromResult<string?>(null);

        /// <summary>
        /// The suggested name or path argument is ignored, and a null SaveAsDialogResult means
        /// there is no target to save to.
        /// </summary>
        internal Task<SaveAsDialogResult?> ShowSaveAsDialog(string value) => Task.FromResult<SaveAsDialogResult?>(null);

        internal Task<string?> PromptForDefaultText() => Task.FromResult<string?>(null);

        /// <summary>
        /// Completes at once and leaves the CloudSyncViewModel exactly as the caller passed it.
        /// </summary>
        internal Task RunCloudSyncDialog(CloudSyncViewModel viewModel) => Task.CompletedTask;

        internal Task<string?> PromptForLabel(string value) => Task.FromResult<string?>(null);

        internal Task<ProjectNotInSyncFolderDialogResult> ShowProjectNotInSyncFolderDialog(ProjectNotInSyncFolderViewModel viewModel) =>
            Task.FromResult(ProjectNotInSyncFolderDialogResult.Cancel);

        /// <summary>
        /// Returns null even when items holds entries. A caller gets no selection from a list of
        /// any length.
        /// </summary>
        internal Task<CloudItemInfo?> SelectFromItemList(IReadOnlyList<CloudItemInfo> items) =>
            Task.FromResult<CloudItemInfo?>(null);

        /// <summary>
        /// Always resolves the conflict with CloudConflictResolution.First, so the first side wins with no
        /// user choice. Code that reaches this expects an answer, not a cancellation.
        /// </summary>
        internal Task<CloudConflictResolution> ResolveItem(ProjectConflict conflict) => Task.FromResult(CloudConflictResolution.First);

        /// <summary>
        /// Answers Discard rather than a cancelling choice. Whatever a caller does on Discard
        /// happens for this document without the user being asked.
        /// </summary>
        internal Task<SaveChangesChoice> ShowSaveChangesForCadDocument(CadOpenDocument document) =>
            Task.FromResult(SaveChangesChoice.Discard);

        /// <summary>
        /// The count is ignored: 0, 1 or 5 all give Discard, the same answer the per-document
        /// version gives.
        /// </summary>
        internal Task<SaveChangesChoice> ShowSaveChangesForIndex(int count) => Task.FromResult(SaveChangesChoice.Discard);

        /// <summary>
        /// A constant false, so any flow gated on this confirmation does not go ahead.
        /// </summary>
        internal Task<bool> ConfirmAction() => Task.FromResult(false);

        /// <summary>
        /// Synchronous and constant. It reports false for every call and never inspects any state.
        /// </summary>
        internal bool HasPendingChanges() => false;

        /// <summary>
        /// Returns null even though it received settings. A caller that wants the unchanged
        /// settings must keep its own reference.
        /// </summary>
        internal Task<AppSettings?> EditAppSettings(AppSettings settings) => Task.FromResult<AppSettings?>(null);

        /// <summary>
        /// Completes immediately and does nothing with the drawing.
        /// </summary>
        internal Task ApplyLayerChanges(CadDrawing drawing) => Task.CompletedTask;

        internal Task<ConvertLayerDialogResult?> ShowConvertLayerDialog(ConvertLayerDialogViewModel viewModel) =>
            Task.FromResult<ConvertLayerDialogResult?>(null);

        internal Task<LayerThawDialogResult?> ShowLayerThawDialog(CadDrawing drawing) =>
            Task.FromResult<LayerThawDialogResult?>(null);

        /// <summary>
        /// The existing text is not read. The null result carries no edited content back.
        /// </summary>
        internal Task<MTextEditorResult?> ShowMTextEditorForText(ScText text) => Task.FromResult<MTextEditorResult?>(null);

        /// <summary>
        /// The two points, the height and the initial text are all ignored, so no MText is produced
        /// from them.
        /// </summary>
        internal Task<MTextEditorResult?> ShowMTextEditorAt(ScPoint first, ScPoint second, float height, string text) =>
            Task.FromResult<MTextEditorResult?>(null);

        /// <summary>
        /// The option list is never enumerated. A lazily built sequence passed in is therefore
        /// never evaluated.
        /// </summary>
        internal Task<string?> PromptForTemplateText(string title, IEnumerable<string> options, string defaultValue) =>
            Task.FromResult<string?>(null);

        /// <summary>
        /// Ignores the display flag, the current value and the options, and returns null.
        /// </summary>
        internal Task<LineWeightSettingsResult?> ShowLineWeightSettings(bool displayLineWeight, string current, IEnumerable<string> options) =>
            Task.FromResult<LineWeightSettingsResult?>(null);

        /// <summary>
        /// Returns null, not the settings it was given, so an unchanged snap setup does not
        /// round-trip through this method.
        /// </summary>
        internal Task<OsnapSettings?> EditOsnapSettings(OsnapSettings settings) => Task.FromResult<OsnapSettings?>(null);

        /// <summary>
        /// Gets a view model rather than settings, yet still answers null without reading it.
        /// </summary>
        internal Task<CadDrawingUnitsSettings?> EditDrawingUnits(DrawingUnitsDialogViewModel viewModel) =>
            Task.FromResult<CadDrawingUnitsSettings?>(null);

        internal Task<CenterParcelLabelDialogResult?> ShowCenterParcelLabelDialog(CenterParcelLabelDialogViewModel viewModel) =>
            Task.FromResult<CenterParcelLabelDialogResult?>(null);

        internal Task<LabelParcelNoDialogResult?> ShowLabelParcelNoDialog(LabelParcelNoDialogViewModel viewModel) =>
            Task.FromResult<LabelParcelNoDialogResult?>(null);

        internal Task<LabelCornerNosDialogResult?> ShowLabelCornerNosDialog(LabelCornerNosDialogViewModel viewModel) =>
            Task.FromResult<LabelCornerNosDialogResult?>(null);

        internal Task<UpdateCornerNoLabelsDialogResult?> ShowUpdateCornerNoLabelsDialog(UpdateCornerNoLabelsDialogViewModel viewModel) =>
            Task.FromResult<UpdateCornerNoLabelsDialogResult?>(null);

        internal Task<UpdateTextHeightOptions?> ShowUpdateTextHeightDialog(UpdateTextHeightDialogViewModel viewModel) =>
            Task.FromResult<UpdateTextHeightOptions?>(null);

        internal Task<ChangeTextWidthFactorDialogResult?> ShowChangeTextWidthFactorDialog(ChangeTextWidthFactorDialogViewModel viewModel) =>
            Task.FromResult<ChangeTextWidthFactorDialogResult?>(null);

        internal Task<LabelAreaDialogResult?> ShowLabelAreaDialog(LabelAreaDialogViewModel viewModel) =>
            Task.FromResult<LabelAreaDialogResult?>(null);

        /// <summary>
        /// Written with default instead of null. For this nullable result type, default is null, so
        /// the outcome matches the neighbouring methods.
        /// </summary>
        internal Task<PolylineByDirectionStartMethod?> ShowPolyDirStartMethodDialog(PolyDirStartMethodDialogViewModel viewModel) =>
            Task.FromResult<PolylineByDirectionStartMethod?>(default);

        internal Task<PolyDirCoordinatesDialogResult?> ShowPolyDirCoordinatesDialog(PolyDirCoordinatesDialogViewModel viewModel) =>
            Task.FromResult<PolyDirCoordinatesDialogResult?>(null);

        internal Task<CalloutLabelDialogResult?> ShowCalloutLabelDialog(CalloutLabelDialogViewModel viewModel) =>
            Task.FromResult<CalloutLabelDialogResult?>(null);

        internal Task<AddSpacesToTextDialogResult?> ShowAddSpacesToTextDialog(AddSpacesToTextDialogViewModel viewModel) =>
            Task.FromResult<AddSpacesToTextDialogResult?>(null);

        /// <summary>
        /// The FindTextViewModel is left untouched, and the Task completes synchronously.
        /// </summary>
        internal Task RunFindText(FindTextViewModel viewModel) => Task.CompletedTask;

        internal Task<ConformanceReportDialogResult?> ShowConformanceReportDialog(ConformanceReportDialogViewModel viewModel) =>
            Task.FromResult<ConformanceReportDialogResult?>(null);

        internal Task<ConformityDialogResult?> ShowConformityDialog(ConformityDialogViewModel viewModel) =>
            Task.FromResult<ConformityDialogResult?>(null);

        internal Task<LabelBlockParcelDialogResult?> ShowLabelBlockParcelDialog(LabelBlockParcelDialogViewModel viewModel) =>
            Task.FromResult<LabelBlockParcelDialogResult?>(null);

        internal Task<LabelDistanceOnlyDialogResult?> ShowLabelDistanceOnlyDialog(LabelDistanceOnlyDialogViewModel viewModel) =>
            Task.FromResult<LabelDistanceOnlyDialogResult?>(null);

        internal Task<SegmentLabelerDialogResult?> ShowSegmentLabelerDialog(SegmentLabelerDialogViewModel viewModel) =>
            Task.FromResult<SegmentLabelerDialogResult?>(null);

        internal Task<ClaimantLabelDialogResult?> ShowClaimantLabelDialog(ClaimantLabelManualViewModel viewModel) =>
            Task.FromResult<ClaimantLabelDialogResult?>(null);

        internal Task<TableClaimantDialogResult?> ShowTableClaimantDialog(TableClaimantDialogViewModel viewModel) =>
            Task.FromResult<TableClaimantDialogResult?>(null);

        internal Task<GeoLabelDialogResult?> ShowGeoLabelDialog(GeoLabelDialogViewModel viewModel) =>
            Task.FromResult<GeoLabelDialogResult?>(null);

        /// <summary>
        /// Like every Show method that takes a view model, it answers null and never reads or
        /// changes its argument.
        /// </summary>
        internal Task<GridConvergenceDialogResult?> ShowGridConvergenceDialog(GridConvergenceDialogViewModel viewModel) =>
            Task.FromResult<GridConvergenceDialogResult?>(null);

        internal Task<PointCoordinateLabelDialogResult?> ShowPointCoordinateLabelDialog(LabelPointCoordinatesDialogViewModel viewModel) =>
            Task.FromResult<PointCoordinateLabelDialogResult?>(null);

        internal Task<ArcToSegmentsDialogResult?> ShowArcToSegmentsDialog(ArcToSegmentsDialogViewModel viewModel) =>
            Task.FromResult<ArcToSegmentsDialogResult?>(null);

        internal Task<CornerTreatmentDialogResult?> ShowCornerTreatmentDialog(CornerTreatmentDialogViewModel viewModel) =>
            Task.FromResult<CornerTreatmentDialogResult?>(null);

        internal Task<CreatePointsDialogResult?> ShowCreatePointsDialog(CreatePointsDialogViewModel viewModel) =>
            Task.FromResult<CreatePointsDialogResult?>(null);

        internal Task<CreateSurveyPointDialogResult?> ShowCreateSurveyPointDialog(CreateSurveyPointDialogViewModel viewModel) =>
            Task.FromResult<CreateSurveyPointDialogResult?>(null);

        internal Task<ImportFieldDataDialogResult?> ShowImportFieldDataDialog(ImportFieldDataDialogViewModel viewModel) =>
            Task.FromResult<ImportFieldDataDialogResult?>(null);

        internal Task<TextToPointsDialogResult?> ShowTextToPointsDialog(TextToPointsDialogViewModel viewModel) =>
            Task.FromResult<TextToPointsDialogResult?>(null);

        /// <summary>
        /// These Run methods give back only a completed task. Any state a caller checks on the view
        /// model afterwards is whatever the caller set before the call.
        /// </summary>
        internal Task RunGnssNetwork(GnssNetworkViewModel viewModel) => Task.CompletedTask;

        internal Task RunRinexConverter(RinexConverterViewModel viewModel) => Task.CompletedTask;

        internal Task RunVolumeManager(VolumeManagerDialogViewModel viewModel) => Task.CompletedTask;

        internal Task<PartitionDialogResult?> ShowPartitionDialog(PartitionDialogViewModel viewModel) =>
            Task.FromResult<PartitionDialogResult?>(null);

        internal Task<LotInfoDialogResult?> ShowLotInfoDialog(LotInfoDialogViewModel viewModel) =>
            Task.FromResult<LotInfoDialogResult?>(null);

        internal Task<EditLotInfoDialogResult?> ShowEditLotInfoDialog(EditLotInfoDialogViewModel viewModel) =>
            Task.FromResult<EditLotInfoDialogResult?>(null);

        internal Task<PlanCertificationDialogResult?> ShowPlanCertificationDialog(PlanCertificationDialogViewModel viewModel) =>
            Task.FromResult<PlanCertificationDialogResult?>(null);

        internal Task<TitleTechDescDialogResult?> ShowTitleTechDescDialog(TitleTechDescDialogViewModel viewModel) =>
            Task.FromResult<TitleTechDescDialogResult?>(null);

        /// <summary>
        /// The styles sequence is never enumerated and the current style name is ignored. The
        /// answer is null.
        /// </summary>
        internal Task<TextStyleDialogResult?> ShowTextStyleDialog(IEnumerable<CadTextStyle> styles, string currentStyle) =>
            Task.FromResult<TextStyleDialogResult?>(null);

        /// <summary>
        /// Its three-string shape matches the showTextViewerDialogAsync field, and it finishes at
        /// once with none of the strings read.
        /// </summary>
        internal Task ApplyTextSettings(string first, string second, string third) => Task.CompletedTask;

        internal Task RunXDataList(XDataListViewModel viewModel) => Task.CompletedTask;

        /// <summary>
        /// Returns null rather than the record it was given, so no edited survey info comes back.
        /// </summary>
        internal Task<SurveyInfoRecord?> EditSurveyInfoRecord(SurveyInfoRecord record) =>
            Task.FromResult<SurveyInfoRecord?>(null);

        internal Task<SurveyLocationSelection?> ShowSurveyLocationSelection(SurveyInfoRecord record) =>
            Task.FromResult<SurveyLocationSelection?>(null);

        /// <summary>
        /// The Confirm methods that take a view model all answer false, the same as ConfirmAction,
        /// without looking at the view model.
        /// </summary>
        internal Task<bool> ConfirmGeodeticEngineerInfo(GeodeticEngineerInfoDialogViewModel viewModel) => Task.FromResult(false);

        internal Task<bool> ConfirmApprovingSignatory(ApprovingSignatoryDialogViewModel viewModel) => Task.FromResult(false);

        internal Task<DarSignatoryRecord?> EditDarSignatory(DarSignatoryRecord record) =>
            Task.FromResult<DarSignatoryRecord?>(null);

        internal Task<bool> ConfirmTiePointDatabase(TiePointDatabaseDialogViewModel viewModel) => Task.FromResult(false);

        internal Task<bool> ConfirmSolarObservation(SolarObservationDialogViewModel viewModel) => Task.FromResult(false);

        internal Task<bool> ConfirmScaleBlocks(ScaleBlocksDialogViewModel viewModel) => Task.FromResult(false);

        /// <summary>
        /// Uses default for a nullable result, which again means null.
        /// </summary>
        internal Task<RescaleDiagramDialogResult?> ShowRescaleDiagramDialog(RescaleDiagramDialogViewModel viewModel) =>
            Task.FromResult<RescaleDiagramDialogResult?>(default);

        internal Task<bool> ConfirmMappingFile(MappingFileDialogViewModel viewModel) => Task.FromResult(false);

        internal Task<PasteSurfaceDialogResult?> ShowPasteSurfaceDialog(PasteSurfaceDialogViewModel viewModel) =>
            Task.FromResult<PasteSurfaceDialogResult?>(null);

        internal Task<ScMultiBPolyDialogResult?> ShowScMultiBPolyDialog(ScMultiBPolyDialogViewModel viewModel) =>
            Task.FromResult<ScMultiBPolyDialogResult?>(null);

        /// <summary>
        /// Completes immediately and leaves the view model as given.
        /// </summary>
        internal Task RunTrackElevation(TrackElevationDialogViewModel viewModel) => Task.CompletedTask;

        internal Task<AdjoiningParcelInfoDialogResult?> ShowAdjoiningParcelInfoDialog(AdjoiningParcelInfoDialogViewModel viewModel) =>
            Task.FromResult<AdjoiningParcelInfoDialogResult?>(null);

        internal Task<bool> ConfirmAdjoiningParcelLines(AdjoiningParcelLinesDialogViewModel viewModel) => Task.FromResult(false);

        internal Task RunGeoCalc(GeoCalcDialogViewModel viewModel) => Task.CompletedTask;

        internal Task RunDmsDecimalConverter(DmsDecimalConverterDialogViewModel viewModel) => Task.CompletedTask;

        internal Task RunMoreSettingsLauncher(MoreSettingsLauncherDialogViewModel viewModel) => Task.CompletedTask;

        internal Task<bool> ConfirmStandardTitleBlocks(StandardTitleBlocksDialogViewModel viewModel) => Task.FromResult(false);

        internal Task<bool> ConfirmFieldNotesCover(FieldNotesCoverDialogViewModel viewModel) => Task.FromResult(false);

        internal Task<bool> ConfirmSketchPlanCertification(SketchPlanCertificationDialogViewModel viewModel) => Task.FromResult(false);

        internal Task<bool> ConfirmConformityCertification(ConformityCertificationDialogViewModel viewModel) => Task.FromResult(false);

        internal Task<bool> ConfirmAuthorityToPrint(AuthorityToPrintDialogViewModel viewModel) => Task.FromResult(false);

        internal Task<bool> ConfirmCustomSketchPlan(CustomSketchPlanDialogViewModel viewModel) => Task.FromResult(false);

        internal Task<bool> ConfirmOrthophotoImport(OrthophotoImportDialogViewModel viewModel) => Task.FromResult(false);

        internal Task<bool> ConfirmSeltaNoData(SeltaNoDataDialogViewModel viewModel) => Task.FromResult(false);

        internal Task<bool> ConfirmPreferences(PreferencesDialogViewModel viewModel) => Task.FromResult(false);

        internal Task<CreateCornerMonDialogResult?> ShowCreateCornerMonDialog(CreateCornerMonDialogViewModel viewModel) =>
            Task.FromResult<CreateCornerMonDialogResult?>(null);

        internal Task<UserDefinedPlotScaleDialogResult?> ShowUserDefinedPlotScaleDialog(UserDefinedPlotScaleDialogViewModel viewModel) =>
            Task.FromResult<UserDefinedPlotScaleDialogResult?>(null);

        /// <summary>
        /// Another default-for-nullable return, so the section guide input answer is null like its
        /// neighbours.
        /// </summary>
        internal Task<SectionGuideInputDialogResult?> ShowSectionGuideInputDialog(SectionGuideInputDialogViewModel viewModel) =>
            Task.FromResult<SectionGuideInputDialogResult?>(default);

        internal Task<SimpleSketchDialogResult?> ShowSimpleSketchDialog(SimpleSketchDialogViewModel viewModel) =>
            Task.FromResult<SimpleSketchDialogResult?>(null);

        internal Task<MigrateToSeltaNoDialogResult?> ShowMigrateToSeltaNoDialog(MigrateToSeltaNoDialogViewModel viewModel) =>
            Task.FromResult<MigrateToSeltaNoDialogResult?>(null);

        internal Task<ConvertTraverseDialogResult?> ShowConvertTraverseDialog(ConvertTraverseDialogViewModel viewModel) =>
            Task.FromResult<ConvertTraverseDialogResult?>(null);

        internal Task<TraverseEditorDialogResult?> ShowTraverseEditorDialog(TraverseEditorDialogViewModel viewModel) =>
            Task.FromResult<TraverseEditorDialogResult?>(null);

        /// <summary>
        /// Parameterless like PromptForText. It completes synchronously with null.
        /// </summary>
        internal Task<string?> PromptForTitle() => Task.FromResult<string?>(null);

        internal Task<string?> PromptForSubtitle() => Task.FromResult<string?>(null);

        internal Task<TraverseReportDialogResult?> ShowTraverseReportDialog(TraverseReportDialogViewModel viewModel) =>
            Task.FromResult<TraverseReportDialogResult?>(null);

        internal Task<string?> PromptForNote(string value) => Task.FromResult<string?>(null);

        /// <summary>
        /// Takes a string but returns a nullable DlsdExportOptions rather than text. The answer is
        /// null whatever the input.
        /// </summary>
        internal Task<DlsdExportOptions?> ResolveLookupResult(string value) => Task.FromResult<DlsdExportOptions?>(null);

        internal Task<SettingOutReportDialogResult?> ShowSettingOutReportDialog(SettingOutReportDialogViewModel viewModel) =>
            Task.FromResult<SettingOutReportDialogResult?>(null);

        /// <summary>
        /// The request object is accepted and ignored, and the returned task is already complete.
        /// </summary>
        internal Task RunRequestAction(ReportCompletionRequest request) => Task.CompletedTask;

        internal Task<string?> PromptForCaption(string value) => Task.FromResult<string?>(null);

        internal Task<string?> PromptForLocation(string value) => Task.FromResult<string?>(null);

        /// <summary>
        /// One of a run of string-in, string-out prompts that all ignore their argument and answer
        /// null.
        /// </summary>
        internal Task<string?> PromptForPrefix(string value) => Task.FromResult<string?>(null);

        internal Task<string?> PromptForSuffix() => Task.FromResult<string?>(null);

        internal Task<string?> PromptForComment(string value) => Task.FromResult<string?>(null);

        internal Task<string?> PromptForRemark(string value) => Task.FromResult<string?>(null);

        /// <summary>
        /// The last prompt in the class behaves like the others: the input string is dropped and
        /// the answer is null.
        /// </summary>
        internal Task<string?> PromptForReference(string value) => Task.FromResult<string?>(null);
    }
}
