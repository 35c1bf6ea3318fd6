/*
 * These members of the main window view model act on the choices made in several dialogs: a
 * project found outside the managed projects folder, actions from the simple sketch dialog, and
 * results from the traverse editor. Each handler awaits the follow-up work it selects and writes
 * its messages through CommandLineService using localized StringTable text. Most paths end by
 * invoking commandCompleted, and the sketch and traverse handlers work on a CadOpenDocument taken
 * from documentService.
 */
using System.Threading.Tasks;
using Localization;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    private async Task HandleProjectOutsideSyncFolderAsync(string projectPath)
    {
        var dialog = new ProjectNotInSyncFolderViewModel
        {
            CurrentProjectPath = projectPath,
            ManagedProjectsPath = appPathService.ProjectsRoot,
            ManagedProjectsDisplayPath = GetDisplayPath(appPathService.ProjectsRoot)
        };

        // A MoveAndRetry result re-imports the same path and MoveCopyOriginalAndStop opens it as a
        // cloud project. Any other result falls to the default branch, so the project stays where
        // it is and a message is logged.
        ProjectNotInSyncFolderDialogResult result = await ShowProjectNotInSyncFolderDialogAsync(dialog);
        switch (result)
        {
            case ProjectNotInSyncFolderDialogResult.MoveAndRetry:
                await ImportFileAsync(projectPath);
                break;
            case ProjectNotInSyncFolderDialogResult.MoveCopyOriginalAndStop:
                await OpenCloudProjectAsync(projectPath);
                break;
            default:
                CommandLineService.Record(StringTable.ContinuingOutsideManagedProjectsFolder());
                break;
        }

        // This runs after every branch, so the sync status is refreshed whichever option was
        // chosen.
        RefreshCloudSyncStatus();
        commandCompleted?.Invoke();
    }

    private async Task HandleSimpleSketchActionAsync(SimpleSketchDialogViewModel dialog, SimpleSketchDialogAction action)
    {
        // With no open drawing there is no active document to pass on, so the handler logs the
        // reason and still signals completion before it returns.
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record(StringTable.SketchRequiresOpenDrawing());
            commandCompleted?.Invoke();
            return;
        }

        // The active document is captured before the dialog executes the action, and each handler
        // below receives this same reference.
        CadOpenDocument document = documentService.ActiveDocument;
        dialog.ExecuteAction(action);
        // The finally block reloads the dialog, refreshes the view and signals completion even
        // when a handler throws.
        try
        {
            switch (action)
            {
                case SimpleSketchDialogAction.UserScale:
                    await EditUserDefinedPlotScaleAsync(document);
                    break;
                case SimpleSketchDialogAction.SegmentLabeler:
                    await StartTemporarySegmentLabelerAsync();
                    break;
                case SimpleSketchDialogAction.Location:
                    await LoadSurveyLocationFromDatabaseAsync(document);
                    break;
                case SimpleSketchDialogAction.GeodeticEngineer:
                    await ShowGeodeticEngineerInfoAsync();
                    break;
                case SimpleSketchDialogAction.TiePoint:
                    await EditTiePointDatabaseAsync(document);
                    break;
                default:
                    // Actions without a branch here, such as SelectPolyline, GetArea or Generate,
                    // are logged with the enum name placed before the message.
                    CommandLineService.Record($"{action}{StringTable.SketchActionNotHandled()}");
                    break;
            }
        }
        finally
        {
            dialog.Reload();
            RefreshViewState();
            commandCompleted?.Invoke();
        }
    }

    /// <summary>
    /// This returns true after the editing actions (user scale, segment labeler, location, engineer
    /// info, tie point, get or add area). It returns false after the plot-scale picks, Generate,
    /// and any action not listed.
    /// </summary>
    private async Task<bool> ConfirmSimpleSketchAsync(CadOpenDocument document, SimpleSketchDialogResult result)
    {
        switch (result.Action)
        {
            case SimpleSketchDialogAction.SelectPolyline:
                // Both pick modes pass the paper size from the dialog result and schedule a
                // refresh once the pick finishes.
                await RunPlotScalePickAsync(PreferencesPlotScalePickMode.SelectPolyline, result.PaperSize);
                ScheduleRefresh();
                return false;
            case SimpleSketchDialogAction.PickPoints:
                await RunPlotScalePickAsync(PreferencesPlotScalePickMode.PickPoints, result.PaperSize);
                ScheduleRefresh();
                return false;
            case SimpleSketchDialogAction.UserScale:
                await EditUserDefinedPlotScaleAsync(document);
                return true;
            case SimpleSketchDialogAction.SegmentLabeler:
                await StartTemporarySegmentLabelerAsync();
                return true;
            case SimpleSketchDialogAction.Location:
                await LoadSurveyLocationFromDatabaseAsync(document);
                return true;
            case SimpleSketchDialogAction.GeodeticEngineer:
                await ShowGeodeticEngineerInfoAsync();
                return true;
            case SimpleSketchDialogAction.TiePoint:
                await EditTiePointDatabaseAsync(document);
                return true;
            case SimpleSketchDialogAction.GetArea:
                // GetArea and AddArea call the same routine and differ only in this boolean
                // argument.
                await PickAndStoreAreaAsync(document, false);
                return true;
            case SimpleSketchDialogAction.AddArea:
                await PickAndStoreAreaAsync(document, true);
                return true;
            case SimpleSketchDialogAction.Generate:
                await RunSimpleSketchAutoPipelineAsync(document);
                return false;
            default:
                return false;
        }
    }

    private async Task SaveTraverseDialogAsync(CadOpenDocument document, TraverseEditorDialogViewModel dialog, TraverseEditorDialogResult result)
    {
        // A null result is treated as a cancel. The dialog builds its own Cancel result so that
        // the sidecar is still written.
        if (result == null || result.Action == TraverseEditorDialogAction.Cancel)
        {
            WriteTraverseSidecar(document, dialog.BuildResult(TraverseEditorDialogAction.Cancel), StringTable.TraverseEditorCancelStatus());
            CommandLineService.Record(StringTable.TraverseEditorCanceled());
            commandCompleted?.Invoke();
            return;
        }

        // Every result that is not a cancel first writes the sidecar with the closed status.
        // Refresh writes it a second time, so the refresh status is the one written last.
        WriteTraverseSidecar(document, result, StringTable.TraverseEditorClosedStatus());
        switch (result.Action)
        {
            case TraverseEditorDialogAction.Refresh:
                WriteTraverseSidecar(document, result, StringTable.TraverseEditorRefreshStatus());
                CommandLineService.Record(StringTable.TraverseEditorRefreshed());
                commandCompleted?.Invoke();
                break;
            case TraverseEditorDialogAction.Recalculate:
                await ApplyTraverseResultAsync(document, result);
                break;
            case TraverseEditorDialogAction.Edit:
                await ReadTraverseFileAsync(document, dialog, result);
                break;
            case TraverseEditorDialogAction.TraverseCoordinates:
                await WriteTraverseFileAsync(document, dialog, result);
                break;
            case TraverseEditorDialogAction.PickStartingPoint:
                // The starting point and the back sight share PickStartPoint and differ only in
                // the final flag. These branches signal completion here, while the awaited
                // branches leave that to the routine they call.
                PickStartPoint(dialog, result, false);
                commandCompleted?.Invoke();
                break;
            case TraverseEditorDialogAction.PickBackSight:
                PickStartPoint(dialog, result, true);
                commandCompleted?.Invoke();
                break;
            case TraverseEditorDialogAction.Save:
                await SaveTraverseResultAsync(document, result);
                break;
        }
    }

    private async Task StopLocationOverlayOnExitAsync()
    {
        // The overlay is stopped before its panels, enabled flag and position are cleared. Both
        // status texts then show the stopped message, and a redraw is requested.
        await LocationOverlay.StopOverlayAsync();
        IsLocationPanelVisible = false;
        IsLocationProjectionPanelVisible = false;
        IsLocationOverlayEnabled = false;
        LocationOverlayPosition = null;
        LocationStatusText = StringTable.LocationOverlayStopped();
        StatusText = StringTable.LocationOverlayStopped();
        CommandLineService.Record(StringTable.LocationOverlayStoppedForExit());
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
    }

    private async Task BeginDefaultSettingsLoadAsync()
    {
        // Loading the default settings is handed to the DWG/DXF import dialog runner, which is
        // given the cloud sync check title and detail text.
        await RunImportDwgDxfDialogAsync(StringTable.CloudSyncCheckTitle(), StringTable.CloudSyncCheckDetail());
    }
}
