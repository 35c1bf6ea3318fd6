/*
 * These methods on the main window view model run several drawing commands: LDC report export, the
 * RINEX converter dialog, river, water body and road drawing, saving part of a selection,
 * multi-boundary polyline building, and block scaling. Progress and errors go to
 * CommandLineService, and most paths end by raising commandCompleted. The river and
 * boundary-polyline commands first write the dialog's choices into the active document's
 * NodSidecarData through SidecarStore.StoreValueSet, then act. After changing the drawing, the
 * code marks the engine dirty, refreshes the active document and then the view state, in that
 * order. Some paths only start an interactive command through CommandManager or
 * cadInputController, and that command finishes the work later through a callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Boundary;
using BaselineProcessing;
using Collections;
using Localization;
using ParcelImport;
using Subdivision;
using Workflows;
using GalriNor.App.CAD;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models;
using GalriNor.App.Services;
using GalriNor.App.Services.Parcel;
using GalriNor.App.Services.Survey;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Checks run in order: an open document, at least one entity in the engine, then a chosen
    /// output path. Each early exit logs a message, clears the selection, redraws and raises
    /// commandCompleted.
    /// </summary>
    private async Task ExportLdcReportAsync()
    {
        CommandLineService.Record(StringTable.Fjs());
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record(StringTable.FjT());
            DeselectAllAndRedraw();
            commandCompleted?.Invoke();
            return;
        }

        CadOpenDocument document = documentService.ActiveDocument;
        // The entity count is checked before the file picker opens, so the user is told the
        // drawing is empty without being asked for a path.
        if (EntityCounter.CountEntities(Engine.Entities) == 0)
        {
            string emptyMessage = StringTable.CAT();
            CommandLineService.Record(emptyMessage);
            await ShowMessageAsync(StringTable.Dqa(), emptyMessage);
            DeselectAllAndRedraw();
            commandCompleted?.Invoke();
            return;
        }

        // A null, empty or whitespace-only path from the picker counts as a cancel.
        string outputPath = await PickLdcReportPathAsync(document);
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            CommandLineService.Record(StringTable.Fjt());
            DeselectAllAndRedraw();
            commandCompleted?.Invoke();
            return;
        }

        try
        {
            // The export gets the engine, the document's sidecar data and the target path. The
            // returned result carries success, message, adapter messages, both sheet counts and
            // the final output path.
            LdcReportExportResult result = entityCounter.A(Engine, document.NodSidecarData, outputPath);
            // On failure the result message is both logged and shown in a dialog, and no refresh
            // is done.
            if (!result.Success)
            {
                CommandLineService.Record(result.Message);
                await ShowMessageAsync(StringTable.Dqa(), result.Message);
                DeselectAllAndRedraw();
                commandCompleted?.Invoke();
                return;
            }

            // The export was handed the live engine and sidecar data, so on success the engine is
            // flagged dirty and the document and view are refreshed before anything is reported.
            Engine.MarkDirty();
            documentService.RefreshActiveDocument();
            RefreshViewState();
            // AdapterMessages may be null, and the empty-array fallback then logs nothing.
            foreach (string adapterMessage in result.AdapterMessages ?? Array.Empty<string>())
            {
                CommandLineService.Record(adapterMessage);
            }

            CommandLineService.Record(result.Message);
            // The summary line puts the mother-lot sheet count and the resultant-lot sheet count
            // between fixed string fragments.
            CommandLineService.Record($"{StringTable.FjU()}{result.MotherLotSheetCount}{StringTable.Fju()}{result.ResultantLotSheetCount}{StringTable.aRH()}");
            await ShowReportCompletionAsync(StringTable.CXU(), result.OutputPath, StringTable.FjV(), null);
        }
        catch (IOException ex)
        {
            CommandLineService.Record(StringTable.Fjv() + ex.Message);
            await ShowMessageAsync(StringTable.Dqa(), StringTable.Fhc() + ex.Message);
        }
        catch (UnauthorizedAccessException ex)
        {
            CommandLineService.Record(StringTable.Fjv() + ex.Message);
            // On Android the user sees a fixed message without the exception text. Other platforms
            // show a prefix followed by the exception message.
            string message = OperatingSystem.IsAndroid() ? StringTable.FjW() : StringTable.FhD() + ex.Message;
            await ShowMessageAsync(StringTable.Dqa(), message);
        }
        catch (Exception ex)
        {
            CommandLineService.Record(StringTable.Fjv() + ex.Message);
            await ShowMessageAsync(StringTable.Dqa(), StringTable.FHV() + ex.Message);
        }
        finally
        {
            // Because every exception is caught above, the selection is always cleared here and
            // commandCompleted below is still raised after an error.
            DeselectAllAndRedraw();
        }

        commandCompleted?.Invoke();
    }

    /// <summary>
    /// The converter needs a document path. Without one, Android uses the drawing name and a
    /// resolved output folder, while other platforms ask the user to save and then re-read the path
    /// from the active document.
    /// </summary>
    private async Task OpenRinexConverterAsync()
    {
        CadOpenDocument document = documentService.ActiveDocument;
        string documentPath = GetDocumentPath(document);
        string outputFolder = null;
        if (string.IsNullOrWhiteSpace(documentPath))
        {
            if (OperatingSystem.IsAndroid())
            {
                documentPath = document.DrawingName;
                outputFolder = LayerNames.ResolveOutputFolder();
                CommandLineService.Record(StringTable.Fjw() + outputFolder);
            }
            else
            {
                await ShowMessageAsync(StringTable.ayf(), StringTable.FjX());
                await SaveDocumentAsAsync();
                documentPath = GetDocumentPath(documentService.ActiveDocument);
            }
        }

        // The path is still empty here if the save was skipped. This method then resets the
        // command line and never raises commandCompleted.
        if (string.IsNullOrWhiteSpace(documentPath))
        {
            CommandLineService.Record(StringTable.Fjx());
            CommandLineService.Reset();
            return;
        }

        // outputFolder is null except on the Android fallback. LogToCommandLine sends the dialog's
        // log lines to RecordToCommandLine.
        RinexConverterViewModel dialog = new RinexConverterViewModel(documentPath, null, outputFolder)
        {
            LogToCommandLine = new Action<string>(RecordToCommandLine)
        };
        CommandLineService.Record(StringTable.FjY());
        await ShowRinexConverterDialogAsync(dialog);
        CommandLineService.Reset();
    }

    private async Task DrawRiverWaterBodyAsync()
    {
        CommandLineService.Record(StringTable.Fjy());
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record(StringTable.FjZ());
            commandCompleted?.Invoke();
            return;
        }

        RiverWaterBodyDialogViewModel dialog = new RiverWaterBodyDialogViewModel();
        // The sidecar entry is written whether or not the dialog was accepted, and one field
        // records which. Booleans are stored as lowercase "true"/"false", widths as the dialog's
        // raw strings, and the timestamp uses UtcNow with the current culture's format.
        bool accepted = await ShowRiverWaterBodyDialogAsync(dialog);
        CadOpenDocument document = documentService.ActiveDocument;
        SidecarStore.StoreValueSet(document.NodSidecarData, StringTable.CB(), new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [StringTable.lE()] = StringTable.CB(),
            [StringTable.bUY()] = StringTable.cJz(),
            [StringTable.bWE()] = StringTable.aXV(),
            [StringTable.bWe()] = StringTable.Fjz(),
            [StringTable.bWF()] = StringTable.FKA(),
            [StringTable.FKa()] = accepted ? StringTable.BQs() : StringTable.cfP(),
            [StringTable.BQl()] = dialog.OperationMode,
            [StringTable.CB()] = dialog.DrawRiver.ToString().ToLowerInvariant(),
            [StringTable.dC()] = dialog.RiverEasement.ToString().ToLowerInvariant(),
            [StringTable.CD()] = dialog.RiverEasementWidth,
            [StringTable.Ce()] = dialog.DrawWaterBody.ToString().ToLowerInvariant(),
            [StringTable.dc()] = dialog.WaterBodyEasement.ToString().ToLowerInvariant(),
            [StringTable.Cf()] = dialog.WaterBodyEasementWidth,
            [StringTable.CH()] = dialog.DrawRoad.ToString().ToLowerInvariant(),
            [StringTable.dD()] = dialog.RoadRightOfWay.ToString().ToLowerInvariant(),
            [StringTable.CJ()] = dialog.RoadRightOfWayWidth,
            [StringTable.Ck()] = dialog.RunEasementTrimmer.ToString().ToLowerInvariant(),
            [StringTable.Clg()] = dialog.LastAction,
            [StringTable.ETh()] = StringTable.FKB(),
            [StringTable.FKb()] = dialog.IsManualMode ? StringTable.FKc() : StringTable.FKC(),
            [StringTable.bor()] = DateTimeOffset.UtcNow.ToString()
        }, true);

        // A cancel still changed the sidecar data, so the engine is marked dirty and the document
        // and view are refreshed before returning.
        if (!accepted)
        {
            Engine.MarkDirty();
            documentService.RefreshActiveDocument();
            RefreshViewState();
            CommandLineService.Record(StringTable.FKD());
            commandCompleted?.Invoke();
            return;
        }

        // Manual mode gives control to DrawRiverManualCommand with the same sidecar data and a new
        // workflow. commandCompleted is raised right after the command starts, not when it ends.
        if (dialog.IsManualMode)
        {
            Engine.MarkDirty();
            documentService.RefreshActiveDocument();
            RefreshViewState();
            CommandManager.StartCommand(new DrawRiverManualCommand(Engine, document.NodSidecarData, CommandLineService, new AdjoiningParcelWorkflow()), CadToolKind.Boolean, false);
        }
        else
        {
            // Widths are parsed with ParseDoubleOrDefault, given 20.0 for the river and water body
            // widths and 10.0 for the road right-of-way width.
            AdjoiningParcelAutomaticOptions options = new AdjoiningParcelAutomaticOptions(
                true,
                dialog.DrawRiver,
                dialog.RiverEasement,
                ParseDoubleOrDefault(dialog.RiverEasementWidth, 20.0),
                dialog.DrawWaterBody,
                dialog.WaterBodyEasement,
                ParseDoubleOrDefault(dialog.WaterBodyEasementWidth, 20.0),
                dialog.DrawRoad,
                dialog.RoadRightOfWay,
                ParseDoubleOrDefault(dialog.RoadRightOfWayWidth, 10.0),
                dialog.RunEasementTrimmer);
            // One line is logged for each feature type that is turned on, before the workflow
            // runs.
            if (options.DrawRiver)
            {
                CommandLineService.Record(StringTable.FKd());
            }
            if (options.DrawWaterBody)
            {
                CommandLineService.Record(StringTable.FKE());
            }
            if (options.DrawRoad)
            {
                CommandLineService.Record(StringTable.FKe());
            }

            // The automatic workflow runs straight away on the engine and sidecar data. A
            // created-count line is logged only when at least one entity was made.
            DrawRiverWorkflowResult result = new AdjoiningParcelWorkflow().DrawRiverFeatures(Engine, document.NodSidecarData, options);
            CommandLineService.Record(result.Message);
            if (result.CreatedCount > 0)
            {
                CommandLineService.Record(StringTable.bKQ() + result.CreatedCount.ToString(CultureInfo.InvariantCulture) + StringTable.FKF());
            }
            Engine.MarkDirty();
            documentService.RefreshActiveDocument();
            RefreshViewState();
        }

        commandCompleted?.Invoke();
    }

    private async Task SavePartialSelectionAsync()
    {
        CommandLineService.Record(StringTable.FKf());
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record(StringTable.FfQ());
            commandCompleted?.Invoke();
            return;
        }

        IReadOnlyList<ScEntity> selectedEntities = Engine.Selection.SelectedEntities;
        // An existing selection is saved straight away. That path returns without raising
        // commandCompleted here and leaves it to SaveSelectedEntitiesAsProjectAsync.
        if (selectedEntities.Count > 0)
        {
            await SaveSelectedEntitiesAsProjectAsync(selectedEntities);
            return;
        }

        StatusText = StringTable.FKG();
        CommandLineService.Record(StringTable.FKg());
        // With nothing selected, an interactive selection command is started that calls
        // SaveSelectedEntitiesAsProjectAsync once the user has picked entities.
        cadInputController.StartCommand(new SavePartialSelectionCommand(Engine, CommandLineService, new Func<IReadOnlyList<ScEntity>, Task>(SaveSelectedEntitiesAsProjectAsync)), CadToolKind.Text, false);
        // The view is refreshed, a redraw is requested and commandCompleted is raised now, even
        // though the save happens later through the callback.
        RefreshViewState();
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
    }

    private async Task RunScMultiBPolyAsync()
    {
        CommandLineService.Record(StringTable.FKH());
        ScMultiBPolyDialogViewModel dialog = new ScMultiBPolyDialogViewModel(Engine);
        ScMultiBPolyDialogResult result = await ShowScMultiBPolyDialogAsync(dialog);
        // A null dialog result means the user cancelled, so nothing is stored or built.
        if (result is null)
        {
            CommandLineService.Record(StringTable.FKh());
            commandCompleted?.Invoke();
            return;
        }

        // Options are built from the dialog result before the sidecar write. Numeric settings are
        // stored with the invariant culture so the text is the same in every locale.
        ScMultiBPolyOptions options = CreateMultiBPolyOptions(result);
        SidecarStore.StoreValueSet(documentService.ActiveDocument.NodSidecarData, StringTable.FKI(), new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [StringTable.lE()] = StringTable.awG(),
            [StringTable.bWE()] = StringTable.awf(),
            [StringTable.bUZ()] = StringTable.awG(),
            [StringTable.ETd()] = StringTable.FKi(),
            [StringTable.bWe()] = StringTable.FKJ(),
            [StringTable.aEd()] = result.Mode,
            [StringTable.bSi()] = result.SourceLayer,
            [StringTable.Bqw()] = result.OutputLayerName,
            [StringTable.FKj()] = result.MinAreaThreshold.ToString(CultureInfo.InvariantCulture),
            [StringTable.FKK()] = result.GridStep.ToString(CultureInfo.InvariantCulture),
            [StringTable.FKk()] = result.LineworkCount.ToString(CultureInfo.InvariantCulture),
            [StringTable.FKL()] = result.SelectedLineworkCount.ToString(CultureInfo.InvariantCulture),
            [StringTable.FKl()] = StringTable.FKM(),
            [StringTable.boR()] = StringTable.awG(),
            [StringTable.ETh()] = StringTable.FKm(),
            [StringTable.bor()] = DateTimeOffset.UtcNow.ToString()
        }, true);

        // Select mode hands off to an interactive selection command, which passes its result to
        // ApplyExecutionResult. commandCompleted is raised as soon as that command starts.
        if (options.Mode == SelectionMode.Select)
        {
            CommandLineService.Record(StringTable.FKN());
            CommandManager.StartCommand(new ScMultiBPolySelectionCommand(Engine, CommandLineService, options, new Action<ScMultiBPolyExecutionResult>(ApplyExecutionResult)), CadToolKind.Text, false);
            commandCompleted?.Invoke();
            return;
        }

        // In the other modes the boundary polylines are built at once, with null and default for
        // the last two arguments. Only the document and view are refreshed before the result
        // message is logged.
        ScMultiBPolyExecutionResult execution = boundaryPolylineBuilder.Execute(Engine, options, null, default);
        documentService.RefreshActiveDocument();
        RefreshViewState();
        CommandLineService.Record(execution.Message);
        commandCompleted?.Invoke();
    }

    private async Task ShowScaleBlocksAsync()
    {
        // The dialog gets the engine, the message-box helper, a change notifier and a logger, so
        // it does its own reporting. commandCompleted is raised only after the dialog closes.
        ScaleBlocksDialogViewModel dialog = new ScaleBlocksDialogViewModel(Engine, ShowMessageAsync, new Action(RaiseChanged), new Action<string>(RecordScaleBlocksMessage), null);
        await ShowScaleBlocksDialogAsync(dialog);
        commandCompleted?.Invoke();
    }
}
