/*
 * Command handlers for importing field data, parcel points, stake points and topo points, and for
 * labeling areas and lots in a block. Each handler writes to the command log, shows a modal
 * dialog, awaits its result and then logs a cancellation or acts on what the dialog returned. Most
 * handlers first check that a document is open, because they read the active document's
 * NodSidecarData, the state shared with the importers and dialogs. Every return path shown invokes
 * commandCompleted, so the caller's command state ends the same way after success, failure or
 * cancellation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using App.Validation;
using Collections;
using Geometry;
using ParcelImport;
using Subdivision;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models;
using GalriNor.App.Models.Parcel;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// The dialog receives file-picking, message and confirmation callbacks, the engine, a logging
    /// delegate, a redraw delegate and the sidecar data. This method creates no entities itself; it
    /// only reports the parsed point and linework counts carried back in the result's
    /// ExecutionResult.
    /// </summary>
    private async Task ImportFieldDataAsync()
    {
        CommandLineService.Record("> IMPORTFD");
        // The guard is needed because the dialog is built from documentService.ActiveDocument's
        // sidecar data.
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record("WARNING: Open or create a survey file before importing field data.");
            commandCompleted?.Invoke();
            return;
        }

        var dialogViewModel = new ImportFieldDataDialogViewModel(
            PickFieldDataFileAsync,
            ShowMessageAsync,
            ShowConfirmationAsync,
            Engine,
            value => CommandLineService.Record(value),
            () => RequestRedraw(),
            documentService.ActiveDocument.NodSidecarData,
            null,
            null);

        ImportFieldDataDialogResult? result = await ShowImportFieldDataDialogAsync(dialogViewModel);
        // A null result means the dialog closed without producing a result, which is logged as a
        // cancellation.
        if (result is null)
        {
            CommandLineService.Record("Canceled: Field data import.");
            commandCompleted?.Invoke();
            return;
        }

        CommandLineService.Record($"Done. Imported {result.ExecutionResult.ParsedPointCount} TPE point(s), created {result.ExecutionResult.CreatedLineworkCount} line segment(s).");
        commandCompleted?.Invoke();
    }

    /// <summary>
    /// Records come from the dialog's LotRecords, or from parsing the chosen file when that list is
    /// empty. ParcelImporter then adds parcels and text labels to the engine according to the label
    /// and define options picked in the dialog.
    /// </summary>
    private async Task ImportOneProcessPointsAsync(OneProcessWorkflowImportFileState? workflowImportFileState)
    {
        CommandLineService.Record("> IMPORTPT");

        var dialogViewModel = new ImportFileDialogViewModel(
            null,
            null,
            new VisionOcrService(
                null,
                null,
                null,
                null,
                exportWorker,
                null));
        // Only a workflow caller supplies state to pre-fill the dialog; a null state leaves the
        // dialog as constructed.
        if (workflowImportFileState is not null)
        {
            ApplyImportFileState(dialogViewModel, workflowImportFileState);
        }

        ImportFileDialogResult? dialogResult = await ShowImportFileDialogAsync(dialogViewModel);
        // A null result and an explicit Cancel action end the command identically.
        if (dialogResult is null || dialogResult.Action == ImportFileDialogAction.Cancel)
        {
            CommandLineService.Record("Canceled: Import points.");
            commandCompleted?.Invoke();

            return;
        }

        CadOpenDocument document = documentService.ActiveDocument;
        IReadOnlyList<ImportFileLotRecord> records = dialogResult.LotRecords;
        // Fallback parse: if the dialog returns zero records but FilePath is set, the file is
        // parsed here. If the list is empty and the path is blank, the empty list goes to the
        // parcel importer unchanged.
        if (records.Count == 0 && !string.IsNullOrWhiteSpace(dialogResult.FilePath))
        {
            ImportFileParseResult parseResult = new LotFileImporter().ParseFile(dialogResult.FilePath);
            // A parse failure is shown both in the log and in a message dialog, and the method
            // stops before any parcel is created.
            if (!parseResult.Succeeded)
            {
                CommandLineService.Record("FAILED: " + parseResult.Message);
                await ShowMessageAsync("Import Points Failed", parseResult.Message);
                commandCompleted?.Invoke();

                return;
            }

            records = parseResult.Records;
        }

        // The options are positional: label parcel number, label survey number, label claimant,
        // define parcel, then parcel type.
        ImportFileParcelCreationResult result = new ParcelImporter().ImportParcels(
            Engine,
            document.NodSidecarData,
            records,
            new ImportFileParcelOptions(
                dialogResult.LabelParcelNumber,
                dialogResult.LabelSurveyNumber,
                dialogResult.LabelClaimant,
                dialogResult.DefineParcel,
                dialogResult.ParcelType));
        // On failure the document and view are not refreshed, since the method returns before
        // those steps.
        if (!result.Succeeded)
        {
            CommandLineService.Record("FAILED: " + result.Message);
            await ShowMessageAsync("Import Points Failed", result.Message);
            commandCompleted?.Invoke();
            return;
        }

        // The document and view state are refreshed before the counts are reported, so the new
        // parcels and labels are visible by then.
        documentService.RefreshActiveDocument();
        RefreshViewState();
        CommandLineService.Record($"Done. Imported {result.ParcelCount} parcel point(s) and {result.LabelCount} text label object(s).");

        // In an unsupported environment the result message goes to StatusText and the command line
        // is reset instead of opening a modal completion dialog. Both branches end by invoking
        // commandCompleted.
        if (IsUnsupportedEnvironment())
        {
            StatusText = result.Message;
            CommandLineService.Reset();
            commandCompleted?.Invoke();
        }
        else
        {
            await ShowMessageAsync("Import Points Complete", result.Message);
            commandCompleted?.Invoke();
        }
    }

    /// <summary>
    /// No points are read here. The method logs the chosen file path and its point number, northing
    /// and easting column settings, then shows a confirmation message.
    /// </summary>
    private async Task ImportStakePointsAsync()
    {
        var dialogViewModel = new ImportStakePointsDialogViewModel();
        ImportStakePointsDialogResult? result = await ShowImportStakePointsDialogAsync(dialogViewModel);
        // A blank CSV path is handled exactly like a canceled dialog.
        if (result is null || string.IsNullOrWhiteSpace(result.CsvFilePath))
        {
            CommandLineService.Record("Canceled: Import stake points.");
            commandCompleted?.Invoke();
            return;
        }

        CommandLineService.Record("Stake point file selected.");
        CommandLineService.Record($"Selected CSV: {result.CsvFilePath} Columns: H={result.PointNumberColumn} N={result.NorthingColumn} E={result.EastingColumn}.");
        await ShowMessageAsync("File Selection Complete", "Stake point CSV/TXT file selected successfully. Check the command log for the import result.");
        commandCompleted?.Invoke();
    }

    /// <summary>
    /// The import itself runs through the callback handed to the dialog, which calls the
    /// ImportTopoPointsAsync overload that takes a request and a progress reporter. After the
    /// dialog closes, only a cancellation is logged here.
    /// </summary>
    private async Task ImportTopoPointsAsync()
    {
        CommandLineService.Record("> IMPORTPT");

        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record("WARNING: Open or create a survey file before importing a TPE file.");
            commandCompleted?.Invoke();
            return;
        }

        // BlockSize is formatted with invariant culture and up to four decimals, so 2.5 gives
        // "2.5", 3 gives "3" and 1.234567 gives "1.2346". The three label toggles start from the
        // engine's current PointLabelSettings.
        var dialogViewModel = new ImportTopoPointsDialogViewModel(
            PickTopoPointFileAsync,
            topoPointImporter.GetMappingNames(),
            SelectTopoPointGroupAsync,
            (request, progress) => ImportTopoPointsAsync(request, progress))
        {
            BlockSize = TopoPointImporter.GetNodBlockSize(documentService.ActiveDocument.NodSidecarData, null).ToString("0.####", CultureInfo.InvariantCulture),
            LabelPointNumber = Engine.PointLabelSettings.LabelPointNumber,
            LabelElevation = Engine.PointLabelSettings.LabelElevation,
            LabelDescription = Engine.PointLabelSettings.LabelDescription
        };

        ImportTopoPointsDialogResult? result = await ShowImportTopoPointsDialogAsync(dialogViewModel);
        if (result is null || result.Action == ImportTopoPointsDialogAction.Cancel)
        {
            CommandLineService.Record("Canceled: Import TPE points.");
            commandCompleted?.Invoke();
            return;
        }

        commandCompleted?.Invoke();
    }

    private async Task LabelAreaAsync()
    {
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record("WARNING: Open or create a survey file before labeling an area.");
            commandCompleted?.Invoke();
            return;
        }

        CadOpenDocument document = documentService.ActiveDocument;
        // Existing entries stored under the "LabelArea" key in the sidecar data populate the
        // dialog.
        var labelAreaEntries = SidecarStore.CollectStringValues(document.NodSidecarData, "LabelArea");
        var dialogViewModel = new LabelAreaDialogViewModel(Engine, labelAreaEntries);

        // The loop exits only by return. A Manage action runs the picker and shows the same view
        // model again, so the dialog's state carries over between rounds.
        for (;;)
        {
            LabelAreaDialogResult? dialogResult = await ShowLabelAreaDialogAsync(dialogViewModel);
            if (dialogResult is null)
            {
                CommandLineService.Record("Canceled: Label area.");
                commandCompleted?.Invoke();
                return;
            }

            if (dialogResult.Action == LabelAreaDialogAction.Manage)
            {
                await PickLabelAreaAsync(dialogViewModel);
                continue;
            }

            // Settings are applied for every action except Manage and cancel, before any command
            // starts or labeling runs.
            ApplyAreaLabelSettings(document, dialogResult.Options);
            // Polyline and Corners start interactive commands. Any other action either starts the
            // manual-point command or labels the current selection immediately.
            switch (dialogResult.Action)
            {
                case LabelAreaDialogAction.Polyline:
                    cadInputController.StartCommand(new LabelAreaPolylineSelectionCommand(Engine, CommandLineService, dialogResult.Options), CadToolKind.Enable, false);
                    break;
                case LabelAreaDialogAction.Corners:
                    cadInputController.StartCommand(new LabelAreaPickCornersCommand(Engine, CommandLineService, dialogResult.Options), CadToolKind.Enable, false);
                    break;
                default:
                    if (dialogResult.Options.Mode == LabelAreaMode.ManualPoint)
                    {
                        cadInputController.StartCommand(new LabelAreaManualPointCommand(Engine, CommandLineService, dialogResult.Options), CadToolKind.Enable, false);
                    }
                    else
                    {
                        var areaLabelService = new AreaLabelService();
                        // The currently selected entities are labeled according to the chosen
                        // mode, and the number of labeled polylines is returned.
                        int labeledCount = areaLabelService.LabelByMode(Engine, dialogResult.Options, Engine.Selection.SelectedEntities);
                        // A count of zero logs the mode-specific text from GetLabelAreaText and
                        // skips the document refresh and redraw.
                        if (labeledCount > 0)
                        {
                            CommandLineService.Record($"{labeledCount} included polyline(s) labeled.");
                            documentService.RefreshActiveDocument();
                            redrawRequested?.Invoke();
                        }
                        else
                        {
                            CommandLineService.Record(GetLabelAreaText(dialogResult.Options.Mode));
                        }
                    }

                    break;
            }

            // Reached for every action except Manage and cancel, whether a command was started or
            // labeling already ran.
            RefreshViewState();
            commandCompleted?.Invoke();
            return;
        }
    }

    /// <summary>
    /// The Detailed action is logged as a cancellation here; only the other dialog outcome starts
    /// the block label command with the dialog's options.
    /// </summary>
    private async Task LabelParcelBlockAsync()
    {
        CommandLineService.Record("> BLOCKPARCELS");

        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record("WARNING: Open or create a survey file before labeling parcels.");
            commandCompleted?.Invoke();
            return;
        }

        var dialogViewModel = new LabelBlockParcelDialogViewModel(Engine);
        LabelBlockParcelDialogResult? dialogResult = await ShowLabelBlockParcelDialogAsync(dialogViewModel);
        if (dialogResult is null || dialogResult.Action == LabelBlockParcelDialogAction.Detailed)
        {
            CommandLineService.Record("Canceled: Label lots in block.");
            commandCompleted?.Invoke();
            return;
        }

        // The block label command is loaded with CadToolKind.Deselect, where the label-area
        // commands use Enable.
        cadInputController.StartCommand(new BlockParcelLabelCommand(Engine, CommandLineService, dialogResult.Options), CadToolKind.Deselect, false);
        // The view state is refreshed right after the command is started, and commandCompleted
        // follows.
        RefreshViewState();
        commandCompleted?.Invoke();
    }
}
