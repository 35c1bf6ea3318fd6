/*
 * Exports the active drawing, or a subset of its entities, to DWG or DXF files, and writes a GNSS
 * report pair, reporting each outcome through StatusText, the command line and message dialogs.
 * Most entry points first run the target path through TryPrepareExportPath. They then pass the
 * document's engine or a new drawing, its name, NOD sidecar data, registered applications and app
 * metadata to cadEntityImporter or dxfExporter. The methods share documentService.ActiveDocument
 * and end a command through commandCompleted; some paths fire it, others leave it to the caller.
 * The Export2Cad flow stores the dialog's choices in AppMetadata and can start a selection command
 * that calls back into ProcessSelectedEntitiesAsync with the picked entities.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CadImport;
using Collections;
using Localization;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Exports the active document to the prepared path through cadEntityImporter. If path preparation
    /// fails, commandCompleted fires. Failures after that point are reported but do not fire it.
    /// </summary>
    public async Task ExportDwgDxfToFileAsync(string path, bool pinRecent)
    {
        // TryPrepareExportPath yields exportPath, which is used from here on in place of the raw
        // path argument.
        if (!TryPrepareExportPath(path, out var exportPath, out var errorMessage))
        {
            CommandLineService.Record(errorMessage);
            await ShowMessageAsync(StringTable.TechnicalDetailsTitle(), errorMessage);
            commandCompleted?.Invoke();
            return;
        }

        try
        {
            var activeDocument = documentService.ActiveDocument;
            // The whole engine of the active document is exported; the result supplies the format,
            // final file path and counts used in the status lines below.
            var exportResult = await cadEntityImporter.ExportDwgDxfWithSidecarAsync(
                exportPath,
                activeDocument.Engine,
                activeDocument.DrawingName,
                activeDocument.NodSidecarData,
                activeDocument.RegisteredApplications,
                activeDocument.AppMetadata,
                false,
                default);

            // Pinning uses the prepared exportPath, not the raw argument.
            if (pinRecent)
            {
                PinRecentFile(exportPath);
            }

            // The file name comes from exportResult.FilePath, the path the importer reports,
            // rather than from exportPath.
            StatusText = StringTable.SpatialCadExported() + exportResult.Format + StringTable.ArrowSeparator() + Path.GetFileName(exportResult.FilePath);
            CommandLineService.Record(StatusText);
            // The summary joins, with localized separators between them, the entity count, XData
            // count, registered app count, NOD XRecord count, whether a metadata carrier was used
            // and the skipped metadata count, for example 12, 3, 1, 0, yes and 2.
            CommandLineService.Record(
                StringTable.SpatialCadExported() +
                exportResult.EntityCount +
                StringTable.SpatialSummaryMiddle1() +
                exportResult.ExportedXDataCount +
                StringTable.SpatialSummaryMiddle2() +
                exportResult.ExportedRegisteredAppCount +
                StringTable.SpatialSummaryMiddle3() +
                exportResult.ExportedNodXRecordCount +
                StringTable.SpatialSummaryMiddle4() +
                (exportResult.MetadataCarrierUsed ? StringTable.SpatialCarrierYes() : StringTable.GetString16681()) +
                StringTable.SpatialSummaryMiddle5() +
                exportResult.SkippedMetadataCount +
                StringTable.SpatialSkippedSuffix());

            // RefreshViewState runs on both the success and the failure path.
            RefreshViewState();
        }
        catch (Exception ex)
        {
            StatusText = StringTable.SpatialCadFailedPrefix() + ex.Message;
            CommandLineService.Record(StatusText);
            await ShowMessageAsync(StringTable.CadIoFailed(), ex.Message);
            RefreshViewState();
        }
    }

    /// <summary>
    /// Writes DXF through dxfExporter. Failures are logged but show no dialog. This method never fires
    /// commandCompleted, so callers must do it.
    /// </summary>
    public async Task ExportDxfToFileAsync(string path, bool pinRecent)
    {
        try
        {
            var activeDocument = documentService.ActiveDocument;
            // The path is used as given, with no TryPrepareExportPath call, so callers must
            // prepare it first, as ExportDwgDxfBridgeAsync does. The source file path falls back
            // to BridgeSourceFilePath when FilePath is null.
            var result = await dxfExporter.ExportAsync(
                path,
                activeDocument.Engine,
                activeDocument.DrawingName,
                activeDocument.FilePath ?? activeDocument.BridgeSourceFilePath,
                activeDocument.NodSidecarData,
                activeDocument.AppMetadata);

            if (pinRecent)
            {
                PinRecentFile(path);
            }

            StatusText = StringTable.DxfExported() + Path.GetFileName(path);
            CommandLineService.Record(StatusText);
            // The exporter's result carries a sidecar path, and only its file name is logged.
            CommandLineService.Record(StringTable.CommandExportDxfSidecarPrefix() + Path.GetFileName(result.SidecarPath));
            RefreshViewState();
        }
        catch (Exception ex)
        {
            // A failure only sets the status and logs it; no dialog is shown, unlike the DWG/DXF
            // paths.
            StatusText = StringTable.DxfExportFailed() + ex.Message;
            CommandLineService.Record(StatusText);
            RefreshViewState();
        }
    }

    public async Task ExportDwgDxfBridgeAsync()
    {
        CommandLineService.Record(StringTable.CommandExportDwgBridge());
        // The suggested name is the drawing name followed by a localized suffix.
        var suggestedFileName = documentService.ActiveDocument.DrawingName + StringTable.ExportSuggestedDwgDxfSuffix();

        var outputPath = await PickExportDwgDxfFileAsync(suggestedFileName);
        // An empty or whitespace path from the picker counts as a cancel.
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            CommandLineService.Record(StringTable.CommandExportDwgBridgeCancelled());
            commandCompleted?.Invoke();
            return;
        }

        if (!TryPrepareExportPath(outputPath, out var exportPath, out var errorMessage))
        {
            CommandLineService.Record(errorMessage);
            await ShowMessageAsync(StringTable.ExportPathErrorTitle(), errorMessage);
            commandCompleted?.Invoke();
            return;
        }

        // A ".dxf"-style extension, compared ignoring case, goes to the DXF writer with pinning
        // on. Any other extension goes to cadEntityImporter.
        if (Path.GetExtension(exportPath).Equals(StringTable.DxfExtension(), StringComparison.OrdinalIgnoreCase))
        {
            // ExportDxfToFileAsync handles its own status and refresh, so only completion is signalled
            // here.
            await ExportDxfToFileAsync(exportPath, true);
            commandCompleted?.Invoke();
            return;
        }

        // Every extension other than the DXF one takes this branch.
        try
        {
            var activeDocument = documentService.ActiveDocument;
            var exportResult = await cadEntityImporter.ExportDwgDxfWithSidecarAsync(
                exportPath,
                activeDocument.Engine,
                activeDocument.DrawingName,
                activeDocument.NodSidecarData,
                activeDocument.RegisteredApplications,
                activeDocument.AppMetadata,
                false,
                default);

            StatusText = StringTable.SpatialCadExported() + exportResult.Format + StringTable.ArrowSeparator() + Path.GetFileName(exportResult.FilePath);
            CommandLineService.Record(StatusText);
            CommandLineService.Record(
                StringTable.SpatialCadExported() +
                exportResult.EntityCount +
                StringTable.SpatialSummaryMiddle1() +
                exportResult.ExportedXDataCount +
                StringTable.SpatialSummaryMiddle2() +
                exportResult.ExportedRegisteredAppCount +
                StringTable.SpatialSummaryMiddle3() +
                exportResult.ExportedNodXRecordCount +
                StringTable.SpatialSummaryMiddle4() +
                (exportResult.MetadataCarrierUsed ? StringTable.SpatialCarrierYes() : StringTable.GetString16681()) +
                StringTable.SpatialSummaryMiddle5() +
                exportResult.SkippedMetadataCount +
                StringTable.SpatialSkippedSuffix());
        }
        catch (Exception ex)
        {
            StatusText = StringTable.DwgDxfExportFailed() + ex.Message;
            CommandLineService.Record(StatusText);
            await ShowMessageAsync(StringTable.DwgDxfExportFailedTitle(), ex.Message);
        }

        // Refresh and completion run after both success and failure, so this command always ends
        // here once the path checks pass.
        RefreshViewState();
        commandCompleted?.Invoke();
    }

    public async Task ExportGnssCoordinatesAsync()
    {
        CommandLineService.Record(StringTable.CommandExportGnssProject());
        var activeDocument = documentService.ActiveDocument;
        // The GNSS project is rebuilt from the document's sidecar data, drawing name and document
        // path.
        var gnssProject = gnssProjectStore.LoadProject(
            activeDocument.NodSidecarData,
            activeDocument.DrawingName,
            GetDocumentPath(activeDocument));

        // There is no catch in this method, so a failing export or save propagates to the caller.
        // Because the project is saved only after the report export succeeds, a failed export
        // leaves it unsaved.
        var (dwgPath, dxfPath) = await gnssReportExporter.ExportReportPathsAsync(gnssProject, default);
        await SaveGnssProjectAsync(gnssProject);

        CommandLineService.Record(StringTable.GnssProjectExportedPrefix() + Path.GetFileName(dwgPath) + StringTable.GnssProjectExportedSeparator() + Path.GetFileName(dxfPath));
        // The DWG path is the main report and the DXF path is passed as the single extra file.
        await ShowReportCompletionAsync(
            StringTable.GnssProjectExportTitle(),
            dwgPath,
            StringTable.GnssProjectExportMessage(),
            new SingleItemList<string>(dxfPath));
        // This command ends with CommandLineService.Reset instead of commandCompleted.
        CommandLineService.Reset();
    }

    /// <summary>
    /// This is also the callback given to the selection command below. Finishing a selection
    /// re-enters here with the picked entities and reopens the dialog.
    /// </summary>
    /// <summary>
    /// Writes the chosen entities, with the layers they sit on, to a DWG or DXF file of their own,
    /// carrying the drawing's sidecar data; the source drawing is left untouched. With nothing
    /// chosen, the whole drawing is written.
    /// </summary>
    private async Task ProcessEntitiesForDocumentAsync(CadOpenDocument document, IReadOnlyList<ScEntity> entities, string outputPath)
    {
        // On a bad path this returns without firing commandCompleted; ProcessSelectedEntitiesAsync
        // refreshes and fires it afterwards.
        if (!TryPrepareExportPath(outputPath, out var exportPath, out var errorMessage))
        {
            CommandLineService.Record(errorMessage);
            await ShowMessageAsync(StringTable.ExportPathErrorTitle(), errorMessage);
            return;
        }

        // An empty selection falls back to every entity in the source engine.
        IReadOnlyList<ScEntity> chosen = entities.Count > 0 ? entities : document.Engine.Entities;
        var drawing = new CadDrawing();
        // Layer names are compared ignoring case, so "Walls" and "WALLS" import one layer. A name
        // FindLayer does not resolve is skipped, but its entities are still added.
        foreach (string layerName in chosen.Select(entity => entity.LayerName).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            CadLayer? layer = document.Engine.Layers.FindLayer(layerName);
            if (layer != null)
            {
                drawing.Layers.ImportLayer(layer);
            }
        }
        // Clones keep the new drawing from sharing entity instances with the source engine.
        drawing.AddEntities(chosen.Select(entity => entity.Clone()));

        try
        {
            // The new drawing, not the document engine, is exported, together with the source
            // document's sidecar data and metadata.
            var exportResult = await cadEntityImporter.ExportDwgDxfWithSidecarAsync(
                exportPath,
                drawing,
                document.DrawingName,
                document.NodSidecarData,
                document.RegisteredApplications,
                document.AppMetadata,
                false,
                default);
            // Only the short status line is written here, without the count summary or a refresh;
            // the caller refreshes.
            StatusText = StringTable.SpatialCadExported() + exportResult.Format + StringTable.ArrowSeparator() + Path.GetFileName(exportResult.FilePath);
            CommandLineService.Record(StatusText);
        }
        catch (Exception ex)
        {
            StatusText = StringTable.DwgDxfExportFailed() + ex.Message;
            CommandLineService.Record(StatusText);
            await ShowMessageAsync(StringTable.DwgDxfExportFailedTitle(), ex.Message);
        }
    }

    public async Task ProcessSelectedEntitiesAsync(IReadOnlyList<ScEntity> selectedEntities)
    {
        // With no open document, ActiveDocument is never read and the command ends at once.
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record(StringTable.CommandExport2CadNoDocument());
            commandCompleted?.Invoke();
            return;
        }

        var activeDocument = documentService.ActiveDocument;
        var dialog = new Export2CadDialogViewModel(activeDocument.DrawingName, GetDefaultSavePath(activeDocument), selectedEntities);
        var result = await ShowExport2CadDialogAsync(dialog);
        if (result is null)
        {
            CommandLineService.Record(StringTable.CommandExport2CadCancelled());
            commandCompleted?.Invoke();
            return;
        }

        // The stored path has EnsureDwgExtension applied, while the export below uses
        // result.OutputFilePath as returned by the dialog.
        activeDocument.AppMetadata[StringTable.Export2CadOutputPathKey()] = EnsureDwgExtension(result.OutputFilePath);
        activeDocument.AppMetadata[StringTable.Export2CadOpenFolderKey()] = result.OpenFolderAfterExport;

        // SelectObjects starts a selection command whose callback is this method, so finishing a
        // pick re-enters here with the picked entities and reopens the dialog. commandCompleted
        // fires now to end this round.
        if (result.Action == Export2CadDialogAction.SelectObjects)
        {
            StatusText = StringTable.Export2CadSelectStatus();
            CommandLineService.Record(StringTable.CommandExport2CadSelectPrompt());
            cadInputController.StartCommand(
                new ExportSelectedToDxfSelectionCommand(Engine, CommandLineService, ProcessSelectedEntitiesAsync),
                CadToolKind.Text,
                false);
            RefreshViewState();
            redrawRequested?.Invoke();
            commandCompleted?.Invoke();
            return;
        }

        // Any action other than the export action is logged as a cancel.
        if (result.Action == Export2CadDialogAction.Export)
        {
            // selectedEntities may be empty, in which case the whole drawing is exported.
            await ProcessEntitiesForDocumentAsync(activeDocument, selectedEntities, result.OutputFilePath);
        }
        else
        {
            CommandLineService.Record(StringTable.CommandExport2CadCancelled());
        }

        RefreshViewState();
        commandCompleted?.Invoke();
    }
}
