/*
 * Runs four document workflows for the main window: lot description generation, the Simple Sketch
 * auto pipeline with title block insertion, TIN surface generation, and the action dispatch of the
 * align-parcel-to-monuments dialog. Each reports progress and outcomes as lines through
 * CommandLineService. After a successful document change, each writes its results into the
 * document's sidecar data or through its service, then refreshes the active document and raises a
 * redraw. Lot description and TIN building move the heavy step onto a background task. The dialog
 * handler starts an interactive CAD command whose callback loads the picked data into the dialog
 * and reopens it through RunAlignParcelToMonumentsAsync.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Alignment;
using Avalonia.Threading;
using Collections;
using Subdivision;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Survey;
using GalriNor.App.Services.Terrain;
using TiePoints;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// The outer try/finally fires commandCompleted on every path: success, the early return on a
    /// failed result, and any exception caught by the inner handler.
    /// </summary>
    private async Task RunLotDescriptionAsync(CadOpenDocument document, LotDescriptionRequest request, ScPoint point)
    {
        try
        {
            try
            {
                CommandLineService.Record("Generating lot description...");
                // An unsaved drawing has a blank FilePath, so there is no working directory and
                // the drawing's own name is used instead. A saved file ending in "Lot12.dwg" gives
                // the file name "Lot12".
                var workingDirectory = string.IsNullOrWhiteSpace(document.FilePath)
                    ? null
                    : Path.GetDirectoryName(document.FilePath);
                var drawingFileName = string.IsNullOrWhiteSpace(document.FilePath)
                    ? document.DrawingName
                    : Path.GetFileNameWithoutExtension(document.FilePath);

                var builder = lotDescriptionService;
                // Prepares the description off the UI thread so a large drawing doesn't freeze the
                // window. Only PrepareAsync runs in the background; anything that touches the
                // document waits for Finish.
                var preparedResult = await Task.Run(() => builder.PrepareAsync(Engine, document.NodSidecarData, request, point, workingDirectory, drawingFileName));

                // Finish runs on the UI thread because it writes into the open document. It
                // consumes the result prepared by PrepareAsync, so the same service instance must
                // be used for both steps.
                var result = await Dispatcher.UIThread.InvokeAsync(() => builder.Finish(Engine, document.NodSidecarData, request, point, preparedResult));
                // A failed result only logs its error message and skips the view refresh, while
                // the outer finally still signals completion.
                if (!result.Succeeded)
                {
                    CommandLineService.Record(result.ErrorMessage);
                    return;
                }

                CommandLineService.Record($"Lots processed: {result.LotsProcessed}");
                CommandLineService.Record($"Pages generated: {result.PagesGenerated}, entities generated: {result.EntitiesGenerated}.");
                // The conformance line appears only when the service reports that conformance was
                // applied; warnings are always listed after the counts.
                if (result.ConformanceApplied)
                {
                    CommandLineService.Record("Applied CalcConformance.json default-unit conformance.");
                }

                foreach (var warning in result.Warnings)
                {
                    CommandLineService.Record($"WARNING: {warning}");
                }

                // The view state, redraw and document refresh run only after Finish has written
                // into the document on the UI thread.
                RefreshViewState();
                redrawRequested?.Invoke();
                documentService.RefreshActiveDocument();
            }
            catch (Exception exception)
            {
                // Exceptions thrown by PrepareAsync on the background task are rethrown by the
                // await and end up here as well, so a failure is reported as a single message and
                // not rethrown.
                CommandLineService.Record($"Lot description failed: {exception.Message}");
            }
        }
        finally
        {
            commandCompleted?.Invoke();
        }
    }

    /// <summary>
    /// The title block is inserted whether or not the sketch pipeline runs. If insertion fails, the
    /// method returns before any status keys are stored and before the polyline cache is cleared.
    /// </summary>
    private async Task RunSimpleSketchAutoPipelineAsync(CadOpenDocument document)
    {
        EnsureSidecarCoordinates(document);
        var settings = SidecarStore.CollectStringValues(document.NodSidecarData, string.Empty);
        // The cleanup, annotate and adjoining-label pipeline runs only while isLoading is true;
        // otherwise only the title block step runs.
        var pipelineEnabled = isLoading;
        // Only a UseTempLabels value equal to "true", in any letter case, enables temp labels; a
        // missing key or any other value leaves them off.
        var tempLabelsAllowed = settings.TryGetValue("UseTempLabels", out var tempLabelsValue)
            && tempLabelsValue.Equals("true", StringComparison.OrdinalIgnoreCase);
        SimpleSketchAutoPipelineResult? pipelineResult = null;

        if (pipelineEnabled)
        {
            var polylines = closedPolylineCache.GetClosedPolylines(Engine);
            // A missing AdjoiningLabel setting is passed as an empty string and not as null.
            pipelineResult = new ParcelSketchService().BuildAutoSketch(
                Engine,
                document.NodSidecarData,
                polylines,
                settings.TryGetValue("AdjoiningLabel", out var adjoiningLabel) ? adjoiningLabel : string.Empty,
                SidecarStore.GetPrimaryLabel(document.NodSidecarData),
                tempLabelsAllowed);
            CommandLineService.Record($"Simple Sketch cleanup/call/insert/annotate pipeline completed; {pipelineResult.CleanedTextCount} text object(s) cleaned.");
            CommandLineService.Record(pipelineResult.AdjoiningResult.Message);
        }

        var plottingSettings = new PlotScaleCalculator().ReadPlottingSettings(document.NodSidecarData);
        var insertion = await new TitleBlockInserter(null, null, null, null, null).InsertTitleBlockAsync(
            Engine,
            document.NodSidecarData,
            plottingSettings,
            new CommandOptions(string.Empty, string.Empty, "Title Block", string.Empty, "Simple Sketch Auto", true, true, false));

        // Missing title-block attribute tags are logged as warnings but do not by themselves stop
        // the run; only Inserted decides that.
        foreach (var tag in insertion.MissingAttributeTags)
        {
            CommandLineService.Record("WARNING: missing title-block attribute " + tag);
        }

        CommandLineService.Record(insertion.Message);
        // On a failed insertion the user also gets a message box, and the sidecar keeps no
        // SimpleSketchStatus of Completed.
        if (!insertion.Inserted)
        {
            await ShowMessageAsync("Title Block", insertion.Message);
            return;
        }

        // The adjoining workflow reruns only when the pipeline ran and reported that a temp label
        // was used; when the pipeline was skipped, pipelineResult is null and the ?? false skips
        // this step.
        if (pipelineResult?.AdjoiningResult.TempLabelUsed ?? false)
        {
            var riverResult = new ParcelSketchService().RunAdjoiningWorkflow(Engine, document.NodSidecarData);
            CommandLineService.Record(riverResult.Message);
        }

        // The settings are read again so that values the earlier steps stored in the sidecar are
        // included before the status keys are added.
        settings = SidecarStore.CollectStringValues(document.NodSidecarData, string.Empty);
        settings["SimpleSketchStatus"] = "Completed";
        settings["TitleBlockName"] = insertion.TitleBlockName;
        // The scale bar flag is stored as lowercase "true" or "false", while the two flags below
        // keep bool.ToString's "True" or "False".
        settings["ScaleBarInserted"] = insertion.ScaleBarInserted.ToString(CultureInfo.InvariantCulture).ToLowerInvariant();
        settings["AutoPipelineRan"] = pipelineEnabled.ToString(CultureInfo.InvariantCulture);
        // The non-short-circuit & is true only when both are set: with isLoading true and
        // UseTempLabels "TRUE" the value is "True", and with isLoading false it is "False"
        // whatever the setting.
        settings["TempLabelsApplied"] = (pipelineEnabled & tempLabelsAllowed).ToString(CultureInfo.InvariantCulture);
        // The "O" format writes a round-trip ISO 8601 UTC timestamp that includes the offset.
        settings["LastUpdatedUtc"] = DateTimeOffset.UtcNow.ToString("O");
        SidecarStore.CopyAllValuesInto(document.NodSidecarData, settings);
        SidecarStore.StoreValueSet(document.NodSidecarData, string.Empty, settings, true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
        redrawRequested?.Invoke();
        // The cache is cleared only at the end of a completed run.
        closedPolylineCache.Clear();
    }

    /// <summary>
    /// The cancellation source is exposed through tinGenerationCancellation only while the build is
    /// in progress. The field is reset in the finally block before the using statement disposes the
    /// source.
    /// </summary>
    private async Task RunGenerateTinSurfaceAsync(TinSurfaceService service, CadOpenDocument document, GenerateTinSurfaceDialogResult options)
    {
        CommandLineService.Record("Generating TIN surface...");
        var points = service.CollectTinPointsInGroup(Engine, options.SelectedPointGroup ?? string.Empty);
        var breaklines = service.CollectBreaklinesInGroup(Engine, null, false);
        var tinOptions = GenerateTinMeshSelectionCommand.BuildTinOptions(options);

        // A triangle needs three points, so the point check runs before any cancellation state is
        // set up or any background work starts.
        if (points.Count < 3)
        {
            CommandLineService.Record("At least three survey points are required to generate a TIN surface.");
            await ShowMessageAsync("Generate TIN Surface", "At least three survey points are required to generate a TIN surface.");
            return;
        }

        using (var cancellation = new CancellationTokenSource())
        {
            tinGenerationCancellation = cancellation;
            try
            {
                var token = cancellation.Token;
                // Progress<T> posts each report to the synchronization context that was current
                // when it was created, so messages from BuildSurface on the worker thread reach
                // the command line on that context.
                IProgress<string> progress = new Progress<string>(message => CommandLineService.Record(message));
                CommandLineService.Record("Building TIN from " + points.Count.ToString(CultureInfo.InvariantCulture) + " point(s)...");

                try
                {
                    // The token goes to Task.Run and to BuildSurface: a cancel before the task
                    // starts skips the build entirely, and a cancel during the build lets
                    // BuildSurface stop.
                    var surface = await Task.Run(() => service.BuildSurface(points, breaklines, tinOptions, null, progress, token), token);
                    // This second check catches a cancel that arrives just as the build returns,
                    // so a cancelled run never saves a surface.
                    token.ThrowIfCancellationRequested();
                    progress.Report("Saving TIN surface...");
                    service.UpsertTinSurface(Engine, surface, false);
                    progress.Report("TIN surface saved.");

                    // The metadata is stored under the "GenerateTinSurface" key, with counts
                    // written as invariant-culture strings such as "1250".
                    var metadata = BuildGenerateTinSurfaceMetadata(options, "Generate TIN Surface");
                    metadata["PointCount"] = points.Count.ToString(CultureInfo.InvariantCulture);
                    metadata["TriangleCount"] = surface.Triangles.Count.ToString(CultureInfo.InvariantCulture);
                    metadata["BreaklineCount"] = breaklines.Count.ToString(CultureInfo.InvariantCulture);
                    metadata["Status"] = "Generated";
                    SidecarStore.StoreValueSet(document.NodSidecarData, "GenerateTinSurface", metadata, true);
                    Engine.MarkDirty();
                    documentService.RefreshActiveDocument();
                    RefreshViewState();
                    redrawRequested?.Invoke();
                    CommandLineService.Record("TIN surface created with " + surface.Triangles.Count.ToString(CultureInfo.InvariantCulture) + " triangle(s).");
                }
                catch (OperationCanceledException)
                {
                    // A cancel is only logged; unlike other failures, it shows no message box.
                    CommandLineService.Record("TIN generation cancelled.");
                }
                catch (Exception exception)
                {
                    CommandLineService.Record("TIN generation failed: " + exception.Message);
                    await ShowMessageAsync("Generate TIN Surface", exception.Message);
                }
            }
            finally
            {
                tinGenerationCancellation = null;
            }
        }
    }

    private async Task<bool> HandleAlignParcelToMonumentsActionAsync(AlignParcelToMonumentsDialogViewModel dialog)
    {
        // Only the grid convergence case reads the active document.
        var document = documentService.ActiveDocument;

        // Resume starts the reopen without awaiting it, because the command callbacks are plain
        // synchronous delegates.
        void Resume() => _ = RunAlignParcelToMonumentsAsync(dialog);

        // Each interactive case starts an input command and fires commandCompleted right away,
        // before the user picks anything. The dialog comes back only when the command's callback
        // calls Resume, and it returns true to mark the action as handled.
        switch (dialog.LastAction)
        {
            case "SelectParcels":
                CommandLineService.Record("Select objects for the alignment, then press Enter.");
                cadInputController.StartCommand(
                    new ApmObjectSelectionCommand(Engine, CommandLineService, ApmObjectSelectionKind.First, entities =>
                    {
                        dialog.LoadParcelSelection(entities);
                        Resume();
                    }),
                    CadToolKind.Text,
                    false);
                commandCompleted?.Invoke();
                return true;

            case "SelectSurveyPoints":
                CommandLineService.Record("Select objects for the alignment, then press Enter.");
                cadInputController.StartCommand(
                    new ApmObjectSelectionCommand(Engine, CommandLineService, ApmObjectSelectionKind.FirstAlt, entities =>
                    {
                        dialog.LoadSurveySelection(entities);
                        Resume();
                    }),
                    CadToolKind.Text,
                    false);
                commandCompleted?.Invoke();
                return true;

            case "SelectParcelBase":
                // The old parcel base is cleared before the pick starts, so it stays empty until
                // the pick callback sets the nearest parcel vertex.
                dialog.ClearParcelBase();
                cadInputController.StartCommand(
                    new ApmPointPickCommand(CommandLineService, "Pick the parcel base point:", picked =>
                    {
                        dialog.SelectNearestParcelVertex(picked);
                        Resume();
                    }, true, dialog.GetSurveyBaseTarget()),
                    CadToolKind.Readonly,
                    false);
                commandCompleted?.Invoke();
                return true;

            case "SurveyBasePoint":
                // This mirrors the parcel base case, with the parcel base target passed to the
                // survey point pick.
                dialog.ClearSurveyBase();
                cadInputController.StartCommand(
                    new ApmPointPickCommand(CommandLineService, "Pick the survey base point:", picked =>
                    {
                        dialog.SelectNearestSurveyPoint(picked);
                        Resume();
                    }, true, dialog.GetParcelBaseTarget()),
                    CadToolKind.Readonly,
                    false);
                commandCompleted?.Invoke();
                return true;

            case "PickManualRotationPts":
                // The first prompt depends on whether the survey or the parcel is being moved. The
                // currently paired parcel and survey points are passed in with the two picked
                // points.
                cadInputController.StartCommand(
                    new ApmManualRotationPickCommand(
                        CommandLineService,
                        dialog.IsMoveSurvey ? "Pick the survey reference point:" : "Pick the parcel reference point:",
                        "Pick the rotation target point:",
                        dialog.GetPairedParcelPoint(),
                        dialog.GetPairedSurveyPoint(),
                        (first, second) =>
                        {
                            dialog.SetManualRotation(first, second);
                            Resume();
                        }),
                    CadToolKind.Readonly,
                    false);
                commandCompleted?.Invoke();
                return true;

            case "RemoveSurveyPoints":
                cadInputController.StartCommand(
                    new ApmObjectSelectionCommand(Engine, CommandLineService, ApmObjectSelectionKind.Second, entities =>
                    {
                        dialog.RemoveSurveyPoints(entities);
                        Resume();
                    }),
                    CadToolKind.Text,
                    false);
                commandCompleted?.Invoke();
                return true;

            case "StakePointStartNo":
                cadInputController.StartCommand(
                    new ApmStakePointStartingNumberCommand(CommandLineService, startNumber =>
                    {
                        // A null start number clears any pending stake start and does not keep the
                        // old one; both branches then resume the dialog.
                        if (startNumber.HasValue)
                        {
                            dialog.SetPendingStakeStart(startNumber.Value);
                        }
                        else
                        {
                            dialog.ClearPendingStakeStart();
                        }

                        Resume();
                    }),
                    CadToolKind.Readonly,
                    false);
                commandCompleted?.Invoke();
                return true;

            case "SelectBoundaryForStakePoints":
                cadInputController.StartCommand(
                    new ApmObjectSelectionCommand(Engine, CommandLineService, ApmObjectSelectionKind.Third, entities =>
                    {
                        dialog.CreateStakePoints(entities);
                        Resume();
                    }),
                    CadToolKind.Text,
                    false);
                commandCompleted?.Invoke();
                return true;

            case "GridConvergenceSettings":
            {
                // Grid convergence settings live under their own "GridConvergence" value set and
                // are edited in a modal dialog that is awaited directly, not through an input
                // command.
                var settings = SidecarStore.CollectStringValues(document.NodSidecarData, "GridConvergence");
                var gridDialog = new GridConvergenceDialogViewModel(settings);
                var gridResult = await ShowGridConvergenceDialogAsync(gridDialog);
                // The settings are saved only when the dialog returned a result whose action is
                // not Cancel.
                if (gridResult is not null && gridResult.Action != GridConvergenceDialogAction.Cancel)
                {
                    SidecarStore.StoreValueSet(document.NodSidecarData, "GridConvergence", gridDialog.ExportSettings(), true);
                    Engine.MarkDirty();
                    documentService.RefreshActiveDocument();
                    RefreshViewState();
                    CommandLineService.Record("Grid convergence settings saved.");
                }

                // The alignment dialog is reopened whether or not the grid settings were saved.
                await RunAlignParcelToMonumentsAsync(dialog);
                return true;
            }

            // An unrecognised action only requests a redraw and returns false, and
            // commandCompleted is not fired here.
            default:
                redrawRequested?.Invoke();
                return false;
        }
    }
}
