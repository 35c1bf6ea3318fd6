/*
 * Runs the parcel commands of the main window. One opens an adjoining-parcel dialog, optionally
 * seeded from workflow state, and hands it to NewAdjParcelInMainAsync. A second loops an info
 * dialog until it is cancelled or an execution succeeds. A third starts an interactive lines
 * command. A fourth shows an adjust-parcel dialog. Each command works on
 * documentService.ActiveDocument and its NodSidecarData. Apart from the first, the methods end by
 * raising commandCompleted, including on the early exit when no document is open.
 */
using Collections;
using Localization;
using Subdivision;
using Workflows;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models;
using GalriNor.App.Services.Parcel;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Unlike the other entry points, this one does not check for open documents and does not raise
    /// commandCompleted itself.
    /// </summary>
    private async Task ExecuteAdjoiningParcelWorkflowAsync(OneProcessWorkflowAdjoiningParcelState parcelState)
    {
        var cadOpenDocument = documentService.ActiveDocument;
        // Uses FilePath when it has non-whitespace text, and otherwise falls back to
        // BridgeSourceFilePath.
        var sourceFilePath = !string.IsNullOrWhiteSpace(cadOpenDocument.FilePath) ? cadOpenDocument.FilePath : cadOpenDocument.BridgeSourceFilePath;
        // The typed null picks the constructor overload that takes an AdjoiningParcelWorkflow, so
        // no workflow object is attached.
        var dialogViewModel = new AdjoiningParcelDialogViewModel(Engine, cadOpenDocument.NodSidecarData, sourceFilePath, (AdjoiningParcelWorkflow)null);
        if (parcelState != null)
        {
            ApplyAdjoiningParcelStateToDialog(dialogViewModel, parcelState);
        }
        await NewAdjParcelInMainAsync(dialogViewModel, cadOpenDocument);
    }

    private async Task ExecuteAdjoiningParcelInfoAsync()
    {
        CommandLineService.Record(StringTable.FfV());
        CommandLineService.Record(StringTable.Ffv());
        // Returning here keeps the method from reading ActiveDocument when nothing is open.
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record(StringTable.FfW());
            commandCompleted?.Invoke();
            return;
        }

        var cadOpenDocument = documentService.ActiveDocument;
        var defaultSettings = SidecarStore.CollectStringValues(cadOpenDocument.NodSidecarData, StringTable.aYc());
        var legacySettings = SidecarStore.CollectStringValues(cadOpenDocument.NodSidecarData, StringTable.pl());
        // The indexer assignment replaces any value already collected under this key with the
        // sidecar's primary label.
        legacySettings[StringTable.cp()] = SidecarStore.GetPrimaryLabel(cadOpenDocument.NodSidecarData);
        var dialogViewModel = new AdjoiningParcelInfoDialogViewModel(defaultSettings, legacySettings);
        // The lambda captures this document, so a selection started from inside the dialog targets
        // the same drawing as the loop below.
        dialogViewModel.SelectPolygonFromDrawingAsync = () => OpenAdjoiningParcelInfoTrayCommandAsync(cadOpenDocument);
        dialogViewModel.RunSegmentLabelerAsync = StartTemporarySegmentLabelerAsync;
        // The same view model is shown again on each pass, so edits survive retries. The loop
        // exits only on a null result or after a successful execution.
        while (true)
        {
            var dialogResult = await ShowAdjoiningParcelInfoDialogAsync(dialogViewModel);
            if (dialogResult == null)
            {
                CommandLineService.Record(StringTable.Ffw());
                commandCompleted?.Invoke();
                return;
            }

            if (dialogResult.Action == AdjoiningParcelInfoDialogAction.SelectPolygon)
            {
                CommandLineService.Record(StringTable.FfX());
                var currentDialogViewModel = dialogViewModel;
                AdjoiningParcelInfoSelectionResult adjoiningParcelInfoSelectionResult = await OpenAdjoiningParcelInfoTrayCommandAsync(cadOpenDocument);
                // The selection result is pushed into the view model before the loop reopens the
                // dialog.
                currentDialogViewModel.ApplySelectionResult(adjoiningParcelInfoSelectionResult);
                continue;
            }

            if (dialogResult.Action == AdjoiningParcelInfoDialogAction.RunSegmentLabeler)
            {
                await StartTemporarySegmentLabelerAsync();
                continue;
            }

            IReadOnlyList<ScPolyline> sourcePolylines;
            string validationMessage;
            // A validation failure goes both to the command line and to a message box, and then
            // the dialog is shown again.
            if (!TryReadSelectedLotFromCommands(dialogResult.Snapshot, out sourcePolylines, out validationMessage))
            {
                CommandLineService.Record(validationMessage);
                await ShowMessageAsync(StringTable.CZ(), validationMessage);
                continue;
            }

            // The state is saved before execution, so it is kept even when the executor then
            // fails.
            SaveAdjoiningParcelInfoDialogState(cadOpenDocument, dialogResult);

            var executionResult = new AdjoiningParcelExecutor().Execute(Engine, cadOpenDocument.NodSidecarData, sourcePolylines, dialogResult.Snapshot);
            CommandLineService.Record(executionResult.Message);
            if (!executionResult.Succeeded)
            {
                await ShowMessageAsync(StringTable.CZ(), executionResult.Message);
                continue;
            }

            // The middle figure adds parcel and corner labels together. For example, 3 parcel
            // labels and 4 corner labels are reported as 7.
            CommandLineService.Record(StringTable.eiF() +
                executionResult.AdjoiningSegmentCount + StringTable.eif() +
                (executionResult.ParcelLabelCount + executionResult.CornerLabelCount) + StringTable.eiG() +
                executionResult.CornerMonumentCount + StringTable.aRH());
            // Refresh comes before the redraw request. The break then leads to RefreshViewState
            // and commandCompleted.
            documentService.RefreshActiveDocument();
            redrawRequested?.Invoke();
            break;
        }

        RefreshViewState();
        commandCompleted?.Invoke();
    }

    private async Task ExecuteAdjoiningParcelLinesAsync()
    {
        CommandLineService.Record(StringTable.Ffx());
        // commandCompleted is raised as soon as StartCommand returns. The awaited completed task
        // only keeps the signature asynchronous.
        CommandManager.StartCommand(new AdjoiningParcelLinesCommand(Engine, documentService.ActiveDocument.NodSidecarData, CommandLineService), CadToolKind.Parcel2, false);
        commandCompleted?.Invoke();
        await Task.CompletedTask;
    }

    private async Task ExecuteAdjustParcelWorkflowAsync(OneProcessWorkflowAdjustParcelState parcelState)
    {
        CommandLineService.Record(StringTable.FfY());
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record(StringTable.Ffy());
            commandCompleted?.Invoke();
            return;
        }

        // ResetAndNotify is handed to the dialog view model as a callback.
        var dialogViewModel = new AdjustParcelDialogViewModel(Engine, documentService.ActiveDocument.NodSidecarData, ResetAndNotify);
        if (parcelState != null)
        {
            ApplyAdjustParcelStateToDialog(dialogViewModel, parcelState);
        }
        // The same closing message is logged whatever the dialog's outcome.
        await ShowAdjustParcelDialogAsync(dialogViewModel);
        CommandLineService.Record(StringTable.FfZ());
        RefreshViewState();
        commandCompleted?.Invoke();
    }
}
