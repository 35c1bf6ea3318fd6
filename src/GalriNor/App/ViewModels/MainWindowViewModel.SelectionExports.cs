/*
 * Exports data from the active CAD document in three ways: a DLSD XML file written to a picked
 * location, the current selection to DXF, and setout points chosen in a dialog. Each handler logs
 * its progress through CommandLineService. Each normal exit invokes commandCompleted, except when
 * work is handed to ProcessSelectedEntitiesAsync. With no selection, the DXF handler starts an
 * interactive selection command that calls ProcessSelectedEntitiesAsync later. The setout handler
 * branches on the dialog action: cancel, open folder, Bluetooth send, or export followed by a
 * completion dialog and a post-export action.
 */
using App.Validation;
using Avalonia.Threading;
using Collections;
using Localization;
using Subdivision;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Shell;
using GalriNor.App.Services.Survey;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Picks a target, runs ExportDlsdXml on the active document, and reports the result. The
    /// returned result object, not exceptions, carries ordinary failures; exceptions thrown inside
    /// the try are still logged and shown.
    /// </summary>
    private async Task exportSelectedCadEntitiesToDlsdXmlDialogAsync()
    {
        CommandLineService.Record(StringTable.FHn());
        CommandLineService.Record(StringTable.FHO());
        // Checked first because ActiveDocument is read right after and the rest of the method
        // assumes a document exists.
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record(StringTable.FHo());
            commandCompleted?.Invoke();
            return;
        }
        var cadOpenDocument = documentService.ActiveDocument;
        string text = ResolveProjectFilePath(cadOpenDocument);
        // On Android no picker is shown at first: the options are built straight from the project
        // file path with a null second argument. Other platforms open the picker seeded with that
        // path.
        DlsdExportOptions dlsdXmlExportDialogResult = (OperatingSystem.IsAndroid() ? new DlsdExportOptions(text, null) : (await PickDlsdXmlFileAsync(text)));
        // A null result or a blank output path is treated as a cancel.
        if (dlsdXmlExportDialogResult == null || string.IsNullOrWhiteSpace(dlsdXmlExportDialogResult.OutputFilePath))
        {
            CommandLineService.Record(StringTable.FHP());
            commandCompleted?.Invoke();
            return;
        }
        try
        {
            CommandLineService.Record(StringTable.FHp() + dlsdXmlExportDialogResult.DisplayPath);
            CommandLineService.Record(StringTable.FHQ());
            DlsdXmlExportResult exportResult = ExportDlsdXml(cadOpenDocument, dlsdXmlExportDialogResult);
            // On Android, a failed export that HasXmlExportFailed accepts gets one retry at a
            // picked location. If the second attempt also fails, it falls through to the failure
            // branch below; there is no further retry.
            if (!exportResult.Success && OperatingSystem.IsAndroid() && HasXmlExportFailed(exportResult))
            {
                CommandLineService.Record(StringTable.FHq());
                DlsdExportOptions dlsdXmlExportDialogResult2 = await PickDlsdXmlFileAsync(text);
                if (dlsdXmlExportDialogResult2 == null || string.IsNullOrWhiteSpace(dlsdXmlExportDialogResult2.OutputFilePath))
                {
                    CommandLineService.Record(StringTable.FHP());
                    commandCompleted?.Invoke();
                    return;
                }
                dlsdXmlExportDialogResult = dlsdXmlExportDialogResult2;
                CommandLineService.Record(StringTable.FHp() + dlsdXmlExportDialogResult.DisplayPath);
                CommandLineService.Record(StringTable.FHQ());
                exportResult = ExportDlsdXml(cadOpenDocument, dlsdXmlExportDialogResult);
            }
            // The failure message is logged twice, once prefixed and once bare, and shown in a
            // message box. The engine is not marked dirty on this path.
            if (!exportResult.Success)
            {
                CommandLineService.Record(StringTable.FHR() + exportResult.Message);
                CommandLineService.Record(exportResult.Message);
                await ShowMessageAsync(StringTable.dOo(), exportResult.Message);
                commandCompleted?.Invoke();
                return;
            }
            // Only after a successful export are the engine marked dirty and the document and view
            // refreshed. A null Warnings list is then treated as empty.
            Engine.MarkDirty();
            documentService.RefreshActiveDocument();
            RefreshViewState();
            foreach (string current in exportResult.Warnings ?? Array.Empty<string>())
            {
                CommandLineService.Record(current);
            }
            CommandLineService.Record(exportResult.Message);
            // Summary line built from the parcel and traverse counts returned by the export.
            CommandLineService.Record($"{StringTable.FHr()}{exportResult.ParcelCount}{StringTable.FHS()}{exportResult.TraverseCount}{StringTable.aRH()}");
            CommandLineService.Record(StringTable.FHs());
            await ShowReportCompletionAsync(StringTable.GetString16864(), exportResult.OutputPath, StringTable.FHT(), null);
        }
        catch (UnauthorizedAccessException ex)
        {
            // Access errors and I/O errors get their own user message prefixes, and any other
            // exception falls to the general handler. Each handler logs the exception type's full
            // name with its message and shows a message box. Execution then reaches the final
            // commandCompleted call.
            string text2 = StringTable.FHt() + ex.Message;
            CommandLineService.Record(StringTable.FHR() + ex.GetType().FullName + StringTable.bIz() + ex.Message);
            CommandLineService.Record(text2);
            await ShowMessageAsync(StringTable.dOo(), text2);
        }
        catch (IOException ex2)
        {
            string text3 = StringTable.FHU() + ex2.Message;
            CommandLineService.Record(StringTable.FHR() + ex2.GetType().FullName + StringTable.bIz() + ex2.Message);
            CommandLineService.Record(text3);
            await ShowMessageAsync(StringTable.dOo(), text3);
        }
        catch (Exception ex3)
        {
            CommandLineService.Record(StringTable.FHR() + ex3.GetType().FullName + StringTable.bIz() + ex3.Message);
            CommandLineService.Record(StringTable.FHu() + ex3.Message);
            await ShowMessageAsync(StringTable.dOo(), StringTable.FHV() + ex3.Message);
        }
        // Reached after success or after any caught exception; the early returns above invoke
        // commandCompleted themselves.
        commandCompleted?.Invoke();
    }

    private async Task exportSelectedCadEntitiesToDxfDialogAsync()
    {
        CommandLineService.Record(StringTable.FHv());
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record(StringTable.FDD());
            commandCompleted?.Invoke();
            return;
        }
        // With an empty selection, the DXF export becomes an interactive command:
        // ExportSelectedToDxfSelectionCommand is given ProcessSelectedEntitiesAsync as its
        // callback. This handler then redraws and signals completion right after starting it.
        IReadOnlyList<ScEntity> selectedEntities = Engine.Selection.SelectedEntities;
        if (selectedEntities.Count == 0)
        {
            StatusText = StringTable.FDe();
            CommandLineService.Record(StringTable.FDF());
            cadInputController.StartCommand(new ExportSelectedToDxfSelectionCommand(Engine, CommandLineService, ProcessSelectedEntitiesAsync), CadToolKind.Text, false);
            RefreshViewState();
            redrawRequested?.Invoke();
            commandCompleted?.Invoke();
        }
        else
        {
            // With an existing selection, export runs directly. This path does not invoke
            // commandCompleted here.
            await ProcessSelectedEntitiesAsync(selectedEntities);
        }
    }

    private async Task exportSelectedCadEntitiesToSetoutPointsDlsdXmlDialogAsync()
    {
        CommandLineService.Record(StringTable.FHW());
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record(StringTable.FHw());
            commandCompleted?.Invoke();
            return;
        }
        CadOpenDocument cadOpenDocument = documentService.ActiveDocument;
        // The sidecar metadata feeds both the dialog and every default output path resolved below,
        // so both see the same values.
        Dictionary<string, string> sidecarMetadata = SidecarStore.CollectStringValues(cadOpenDocument.NodSidecarData, StringTable.axZ());
        ExportSetoutPointsDialogViewModel dialogViewModel = CreateExportSetoutPointsDialog(cadOpenDocument, sidecarMetadata);
        ExportSetoutPointsDialogResult exportSetoutPointsDialogResult = await ShowExportSetoutPointsDialogAsync(dialogViewModel);
        // A null dialog result counts as a cancel, the same as the Cancel action.
        if (exportSetoutPointsDialogResult == null || exportSetoutPointsDialogResult.Action == ExportSetoutPointsDialogAction.Cancel)
        {
            CommandLineService.Record(StringTable.FHX());
            commandCompleted?.Invoke();
            return;
        }
        if (exportSetoutPointsDialogResult.Action == ExportSetoutPointsDialogAction.OpenFolder)
        {
            // The OpenFolder action exports nothing. It resolves the folder from the dialog path
            // and the document, creates it if missing, and reports a launch failure in a message
            // box.
            string folderPath = ResolveExportFolder(exportSetoutPointsDialogResult.OutputFilePath, cadOpenDocument);
            Directory.CreateDirectory(folderPath);
            FileExplorerLaunchResult fileExplorerLaunchResult = await OpenExportSetoutPointsFolderAsync(folderPath);
            CommandLineService.Record(fileExplorerLaunchResult.Message);
            if (!fileExplorerLaunchResult.Succeeded)
            {
                await ShowMessageAsync(StringTable.LY(), fileExplorerLaunchResult.Message);
            }
            commandCompleted?.Invoke();
            return;
        }
        if (exportSetoutPointsDialogResult.Action == ExportSetoutPointsDialogAction.BluetoothSend)
        {
            // The BluetoothSend action sends an existing file without exporting. A blank dialog
            // path falls back to the default path for the chosen mode and range. A file that does
            // not resolve stops the command with a message.
            string path = (string.IsNullOrWhiteSpace(exportSetoutPointsDialogResult.OutputFilePath) ? ResolveExportSetoutOutputPath(cadOpenDocument, sidecarMetadata, exportSetoutPointsDialogResult.Mode, exportSetoutPointsDialogResult.StartPoint, exportSetoutPointsDialogResult.EndPoint) : exportSetoutPointsDialogResult.OutputFilePath);
            if (!TryResolveExistingFile(path, out var savePath, out var message))
            {
                CommandLineService.Record(message);
                await ShowMessageAsync(StringTable.dPs(), message);
                commandCompleted?.Invoke();
                return;
            }
            await RunPostExportActionAsync(ExportSetoutPointsPostExportAction.SendBluetooth, savePath);
            commandCompleted?.Invoke();
            return;
        }
        // In range mode an end below the start is rejected: start 10 and end 5 fails, while start
        // 5 and end 5 passes.
        if (exportSetoutPointsDialogResult.Mode == ExportSetoutPointsMode.Range && exportSetoutPointsDialogResult.EndPoint < exportSetoutPointsDialogResult.StartPoint)
        {
            CommandLineService.Record(StringTable.CachedText12395());
            await ShowMessageAsync(StringTable.Uy(), StringTable.CachedText12395());
            commandCompleted?.Invoke();
            return;
        }
        // The document's decimal places go into the export options and into the summary line.
        int arg = GetDecimalPlaces(cadOpenDocument);
        string text = (string.IsNullOrWhiteSpace(exportSetoutPointsDialogResult.OutputFilePath) ? ResolveExportSetoutOutputPath(cadOpenDocument, sidecarMetadata, exportSetoutPointsDialogResult.Mode, exportSetoutPointsDialogResult.StartPoint, exportSetoutPointsDialogResult.EndPoint) : exportSetoutPointsDialogResult.OutputFilePath);
        // In range mode, a file name ending with the suffix from StringTable.EIY (compared
        // case-insensitively) is replaced by the default path for the current range.
        if (exportSetoutPointsDialogResult.Mode == ExportSetoutPointsMode.Range && Path.GetFileName(text).EndsWith(StringTable.EIY(), StringComparison.OrdinalIgnoreCase))
        {
            text = ResolveExportSetoutOutputPath(cadOpenDocument, sidecarMetadata, exportSetoutPointsDialogResult.Mode, exportSetoutPointsDialogResult.StartPoint, exportSetoutPointsDialogResult.EndPoint);
        }
        // The dialog result is copied with the resolved path and decimal places, so the original
        // result object is left unchanged.
        exportSetoutPointsDialogResult = exportSetoutPointsDialogResult with { OutputFilePath = text, DecimalPlaces = arg };
        // The export uses the updated result, so the resolved path and decimal places reach
        // labelStyle.Export.
        SetoutPointsExportResult setoutPointsExportResult = labelStyle.Export(Engine, new SetoutPointsExportOptions(exportSetoutPointsDialogResult.Mode, exportSetoutPointsDialogResult.StartPoint, exportSetoutPointsDialogResult.EndPoint, exportSetoutPointsDialogResult.OutputFilePath, exportSetoutPointsDialogResult.DecimalPlaces));
        CommandLineService.Record(setoutPointsExportResult.Message);
        if (!setoutPointsExportResult.Succeeded)
        {
            await ShowMessageAsync(StringTable.Uy(), setoutPointsExportResult.Message);
            commandCompleted?.Invoke();
            return;
        }
        // Only after a successful export are the dialog choices applied back to the document and
        // the full output path logged.
        ApplyExportSetoutPoints(cadOpenDocument, exportSetoutPointsDialogResult, StringTable.bub());
        CommandLineService.Record(StringTable.FHx() + Path.GetFullPath(setoutPointsExportResult.OutputFilePath));
        CommandLineService.Record($"{StringTable.CcL()}{setoutPointsExportResult.ExportedPointCount}{StringTable.FHY()}{arg}{StringTable.aRH()}");
        // The completion dialog receives the exported path and range, and the action chosen there
        // is run against that same file.
        ExportSetoutPointsPostExportRequest request = new ExportSetoutPointsPostExportRequest(setoutPointsExportResult.OutputFilePath, exportSetoutPointsDialogResult.Mode, exportSetoutPointsDialogResult.StartPoint, exportSetoutPointsDialogResult.EndPoint);
        ExportSetoutPointsPostExportAction action = await ShowExportSetoutPointsCompleteDialogAsync(request);
        await RunPostExportActionAsync(action, setoutPointsExportResult.OutputFilePath);
        commandCompleted?.Invoke();
    }
}
