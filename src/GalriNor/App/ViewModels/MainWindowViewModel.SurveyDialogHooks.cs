/*
 * Holds the replaceable async callbacks through which the main window view model opens dialogs,
 * file pickers and shell actions. Each callback is a delegate kept in its own private field behind
 * a public get/set property. Whoever assigns a property decides how the dialog or picker is shown.
 * The view model only awaits the returned Task and reads its result, which is a bool, a result
 * object, a nullable value or nothing. Every delegate field starts as null, so a delegate must be
 * assigned before it is invoked, or the call throws a NullReferenceException.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Threading;
using App.Validation;
using Alignment;
using GalriNor.App.Models;
using GalriNor.App.Models.Parcel;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Shell;
using GalriNor.App.Services.Survey;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Backing field for the approving-signatory hook. Like every delegate field in this part, it
    /// is declared nullable and holds null until the property setter stores a value.
    /// </summary>
    private Func<ApprovingSignatoryDialogViewModel, Task<bool>>? approvingSignatoryHandler;
    /// <summary>
    /// The property type is non-nullable while its field is nullable, so reading it before
    /// assignment still gives null despite the declared type. The setter stores the given delegate
    /// with no check, so assigning null is accepted, and a later assignment replaces the earlier
    /// delegate outright.
    /// </summary>
    public Func<ApprovingSignatoryDialogViewModel, Task<bool>> ShowApprovingSignatoryDialogAsync
    { get => approvingSignatoryHandler; set => approvingSignatoryHandler = value; }
    private Func<DarSignatoryRecord, Task<DarSignatoryRecord>>? darSignatoryHandler;
    /// <summary>
    /// Unlike the bool-returning hooks, this one receives a DarSignatoryRecord and returns a
    /// DarSignatoryRecord. The caller therefore gets a record of the same type as the awaited
    /// value, not just a yes/no flag.
    /// </summary>
    public Func<DarSignatoryRecord, Task<DarSignatoryRecord>> ShowDarSignatoryDialogAsync
    { get => darSignatoryHandler; set => darSignatoryHandler = value; }
    private Func<TiePointDatabaseDialogViewModel, Task<bool>>? showTiePointDatabaseDialog;
    /// <summary>
    /// Task&lt;bool&gt; hooks such as this take the dialog's view model and return only a flag. Any
    /// further data must come from the view model object itself, which the caller still holds a
    /// reference to after the await.
    /// </summary>
    public Func<TiePointDatabaseDialogViewModel, Task<bool>> ShowTiePointDatabaseDialogAsync
    { get => showTiePointDatabaseDialog; set => showTiePointDatabaseDialog = value; }
    private Func<SolarObservationDialogViewModel, Task<bool>>? showSolarObservationDialog;
    /// <summary>
    /// Same view-model-in, bool-out shape as the tie point hook. It uses its own field, so it can
    /// be assigned or left null independently of its neighbours.
    /// </summary>
    public Func<SolarObservationDialogViewModel, Task<bool>> ShowSolarObservationDialogAsync
    { get => showSolarObservationDialog; set => showSolarObservationDialog = value; }
    private Func<ScaleBlocksDialogViewModel, Task<bool>>? scaleBlocksHandler;
    /// <summary>
    /// Another bool-returning hook. Its field name follows the handler-suffix form, while some
    /// neighbours use a show-prefix form, so search by the property name when tracing assignments.
    /// </summary>
    public Func<ScaleBlocksDialogViewModel, Task<bool>> ShowScaleBlocksDialogAsync
    { get => scaleBlocksHandler; set => scaleBlocksHandler = value; }
    private Func<RescaleDiagramDialogViewModel, Task<RescaleDiagramDialogResult?>>? rescaleDiagramHandler;
    /// <summary>
    /// The result type is nullable, so the awaited value can be null as well as a populated
    /// RescaleDiagramDialogResult. Callers test for null before reading any member of it.
    /// </summary>
    public Func<RescaleDiagramDialogViewModel, Task<RescaleDiagramDialogResult?>>
        ShowRescaleDiagramDialogAsync
    { get => rescaleDiagramHandler; set => rescaleDiagramHandler = value; }
    private Func<MappingFileDialogViewModel, Task<bool>>? mappingFileHandler;
    public Func<MappingFileDialogViewModel, Task<bool>> ShowMappingFileDialogAsync
    { get => mappingFileHandler; set => mappingFileHandler = value; }
    private Func<PasteSurfaceDialogViewModel, Task<PasteSurfaceDialogResult>>? pasteSurfaceHandler;
    /// <summary>
    /// Here the result is a non-nullable PasteSurfaceDialogResult, unlike the rescale hook above.
    /// The declared contract therefore hands the caller a result object on each completion, and
    /// reads need no null test on the type's own terms.
    /// </summary>
    public Func<PasteSurfaceDialogViewModel, Task<PasteSurfaceDialogResult>> ShowPasteSurfaceDialogAsync
    { get => pasteSurfaceHandler; set => pasteSurfaceHandler = value; }
    private Func<ScMultiBPolyDialogViewModel, Task<ScMultiBPolyDialogResult>>? scMultiBPolyHandler;
    /// <summary>
    /// Result-object hook with a non-nullable result type, the same shape as the paste surface
    /// hook.
    /// </summary>
    public Func<ScMultiBPolyDialogViewModel, Task<ScMultiBPolyDialogResult>> ShowScMultiBPolyDialogAsync
    { get => scMultiBPolyHandler; set => scMultiBPolyHandler = value; }
    private Func<TrackElevationDialogViewModel, Task>? showTrackElevationDialog;
    /// <summary>
    /// Returns a bare Task, so awaiting it yields no value. The caller learns only that the handler
    /// finished, or sees whatever exception the returned Task carries.
    /// </summary>
    public Func<TrackElevationDialogViewModel, Task> ShowTrackElevationDialogAsync
    { get => showTrackElevationDialog; set => showTrackElevationDialog = value; }
    private Func<AdjoiningParcelInfoDialogViewModel, Task<AdjoiningParcelInfoDialogResult>>? adjoiningParcelInfoHandler;
    /// <summary>
    /// Declared across several lines, but the same shape as the other result-object hooks: view
    /// model in, non-nullable AdjoiningParcelInfoDialogResult out.
    /// </summary>
    public Func<AdjoiningParcelInfoDialogViewModel, Task<AdjoiningParcelInfoDialogResult>>
        ShowAdjoiningParcelInfoDialogAsync
    { get => adjoiningParcelInfoHandler; set => adjoiningParcelInfoHandler = value; }
    private Func<AdjoiningParcelLinesDialogViewModel, Task<bool>>? adjoiningParcelLinesHandler;
    /// <summary>
    /// Bool-returning hook for the adjoining parcel lines dialog. It is kept separate from the
    /// adjoining parcel info hook above, even though both take adjoining-parcel view models.
    /// </summary>
    public Func<AdjoiningParcelLinesDialogViewModel, Task<bool>> ShowAdjoiningParcelLinesDialogAsync
    { get => adjoiningParcelLinesHandler; set => adjoiningParcelLinesHandler = value; }
    private Func<GeoCalcDialogViewModel, Task>? geographicCalculatorHandler;
    /// <summary>
    /// This hook and the next two are written on single lines and each returns a plain Task with no
    /// result value, so awaiting them only signals completion.
    /// </summary>
    public Func<GeoCalcDialogViewModel, Task> ShowGeographicCalculatorDialogAsync { get => geographicCalculatorHandler; set => geographicCalculatorHandler = value; }
    private Func<DmsDecimalConverterDialogViewModel, Task>? dmsDecimalConverterHandler;
    public Func<DmsDecimalConverterDialogViewModel, Task> ShowDmsDecimalConverterDialogAsync { get => dmsDecimalConverterHandler; set => dmsDecimalConverterHandler = value; }
    private Func<MoreSettingsLauncherDialogViewModel, Task>? moreSettingsLauncherHandler;
    public Func<MoreSettingsLauncherDialogViewModel, Task> ShowMoreSettingsLauncherDialogAsync { get => moreSettingsLauncherHandler; set => moreSettingsLauncherHandler = value; }
    /// <summary>
    /// Bool-returning hook. Its field uses the show-prefix naming form, unlike the handler-suffix
    /// fields beside it.
    /// </summary>
    private Func<StandardTitleBlocksDialogViewModel, Task<bool>>? showStandardTitleBlocksDialog;
    public Func<StandardTitleBlocksDialogViewModel, Task<bool>> ShowStandardTitleBlocksDialogAsync { get => showStandardTitleBlocksDialog; set => showStandardTitleBlocksDialog = value; }
    private Func<FieldNotesCoverDialogViewModel, Task<bool>>? fieldNotesCoverHandler;
    public Func<FieldNotesCoverDialogViewModel, Task<bool>> ShowFieldNotesCoverDialogAsync { get => fieldNotesCoverHandler; set => fieldNotesCoverHandler = value; }
    /// <summary>
    /// The field name is a shortened form of the property name, so search for the property when
    /// tracing where this delegate is assigned.
    /// </summary>
    private Func<SketchPlanCertificationDialogViewModel, Task<bool>>? showSketchPlanCertDialog;
    public Func<SketchPlanCertificationDialogViewModel, Task<bool>> ShowSketchPlanCertificationDialogAsync { get => showSketchPlanCertDialog; set => showSketchPlanCertDialog = value; }
    private Func<ConformityCertificationDialogViewModel, Task<bool>>? conformityCertificationHandler;
    public Func<ConformityCertificationDialogViewModel, Task<bool>> ShowConformityCertificationDialogAsync { get => conformityCertificationHandler; set => conformityCertificationHandler = value; }
    private Func<AuthorityToPrintDialogViewModel, Task<bool>>? authorityToPrintHandler;
    public Func<AuthorityToPrintDialogViewModel, Task<bool>> ShowAuthorityToPrintDialogAsync { get => authorityToPrintHandler; set => authorityToPrintHandler = value; }
    private Func<CustomSketchPlanDialogViewModel, Task<bool>>? customSketchPlanHandler;
    public Func<CustomSketchPlanDialogViewModel, Task<bool>> ShowCustomSketchPlanDialogAsync { get => customSketchPlanHandler; set => customSketchPlanHandler = value; }
    private Func<OrthophotoImportDialogViewModel, Task<bool>>? orthophotoImportHandler;
    /// <summary>
    /// Unlike its neighbours, this property's own type is nullable, so callers check the property
    /// itself for null before invoking it, not only the result.
    /// </summary>
    public Func<OrthophotoImportDialogViewModel, Task<bool>>? ShowOrthophotoImportDialogAsync { get => orthophotoImportHandler; set => orthophotoImportHandler = value; }
    private Func<SeltaNoDataDialogViewModel, Task<bool>>? showSeltaNoDataDialog;
    public Func<SeltaNoDataDialogViewModel, Task<bool>> ShowSeltaNoDataDialogAsync { get => showSeltaNoDataDialog; set => showSeltaNoDataDialog = value; }
    private Func<PreferencesDialogViewModel, Task<bool>>? preferencesHandler;
    public Func<PreferencesDialogViewModel, Task<bool>> ShowPreferencesDialogAsync { get => preferencesHandler; set => preferencesHandler = value; }
    private Func<CreateCornerMonDialogViewModel, Task<CreateCornerMonDialogResult?>>? createCornerMonHandler;
    /// <summary>
    /// The result type is nullable, so null is a possible awaited value, distinct from a populated
    /// CreateCornerMonDialogResult.
    /// </summary>
    public Func<CreateCornerMonDialogViewModel, Task<CreateCornerMonDialogResult?>> ShowCreateCornerMonDialogAsync
    { get => createCornerMonHandler; set => createCornerMonHandler = value; }
    /// <summary>
    /// The field declaration spans two lines, and its name differs in form from the property it
    /// backs. Searching by the property name finds the assignments.
    /// </summary>
    private Func<UserDefinedPlotScaleDialogViewModel, Task<UserDefinedPlotScaleDialogResult?>>?
        showPlotScaleDialog;
    /// <summary>
    /// Nullable result type, like the rescale and corner monument hooks, so the caller must handle
    /// a null result.
    /// </summary>
    public Func<UserDefinedPlotScaleDialogViewModel, Task<UserDefinedPlotScaleDialogResult?>>
        ShowUserDefinedPlotScaleDialogAsync
    { get => showPlotScaleDialog; set => showPlotScaleDialog = value; }
    private Func<SectionGuideInputDialogViewModel, Task<SectionGuideInputDialogResult?>>? sectionGuideInputHandler;
    /// <summary>
    /// Another nullable-result hook. A null SectionGuideInputDialogResult is an outcome separate
    /// from any populated result.
    /// </summary>
    public Func<SectionGuideInputDialogViewModel, Task<SectionGuideInputDialogResult?>> ShowSectionGuideInputDialogAsync
    { get => sectionGuideInputHandler; set => sectionGuideInputHandler = value; }
    private Func<SimpleSketchDialogViewModel, Task<SimpleSketchDialogResult>>? showSimpleSketchDialog;
    /// <summary>
    /// Returns a non-nullable SimpleSketchDialogResult, in contrast to the nullable-result hooks
    /// just above.
    /// </summary>
    public Func<SimpleSketchDialogViewModel, Task<SimpleSketchDialogResult>> ShowSimpleSketchDialogAsync
    { get => showSimpleSketchDialog; set => showSimpleSketchDialog = value; }
    private Func<MigrateToSeltaNoDialogViewModel, Task<MigrateToSeltaNoDialogResult>>? migrateToSeltaNoHandler;
    /// <summary>
    /// Result-object hook whose property declaration spans three lines. Its shape is view model in,
    /// non-nullable result out.
    /// </summary>
    public Func<MigrateToSeltaNoDialogViewModel, Task<MigrateToSeltaNoDialogResult>>
        ShowMigrateToSeltaNoDialogAsync
    { get => migrateToSeltaNoHandler; set => migrateToSeltaNoHandler = value; }
    private Func<ConvertTraverseDialogViewModel, Task<ConvertTraverseDialogResult>>? convertTraverseHandler;
    /// <summary>
    /// Returns a non-nullable ConvertTraverseDialogResult, the same shape as the migrate hook
    /// above.
    /// </summary>
    public Func<ConvertTraverseDialogViewModel, Task<ConvertTraverseDialogResult>> ShowConvertTraverseDialogAsync
    { get => convertTraverseHandler; set => convertTraverseHandler = value; }
    private Func<TraverseEditorDialogViewModel, Task<TraverseEditorDialogResult>>? showTraverseEditorDialog;
    /// <summary>
    /// Returns a non-nullable TraverseEditorDialogResult. The two picker hooks that follow take no
    /// view model at all.
    /// </summary>
    public Func<TraverseEditorDialogViewModel, Task<TraverseEditorDialogResult>> ShowTraverseEditorDialogAsync
    { get => showTraverseEditorDialog; set => showTraverseEditorDialog = value; }
    /// <summary>
    /// Parameterless picker that takes no input and yields a string or null. Both the property and
    /// the awaited string are nullable, so callers check whether a delegate is set and whether the
    /// result is null.
    /// </summary>
    private Func<Task<string?>>? pickTraverseEditorReadFileHandler;
    public Func<Task<string?>>? PickTraverseEditorReadFileAsync
    { get => pickTraverseEditorReadFileHandler; set => pickTraverseEditorReadFileHandler = value; }
    /// <summary>
    /// Same shape as the read-file picker above, kept in a separate field so the read and write
    /// pickers can be assigned, or left null, independently.
    /// </summary>
    private Func<Task<string?>>? pickTraverseEditorWriteFileHandler;
    public Func<Task<string?>>? PickTraverseEditorWriteFileAsync
    { get => pickTraverseEditorWriteFileHandler; set => pickTraverseEditorWriteFileHandler = value; }
    private Func<TraverseReportDialogViewModel, Task<TraverseReportDialogResult>>? showTraverseReportDialog;
    /// <summary>
    /// Returns a non-nullable TraverseReportDialogResult. The report file picker below is a
    /// separate nullable hook.
    /// </summary>
    public Func<TraverseReportDialogViewModel, Task<TraverseReportDialogResult>> ShowTraverseReportDialogAsync
    { get => showTraverseReportDialog; set => showTraverseReportDialog = value; }
    private Func<string, Task<string?>>? pickTraverseReportFileHandler;
    /// <summary>
    /// Takes one string argument and returns a nullable string. The property itself is nullable
    /// too, so there are two null checks before a usable value is available.
    /// </summary>
    public Func<string, Task<string?>>? PickTraverseReportFileAsync
    { get => pickTraverseReportFileHandler; set => pickTraverseReportFileHandler = value; }
    private Func<string, Task<DlsdExportOptions>>? pickDlsdXmlFileAsync;
    /// <summary>
    /// Takes a string like the other pickers but returns a DlsdExportOptions value instead of a
    /// string. That result type is not marked nullable, while the property is.
    /// </summary>
    public Func<string, Task<DlsdExportOptions>>? PickDlsdXmlFileAsync
    { get => pickDlsdXmlFileAsync; set => pickDlsdXmlFileAsync = value; }
    private Func<SettingOutReportDialogViewModel, Task<SettingOutReportDialogResult>>? settingOutReportHandler;
    /// <summary>
    /// Result-object hook for the setting-out report dialog, with a non-nullable result type.
    /// </summary>
    public Func<SettingOutReportDialogViewModel, Task<SettingOutReportDialogResult>> ShowSettingOutReportDialogAsync
    { get => settingOutReportHandler; set => settingOutReportHandler = value; }
    private Func<ReportCompletionRequest, Task>? reportCompletionHandler;
    /// <summary>
    /// Receives a ReportCompletionRequest instead of a dialog view model and returns a bare Task,
    /// so nothing flows back to the caller except completion.
    /// </summary>
    public Func<ReportCompletionRequest, Task> ShowReportCompletionDialogAsync
    { get => reportCompletionHandler; set => reportCompletionHandler = value; }
    private Func<string, Task<string?>>? pickSettingOutReportFileHandler;
    /// <summary>
    /// String-in, nullable-string-out picker on a nullable property. It is stored apart from the
    /// field notes picker below, although both share this exact signature.
    /// </summary>
    public Func<string, Task<string?>>? PickSettingOutReportFileAsync
    { get => pickSettingOutReportFileHandler; set => pickSettingOutReportFileHandler = value; }
    private Func<string, Task<string?>>? pickSettingOutFieldNotesFileHandler;
    /// <summary>
    /// Same signature as the setting-out report picker above. The two delegates are independent, so
    /// either can be null while the other is set.
    /// </summary>
    public Func<string, Task<string?>>? PickSettingOutFieldNotesFileAsync
    { get => pickSettingOutFieldNotesFileHandler; set => pickSettingOutFieldNotesFileHandler = value; }
    private Func<string, Task<string?>>? pickLdcReportFileHandler;
    /// <summary>
    /// One-line picker: a string in, a nullable string out, on a nullable property.
    /// </summary>
    public Func<string, Task<string?>>? PickLdcReportFileAsync { get => pickLdcReportFileHandler; set => pickLdcReportFileHandler = value; }
    private Func<Task<string?>>? pickLdcTdOpenFileHandler;
    /// <summary>
    /// A no-argument open picker, in contrast to the three save pickers around it, which each take
    /// a string argument.
    /// </summary>
    public Func<Task<string?>>? PickLdcTdOpenFileAsync { get => pickLdcTdOpenFileHandler; set => pickLdcTdOpenFileHandler = value; }
    private Func<string, Task<string?>>? pickLdcTdSaveFileHandler;
    /// <summary>
    /// String-in, nullable-string-out save picker. It is stored separately from the coordinates
    /// save picker that follows, despite the identical signature.
    /// </summary>
    public Func<string, Task<string?>>? PickLdcTdSaveFileAsync { get => pickLdcTdSaveFileHandler; set => pickLdcTdSaveFileHandler = value; }
    private Func<string, Task<string?>>? pickLdcCoordinatesSaveFileHandler;
    /// <summary>
    /// Same shape as the save picker above. Each hook keeps its own field, so assigning one never
    /// affects another.
    /// </summary>
    public Func<string, Task<string?>>? PickLdcCoordinatesSaveFileAsync { get => pickLdcCoordinatesSaveFileHandler; set => pickLdcCoordinatesSaveFileHandler = value; }
    private Func<string, Task<string?>>? pickOneProcessWorkflowTitleTdSaveFileHandler;
    /// <summary>
    /// Another string-in, nullable-string-out save picker, on the longest single-line declaration
    /// in this part.
    /// </summary>
    public Func<string, Task<string?>>? PickOneProcessWorkflowTitleTdSaveFileAsync { get => pickOneProcessWorkflowTitleTdSaveFileHandler; set => pickOneProcessWorkflowTitleTdSaveFileHandler = value; }
    private Func<Task<IReadOnlyList<string>?>>? pickOneProcessWorkflowTitleOcrImagesAsync;
    /// <summary>
    /// Returns a nullable read-only list of strings, so a null result and an empty list are two
    /// distinct outcomes the caller may need to tell apart.
    /// </summary>
    public Func<Task<IReadOnlyList<string>?>>? PickOneProcessWorkflowTitleOcrImagesAsync
    { get => pickOneProcessWorkflowTitleOcrImagesAsync; set => pickOneProcessWorkflowTitleOcrImagesAsync = value; }
    private Func<Task<OneProcessWorkflowTitleOcrPasteResult>>? pasteOneProcessWorkflowTitleOcrImagesHandler;
    /// <summary>
    /// Parameterless and nullable like the image picker above, but it yields a
    /// OneProcessWorkflowTitleOcrPasteResult instead of a list.
    /// </summary>
    public Func<Task<OneProcessWorkflowTitleOcrPasteResult>>? PasteOneProcessWorkflowTitleOcrImagesAsync
    { get => pasteOneProcessWorkflowTitleOcrImagesHandler; set => pasteOneProcessWorkflowTitleOcrImagesHandler = value; }
    private Func<GenerateSettingPointsDialogViewModel, Task<GenerateSettingPointsDialogResult>>? generateSettingPointsHandler;
    /// <summary>
    /// Result-object hook whose declaration spans three lines. It returns a non-nullable
    /// GenerateSettingPointsDialogResult.
    /// </summary>
    public Func<GenerateSettingPointsDialogViewModel, Task<GenerateSettingPointsDialogResult>>
        ShowGenerateSettingPointsDialogAsync
    { get => generateSettingPointsHandler; set => generateSettingPointsHandler = value; }
    private Func<CreateSetoutPointsDialogViewModel, Task<CreateSetoutPointsDialogResult>>? createSetoutPointsHandler;
    /// <summary>
    /// Same multi-line layout and non-nullable result shape as the generate setting points hook.
    /// </summary>
    public Func<CreateSetoutPointsDialogViewModel, Task<CreateSetoutPointsDialogResult>>
        ShowCreateSetoutPointsDialogAsync
    { get => createSetoutPointsHandler; set => createSetoutPointsHandler = value; }
    private Func<ExportSetoutPointsDialogViewModel, Task<ExportSetoutPointsDialogResult>>? exportSetoutPointsHandler;
    /// <summary>
    /// Returns a non-nullable ExportSetoutPointsDialogResult. Several of the nullable hooks that
    /// follow also concern set-out point export.
    /// </summary>
    public Func<ExportSetoutPointsDialogViewModel, Task<ExportSetoutPointsDialogResult>>
        ShowExportSetoutPointsDialogAsync
    { get => exportSetoutPointsHandler; set => exportSetoutPointsHandler = value; }
    private Func<string, Task<string?>>? pickExportSetoutPointsFileHandler;
    /// <summary>
    /// Nullable picker taking one string and returning a nullable string, the same shape as the
    /// poly JSON picker below.
    /// </summary>
    public Func<string, Task<string?>>? PickExportSetoutPointsFileAsync
    { get => pickExportSetoutPointsFileHandler; set => pickExportSetoutPointsFileHandler = value; }
    private Func<string, Task<string?>>? pickExportPolyJsonFileHandler;
    /// <summary>
    /// Same signature as the set-out points export picker above, but stored in its own field.
    /// </summary>
    public Func<string, Task<string?>>? PickExportPolyJsonFileAsync
    { get => pickExportPolyJsonFileHandler; set => pickExportPolyJsonFileHandler = value; }
    private Func<ExportSetoutPointsPostExportRequest, Task<ExportSetoutPointsPostExportAction>>? decidePostExportAction;
    /// <summary>
    /// The field name decidePostExportAction differs from the property name, so search for the
    /// property when tracing assignments. The hook takes an ExportSetoutPointsPostExportRequest and
    /// yields an ExportSetoutPointsPostExportAction value.
    /// </summary>
    public Func<ExportSetoutPointsPostExportRequest, Task<ExportSetoutPointsPostExportAction>>
        ShowExportSetoutPointsCompleteDialogAsync
    { get => decidePostExportAction; set => decidePostExportAction = value; }
    /// <summary>Optional: open a folder in the OS file manager.</summary>
    private Func<string, Task<FileExplorerLaunchResult>>? openExportSetoutPointsFolderHandler;
    /// <summary>
    /// The property is nullable, so callers check it before invoking it. It takes one string, and
    /// the outcome comes back as a FileExplorerLaunchResult value.
    /// </summary>
    public Func<string, Task<FileExplorerLaunchResult>>? OpenExportSetoutPointsFolderAsync
    { get => openExportSetoutPointsFolderHandler; set => openExportSetoutPointsFolderHandler = value; }
    private Func<string, Task<FileExplorerLaunchResult>>? openExportSetoutPointsFileLocationHandler;
    /// <summary>
    /// Same signature as the folder hook above, but stored in its own field, so the two can hold
    /// different delegates or be null independently.
    /// </summary>
    public Func<string, Task<FileExplorerLaunchResult>>? OpenExportSetoutPointsFileLocationAsync
    { get => openExportSetoutPointsFileLocationHandler; set => openExportSetoutPointsFileLocationHandler = value; }
    private Func<string, Task<SetoutPointsBluetoothSendResult>>? sendExportSetoutPointsBluetoothHandler;
    /// <summary>
    /// Nullable like the two shell hooks above. It takes one string, and the outcome arrives as a
    /// SetoutPointsBluetoothSendResult value.
    /// </summary>
    public Func<string, Task<SetoutPointsBluetoothSendResult>>? SendExportSetoutPointsBluetoothAsync
    { get => sendExportSetoutPointsBluetoothHandler; set => sendExportSetoutPointsBluetoothHandler = value; }
    private Func<ImportFileDialogViewModel, Task<ImportFileDialogResult>>? importFileHandler;
    /// <summary>
    /// Result-object hook with a non-nullable ImportFileDialogResult.
    /// </summary>
    public Func<ImportFileDialogViewModel, Task<ImportFileDialogResult>> ShowImportFileDialogAsync
    { get => importFileHandler; set => importFileHandler = value; }
    private Func<GenerateTinSurfaceDialogViewModel, Task<GenerateTinSurfaceDialogResult>>? generateTinSurfaceHandler;
    /// <summary>
    /// Returns a non-nullable GenerateTinSurfaceDialogResult. The break line, daylighting and TIN
    /// section hooks below follow the same pattern.
    /// </summary>
    public Func<GenerateTinSurfaceDialogViewModel, Task<GenerateTinSurfaceDialogResult>> ShowGenerateTinSurfaceDialogAsync
    { get => generateTinSurfaceHandler; set => generateTinSurfaceHandler = value; }
    private Func<CreateBreakLineDialogViewModel, Task<CreateBreakLineDialogResult>>? createBreakLineHandler;
    public Func<CreateBreakLineDialogViewModel, Task<CreateBreakLineDialogResult>> ShowCreateBreakLineDialogAsync
    { get => createBreakLineHandler; set => createBreakLineHandler = value; }
    private Func<DaylightingDialogViewModel, Task<DaylightingDialogResult>>? daylightingHandler;
    /// <summary>
    /// View model in, non-nullable DaylightingDialogResult out.
    /// </summary>
    public Func<DaylightingDialogViewModel, Task<DaylightingDialogResult>> ShowDaylightingDialogAsync
    { get => daylightingHandler; set => daylightingHandler = value; }
    private Func<ParcelCsvDialogViewModel, Task<ParcelCsvDialogResult>>? parcelCsvHandler;
    /// <summary>
    /// Returns a non-nullable ParcelCsvDialogResult. The parcel database hook below returns only a
    /// bool.
    /// </summary>
    public Func<ParcelCsvDialogViewModel, Task<ParcelCsvDialogResult>> ShowParcelCsvDialogAsync
    { get => parcelCsvHandler; set => parcelCsvHandler = value; }
    private Func<ParcelDatabaseDialogViewModel, Task<bool>>? parcelDatabaseHandler;
    public Func<ParcelDatabaseDialogViewModel, Task<bool>> ShowParcelDatabaseDialogAsync
    { get => parcelDatabaseHandler; set => parcelDatabaseHandler = value; }
    private Func<string, string, Task<string>>? exportParcelDatabaseCsvHandler;
    /// <summary>
    /// The only hook in this part that takes two arguments, both strings. It returns a non-nullable
    /// string, and unlike the Pick hooks, the property is not declared nullable.
    /// </summary>
    public Func<string, string, Task<string>> ExportParcelDatabaseCsvAsync { get => exportParcelDatabaseCsvHandler; set => exportParcelDatabaseCsvHandler = value; }
    private Func<TinSectionDialogViewModel, Task<TinSectionDialogResult>>? showTinSectionDialog;
    /// <summary>
    /// Returns a non-nullable TinSectionDialogResult.
    /// </summary>
    public Func<TinSectionDialogViewModel, Task<TinSectionDialogResult>> ShowTinSectionDialogAsync
    { get => showTinSectionDialog; set => showTinSectionDialog = value; }
    private Func<ContourOptionsDialogViewModel, Task<ContourOptionsDialogResult>>? contourOptionsHandler;
    /// <summary>
    /// Returns a non-nullable ContourOptionsDialogResult. The colour hook below returns a bare
    /// nullable value instead.
    /// </summary>
    public Func<ContourOptionsDialogViewModel, Task<ContourOptionsDialogResult>> ShowContourOptionsDialogAsync
    { get => contourOptionsHandler; set => contourOptionsHandler = value; }
    private Func<ContourColorDialogViewModel, Task<short?>>? contourColorHandler;
    /// <summary>
    /// Yields a nullable short, so a null result can be told apart from any short value, including
    /// zero.
    /// </summary>
    public Func<ContourColorDialogViewModel, Task<short?>> ShowContourColorDialogAsync
    { get => contourColorHandler; set => contourColorHandler = value; }
    private Func<InsertRemoveCornerActionDialogViewModel, Task<InsertRemoveCornerActionDialogResult>>? insertRemoveCornerActionHandler;
    /// <summary>
    /// Three-line declaration returning a non-nullable InsertRemoveCornerActionDialogResult.
    /// </summary>
    public Func<InsertRemoveCornerActionDialogViewModel, Task<InsertRemoveCornerActionDialogResult>>
        ShowInsertRemoveCornerActionDialogAsync
    { get => insertRemoveCornerActionHandler; set => insertRemoveCornerActionHandler = value; }
    private Func<ModifyBoundaryVertexModeDialogViewModel, Task<ModifyBoundaryVertexModeDialogResult>>? modifyBoundaryVertexModeHandler;
    /// <summary>
    /// Same shape as the insert/remove corner hook, with its own non-nullable result type.
    /// </summary>
    public Func<ModifyBoundaryVertexModeDialogViewModel, Task<ModifyBoundaryVertexModeDialogResult>>
        ShowModifyBoundaryVertexModeDialogAsync
    { get => modifyBoundaryVertexModeHandler; set => modifyBoundaryVertexModeHandler = value; }
    private Func<BlockSelectionModeDialogViewModel, Task<BlockSelectionModeDialogResult>>? blockSelectionModeHandler;
    /// <summary>
    /// Returns a non-nullable BlockSelectionModeDialogResult.
    /// </summary>
    public Func<BlockSelectionModeDialogViewModel, Task<BlockSelectionModeDialogResult>>
        ShowBlockSelectionModeDialogAsync
    { get => blockSelectionModeHandler; set => blockSelectionModeHandler = value; }
    private Func<MapDataDownloadDialogViewModel, Task<MapDataDownloadDialogResult>>? mapDataDownloadHandler;
    /// <summary>
    /// Returns a non-nullable MapDataDownloadDialogResult.
    /// </summary>
    public Func<MapDataDownloadDialogViewModel, Task<MapDataDownloadDialogResult>>
        ShowMapDataDownloadDialogAsync
    { get => mapDataDownloadHandler; set => mapDataDownloadHandler = value; }
    private Func<ExportToKmlDialogViewModel, Task<ExportToKmlDialogResult>>? exportToKmlHandler;
    /// <summary>
    /// Returns a non-nullable ExportToKmlDialogResult.
    /// </summary>
    public Func<ExportToKmlDialogViewModel, Task<ExportToKmlDialogResult>> ShowExportToKmlDialogAsync
    { get => exportToKmlHandler; set => exportToKmlHandler = value; }
    private Func<EditPointLabelsDialogViewModel, Task<bool>>? editPointLabelsHandler;
    /// <summary>
    /// Bool-returning hook. It and the five that follow take a view model and return only a flag.
    /// </summary>
    public Func<EditPointLabelsDialogViewModel, Task<bool>> ShowEditPointLabelsDialogAsync
    { get => editPointLabelsHandler; set => editPointLabelsHandler = value; }
    private Func<PointListDialogViewModel, Task<bool>>? pointListHandler;
    public Func<PointListDialogViewModel, Task<bool>> ShowPointListDialogAsync
    { get => pointListHandler; set => pointListHandler = value; }
    private Func<BuildingPadDialogViewModel, Task<bool>>? buildingPadHandler;
    public Func<BuildingPadDialogViewModel, Task<bool>> ShowBuildingPadDialogAsync
    { get => buildingPadHandler; set => buildingPadHandler = value; }
    private Func<AdjoiningParcelDialogViewModel, Task<bool>>? adjoiningParcelHandler;
    /// <summary>
    /// Bool-returning hook, separate from the adjoining parcel info and lines hooks earlier in this
    /// part.
    /// </summary>
    public Func<AdjoiningParcelDialogViewModel, Task<bool>> ShowAdjoiningParcelDialogAsync
    { get => adjoiningParcelHandler; set => adjoiningParcelHandler = value; }
    private Func<AlignParcelToMonumentsDialogViewModel, Task<bool>>? alignParcelToMonumentsHandler;
    public Func<AlignParcelToMonumentsDialogViewModel, Task<bool>> ShowAlignParcelToMonumentsDialogAsync
    { get => alignParcelToMonumentsHandler; set => alignParcelToMonumentsHandler = value; }
    private Func<AdjustParcelDialogViewModel, Task<bool>>? adjustParcelHandler;
    public Func<AdjustParcelDialogViewModel, Task<bool>> ShowAdjustParcelDialogAsync
    { get => adjustParcelHandler; set => adjustParcelHandler = value; }
    private Func<ImportTopoPointsDialogViewModel, Task<ImportTopoPointsDialogResult>>? importTopoPointsHandler;
    /// <summary>
    /// Returns a non-nullable ImportTopoPointsDialogResult.
    /// </summary>
    public Func<ImportTopoPointsDialogViewModel, Task<ImportTopoPointsDialogResult>>
        ShowImportTopoPointsDialogAsync
    { get => importTopoPointsHandler; set => importTopoPointsHandler = value; }
    private Func<PointGroupSelectorDialogViewModel, Task<string?>>? pickPointGroup;
    /// <summary>
    /// Returns a nullable string instead of a flag or result object, so the string itself is the
    /// outcome, and null is one of its possible values.
    /// </summary>
    public Func<PointGroupSelectorDialogViewModel, Task<string?>> ShowPointGroupSelectorDialogAsync
    { get => pickPointGroup; set => pickPointGroup = value; }
    private Func<ViewTin3dDialogViewModel, Task<ViewTin3dDialogResult>>? showViewTin3dDialog;
    /// <summary>
    /// Returns a non-nullable ViewTin3dDialogResult. The viewer hook below takes a scene object
    /// instead of a view model.
    /// </summary>
    public Func<ViewTin3dDialogViewModel, Task<ViewTin3dDialogResult>> ShowViewTin3dDialogAsync
    { get => showViewTin3dDialog; set => showViewTin3dDialog = value; }
    private Func<ViewTin3dScene, Task>? showTin3dScene;
    /// <summary>
    /// Takes a ViewTin3dScene, not a dialog view model, and returns a bare Task, so only completion
    /// reaches the caller.
    /// </summary>
    public Func<ViewTin3dScene, Task> ShowViewTin3dViewerAsync { get => showTin3dScene; set => showTin3dScene = value; }
    /// <summary>
    /// This field is the backing store for ShowTinViewOptionsWhenNoTin. It is a
    /// plain flag that defaults to false and is not tied to any viewer state in this class.
    /// </summary>
    private bool showTinViewOptionsWhenNoTin;
    /// <summary>
    /// Unlike every other member here, this is plain state rather than a delegate. The getter and
    /// setter only read and write the field, so setting it raises no change notification.
    /// </summary>
    public bool ShowTinViewOptionsWhenNoTin
    { get => showTinViewOptionsWhenNoTin; set => showTinViewOptionsWhenNoTin = value; }
    private Func<RaindropDialogViewModel, Task<RaindropDialogResult>>? raindropHandler;
    /// <summary>
    /// Returns a non-nullable RaindropDialogResult.
    /// </summary>
    public Func<RaindropDialogViewModel, Task<RaindropDialogResult>> ShowRaindropDialogAsync
    { get => raindropHandler; set => raindropHandler = value; }
    private Func<BdryEncoderDialogViewModel, Task<BdryEncoderDialogResult>>? bdryEncoderHandler;
    /// <summary>
    /// Returns a non-nullable BdryEncoderDialogResult, the same shape as the sideshot encoder hook
    /// below.
    /// </summary>
    public Func<BdryEncoderDialogViewModel, Task<BdryEncoderDialogResult>> ShowBdryEncoderDialogAsync
    { get => bdryEncoderHandler; set => bdryEncoderHandler = value; }
    private Func<SideshotEncoderDialogViewModel, Task<SideshotEncoderDialogResult>>? showSideshotEncoderDialog;
    /// <summary>
    /// Returns a non-nullable SideshotEncoderDialogResult.
    /// </summary>
    public Func<SideshotEncoderDialogViewModel, Task<SideshotEncoderDialogResult>> ShowSideshotEncoderDialogAsync
    { get => showSideshotEncoderDialog; set => showSideshotEncoderDialog = value; }
    private Func<Export2CadDialogViewModel, Task<Export2CadDialogResult>>? export2CadHandler;
    /// <summary>
    /// The last hook in this part. Like most result-object hooks here, its result type is not
    /// nullable; only the rescale, corner monument, plot scale and section guide hooks declare
    /// nullable results.
    /// </summary>
    public Func<Export2CadDialogViewModel, Task<Export2CadDialogResult>> ShowExport2CadDialogAsync
    { get => export2CadHandler; set => export2CadHandler = value; }
}
