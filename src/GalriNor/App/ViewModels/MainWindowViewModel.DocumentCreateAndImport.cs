/*
 * Creates new projects, handles the results of text-editing dialogs, opens the cloud sync folder
 * in the system file browser, and imports CAD files as new document tabs. Creating a project saves
 * it through projectStorage, then builds an untitled document, attaches it and saves it to the
 * path with the native extension. Importing first validates the path, then either loads files with
 * the native extension directly or runs the entity importer and builds a bridge document's engine
 * from its result. Once import progress has started, the shared import state is reset on every
 * exit, and a failed importer run restores the previously active document.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CadImport;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models;
using GalriNor.App.Services.Platform;
using SkiaSharp;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// A null dialog result means the user cancelled, so nothing is saved or created; a save
    /// failure also returns before any document exists, leaving the error in the status text.
    /// </summary>
    private async Task CreateDocumentAsync() {
        var createResult = await this.ShowCreateProjectDialogAsync(this.GetActiveDocumentName());
        if (createResult is null) return;

        string pf = EnsureNativeExtension(createResult.ProjectFilePath);
        try {
            await this.projectStorage.SaveProjectAsync(createResult, default);
        }
        catch (Exception ex) {
            StatusText = StringTable.FEH() + ex.Message;
            CommandLineService.Record(StatusText);
            return;
        }

        // Settings are applied before MarkStateSaved, so the document's saved baseline already
        // includes them and a fresh project does not start out with unsaved changes.
        var doc = this.documentService.CreateUntitledDocument();
        doc.FilePath = pf;
        doc.DrawingName = Path.GetFileNameWithoutExtension(pf);
        this.AttachDocument(doc);
        this.ApplySettingsToEngine();
        // Missing point label settings fall back to a newly constructed default instance.
        this.Engine.ApplyPointLabelSettings(this.appSettings.PointLabelSettings ?? new GalriNor.App.CAD.Models.PointLabelSettings(), false);
        doc.MarkStateSaved();
        this.HoverEntity = null;
        this.SelectedEntity = null;

        // The save goes to pf, which always carries the native extension even if the dialog
        // returned a path without one.
        await this.SaveDocumentAsync(doc, pf, true);

        StatusText = StringTable.FEh() + Path.GetFileName(pf);
        CommandLineService.Record(StatusText);
        this.RefreshViewState();
        this.redrawRequested?.Invoke();
        this.commandCompleted?.Invoke();
    }


    /// <summary>
    /// The editor opens with empty text; a null result is a cancel, which resets the pending input
    /// command instead of committing. Both branches refresh, redraw and signal completion so the
    /// command loop can continue.
    /// </summary>
    private async void OnMTextEditRequested(ScPoint position, ScPoint anchor, float width) {
        var textTarget = this.cadInputController;
        var d = await this.ShowMTextEditorDialogAsync(position, anchor, width, string.Empty);
        if (d == null) {
            textTarget.ResetCommand(true, true);
            RefreshViewState();
            this.redrawRequested?.Invoke();
            this.commandCompleted?.Invoke();
            return;
        }
        textTarget.CommitMTextEdit(d?.Text ?? string.Empty, d?.ParagraphFormats, d?.TextHeight);
        RefreshViewState();
        this.redrawRequested?.Invoke();
        this.commandCompleted?.Invoke();
    }

    /// <summary>
    /// Unlike the MText handler, the dialog result is passed on even when it is null, so the input
    /// controller decides how a cancelled edit is handled.
    /// </summary>
    internal async void OnTextEditRequested(ScText mt) {
        var textTarget = this.cadInputController;
        var d = await this.ShowEditTextDialogAsync(mt);
        textTarget.CommitTextEditResult(d);
        RefreshViewState();
        this.redrawRequested?.Invoke();
        this.commandCompleted?.Invoke();
    }

    /// <summary>
    /// The folder is created first so the launcher receives an existing path; CreateDirectory does
    /// nothing if it already exists.
    /// </summary>
    private async Task OpenExplorerAsync() {
        var folderPath = this.GetCloudSyncRoot();
        try {
            Directory.CreateDirectory(folderPath);
            var result = await this.explorerLauncher.LaunchAsync(folderPath);
            CommandLineService.Record(result.Message);
            if (result.Succeeded)
                return;
            // The launcher's own message is shown only when it asks for user action; otherwise a
            // generic message naming the folder is shown.
            await this.ShowMessageAsync(StringTable.Lx(), result.RequiresUserAction ? result.Message : StringTable.FEI() + folderPath);
        }
        catch (Exception ex) {
            CommandLineService.Record(StringTable.FEi() + ex.Message);
            await this.ShowMessageAsync(StringTable.Lx(), StringTable.FEI() + folderPath);
        }
    }

    /// <summary>
    /// An invalid path updates the status, logs and signals completion before the blocking message
    /// box, so the command loop is not held up by the dialog.
    /// </summary>
    private async Task ImportFileAsync(string path) {
        if (!ImportDwgDxfDialogViewModel.ValidateCadFile(path, out var err)) {
            StatusText = err;
            CommandLineService.Record(StringTable.FEk() + err);
            this.commandCompleted?.Invoke();
            await this.ShowMessageAsync(StringTable.FEL(), err);
            return;
        }

        // The comparison ignores case, so an upper-case or lower-case spelling of the native
        // extension takes the same path.
        var isNativeFile = Path.GetExtension(path).Equals(StringTable.bdU(), StringComparison.OrdinalIgnoreCase);
        if (isNativeFile) {
            CommandLineService.Record(StringTable.FEl() + path);

            // The native path has no catch: load errors propagate to the caller, but the finally
            // still clears the progress state.
            var importCancellation = await this.BeginDwgDxfImportProgressAsync(StringTable.Ts(), path);
            var progress = new System.Progress<ProgressReport>(this.ApplyDwgDxfProgress);
            var (canvasW, canvasH) = this.GetCanvasSize();

            try {
                await this.LoadDxfFileAsync(path, progress, importCancellation.Token, canvasW, canvasH);
            }
            finally {
                this.ResetDwgDxfImportState();
            }
            return;
        }

        // An extension the importer does not recognise is rejected here; the recognised format is
        // later shown in the success status.
        if (!CadEntityImporter.TryGetFormatFromPath(path, out var dxfFileType)) {
            var FdZ = StringTable.Eao();
            StatusText = FdZ;
            CommandLineService.Record(FdZ);
            this.commandCompleted?.Invoke();
            await this.ShowMessageAsync(StringTable.FEL(), FdZ);
            return;
        }

        // Captured so that cancellation or failure can reactivate the document the user was on.
        var previousDocument = this.documentService.ActiveDocument;
        // Stays null until the bridge document is opened, so the catch blocks close only a
        // document that was actually created.
        CadOpenDocument? newDoc = null;
        try {
            CommandLineService.Record(StringTable.FEl() + path);
            CommandLineService.Record(StringTable.FdL());
            var cancelDwgDxf = await this.BeginDwgDxfImportProgressAsync(StringTable.Ts(), path);

            var Progress = new System.Progress<ProgressReport>(this.ApplyDwgDxfProgress);
            var Sw = Stopwatch.StartNew();
            // GetTotalMemory(false) reads the heap size without forcing a collection, giving a
            // baseline for the open log.
            var MemBefore = System.GC.GetTotalMemory(false);
            this.LogFileOpened(path, StringTable.Ts(), MemBefore);

            var Result = await this.cadEntityImporter.ImportDwgDxfAsync(path, cancelDwgDxf.Token, Progress);

            // Throw if user cancelled during parse phase — nothing committed yet
            {
                var Ct = cancelDwgDxf.Token;
                Ct.ThrowIfCancellationRequested();
            }

            // Build engine
            this.ShowDwgDxfProgress(StringTable.FEM(), StringTable.FEm(), 96);
            // The progress bar moves through 96, 97 and 99 percent as the engine is built, loaded
            // and finalised.
            newDoc = this.documentService.OpenBridgeDocument(path, Result.DrawingName);
            var NewEngine = newDoc.Engine;
            MainWindowViewModel.ConfigureEntityDisplay(NewEngine);
            this.ShowDwgDxfProgress(StringTable.FdM(), StringTable.FEN(), 97);

            // When the importer finds no layers, a single default layer marked current is supplied
            // so the engine still has a current layer. The existing zoom and pan are passed
            // through, and the fit below then replaces them.
            NewEngine
                .LoadDocumentState(
                    Result.Entities,
                    Result.Layers.Count != 0
                        ? Result.Layers
                        : new List<CadLayer>
                        {
                            new CadLayer(StringTable.n(), StringTable.CHW(), StringTable.bHv(), 0f)
                            {
                                IsCurrent = true,
                            },
                        },
                    StringTable.n(),
                    StringTable.bHx(),
                    StringTable.bHv(),
                    -1f,
                    0f,
                    false,
                    new CadDrawingUnitsSettings(),
                    new GridSettings(),
                    new OsnapSettings(),
                    NewEngine.Viewport.ZoomScale,
                    NewEngine.Viewport.PanX,
                    NewEngine.Viewport.PanY,
                    Result.BlockDefinitions
            );
            this.ShowDwgDxfProgress(StringTable.Fdn(), StringTable.FdO(), 99);
            newDoc.NodSidecarData = Result.NodSidecarData;
            // ToList copies the registered applications into a new list owned by the document.
            newDoc.RegisteredApplications = Result.RegisteredApplications.ToList();
            // Unlike a newly created project, the imported drawing is left dirty because it has
            // not yet been saved in the native format.
            NewEngine.MarkDirty();
            this.AttachDocument(newDoc);
            this.ApplySettingsToEngine();
            this.HoverEntity = null;
            this.SelectedEntity = null;

            var (canvasW, canvasH) = this.GetCanvasSize();
            // Fitting happens only when the drawing has bounds and the canvas has a positive size;
            // an empty drawing or a canvas of zero size keeps the current viewport, and 40 is the
            // margin passed to FitToBounds.
            var dxfBounds = NewEngine.GetSelectionBounds();
            if (dxfBounds.HasValue)
            {
                var dxfBdRect = dxfBounds.Value;
                if (canvasW > 0 && canvasH > 0)
                    NewEngine.Viewport.FitToBounds(dxfBdRect, canvasW, canvasH, 40f);
            }

            StatusText = StringTable.bjj() + dxfFileType + StringTable.bIz() + Path.GetFileName(path) + StringTable.aRG() + Result.Summary;
            CommandLineService.Record(StatusText);
            CommandLineService.Record(StringTable.FEn() + path);
            MainWindowViewModel.FinishImport(Result.Diagnostics, StringTable.Ts(), Sw);
            this.LogImportSummary(Result.Diagnostics);
            // Logs entity, layer and block counts with the total elapsed milliseconds taken from
            // the diagnostics.
            CommandLineService.Record(StringTable.FEO()
                + Result.Entities.Count.ToString() + StringTable.Fdp()
                + Result.Layers.Count.ToString() + StringTable.FdQ()
                + Result.BlockDefinitions.Count.ToString() + StringTable.Fdq()
                + Result.Diagnostics.TotalElapsedMs.ToString() + StringTable.aqp());

            this.PinRecentFile(path);
            this.RefreshViewState();
            this.SyncDocumentTabs();
            this.redrawRequested?.Invoke();
            this.ScheduleImportCompletion(Result.Diagnostics, StringTable.Ts());
            this.commandCompleted?.Invoke();
        } catch (OperationCanceledException)
        {
            if (newDoc is not null)
                this.documentService.CloseDocument(newDoc);
            if (previousDocument is not null)
            {
                this.documentService.ActivateDocument(previousDocument);
                this.AttachDocument(previousDocument);
            }
            this.HoverEntity = null;
            this.SelectedEntity = null;
            StatusText = StringTable.FEo();
            CommandLineService.Record(StatusText);
            this.RefreshViewState();
            this.SyncDocumentTabs();
            this.redrawRequested?.Invoke();
            this.commandCompleted?.Invoke();
        } catch (Exception ex) {
            if (newDoc is not null)
                this.documentService.CloseDocument(newDoc);
            if (previousDocument is not null)
            {
                this.documentService.ActivateDocument(previousDocument);
                this.AttachDocument(previousDocument);
            }
            this.HoverEntity = null;
            this.SelectedEntity = null;
            StatusText = StringTable.FEP() + ex.GetType().Name + StringTable.bIz() + ex.Message;
            CommandLineService.Record(StatusText);
            this.RefreshViewState();
            this.SyncDocumentTabs();
            this.redrawRequested?.Invoke();
            this.commandCompleted?.Invoke();
            await this.ShowMessageAsync(StringTable.FEp(), StringTable.FEQ() + ex.Message + StringTable.FdT());
        }
        finally
        {
            // Runs after success, cancellation and failure alike, so the progress state never
            // stays active after an import.
            this.ResetDwgDxfImportState();
        }
    }
}
