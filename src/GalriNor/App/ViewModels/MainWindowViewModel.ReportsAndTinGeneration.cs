/*
 * These methods run the main window's report and generation commands: the traverse report export,
 * find text, the ETD package, setting-out points and the TIN surface. Each one logs a prompt,
 * opens a dialog and treats a null or Cancel result as abandoning the command. Otherwise it hands
 * the dialog's answers, the engine and the document's sidecar data to a builder or generator, then
 * refreshes the document and view state and logs the counts and messages. commandCompleted is
 * raised on every return path shown. In the TIN command's manual-selection branch, the work
 * continues in an interactive command that calls back into TinGenerationHandler later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Alignment;
using Localization;
using Subdivision;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Terrain;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Seeds the dialog with the current output path and with polyline counts for the whole drawing
    /// and for the selection. Exceptions from the export onward are caught, logged and shown, and
    /// commandCompleted still runs afterwards.
    /// </summary>
    private async Task ExportTraverseReportAsync()
    {
        CommandLineService.Record(StringTable.Fhl());
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record(StringTable.FhM());
            commandCompleted?.Invoke();
            return;
        }

        var document = documentService.ActiveDocument;
        var dialog = new TraverseReportDialogViewModel(
            GetReportOutputPath(document),
            CountPolylines(Engine.Entities),
            CountPolylines(Engine.Selection.SelectedEntities),
            PickTraverseReportFileAsync);
        var dialogResult = await ShowTraverseReportDialogAsync(dialog);
        // A null result means the dialog was dismissed without a choice, so nothing is exported.
        if (dialogResult == null)
        {
            CommandLineService.Record(StringTable.Fhm());
            commandCompleted?.Invoke();
            return;
        }

        try
        {
            var exportResult = blocks.ExportTraverseReport(Engine, document.NodSidecarData, dialogResult);
            if (!exportResult.Success)
            {
                CommandLineService.Record(exportResult.Message);
                await ShowMessageAsync(StringTable.BoR(), exportResult.Message);
                commandCompleted?.Invoke();
                return;
            }

            // The engine is marked dirty and the document and view are refreshed only after a
            // successful export. A failed export returns above without touching drawing state.
            Engine.MarkDirty();
            documentService.RefreshActiveDocument();
            RefreshViewState();
            redrawRequested?.Invoke();

            // AdapterMessages may be null, and the empty array keeps the loop from throwing.
            foreach (string message in exportResult.AdapterMessages ?? Array.Empty<string>())
            {
                CommandLineService.Record(message);
            }

            CommandLineService.Record(exportResult.Message);
            CommandLineService.Record($"{StringTable.FhN()}{exportResult.PageCount}{StringTable.aRH()}");

            // The folder is opened only when requested and a path came back. GetDirectoryName can
            // return null or empty for a root path, hence the second check. A launch failure is
            // only logged, and the completion dialog still appears.
            if (dialogResult.OpenFolderAfterExport && !string.IsNullOrWhiteSpace(exportResult.OutputPath))
            {
                string folder = Path.GetDirectoryName(exportResult.OutputPath);
                if (!string.IsNullOrWhiteSpace(folder))
                {
                    var launchResult = await fileExplorerLauncher.OpenFolderAsync(folder);
                    if (!launchResult.Succeeded)
                    {
                        CommandLineService.Record(launchResult.Message);
                    }
                }
            }

            await ShowReportCompletionAsync(StringTable.BIE(), exportResult.OutputPath, StringTable.Fhn(), null);
        }
        catch (Exception ex)
        {
            CommandLineService.Record(StringTable.FhO() + ex.Message);
            await ShowMessageAsync(StringTable.BoR(), StringTable.FHV() + ex.Message);
        }

        commandCompleted?.Invoke();
    }

    private async Task FindTextAsync()
    {
        CommandLineService.Record(StringTable.Fho());
        CommandLineService.Record(StringTable.FhP());
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record(StringTable.Fhp());
            commandCompleted?.Invoke();
            return;
        }

        // Selecting, zooming, refreshing and logging are all done by the dialog through these
        // delegates. This method only waits for the dialog to close.
        var dialog = new FindTextViewModel(
            Engine,
            textFinder,
            SelectFoundText,
            ZoomToFoundText,
            RefreshViewAndRedraw,
            CommandLineService.Record);
        await ShowFindTextDialogAsync(dialog);
        commandCompleted?.Invoke();
    }

    private async Task GenerateEtdAsync()
    {
        CommandLineService.Record(StringTable.FhQ());
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record(StringTable.Fhq());
            commandCompleted?.Invoke();
            return;
        }

        var document = documentService.ActiveDocument;
        // The sidecar strings collected under this key are written back through SignatoryStore
        // before the dialog opens, and the same dictionary seeds the dialog.
        Dictionary<string, string> values = SidecarStore.CollectStringValues(document.NodSidecarData, StringTable.bvV());
        SignatoryStore.WriteSidecarValues(document.NodSidecarData, values, true, null);
        var dialog = new GenerateEtdDialogViewModel(values);
        var dialogResult = await ShowGenerateEtdDialogAsync(dialog);
        if (dialogResult == null || dialogResult.Action == GenerateEtdDialogAction.Cancel)
        {
            CommandLineService.Record(StringTable.FhR());
            commandCompleted?.Invoke();
            return;
        }

        // The request is written to the document before generation, so it is kept even if
        // generation fails.
        WriteEtdRecord(document, dialogResult.Request);
        // When the document has no FilePath, BridgeSourceFilePath is used as the source path
        // instead.
        var etdResult = etdPackageBuilder.GenerateEtd(
            document.Engine,
            document.NodSidecarData,
            dialogResult.Request,
            document.FilePath ?? document.BridgeSourceFilePath,
            document.DrawingName);

        CommandLineService.Record($"{StringTable.Fhr()}{etdResult.ResultantLotCount}");
        CommandLineService.Record($"{StringTable.FhS()}{etdResult.RoadLotCount}");
        CommandLineService.Record($"{StringTable.Fhs()}{etdResult.AlleyCount}");
        CommandLineService.Record($"{StringTable.FhT()}{etdResult.TempLineCount}");

        // Only the first six warnings are logged, whatever the outcome.
        foreach (string warning in etdResult.Warnings.Take(6))
        {
            CommandLineService.Record(warning);
        }

        if (etdResult.Success)
        {
            CommandLineService.Record(etdResult.Message);
            CommandLineService.Record(StringTable.Fht() + etdResult.OutputDirectory);
            // At most three paths are listed. For example, five outputs log three paths and then a
            // line with the remaining count, 2.
            foreach (string outputPath in etdResult.OutputPaths.Take(3))
            {
                CommandLineService.Record(StringTable.FhU() + outputPath);
            }

            if (etdResult.OutputPaths.Count > 3)
            {
                CommandLineService.Record($"{StringTable.Fhu()}{etdResult.OutputPaths.Count - 3}");
            }

            await ShowExportCompletionDialogAsync(new ExportCompletionOptions(
                StringTable.FhV(),
                StringTable.Fhv(),
                etdResult.OutputDirectory,
                null,
                null,
                true));
        }
        else
        {
            CommandLineService.Record(StringTable.FhW() + etdResult.Message);
        }

        RefreshViewState();
        commandCompleted?.Invoke();
    }

    private async Task GenerateSettingPointsAsync()
    {
        CommandLineService.Record(StringTable.Fhw());
        var document = documentService.ActiveDocument;
        // The previously stored method is read from the sidecar so the dialog opens on it.
        Dictionary<string, string> values = SidecarStore.CollectStringValues(document.NodSidecarData, StringTable.axb());
        var dialog = new GenerateSettingPointsDialogViewModel
        {
            Method = ParseSettingPointsMethod(values)
        };
        var dialogResult = await ShowGenerateSettingPointsDialogAsync(dialog);
        if (dialogResult == null || dialogResult.Action == GenerateSettingPointsDialogAction.Cancel)
        {
            CommandLineService.Record(StringTable.FhX());
            commandCompleted?.Invoke();
            return;
        }

        string methodName = dialogResult.Method == GenerateSettingPointsMethod.ManualSelection
            ? StringTable.Xt()
            : StringTable.Xu();
        // The settings are stored before generation with one status string. They are rewritten
        // with another status only when generation fails, replacing the first.
        WriteSettingPointsSidecar(document, dialogResult, StringTable.CWN());
        var generationResult = new global::App.Validation.SettingOutPointGenerator().Generate(
            document.Engine,
            document.NodSidecarData,
            dialogResult,
            document.FilePath ?? document.BridgeSourceFilePath);
        if (!generationResult.Success)
        {
            WriteSettingPointsSidecar(document, dialogResult, StringTable.cwA());
        }
        else
        {
            Engine.MarkDirty();
            documentService.RefreshActiveDocument();
            RefreshViewState();
        }

        // The method name, the message and any JSON path are logged for both outcomes. The message
        // box appears only on failure.
        CommandLineService.Record(StringTable.Fhx() + methodName + StringTable.aRH());
        CommandLineService.Record(generationResult.Message);
        if (!string.IsNullOrWhiteSpace(generationResult.JsonFilePath))
        {
            CommandLineService.Record(StringTable.FhY() + generationResult.JsonFilePath);
        }

        if (!generationResult.Success)
        {
            await ShowMessageAsync(StringTable.XS(), generationResult.Message);
        }

        commandCompleted?.Invoke();
    }

    /// <summary>
    /// Carries the TIN dialog's answers through a manual selection: when the mesh is built, the
    /// settings are stored with the drawing again and the counts are reported.
    /// </summary>
    private sealed class TinGenerationHandler
    {
        /// <summary>
        /// Owner and Document must be assigned before WriteTinSidecar is invoked. Result stays null
        /// when the dialog returned nothing, and WriteTinSidecar then skips reapplying the
        /// settings.
        /// </summary>
        public MainWindowViewModel Owner = null!;
        public CadOpenDocument Document = null!;
        public GenerateTinSurfaceDialogResult? Result;

        /// <summary>
        /// Passed to GenerateTinMeshSelectionCommand as its callback, this receives the generated
        /// mesh result. It reapplies the dialog settings, logs the counts and requests a redraw.
        /// </summary>
        public void WriteTinSidecar(TinMeshGenerationResult generated)
        {
            if (Result != null)
            {
                Owner.ApplyGenerateTinSurface(Document, Result, StringTable.Fdh());
            }

            // The counts use the invariant culture, for example "TIN surface built from 1200
            // point(s) and 3 breakline(s).".
            Owner.CommandLineService.Record(
                "TIN surface built from " + generated.PointCount.ToString(CultureInfo.InvariantCulture) +
                " point(s) and " + generated.BreaklineCount.ToString(CultureInfo.InvariantCulture) + " breakline(s).");
            Owner.redrawRequested?.Invoke();
        }
    }

    private async Task GenerateTinSurfaceAsync()
    {
        // The handler carries the owner, document and dialog result, so the later callback can
        // reach them after this method has returned.
        var handler = new TinGenerationHandler();
        handler.Owner = this;
        handler.Document = documentService.ActiveDocument;
        var tinService = new TinSurfaceService();
        var dialog = new GenerateTinSurfaceDialogViewModel(Engine, tinService.GetPointGroupNames(Engine));
        handler.Result = await ShowGenerateTinSurfaceDialogAsync(dialog);
        if (handler.Result == null || handler.Result.Action == GenerateTinSurfaceDialogAction.Cancel)
        {
            CommandLineService.Record(StringTable.Fhy());
            commandCompleted?.Invoke();
            return;
        }

        // The settings are applied immediately, before either branch. On the manual path they are
        // applied again in WriteTinSidecar once the selection command delivers its result.
        ApplyGenerateTinSurface(handler.Document, handler.Result, StringTable.Fdh());
        if (handler.Result.UseManualSelection)
        {
            // The manual path starts an interactive selection command and returns at once.
            // commandCompleted therefore fires before the mesh exists, and the build finishes
            // through the handler's callback.
            cadInputController.StartCommand(
                new GenerateTinMeshSelectionCommand(Engine, CommandLineService, handler.Result, handler.WriteTinSidecar),
                global::Collections.CadToolKind.Flip,
                false);
            commandCompleted?.Invoke();
            return;
        }

        // Without manual selection, the surface is built directly from the dialog settings and
        // awaited before completion is signalled.
        await RunGenerateTinSurfaceAsync(tinService, handler.Document, handler.Result);
        commandCompleted?.Invoke();
    }
}
