/*
 * Runs several interactive drawing commands from the main window: generating daylighting lines
 * from a picked reference polyline and a TIN surface, changing drawing units, showing DWG/DXF
 * import progress, editing lot attributes on picked polylines, and editing point labels. Each
 * command logs to the command line, shows a dialog, and refreshes the active document and view
 * state after it changes the drawing. Polyline picks are started through cadInputController and
 * awaited as tasks, so a dialog loop resumes only once the pick has finished. The daylighting, lot
 * and point-label commands invoke commandCompleted when they end or hand input over to a pick.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Validation;
using Avalonia.Threading;
using Collections;
using Localization;
using ParcelImport;
using Subdivision;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Parcel;
using GalriNor.App.Services.Terrain;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Loops so the dialog can reopen after a reference-polyline pick, with the earlier dialog
    /// result and the current selection passed back in so entered values are kept. Only cancel, a
    /// failed generation or a successful one leaves the loop.
    /// </summary>
    public async Task DaylightingAsync()
    {
        CommandLineService.Record(StringTable.CommandDaylighting());
        CommandLineService.Record(StringTable.DaylightingUsageLine());
        DaylightingDialogResult? previousDialogResult = null;
        DaylightingSelectionState selectionState = DaylightingSelectionState.Empty;

        while (true)
        {
            // Rebuilt on every pass with a fresh list of TIN surface names, so surfaces added
            // between passes appear.
            var dialogViewModel = new DaylightingDialogViewModel(
                GetTinSurfaceNames(),
                ShowMessageAsync,
                previousDialogResult,
                selectionState);
            DaylightingDialogResult? dialogResult = await ShowDaylightingDialogAsync(dialogViewModel);

            if (dialogResult?.Action == DaylightingDialogAction.PickReferencePolyline)
            {
                previousDialogResult = dialogResult;
                CommandLineService.Record(StringTable.DaylightingPickReferencePolyline());
                var pickCommand = new DaylightingReferencePolylinePickCommand(Engine, CommandLineService);
                // commandCompleted fires before the selection is awaited, so the caller is
                // signalled while the pick is still running.
                cadInputController.StartCommand(pickCommand, CadToolKind.Pin, false);
                commandCompleted?.Invoke();
                ScPolyline? pickedPolyline = await pickCommand.SelectionTask;
                // A cancelled or empty pick resets the selection to Empty rather than keeping the
                // previous polyline.
                selectionState = pickedPolyline is null
                    ? DaylightingSelectionState.Empty
                    : new DaylightingSelectionState(pickedPolyline.Id, $"{StringTable.SelectedReferencePolylinePrefix()}{pickedPolyline.LayerName}");
                continue;
            }

            if (dialogResult is null || dialogResult.Action == DaylightingDialogAction.Cancel)
            {
                CommandLineService.Record(StringTable.DaylightingCanceled());
                commandCompleted?.Invoke();
                return;
            }

            // Both direction prompts come after the dialog closes, and their answers replace the
            // matching dialog fields through the with expression.
            bool projectOutward = await ShowConfirmationAsync(
                StringTable.DaylightingProjectOutwardTitle(),
                StringTable.DaylightingProjectOutwardMessage());
            bool useCornerProjection = await ShowConfirmationAsync(
                StringTable.DaylightingExtendCornersTitle(),
                StringTable.DaylightingExtendCornersMessage());
            dialogResult = dialogResult! with
            {
                ProjectOutward = projectOutward,
                UseCornerProjection = useCornerProjection
            };

            CadOpenDocument document = documentService.ActiveDocument;
            // ReferencePolylineId is unwrapped with .Value, which throws InvalidOperationException
            // if the dialog returned a result without a selected polyline.
            var request = new DaylightingGenerationRequest(
                dialogResult.ReferencePolylineId!.Value,
                dialogResult.TinSurface,
                dialogResult.LayerName,
                dialogResult.SampleInterval,
                dialogResult.AutoDetectCutFill,
                dialogResult.ColorCode,
                dialogResult.ShowProjectionLines,
                dialogResult.SingleSlopeMode,
                dialogResult.Slopes,
                dialogResult.ProjectOutward,
                dialogResult.UseCornerProjection);
            DaylightingGenerationResult result = new DaylightingGenerationService().Generate(Engine, request);
            // The settings and result metadata are written to the document sidecar before Success
            // is checked, so failed runs are stored as well.
            SidecarStore.StoreValueSet(document.NodSidecarData, StringTable.DaylightingTitle(), BuildDaylightingMetadata(dialogResult, result), true);
            foreach (string line in result.Messages)
            {
                CommandLineService.Record(line);
            }

            if (!result.Success)
            {
                // Shows the last generator message, or the generic completed summary when there
                // are no messages.
                await ShowMessageAsync(StringTable.DaylightingTitle(), result.Messages.LastOrDefault() ?? StringTable.DaylightingCompletedSummary());
                commandCompleted?.Invoke();
                return;
            }

            // Only a successful run marks the engine dirty and refreshes the document and view.
            Engine.MarkDirty();
            documentService.RefreshActiveDocument();
            RefreshViewState();
            CommandLineService.Record(StringTable.DaylightingCompletedStatus());
            commandCompleted?.Invoke();
            return;
        }
    }

    public async Task EditDrawingUnitsAsync()
    {
        var dialogViewModel = new DrawingUnitsDialogViewModel(Engine.DrawingUnits);
        CadDrawingUnitsSettings? result = await ShowDrawingUnitsDialogAsync(dialogViewModel);
        if (result is null)
        {
            CommandLineService.Record(StringTable.DrawingUnitsCanceled());
            return;
        }

        Engine.ApplyDrawingUnits(result, true);
        // The status line is built from the applied units: the prefix, then length type and
        // precision, then angle type and precision.
        StatusText = $"{StringTable.DrawingUnitsChangedStatus()}{result.LengthType} {result.LengthPrecision}, {result.AngleType} {result.AnglePrecision}.";
        CommandLineService.Record(StatusText);
        RefreshViewState();
        redrawRequested?.Invoke();
    }

    private async Task<CancellationTokenSource> BeginDwgDxfImportProgressAsync(string extension, string filePath)
    {
        // The previous cancellation source is disposed before it is replaced, so the field only
        // ever holds the source for the current import. The same instance is returned to the
        // caller.
        dwgImportCancellation?.Dispose();
        dwgImportCancellation = new CancellationTokenSource();

        // A case-insensitive extension match chooses the cadastral title; every other extension
        // gets the generic CAD import title.
        DwgDxfImportProgressTitle = extension.Equals(StringTable.CadastralFileExtension(), StringComparison.OrdinalIgnoreCase)
            ? StringTable.PreparingCadastralImport()
            : StringTable.ImportingCadFile();
        DwgDxfImportProgressFileName = Path.GetFileName(filePath);
        DwgDxfImportProgressStage = StringTable.DocumentParse();
        DwgDxfImportProgressMessage = StringTable.ImportDialogVisibleProgress();
        DwgDxfImportProgressEntityText = string.Empty;
        // The bar starts at zero and indeterminate until later progress reports replace these
        // values.
        DwgDxfImportProgressValue = 0d;
        IsDwgDxfImportProgressIndeterminate = true;
        CanCancelDwgDxfImport = true;
        IsDwgDxfImportProgressVisible = true;

        // Yields to the UI thread at Render priority, then waits 120 ms, so the progress overlay
        // is drawn before the caller starts the import work.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);
        await Task.Delay(120);
        return dwgImportCancellation;
    }

    /// <summary>
    /// Requires at least one open document. The same dialog view model is reused on every pass, so
    /// loaded lot info stays visible when the dialog reopens.
    /// </summary>
    public async Task EditLotInfoAsync()
    {
        CommandLineService.Record(StringTable.EditLotInfoPrompt());
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record(StringTable.NoDrawingIsOpen());
            commandCompleted?.Invoke();
            return;
        }

        var lotEditor = new ParcelLotEditor();
        var dialogViewModel = new EditLotInfoDialogViewModel(ShowMessageAsync);
        ScPolyline? selectedPolyline = null;

        while (true)
        {
            EditLotInfoDialogResult? dialogResult = await ShowEditLotInfoDialogAsync(dialogViewModel);
            if (dialogResult is null)
            {
                CommandLineService.Record(StringTable.EditLotInfoClosed());
                commandCompleted?.Invoke();
                return;
            }

            if (dialogResult.Action == EditLotInfoDialogAction.Select)
            {
                // The TaskCompletionSource turns the pick command's callback into something that
                // can be awaited. TrySetResult ignores any further callback after the first one.
                var pickTaskSource = new TaskCompletionSource<PolylineLotRecord?>();
                cadInputController.StartCommand(new EditLotInfoPickCommand(
                    Engine,
                    CommandLineService,
                    documentService.ActiveDocument.NodSidecarData,
                    lotEditor,
                    record => pickTaskSource.TrySetResult(record)), CadToolKind.Text, false);
                RefreshViewState();
                commandCompleted?.Invoke();

                PolylineLotRecord? pickedRecord = await pickTaskSource.Task;
                RefreshViewState();
                // A null record means nothing usable was picked, so the dialog simply reopens
                // unchanged.
                if (pickedRecord is null)
                {
                    continue;
                }

                selectedPolyline = pickedRecord.Entity;
                dialogViewModel.LoadLotInfo(pickedRecord);
                continue;
            }

            // Any action other than Select or Update reopens the dialog without doing anything.
            if (dialogResult.Action != EditLotInfoDialogAction.Update)
            {
                continue;
            }

            // selectedPolyline is passed as it stands, even if it is still null because no pick
            // was made; the editor's result message reports what happened.
            EditLotInfoUpdateResult updateResult = lotEditor.ApplyLotEdit(
                Engine,
                documentService.ActiveDocument.NodSidecarData,
                selectedPolyline,
                new ParcelDetails(
                    dialogResult.ParcelType,
                    dialogResult.ObjectCount,
                    dialogResult.PriorityNumber,
                    dialogResult.LotNumber,
                    dialogResult.Claimant,
                    dialogResult.BlockNumber),
                recordUndo: true);

            CommandLineService.Record(updateResult.Message);
            await ShowMessageAsync(updateResult.Succeeded ? StringTable.EditLotInfoTitle() : StringTable.EditLotInfoFailedTitle(), updateResult.Message);
            // After a successful update the form and the selection are cleared, so the next update
            // needs a new pick.
            if (updateResult.Succeeded)
            {
                dialogViewModel.ClearLotInfo();
                selectedPolyline = null;
            }

            // The loop continues after every update; only closing the dialog, which returns null,
            // ends the command.
            RefreshViewState();
            commandCompleted?.Invoke();
        }
    }

    public async Task EditPointLabelsAsync()
    {
        // The dialog is given no existing labeler. A true result means labels changed, and the
        // document is then refreshed and redrawn.
        var dialogViewModel = new EditPointLabelsDialogViewModel(Engine, CommandLineService, settingsStore, appSettings, (PointLabeler?)null);
        if (await ShowEditPointLabelsDialogAsync(dialogViewModel))
        {
            documentService.RefreshActiveDocument();
            RefreshViewState();
            redrawRequested?.Invoke();
        }
        else
        {
            CommandLineService.Record(StringTable.PointLabelsCanceled());
        }

        // Signalled whether the dialog was confirmed or cancelled.
        commandCompleted?.Invoke();
    }
}
