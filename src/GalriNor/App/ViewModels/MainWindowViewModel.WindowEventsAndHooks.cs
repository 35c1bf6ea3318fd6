/*
 * Exposes the view model's outward hooks: four events whose handler lists are updated without
 * locks through compare-and-swap loops, and a long run of settable delegate properties through
 * which asynchronous callbacks (named for dialogs, pickers and confirmations) are supplied from
 * outside and read back. Each hook property only stores and returns its delegate in a private
 * field. A hook therefore stays null until assigned, and a second assignment replaces the first.
 * EnsureAppFolders asks appPathService to set up the application's folders and logs how many were
 * created and how many already existed. On failure it reports the error in StatusText and the log
 * instead of throwing.
 */
using GalriNor.App.Models;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Handlers live in the redrawRequested field. An event with custom accessors cannot be invoked
    /// by its own name, so raising this event means invoking that field.
    /// </summary>
    public event Action? CanvasInvalidationRequested
    {
        // Lock-free add: read the field, build a combined list, and publish it with
        // Interlocked.CompareExchange only if the field still holds the list that was read. If
        // another thread swapped in a new list meanwhile, CompareExchange returns that newer list,
        // which becomes current, and the loop retries. For example, two threads both read [A]. One
        // publishes [A,B]; the other's exchange fails, rereads [A,B] and publishes [A,B,C], so B
        // is not lost. Adding null leaves the list as it was.
        add { var current = redrawRequested; Action? previous; do { previous = current; var combined = (Action?)Delegate.Combine(previous, value); current = Interlocked.CompareExchange(ref redrawRequested, combined, previous); } while ((object?)current != previous); }
        // Remove uses the same retry loop. Delegate.Remove drops the last occurrence of the
        // handler. Removing an absent handler returns the same list, so the exchange succeeds with
        // no change, and removing the only handler stores null. The (object?) cast makes the loop
        // test reference identity rather than delegate equality, which compares invocation lists.
        // With delegate equality, the loop could stop after a failed exchange when a different
        // list instance happened to hold the same handlers.
        remove { var current = redrawRequested; Action? previous; do { previous = current; var combined = (Action?)Delegate.Remove(previous, value); current = Interlocked.CompareExchange(ref redrawRequested, combined, previous); } while ((object?)current != previous); }
    }

    /// <summary>
    /// Same lock-free pattern as CanvasInvalidationRequested, but the handlers are stored in
    /// commandCompleted, so that field is the one to invoke when raising this event.
    /// </summary>
    public event Action? CommandInputFocusRequested
    {
        add { var current = commandCompleted; Action? previous; do { previous = current; var combined = (Action?)Delegate.Combine(previous, value); current = Interlocked.CompareExchange(ref commandCompleted, combined, previous); } while ((object?)current != previous); }
        remove { var current = commandCompleted; Action? previous; do { previous = current; var combined = (Action?)Delegate.Remove(previous, value); current = Interlocked.CompareExchange(ref commandCompleted, combined, previous); } while ((object?)current != previous); }
    }

    /// <summary>
    /// Same lock-free pattern; handlers for this event are kept in onUndoRequested, and that field
    /// is what must be invoked to raise it.
    /// </summary>
    public event Action? RequestApplicationClose
    {
        add { var current = onUndoRequested; Action? previous; do { previous = current; var combined = (Action?)Delegate.Combine(previous, value); current = Interlocked.CompareExchange(ref onUndoRequested, combined, previous); } while ((object?)current != previous); }
        remove { var current = onUndoRequested; Action? previous; do { previous = current; var combined = (Action?)Delegate.Remove(previous, value); current = Interlocked.CompareExchange(ref onUndoRequested, combined, previous); } while ((object?)current != previous); }
    }
    /// <summary>
    /// Same lock-free pattern; handlers for this event are kept in objectPropertiesChanged.
    /// </summary>
    public event Action? RequestObjectPropertiesWindow
    {
        add { var current = objectPropertiesChanged; Action? previous; do { previous = current; var combined = (Action?)Delegate.Combine(previous, value); current = Interlocked.CompareExchange(ref objectPropertiesChanged, combined, previous); } while ((object?)current != previous); }
        remove { var current = objectPropertiesChanged; Action? previous; do { previous = current; var combined = (Action?)Delegate.Remove(previous, value); current = Interlocked.CompareExchange(ref objectPropertiesChanged, combined, previous); } while ((object?)current != previous); }
    }

    /// <summary>
    /// Every hook property from here on is a plain pass-through to a private field, with no null
    /// check, locking or change notification on set. Readers must expect null when nothing was
    /// assigned, and assigning again replaces the earlier callback rather than adding to it. This
    /// one takes no argument and completes with a string or null.
    /// </summary>
    public Func<Task<string?>>? PickDxfFileAsync
    {
        get
        {
            return pickDxfFileAsync;
        }
    set
    {
    pickDxfFileAsync = value;
    }
    }

    public Func<Task<string?>>? PickImportDxfFileAsync
    {
        get
        {
            return pickImportDxfFileAsync;
        }
    set
    {
    pickImportDxfFileAsync = value;
    }
    }

    /// <summary>
    /// Unlike the two parameterless pickers above, this one and the two DWG/DXF hooks after it take
    /// a string argument before completing with a string or null.
    /// </summary>
    public Func<string, Task<string?>>? PickExportDxfFileAsync
    {
        get
        {
            return pickExportDxfFileAsync;
        }
    set
    {
    pickExportDxfFileAsync = value;
    }
    }

    public Func<string, Task<string?>>? PickImportDwgDxfFileAsync
    {
        get
        {
            return pickImportDwgDxfFileAsync;
        }
    set
    {
    pickImportDwgDxfFileAsync = value;
    }
    }

    public Func<string, Task<string?>>? PickExportDwgDxfFileAsync
    {
        get
        {
            return pickExportDwgDxfFileAsync;
        }
    set
    {
    pickExportDwgDxfFileAsync = value;
    }
    }

    /// <summary>
    /// Stored in browseDrawingDirectory. Its result type DrawingDirectoryBrowserResult is declared
    /// non-nullable, unlike the string pickers above.
    /// </summary>
    public Func<string, Task<DrawingDirectoryBrowserResult>>? ShowDrawingDirectoryBrowserAsync
    {
        get
        {
            return browseDrawingDirectory;
        }
    set
    {
    browseDrawingDirectory = value;
    }
    }

    /// <summary>
    /// Completes with a FileOpenResult from the shell services namespace; stored in
    /// openDrawingDirectoryExternalFileAsync.
    /// </summary>
    public Func<string, Task<GalriNor.App.Services.Shell.FileOpenResult>>? OpenDrawingDirectoryExternalFileAsync
    {
        get
        {
            return openDrawingDirectoryExternalFileAsync;
        }
    set
    {
    openDrawingDirectoryExternalFileAsync = value;
    }
    }

    /// <summary>
    /// Stored in createProjectDialog; receives a string and completes with a nullable
    /// CreateProjectResult.
    /// </summary>
    public Func<string, Task<GalriNor.App.Models.CreateProjectResult?>>? ShowCreateProjectDialogAsync
    {
        get
        {
            return createProjectDialog;
        }
    set
    {
    createProjectDialog = value;
    }
    }

    public Func<string, Task<string?>>? PickSupportFilesFolderAsync
    {
        get
        {
            return pickSupportFilesFolderAsync;
        }
    set
    {
    pickSupportFilesFolderAsync = value;
    }
    }

    public Func<string, Task<SaveAsDialogResult?>>? PickSaveDrawingFileAsync
    {
        get
        {
            return pickSaveDrawingFileAsync;
        }
    set
    {
    pickSaveDrawingFileAsync = value;
    }
    }

    public Func<Task<string?>>? PickGeoCalcBatchFileAsync
    {
        get
        {
            return pickGeoCalcBatchFileAsync;
        }
    set
    {
    pickGeoCalcBatchFileAsync = value;
    }
    }

    /// <summary>
    /// Returns a bare Task, so awaiting this hook yields no value; stored in showCloudSyncDialog.
    /// </summary>
    public Func<CloudSyncViewModel, Task>? ShowCloudSyncDialogAsync
    {
        get
        {
            return showCloudSyncDialog;
        }
    set
    {
    showCloudSyncDialog = value;
    }
    }

    public Func<string, Task<string?>>? PickCloudSyncRootFolderAsync
    {
        get
        {
            return pickCloudSyncRootFolderAsync;
        }
    set
    {
    pickCloudSyncRootFolderAsync = value;
    }
    }

    /// <summary>
    /// Stored in showProjectNotInSyncDialog. The result ProjectNotInSyncFolderDialogResult is
    /// declared non-nullable, so the callback is expected to always supply one.
    /// </summary>
    public Func<ProjectNotInSyncFolderViewModel, Task<ProjectNotInSyncFolderDialogResult>>? ShowProjectNotInSyncFolderDialogAsync
    {
        get
        {
            return showProjectNotInSyncDialog;
        }
    set
    {
    showProjectNotInSyncDialog = value;
    }
    }

    /// <summary>
    /// Backed by showCloudProjectsDialogAsync. The callback receives the list of cloud items and may complete
    /// with null, since the result type is nullable.
    /// </summary>
    public Func<IReadOnlyList<global::CloudSync2.CloudItemInfo>, Task<global::CloudSync2.CloudItemInfo?>>? ShowCloudProjectsDialogAsync
    {
        get
        {
            return showCloudProjectsDialogAsync;
        }
    set
    {
    showCloudProjectsDialogAsync = value;
    }
    }

    /// <summary>
    /// Backed by showCloudSyncConflictDialogAsync. The callback resolves a ProjectConflict into a CloudConflictResolution
    /// value.
    /// </summary>
    public Func<global::CloudSync2.ProjectConflict, Task<global::CloudSync2.CloudConflictResolution>>? ShowCloudSyncConflictDialogAsync
    {
        get
        {
            return showCloudSyncConflictDialogAsync;
        }
    set
    {
    showCloudSyncConflictDialogAsync = value;
    }
    }

    /// <summary>
    /// Receives the CadOpenDocument concerned and completes with a SaveChangesChoice.
    /// ConfirmExitUnsavedAsync below yields the same type but receives an int instead of a
    /// document.
    /// </summary>
    public Func<GalriNor.App.CAD.Services.CadOpenDocument, Task<SaveChangesChoice>>? ConfirmSaveChangesAsync
    {
        get
        {
            return confirmSaveChangesAsync;
        }
    set
    {
    confirmSaveChangesAsync = value;
    }
    }

    public Func<int, Task<SaveChangesChoice>>? ConfirmExitUnsavedAsync
    {
        get
        {
            return confirmExitUnsavedAsync;
        }
    set
    {
    confirmExitUnsavedAsync = value;
    }
    }

    /// <summary>
    /// Backed by confirmExitApplicationAsync. It completes with a plain bool, so the window has to map a dismissed dialog
    /// to true or false itself.
    /// </summary>
    public Func<Task<bool>>? ConfirmExitApplicationAsync
    {
        get
        {
            return confirmExitApplicationAsync;
        }
    set
    {
    confirmExitApplicationAsync = value;
    }
    }

    /// <summary>
    /// Backed by isApplicationExitBlocked. Unlike the other hooks, this one is synchronous, so it answers
    /// immediately without awaiting any UI.
    /// </summary>
    public Func<bool>? IsApplicationExitBlocked
    {
        get
        {
            return isApplicationExitBlocked;
        }
    set
    {
    isApplicationExitBlocked = value;
    }
    }

    /// <summary>
    /// Stored in editAppSettings. It receives an AppSettings and completes with a nullable
    /// AppSettings, so null is the declared way for the callback to return no settings.
    /// </summary>
    public Func<AppSettings, Task<AppSettings?>>? ShowSettingsDialogAsync
    {
        get
        {
            return editAppSettings;
        }
    set
    {
    editAppSettings = value;
    }
    }

    /// <summary>
    /// Stored in showLayerDetails; receives a CadDrawing and returns a bare Task with no result.
    /// </summary>
    public Func<global::CadImport.CadDrawing, Task>? ShowLayerPropertiesDialogAsync
    {
        get
        {
            return showLayerDetails;
        }
    set
    {
    showLayerDetails = value;
    }
    }

    /// <summary>
    /// Stored in showConvertLayerDialog; the ConvertLayerDialogResult it completes with is declared
    /// non-nullable.
    /// </summary>
    public Func<ConvertLayerDialogViewModel, Task<ConvertLayerDialogResult>>? ShowConvertLayerDialogAsync
    {
        get
        {
            return showConvertLayerDialog;
        }
    set
    {
    showConvertLayerDialog = value;
    }
    }

    /// <summary>
    /// Stored in showLayerThawDialog; receives a CadDrawing, like the layer properties hook, but
    /// completes with a LayerThawDialogResult.
    /// </summary>
    public Func<global::CadImport.CadDrawing, Task<LayerThawDialogResult>>? ShowLayerThawDialogAsync
    {
        get
        {
            return showLayerThawDialog;
        }
    set
    {
    showLayerThawDialog = value;
    }
    }

    /// <summary>
    /// Receives an existing ScText. ShowMTextEditorDialogAsync below instead takes two ScPoint
    /// values, a float and a string; both complete with a nullable MTextEditorResult.
    /// </summary>
    public Func<GalriNor.App.CAD.Entities.ScText, Task<GalriNor.App.CAD.Models.MTextEditorResult?>>? ShowEditTextDialogAsync
    {
        get
        {
            return showEditTextDialogAsync;
        }
    set
    {
    showEditTextDialogAsync = value;
    }
    }

    public Func<GalriNor.App.CAD.Entities.ScPoint, GalriNor.App.CAD.Entities.ScPoint, float, string, Task<GalriNor.App.CAD.Models.MTextEditorResult?>>? ShowMTextEditorDialogAsync
    {
        get
        {
            return showMTextEditorDialogAsync;
        }
    set
    {
    showMTextEditorDialogAsync = value;
    }
    }

    /// <summary>
    /// Backed by showOptionSelectorDialogAsync. The callback takes a string, a sequence of options and another
    /// string, and completes with a selected string or null.
    /// </summary>
    public Func<string, IEnumerable<string>, string, Task<string?>>? ShowOptionSelectorDialogAsync
    {
        get
        {
            return showOptionSelectorDialogAsync;
        }
    set
    {
    showOptionSelectorDialogAsync = value;
    }
    }

    /// <summary>
    /// Stored in showLineWeightSettings; takes a bool, a string and a sequence of strings, and
    /// completes with a nullable LineWeightSettingsResult.
    /// </summary>
    public Func<bool, string, IEnumerable<string>, Task<LineWeightSettingsResult?>>? ShowLineWeightSettingsDialogAsync
    {
        get
        {
            return showLineWeightSettings;
        }
    set
    {
    showLineWeightSettings = value;
    }
    }

    /// <summary>
    /// The same type goes in and comes out, nullable on the way out: the callback receives an
    /// OsnapSettings and completes with another one or null.
    /// </summary>
    public Func<GalriNor.App.CAD.Models.OsnapSettings, Task<GalriNor.App.CAD.Models.OsnapSettings?>>? ShowObjectSnapSettingsDialogAsync
    {
        get
        {
            return showObjectSnapSettingsDialogAsync;
        }
    set
    {
    showObjectSnapSettingsDialogAsync = value;
    }
    }

    /// <summary>
    /// Stored in showDrawingUnitsDialog. The view model passed in is the input, and a nullable
    /// CadDrawingUnitsSettings is the output.
    /// </summary>
    public Func<DrawingUnitsDialogViewModel, Task<GalriNor.App.CAD.Models.CadDrawingUnitsSettings?>>? ShowDrawingUnitsDialogAsync
    {
        get
        {
            return showDrawingUnitsDialog;
        }
    set
    {
    showDrawingUnitsDialog = value;
    }
    }

    /// <summary>
    /// From here on, most hooks take a dedicated view model and complete with a matching nullable
    /// result record; only the backing field names differ from the property names.
    /// </summary>
    public Func<CenterParcelLabelDialogViewModel, Task<GalriNor.App.Models.CenterParcelLabelDialogResult?>>? ShowCenterParcelLabelDialogAsync
    {
        get
        {
            return showCenterParcelLabelDialog;
        }
    set
    {
    showCenterParcelLabelDialog = value;
    }
    }

    public Func<LabelParcelNoDialogViewModel, Task<GalriNor.App.Models.LabelParcelNoDialogResult?>>? ShowLabelParcelNoDialogAsync
    {
        get
        {
            return showLabelParcelNoDialog;
        }
    set
    {
    showLabelParcelNoDialog = value;
    }
    }

    public Func<LabelCornerNosDialogViewModel, Task<GalriNor.App.Models.LabelCornerNosDialogResult?>>? ShowLabelCornerNosDialogAsync
    {
        get
        {
            return showLabelCornerNosDialog;
        }
    set
    {
    showLabelCornerNosDialog = value;
    }
    }

    public Func<UpdateCornerNoLabelsDialogViewModel, Task<GalriNor.App.Models.UpdateCornerNoLabelsDialogResult?>>? ShowUpdateCornerNoLabelsDialogAsync
    {
        get
        {
            return showUpdateCornerNoDialog;
        }
    set
    {
    showUpdateCornerNoDialog = value;
    }
    }

    public Func<UpdateTextHeightDialogViewModel, Task<GalriNor.App.CAD.Annotation.UpdateTextHeightOptions?>>? ShowUpdateTextHeightDialogAsync
    {
        get
        {
            return showUpdateTextHeightDialog;
        }
    set
    {
    showUpdateTextHeightDialog = value;
    }
    }

    public Func<ChangeTextWidthFactorDialogViewModel, Task<GalriNor.App.Models.ChangeTextWidthFactorDialogResult?>>? ShowChangeTextWidthFactorDialogAsync
    {
        get
        {
            return showChangeTextWidthDialog;
        }
    set
    {
    showChangeTextWidthDialog = value;
    }
    }

    public Func<LabelAreaDialogViewModel, Task<GalriNor.App.Models.LabelAreaDialogResult?>>? ShowLabelAreaDialogAsync
    {
        get
        {
            return showLabelAreaDialog;
        }
    set
    {
    showLabelAreaDialog = value;
    }
    }

    /// <summary>
    /// Completes with a nullable PolylineByDirectionStartMethod rather than a result record.
    /// </summary>
    public Func<PolyDirStartMethodDialogViewModel, Task<PolylineByDirectionStartMethod?>>? ShowPolyDirStartMethodDialogAsync
    {
        get
        {
            return showPolyDirStartDialog;
        }
    set
    {
    showPolyDirStartDialog = value;
    }
    }

    public Func<PolyDirCoordinatesDialogViewModel, Task<PolyDirCoordinatesDialogResult?>>? ShowPolyDirCoordinatesDialogAsync
    {
        get
        {
            return showPolyDirCoordinatesDialog;
        }
    set
    {
    showPolyDirCoordinatesDialog = value;
    }
    }

    public Func<CalloutLabelDialogViewModel, Task<CalloutLabelDialogResult?>>? ShowCalloutLabelDialogAsync
    {
        get
        {
            return showCalloutLabelDialog;
        }
    set
    {
    showCalloutLabelDialog = value;
    }
    }

    public Func<AddSpacesToTextDialogViewModel, Task<AddSpacesToTextDialogResult?>>? ShowAddSpacesToTextDialogAsync
    {
        get
        {
            return showAddSpacesDialog;
        }
    set
    {
    showAddSpacesDialog = value;
    }
    }

    /// <summary>
    /// Returns a bare Task. As with the find text, XData list, GNSS network, RINEX converter and
    /// volume manager hooks, awaiting it yields nothing.
    /// </summary>
    public Func<FindTextViewModel, Task>? ShowFindTextDialogAsync
    {
        get
        {
            return showFindTextDialog;
        }
    set
    {
    showFindTextDialog = value;
    }
    }

    public Func<ConformanceReportDialogViewModel, Task<ConformanceReportDialogResult?>>? ShowConformanceReportDialogAsync
    {
        get
        {
            return showConformanceReportDialog;
        }
    set
    {
    showConformanceReportDialog = value;
    }
    }

    public Func<ConformityDialogViewModel, Task<ConformityDialogResult?>>? ShowConformityDialogAsync
    {
        get
        {
            return showConformityDialog;
        }
    set
    {
    showConformityDialog = value;
    }
    }

    public Func<LabelBlockParcelDialogViewModel, Task<GalriNor.App.CAD.Annotation.LabelBlockParcelDialogResult?>>? ShowLabelBlockParcelDialogAsync
    {
        get
        {
            return showLabelBlockParcelDialog;
        }
    set
    {
    showLabelBlockParcelDialog = value;
    }
    }

    public Func<LabelDistanceOnlyDialogViewModel, Task<LabelDistanceOnlyDialogResult?>>? ShowLabelDistanceOnlyDialogAsync
    {
        get
        {
            return showLabelDistanceDialog;
        }
    set
    {
    showLabelDistanceDialog = value;
    }
    }

    public Func<SegmentLabelerDialogViewModel, Task<SegmentLabelerDialogResult?>>? ShowSegmentLabelerDialogAsync
    {
        get
        {
            return showSegmentLabelerDialog;
        }
    set
    {
    showSegmentLabelerDialog = value;
    }
    }

    public Func<ClaimantLabelManualViewModel, Task<ClaimantLabelDialogResult?>>? ShowClaimantLabelDialogAsync
    {
        get
        {
            return showClaimantLabelDialog;
        }
    set
    {
    showClaimantLabelDialog = value;
    }
    }

    public Func<TableClaimantDialogViewModel, Task<TableClaimantDialogResult?>>? ShowTableClaimantDialogAsync
    {
        get
        {
            return showTableClaimantDialog;
        }
    set
    {
    showTableClaimantDialog = value;
    }
    }

    public Func<GeoLabelDialogViewModel, Task<GeoLabelDialogResult?>>? ShowGeoLabelDialogAsync
    {
        get
        {
            return showGeoLabelDialog;
        }
    set
    {
    showGeoLabelDialog = value;
    }
    }

    public Func<GridConvergenceDialogViewModel, Task<GalriNor.App.Models.Survey.GridConvergenceDialogResult?>>? ShowGridConvergenceDialogAsync
    {
        get
        {
            return showGridConvergenceDialog;
        }
    set
    {
    showGridConvergenceDialog = value;
    }
    }

    public Func<LabelPointCoordinatesDialogViewModel, Task<GalriNor.App.CAD.Annotation.PointCoordinateLabelDialogResult?>>? ShowLabelPointCoordinatesDialogAsync
    {
        get
        {
            return showLabelPointCoordinatesDialogAsync;
        }
    set
    {
    showLabelPointCoordinatesDialogAsync = value;
    }
    }

    public Func<ArcToSegmentsDialogViewModel, Task<ArcToSegmentsDialogResult?>>? ShowArcToSegmentsDialogAsync
    {
        get
        {
            return showArcToSegmentsDialog;
        }
    set
    {
    showArcToSegmentsDialog = value;
    }
    }

    public Func<CornerTreatmentDialogViewModel, Task<CornerTreatmentDialogResult?>>? ShowCornerTreatmentDialogAsync
    {
        get
        {
            return showCornerTreatmentDialog;
        }
    set
    {
    showCornerTreatmentDialog = value;
    }
    }

    public Func<CreatePointsDialogViewModel, Task<CreatePointsDialogResult?>>? ShowCreatePointsDialogAsync
    {
        get
        {
            return showCreatePointsDialog;
        }
    set
    {
    showCreatePointsDialog = value;
    }
    }

    public Func<CreateSurveyPointDialogViewModel, Task<CreateSurveyPointDialogResult?>>? ShowCreateSurveyPointDialogAsync
    {
        get
        {
            return showCreateSurveyPointDialog;
        }
    set
    {
    showCreateSurveyPointDialog = value;
    }
    }

    public Func<ImportFieldDataDialogViewModel, Task<ImportFieldDataDialogResult?>>? ShowImportFieldDataDialogAsync
    {
        get
        {
            return showImportFieldDataDialog;
        }
    set
    {
    showImportFieldDataDialog = value;
    }
    }

    public Func<TextToPointsDialogViewModel, Task<TextToPointsDialogResult?>>? ShowTextToPointsDialogAsync
    {
        get
        {
            return showTextToPointsDialog;
        }
    set
    {
    showTextToPointsDialog = value;
    }
    }

    /// <summary>
    /// Stored in showGnssNetworkDialog; a bare-Task hook like the find text one.
    /// </summary>
    public Func<GnssNetworkViewModel, Task>? ShowGnssNetworkDialogAsync
    {
        get
        {
            return showGnssNetworkDialog;
        }
    set
    {
    showGnssNetworkDialog = value;
    }
    }

    public Func<RinexConverterViewModel, Task>? ShowRinexConverterDialogAsync
    {
        get
        {
            return showRinexConverterDialog;
        }
    set
    {
    showRinexConverterDialog = value;
    }
    }

    public Func<VolumeManagerDialogViewModel, Task>? ShowVolumeManagerDialogAsync
    {
        get
        {
            return showVolumeManagerDialog;
        }
    set
    {
    showVolumeManagerDialog = value;
    }
    }

    public Func<PartitionDialogViewModel, Task<PartitionDialogResult?>>? ShowPartitionDialogAsync
    {
        get
        {
            return showPartitionDialog;
        }
    set
    {
    showPartitionDialog = value;
    }
    }

    public Func<LotInfoDialogViewModel, Task<LotInfoDialogResult?>>? ShowLotInfoDialogAsync
    {
        get
        {
            return showLotInfoDialog;
        }
    set
    {
    showLotInfoDialog = value;
    }
    }

    public Func<EditLotInfoDialogViewModel, Task<EditLotInfoDialogResult?>>? ShowEditLotInfoDialogAsync
    {
        get
        {
            return showEditLotInfoDialog;
        }
    set
    {
    showEditLotInfoDialog = value;
    }
    }

    public Func<PlanCertificationDialogViewModel, Task<PlanCertificationDialogResult?>>? ShowPlanCertificationDialogAsync
    {
        get
        {
            return showPlanCertificationDialog;
        }
    set
    {
    showPlanCertificationDialog = value;
    }
    }

    public Func<TitleTechDescDialogViewModel, Task<GalriNor.App.Models.Survey.TitleTechDescDialogResult?>>? ShowTitleTechDescDialogAsync
    {
        get
        {
            return showTitleTechDescDialog;
        }
    set
    {
    showTitleTechDescDialog = value;
    }
    }

    /// <summary>
    /// Takes a sequence of CadTextStyle values and a string, and completes with a nullable
    /// TextStyleDialogResult; stored in showTextStyleDialog.
    /// </summary>
    public Func<IEnumerable<GalriNor.App.CAD.Models.CadTextStyle>, string, Task<TextStyleDialogResult?>>? ShowTextStyleDialogAsync
    {
        get
        {
            return showTextStyleDialog;
        }
    set
    {
    showTextStyleDialog = value;
    }
    }

    /// <summary>
    /// Backed by showTextViewerDialogAsync. The callback takes three strings and completes without a result
    /// value.
    /// </summary>
    public Func<string, string, string, Task>? ShowTextViewerDialogAsync
    {
        get
        {
            return showTextViewerDialogAsync;
        }
    set
    {
    showTextViewerDialogAsync = value;
    }
    }

    public Func<XDataListViewModel, Task>? ShowXDataListDialogAsync
    {
        get
        {
            return showXDataListDialog;
        }
    set
    {
    showXDataListDialog = value;
    }
    }

    /// <summary>
    /// Stored in editSurveyInfo; receives a SurveyInfoRecord and completes with a nullable one.
    /// </summary>
    public Func<GalriNor.App.Models.Survey.SurveyInfoRecord, Task<GalriNor.App.Models.Survey.SurveyInfoRecord?>>? ShowSurveyInfoDialogAsync
    {
        get
        {
            return editSurveyInfo;
        }
    set
    {
    editSurveyInfo = value;
    }
    }

    /// <summary>
    /// Stored in pickSurveyLocation. It takes the same SurveyInfoRecord as the survey info hook but
    /// completes with a nullable SurveyLocationSelection.
    /// </summary>
    public Func<GalriNor.App.Models.Survey.SurveyInfoRecord, Task<GalriNor.App.Models.Survey.SurveyLocationSelection?>>? ShowGeographicLocationDialogAsync
    {
        get
        {
            return pickSurveyLocation;
        }
    set
    {
    pickSurveyLocation = value;
    }
    }

    /// <summary>
    /// Completes with a plain bool rather than a nullable result record; stored in
    /// showGeodeticEngineerDialog.
    /// </summary>
    public Func<GeodeticEngineerInfoDialogViewModel, Task<bool>>? ShowGeodeticEngineerInfoDialogAsync
    {
        get
        {
            return showGeodeticEngineerDialog;
        }
    set
    {
    showGeodeticEngineerDialog = value;
    }
    }

    /// <summary>
    /// Asks appPathService.EnsurePaths to set up the application's folders and logs the outcome.
    /// Every exception is caught, so a caller carries on after a failure and learns of it only
    /// through StatusText and the log.
    /// </summary>
    private void EnsureAppFolders()
    {
        try
        {
            // The returned result carries CreatedFolders and ExistingFolders collections; only
            // their counts are used below.
            var result = appPathService.EnsurePaths();
            // The log message is built from three localized fragments from StringTable,
            // interleaved with the created count, the existing count and
            // appPathService.SeltaNoRoot. For example, with 2 created and 5 existing, the numbers
            // 2 and 5 appear in that order, followed by the root value.
            global::CloudSync2.AppLogger.WriteLog($"{(global::Localization.StringTable.EDA())}{result.CreatedFolders.Count}{(global::Localization.StringTable.EDa())}{result.ExistingFolders.Count}{(global::Localization.StringTable.EDB())}{appPathService.SeltaNoRoot}");
        }
        catch (Exception e)
        {
            // Only the exception message goes into the status line, after a localized prefix; the
            // full exception goes to the log call below.
            StatusText = global::Localization.StringTable.EDb() + e.Message;
            // Logs the whole exception with another localized text. The exception is swallowed
            // here rather than rethrown.
            global::CloudSync2.AppLogger.LogException(e, global::Localization.StringTable.EDC());
        }
    }
}
