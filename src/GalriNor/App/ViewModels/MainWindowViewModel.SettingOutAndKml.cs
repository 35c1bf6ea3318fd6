/*
 * Two main-window commands that each open a dialog, act on the user's choice and report through
 * the command line. The setting-out report command counts traverses and station markers for its
 * dialog. It passes the dialog's result to the entity-collection export, then refreshes the
 * document and view and can open the output folder. The KML command loads the stored KML options
 * from the document's sidecar data. It keeps showing the same dialog view model until the user
 * exports or cancels, so entered values and status text carry over from one round to the next.
 * Each handled outcome ends by raising commandCompleted, including every round of the KML dialog
 * that shows it again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using App.LotAdjustment;
using Collections;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;
using GalriNor.App.Services.Shell;
using GalriNor.App.Services.Survey;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Survey.Kml;
using TiePoints;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Runs the setting-out report command from dialog to export. Each handled outcome, including
    /// each of the caught exceptions, raises commandCompleted once before the method returns.
    /// </summary>
    private async Task GenerateSettingOutReportAsync()
    {
        CommandLineService.Record("Opening Setting Out Report dialog.");

        // With no open document there is nothing to report on, so the command stops before the
        // active document is read.
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record("SettingOutReport cancelled because no CAD document is open.");
            commandCompleted?.Invoke();
            return;
        }

        var activeDocument = documentService.ActiveDocument;
        // Traverses are counted over all entities and over the current selection, so the dialog
        // can show both scopes. The two picker delegates let it browse for the report file and the
        // field-notes file.
        var dialogViewModel = new SettingOutReportDialogViewModel(
            GetProjectExportPath(activeDocument),
            BuildDefaultSavePath(activeDocument),
            EntityCollections.CountTraverses(Engine.Entities),
            EntityCollections.CountTraverses(Engine.Selection.SelectedEntities),
            EntityCollections.CountStationMarkers(Engine.Entities),
            PickSettingOutReportFileAsync,
            PickSettingOutFieldNotesFileAsync);

        var dialogResult = await ShowSettingOutReportDialogAsync(dialogViewModel);
        // A null result means the dialog was dismissed without confirming.
        if (dialogResult is null)
        {
            CommandLineService.Record("SettingOutReport cancelled.");
            commandCompleted?.Invoke();
            return;
        }

        try
        {
            // The export reads the engine's entities and the document's sidecar data. A failed
            // result is reported in the command line and a message box, and the drawing is not
            // refreshed.
            var exportResult = entityCollections.Export(Engine, activeDocument.NodSidecarData, dialogResult);
            if (!exportResult.Success)
            {
                CommandLineService.Record(exportResult.Message);
                await ShowMessageAsync("Export error", exportResult.Message);
                commandCompleted?.Invoke();
                return;
            }

            // After a successful export the selection range is set over the engine's entities. The
            // engine is marked dirty so the document and view pick up the change before the
            // redraw.
            Engine.Selection.SetSelectionRange(Engine.Entities, Engine.Entities);
            Engine.MarkDirty();
            documentService.RefreshActiveDocument();
            RefreshViewState();
            redrawRequested?.Invoke();

            // Adapter messages may be null; an empty array then stands in and nothing is logged.
            foreach (var adapterMessage in exportResult.AdapterMessages ?? Array.Empty<string>())
            {
                CommandLineService.Record(adapterMessage);
            }

            CommandLineService.Record(exportResult.Message);
            CommandLineService.Record($"SettingOutReport complete. Pages: {exportResult.PageCount}.");

            // The folder opens only when the user asked for it and the export returned an output
            // path. A failure to launch the file explorer is logged but does not stop the
            // completion dialog.
            if (dialogResult.OpenFolderAfterExport && !string.IsNullOrWhiteSpace(exportResult.OutputPath))
            {
                var directoryPath = Path.GetDirectoryName(exportResult.OutputPath);
                if (!string.IsNullOrWhiteSpace(directoryPath))
                {
                    var explorerResult = await fileExplorerLauncher.OpenFolderAsync(directoryPath);
                    if (!explorerResult.Succeeded)
                    {
                        CommandLineService.Record(explorerResult.Message);
                    }
                }
            }

            // Field notes are listed as an extra output only when the export returned a path for
            // them; otherwise null is passed.
            await ShowReportCompletionAsync(
                "SettingOutReport complete",
                exportResult.OutputPath,
                "The setting out report was exported.",
                string.IsNullOrWhiteSpace(exportResult.FieldNotesPath) ? null : new SingleItemList<string>(exportResult.FieldNotesPath));
            commandCompleted?.Invoke();
        }
        catch (IOException ex)
        {
            // An IOException here is reported as the CSV being locked by another process, and the
            // user is told to close it and try again.
            CommandLineService.Record("SettingOutReport failed: " + ex.Message);
            await ShowMessageAsync("Export error", "SettingOutReport.csv is open in Excel or locked by another process. Close it and try again.\n" + ex.Message);
            commandCompleted?.Invoke();
        }
        catch (UnauthorizedAccessException ex)
        {
            // Permission failures get their own advice about choosing another folder; any other
            // exception falls through to the general handler below.
            CommandLineService.Record("SettingOutReport failed: " + ex.Message);
            await ShowMessageAsync("Export error", "Windows blocked writing SettingOutReport.csv. Choose another folder or check file permissions.\n" + ex.Message);
            commandCompleted?.Invoke();
        }
        catch (Exception ex)
        {
            CommandLineService.Record("SettingOutReport failed: " + ex.Message);
            await ShowMessageAsync("Export error", "SettingOutReport failed: " + ex.Message);
            commandCompleted?.Invoke();
        }
    }

    /// <summary>
    /// Drives the KML dialog as a loop. Cancel and Export end the command, while copying a link,
    /// opening in a viewer and the Google Earth action update the status text and show the dialog
    /// again with the same view model.
    /// </summary>
    private async Task ExportToKmlAsync()
    {
        CommandLineService.Record("Opening Export to KML dialog.");

        // The null-forgiving operator means the command assumes an active document. The stored
        // KML_OPTS values seed both the dialog and its default export path.
        var document = documentService.ActiveDocument!;
        var settings = SidecarStore.CollectStringValues(document.NodSidecarData, "KML_OPTS");

        var dialogViewModel = new ExportToKmlDialogViewModel(
            document.Engine.Layers.Layers.Select(layer => layer.Name),
            GetDefaultExportPath(document, settings),
            settings,
            appSettings.SentinelHubApiKey);
        // The stored reference points are listed before the dialog first shows. With none stored
        // the refresh leaves its no-match message, which would fill the status line of every
        // opening (and push the panel's buttons aside), so the opening status is kept.
        var openingStatus = dialogViewModel.StatusText;
        dialogViewModel.RefreshReferencePoints();
        dialogViewModel.StatusText = openingStatus;

        while (true)
        {
            var dialogResult = await ShowExportToKmlDialogAsync(dialogViewModel);
            // Closing the dialog counts as cancelling. Even then the API key and the dialog's
            // current options are saved to the sidecar, and the document is marked dirty so they
            // are kept.
            if (dialogResult is null || dialogResult.Action == ExportToKmlDialogAction.Cancel)
            {
                SaveSentinelHubApiKey(dialogViewModel.SentinelHubApiKey);
                SidecarStore.StoreValueSet(document.NodSidecarData, "KML_OPTS", dialogViewModel.ToSettingsDictionary(), true);
                Engine.MarkDirty();
                documentService.RefreshActiveDocument();
                CommandLineService.Record("KML export cancelled.");
                commandCompleted?.Invoke();
                return;
            }

            if (dialogResult.Action == ExportToKmlDialogAction.Export)
            {
                var request = dialogResult.Request;
                if (request is not null)
                {
                    try
                    {
                        // If the export throws, the dialog reopens with the error as its status
                        // instead of ending the command.
                        var exportResult = new KmlExporter().Export(document.Engine, request);
                        CommandLineService.Record($"KML written: {exportResult.ExportedCount} object(s).");
                        CommandLineService.Record("KML exported to: " + exportResult.OutputPath);
                    }
                    catch (Exception ex)
                    {
                        var errorMessage = "KML export failed: " + ex.Message;
                        dialogViewModel.StatusText = errorMessage;
                        CommandLineService.Record(errorMessage);
                        await ShowMessageAsync("Export KML failed", errorMessage);
                        commandCompleted?.Invoke();
                        continue;
                    }
                }

                // The options are stored and the map opened from the dialog's output path whether
                // or not a request was present, so a null request skips only the export step.
                SidecarStore.StoreValueSet(document.NodSidecarData, "KML_OPTS", dialogViewModel.ToSettingsDictionary(), true);
                var launchResult = layerStateService.OpenMap(document, dialogViewModel.OutputFilePath);
                CommandLineService.Record(launchResult.Message);

                // The launch message is always logged; a message box appears only when the map
                // could not be opened.
                if (!launchResult.Success)
                {
                    await ShowMessageAsync("Export KML failed", launchResult.Message);
                }

                commandCompleted?.Invoke();
                return;
            }

            else if (dialogResult.Action == ExportToKmlDialogAction.CopyShareableLink)
            {
                SidecarStore.StoreValueSet(document.NodSidecarData, "KML_OPTS", dialogViewModel.ToSettingsDictionary(), true);
                var launchResult = layerStateService.CopyShareableLink(document, dialogViewModel.OutputFilePath);
                // The link is copied only when it was created and a clipboard delegate was
                // supplied. On success the launch message is the text that gets copied; on failure
                // it is shown as the error.
                if (launchResult.Success && CopyTextToClipboardAsync is not null)
                {
                    await CopyTextToClipboardAsync(launchResult.Message);
                }
                CommandLineService.Record(launchResult.Message);

                if (!launchResult.Success)
                {
                    await ShowMessageAsync("Copy shareable link", launchResult.Message);
                }

                dialogViewModel.StatusText = launchResult.Message;
                commandCompleted?.Invoke();
                continue;
            }

            else if (dialogResult.Action == ExportToKmlDialogAction.OpenInViewer)
            {
                // The viewer action is handled by the two-argument overload, which returns the
                // text to show as status.
                var statusText = await ExportToKmlAsync(document, dialogViewModel);
                dialogViewModel.StatusText = statusText;
                commandCompleted?.Invoke();
                continue;
            }

            else
            {
                var request = dialogResult.Request;

                if (request is null)
                {
                    CommandLineService.Record("Open Google Earth requested without a KML request.");
                    commandCompleted?.Invoke();
                    continue;
                }

                // Feature extraction runs on a thread-pool task and returns only what the exporter
                // would write, so an empty list means these options produce no output.
                var entriesToExport = await GetExportableEntriesAsync(document.Engine, request);

                if (entriesToExport.Count == 0)
                {
                    dialogViewModel.StatusText = "Nothing to export.";
                    commandCompleted?.Invoke();
                    continue;
                }

                // The request is copied with a local scope and automatic opening turned off, which
                // leaves the dialog's own request unchanged.
                var googleEarthRequest = request with
                {
                    Scope = KmlExportScope.Local,
                    OpenFileAfterExport = false
                };

                try
                {
                    var exportResult = new KmlExporter().Export(document.Engine, googleEarthRequest);

                    SidecarStore.StoreValueSet(document.NodSidecarData, "KML_OPTS", dialogViewModel.ToSettingsDictionary(), true);
                    document.Engine.MarkDirty();
                    documentService.RefreshActiveDocument();
                    RefreshViewState();

                    CommandLineService.Record($"Google Earth KML: datum={googleEarthRequest.Datum}, zone={googleEarthRequest.Zone}.");
                    CommandLineService.Record($"KML source entities: {entriesToExport.Count} found.");
                    CommandLineService.Record($"KML written: {exportResult.ExportedCount} object(s), {exportResult.SkippedCount} skipped.");

                    // At most ten warnings are logged. With 13 warnings, ten are written and then
                    // one line reports 3 more.
                    foreach (var warning in exportResult.Warnings.Take(10))
                    {
                        CommandLineService.Record("  Warning: " + warning);
                    }

                    if (exportResult.Warnings.Count > 10)
                    {
                        CommandLineService.Record($"  Warning: {exportResult.Warnings.Count - 10} more warning(s) not shown.");
                    }

                    CommandLineService.Record("KML exported to: " + exportResult.OutputPath);
                    // The status gives both the source entity count and the number of KML objects
                    // written, along with the output path.
                    dialogViewModel.StatusText = $"Exported {entriesToExport.Count} entities as {exportResult.ExportedCount} KML object(s) to {exportResult.OutputPath}";
                }
                catch (Exception ex)
                {
                    var errorMessage = "KML export for Google Earth failed: " + ex.Message;
                    dialogViewModel.StatusText = errorMessage;
                    CommandLineService.Record(errorMessage);
                    await ShowMessageAsync("Open in Google Earth", errorMessage);
                }

                // Whether or not the export succeeded, the Google Earth action returns to the
                // dialog.
                commandCompleted?.Invoke();
                continue;
            }
        }
    }

    /// <summary>
    /// The features the KML exporter would write for these options; skipped entities are left out.
    /// </summary>
    private static Task<IReadOnlyList<SurveyLotRecord>> GetExportableEntriesAsync(global::CadImport.CadDrawing drawing, KmlExportOptions options)
        => Task.Run(() => new FeatureExtractor().Extract(drawing, options, out _));
}
