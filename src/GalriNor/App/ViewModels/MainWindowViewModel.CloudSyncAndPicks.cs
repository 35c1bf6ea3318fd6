/*
 * Cloud sync, license-block reporting and interactive picks for the main window view model. The
 * sync methods save the active document if needed, then run a cloud download or upload against the
 * sync root and refresh status. Each pick method starts a command on the shared input controller
 * and awaits a task that the command completes, notifying redraw and command-completed listeners
 * before and after the wait. Workspace reset tears down in-progress input, selection, panels, the
 * sketchpad and the location overlay before persisting settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Cloud;
using GalriNor.App.Services.Commands;
using GalriNor.App.Services.Licensing;
using GalriNor.App.Services.Survey;
using GalriNor.App.Services.Survey.Kml;
using CadDrawing = global::CadImport.CadDrawing;
using SideshotEncoder = global::App.LotAdjustment.SideshotEncoder;
using StringTable = global::Localization.StringTable;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    private async Task ResetWorkspaceStateAsync()
    {
        // Cancelling only when no cancellation is already requested avoids calling the cancel path
        // twice for the same import.
        if (dwgImportCancellation != null && !dwgImportCancellation.IsCancellationRequested)
        {
            CancelDwgDxfImport();
        }

        cadInputController.ResetCommand(false, true);
        Engine.Selection.DeselectAll(Engine.Entities);
        HoverEntity = null;
        IsPropertiesPanelVisible = false;
        IsLocationProjectionPanelVisible = false;
        IsLocationPanelVisible = false;
        // The sketchpad is disabled if either the engine or the panel flag says it is active, so
        // the two cannot be left out of step.
        if (Engine.Sketchpad.IsEnabled || IsSketchpadPanelVisible)
        {
            Engine.Sketchpad.Disable();
            IsSketchpadPanelVisible = false;
        }

        await LocationOverlay.StopOverlayAsync();
        RefreshLocationState();
        settingsStore.Save(appSettings);
        RefreshViewState();
        redrawRequested?.Invoke();
    }

    private async Task SyncCloudAsync()
    {
        CommandLineService.Record(StringTable.Fec());
        string syncRoot = GetCloudSyncRoot();
        // The conflict dialog is passed as a callback, so the download can ask the user about each
        // conflict while it runs; CancellationToken.None means nothing here can stop it midway.
        CloudOperationResult result = await cloudProjectService.DownloadProjectResolvingAsync(
            syncRoot, ShowCloudSyncConflictDialogAsync, CreateProgressReporter(), CancellationToken.None);
        await HandleCloudResultAsync(StringTable.Lt(), result, false);
        RefreshCloudSyncStatus();
        commandCompleted?.Invoke();
    }

    private async Task SyncActiveDocumentToCloudAsync()
    {
        CommandLineService.Record(StringTable.FeD());
        string syncRoot = GetCloudSyncRoot();
        CadOpenDocument document = documentService.ActiveDocument;
        string documentPath = GetActiveDocumentPath();
        // A save is attempted only when the document is dirty and its path lies inside the sync
        // root; a document saved elsewhere or with no path does not block the upload.
        bool cancelled = document.IsDirtyAfterOptionalSave(true)
            && !string.IsNullOrWhiteSpace(documentPath)
            && IsPathInside(documentPath, syncRoot);
        if (cancelled)
        {
            // A failed or declined save keeps the flag true, and the upload is then skipped.
            cancelled = !await SaveDocumentAsync(document, documentPath, true);
        }

        if (cancelled)
        {
            CommandLineService.Record(StringTable.Fed());
            return;
        }

        CloudOperationResult result = await cloudProjectService.UploadProjectAsync(
            syncRoot, CreateProgressReporter(), CancellationToken.None);
        await HandleCloudResultAsync(StringTable.Lv(), result, false);
        RefreshCloudSyncStatus();
    }

    private async Task ShowLicenseBlockAsync(CadCommandInfo command, LicenseGateResult result)
    {
        string message = exportWorker.BuildMessage(command, result);
        StatusText = message;
        CommandLineService.Record(string.Concat(command.Name, StringTable.bIz(), message));
        CommandLineService.Record(StringTable.ebT());
        CommandLineService.Record(StringTable.FeE());
        CommandLineService.Record(StringTable.Fee());
        CommandLineService.Reset();
        // Without the dashboard request, the method ends after recording the message and resetting
        // the command line.
        if (!result.ShouldOpenLicenseDashboard)
        {
            return;
        }

        await ShowStandaloneLicenseDialogAsync.Invoke(
            new StandaloneLicenseDialogViewModel(printer, null, default(int?), default(TimeSpan?)));
        // After the dialog closes, the worker's state is refreshed so the next gate check sees any
        // license change made in the dialog.
        await exportWorker.RefreshAsync(CancellationToken.None).ConfigureAwait(true);
        global::CloudSync2.AppLogger.WriteLog(StringTable.FeF());
        StatusText = StringTable.FeC();
        RefreshViewState();
    }

    private async Task<string> PickConformanceReportLayerAsync(ConformanceReportLayerPickTarget target)
    {
        // The default enum value selects one prompt, and every other target selects the second.
        string prompt = target == default(ConformanceReportLayerPickTarget)
            ? StringTable.FeG()
            : StringTable.Fef();
        var command = new ConformanceReportLayerPickCommand(Engine, CommandLineService, prompt);
        // The command owns the interaction, and the await below completes only when its layer task
        // finishes.
        cadInputController.StartCommand(command, command.Tool, false);
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
        string layer = await command.LayerTask;
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
        return layer;
    }

    private async Task<IReadOnlyList<ScEntity>> PickKmlExportEntitiesAsync(CadDrawing drawing)
    {
        // The redraw and completion notifications on each side of the await let the view show the
        // tool when it starts and clear it when selection ends.
        var command = new KmlExportSelectionCommand(drawing, CommandLineService);
        cadInputController.StartCommand(command, command.Tool, false);
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
        IReadOnlyList<ScEntity> selection = await command.SelectionTask;
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
        return selection;
    }

    private async Task<MapDataDownloadArea> PickMapDataDownloadAreaAsync()
    {
        var command = new MapDataDownloadAreaSelectionCommand(CommandLineService);
        cadInputController.StartCommand(command, command.Tool, false);
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
        MapDataDownloadArea area = await command.SelectionTask;
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
        return area;
    }

    private async Task<string> PickLdcReportPathAsync(CadOpenDocument document)
    {
        string suggestedPath = BuildDefaultReportPath(document);
        // Platforms other than Android use the file picker, seeded with the suggested path.
        if (!OperatingSystem.IsAndroid())
        {
            return await PickLdcReportFileAsync.Invoke(suggestedPath);
        }

        // On Android, a document with no source path is saved first; if that save fails, null is
        // returned and no report path is produced.
        if (!reportPathBuilder.HasSourcePath(document))
        {
            CommandLineService.Record(StringTable.Feg());
            await ShowMessageAsync.Invoke(StringTable.Dqa(), StringTable.FeH());
            if (!await TrySaveDocumentAsync(document))
            {
                return null;
            }
        }

        // The path is rebuilt here because the save above can give the document a source path that
        // the first build lacked.
        string reportPath = BuildDefaultReportPath(document);
        CommandLineService.Record(string.Concat(StringTable.Feh(), reportPath));
        return reportPath;
    }

    private async Task CompleteSideshotStationAsync(SideshotEncoderRequest request, ScPoint point)
    {
        // With no open document, listeners are still notified so the command ends cleanly, but no
        // encoder run starts.
        if (documentService.OpenDocuments.Count == 0)
        {
            commandCompleted?.Invoke();
            return;
        }

        // The copy keeps the caller's request unchanged while the station coordinates are filled
        // from the picked point. Northing is the point's Y and easting its X, formatted in
        // invariant culture so the decimal separator does not depend on locale.
        SideshotEncoderRequest stationRequest = request with
        {
            StationNorthing = point.PreciseY.ToString(CultureInfo.InvariantCulture),
            StationEasting = point.PreciseX.ToString(CultureInfo.InvariantCulture)
        };
        CommandLineService.Record(string.Concat(
            StringTable.FeI(), stationRequest.StationNorthing, StringTable.CNV(), stationRequest.StationEasting));
        await RunSideshotEncoderAsync(stationRequest);
    }
}
