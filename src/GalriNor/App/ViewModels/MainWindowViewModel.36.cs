using CadImport;
using Localization;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;
using SkiaSharp;

namespace GalriNor.App.ViewModels
{
    public sealed partial class MainWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Checks a dropped CAD file, then either opens it as its own document (direct-open
        /// extension) or merges it into the active drawing, restoring the captured drawing state on
        /// cancel or error.
        /// </summary>
        private async Task ImportFileAsync(string filePath)
        {
            // A file that fails validation never starts an import, so no cancellation source or
            // progress state is created and none needs resetting.
            if (!ImportDwgDxfDialogViewModel.ValidateCadFile(filePath, out string validationError))
            {
                StatusText = validationError;
                CommandLineService.Record(StringTable.ImportValidationFailedPrefix() + validationError);
                commandCompleted?.Invoke();
                await ShowMessageAsync(LocalizationService.GetString("Common_Confirm"), validationError);
                return;
            }

            // Only the direct-open extension takes this path, compared case-insensitively, so an
            // upper-case extension still opens as a new document instead of being merged.
            if (Path.GetExtension(filePath).Equals(StringTable.DirectOpenExtension(), StringComparison.OrdinalIgnoreCase))
            {
                CommandLineService.Record(StringTable.ImportStartedPrefix() + filePath);
                CancellationTokenSource openCancellation = await StartImportAsync(filePath, "Common_BackgroundTask");
                Progress<ProgressReport> openProgress = new Progress<ProgressReport>(ApplyDwgDxfProgress);
                try
                {
                    await ImportDwgDxfAsync(filePath, openCancellation.Token, openProgress);
                }
                finally
                {
                    // Runs whether the open succeeds, is cancelled or throws, so import state
                    // never stays set after this branch.
                    ResetDwgDxfImportState();
                }
                return;
            }

            // The format lookup also yields the name used in the status text and the undo label of
            // the merge below.
            if (!CadEntityImporter.TryGetFormatFromPath(filePath, out string? documentName))
            {
                string unsupportedMessage = StringTable.UnsupportedFormatMessage();
                StatusText = unsupportedMessage;
                CommandLineService.Record(unsupportedMessage);
                commandCompleted?.Invoke();
                await ShowMessageAsync(LocalizationService.GetString("Common_Confirm"), unsupportedMessage);
                return;
            }

            CancellationTokenSource importCancellation = await StartImportAsync(filePath, "Common_BackgroundTask");
            Progress<ProgressReport> importProgress = new Progress<ProgressReport>(ApplyDwgDxfProgress);
            // The active document and its engine are read once here; the rollback below restores
            // this same engine even if another document becomes active meanwhile.
            CadOpenDocument activeDocument = documentService.ActiveDocument;
            CadDrawing engine = activeDocument.Engine;
            var previousEntities = new List<ScEntity>();
            var previousBlockDefinitions = new List<ScBlockDefinition>();
            var previousLayers = new List<CadLayer>();
            // These scalar settings and cloned settings objects are taken before the try so both
            // catch blocks can always pass them back, even when cloning the entity lists fails.
            string? previousLayerName = engine.CurrentLayerName;
            string? previousColorName = engine.CurrentColorName;
            string? previousLineTypeName = engine.CurrentLineTypeName;
            float previousLineWeight = engine.CurrentLineWeight;
            float previousDefaultLineWeight = engine.DefaultLineWeight;
            bool previousLineWeightDisplayEnabled = engine.LineWeightDisplayEnabled;
            CadDrawingUnitsSettings previousDrawingUnits = engine.DrawingUnits.Clone();
            GridSettings previousGridSettings = CloneGridSettings(engine.GridSettings);
            OsnapSettings previousOsnapSettings = CloneOsnapSettings(engine.OsnapSettings);
            float previousZoomScale = engine.Viewport.ZoomScale;
            float previousPanX = engine.Viewport.PanX;
            float previousPanY = engine.Viewport.PanY;
            bool previousIsDirty = engine.IsDirty;
            // Stays false until all three cloned lists exist; if cloning throws, the catch blocks
            // skip the restore rather than load partly filled lists over an untouched drawing.
            bool stateCaptured = false;

            try
            {
                ShowDwgDxfProgress(StringTable.ImportPreparingTitle(), StringTable.ImportPreparingDetail(), 2);
                // Entities, blocks and layers are deep-cloned because the merge below changes
                // these collections in place, and a restore needs the pre-merge contents.
                previousEntities = engine.Entities.Select(entity => entity.Clone()).ToList();
                previousBlockDefinitions = engine.BlockDefinitions.Select(block => block.Clone()).ToList();
                previousLayers = engine.Layers.Layers.Select(CloneLayer).ToList();
                stateCaptured = true;

                CommandLineService.Record(StringTable.ImportStartedPrefix() + filePath);
                CommandLineService.Record(LocalizationService.GetString("Menu_BackupLoad_Read"));

                var diagnostics = Stopwatch.StartNew();
                // Reads the current heap size without forcing a collection, so the figure is only
                // approximate but logging costs no pause.
                long beforeMemory = GC.GetTotalMemory(forceFullCollection: false);
                LogFileOpened(filePath, "Common_BackgroundTask", beforeMemory);
                CadDwgDxfImportResult parsedDocument = await plotSetup.ImportDwgDxfAsync(filePath, importCancellation.Token, importProgress);
                // Rechecks cancellation after parsing, so a cancel that arrives as parsing
                // finishes still reaches the restore path before anything is merged into the
                // engine.
                importCancellation.Token.ThrowIfCancellationRequested();

                ShowDwgDxfProgress("Msg_Import_StateSwitch", "Progress_Import_BackupState", 96);
                // Parsed layers are added to the existing ones; the current layer, colour, line
                // type and units of the drawing are not replaced by the merge.
                foreach (var layer in parsedDocument.Layers)
                {
                    engine.Layers.AddLayer(layer);
                }

                // Unlike layers, text styles are replaced as a whole set, and the restore path
                // does not bring back the previous text styles.
                engine.TextStyles.ReplaceAll(parsedDocument.TextStyles);
                ShowDwgDxfProgress("Progress_Import_BlockData", "Progress_Import_BlockDetail", 97);
                // Blocks and entities are added in one call under one undo label built from the
                // document name.
                engine.AddBlockDefinitionsAndEntities(parsedDocument.BlockDefinitions, parsedDocument.Entities, StringTable.ImportUndoLabelPrefix() + documentName);
                ShowDwgDxfProgress("Progress_Import_FinalizeState", "Progress_Import_FinalizeDetail", 99);
                ApplyImportSidecar(activeDocument, parsedDocument);
                // Marked dirty after every merge, whatever the dirty flag was before, because the
                // drawing now holds imported content.
                engine.MarkDirty();

                StatusText = $"{StringTable.ImportStatusPrefix()}{documentName}{StringTable.ValueSeparator()}{Path.GetFileName(filePath)}{StringTable.ImportSummarySeparator()}{parsedDocument.Summary}";
                CommandLineService.Record(StatusText);
                CommandLineService.Record(StringTable.ImportCompletedPrefix() + filePath);

                FinishImport(parsedDocument.Diagnostics, "Common_BackgroundTask", diagnostics);
                LogImportSummary(parsedDocument.Diagnostics);
                // Counts use N0 grouping and the elapsed time F0, so 1234567 entities and 845.6 ms
                // log as "1,234,567" and "846 ms".
                CommandLineService.Record($"{StringTable.ImportCountsPrefix()}{parsedDocument.Entities.Count:N0}{StringTable.LayerCountLabel()}{parsedDocument.Layers.Count:N0}{StringTable.BlockCountLabel()}{parsedDocument.BlockDefinitions.Count:N0}{StringTable.ElapsedLabel()}{parsedDocument.Diagnostics.TotalElapsedMs:F0} ms");
                RefreshViewState();
                redrawRequested?.Invoke();
                ScheduleImportCompletion(parsedDocument.Diagnostics, "Common_BackgroundTask");
                commandCompleted?.Invoke();
            }
            catch (OperationCanceledException)
            {
                if (stateCaptured)
                {
                    // Puts back the snapshot taken before the merge, including viewport zoom and
                    // pan, so a cancelled import leaves the view where it was.
                    engine.LoadDocumentState(
                        previousEntities,
                        previousLayers,
                        previousLayerName,
                        previousColorName,
                        previousLineTypeName,
                        previousLineWeight,
                        previousDefaultLineWeight,
                        previousLineWeightDisplayEnabled,
                        previousDrawingUnits,
                        previousGridSettings,
                        previousOsnapSettings,
                        previousZoomScale,
                        previousPanX,
                        previousPanY,
                        previousBlockDefinitions);
                    // The dirty flag is set again only if it was set before, so cancelling an
                    // import on a saved drawing does not mark it as changed.
                    if (previousIsDirty)
                    {
                        engine.MarkDirty();
                    }
                }
                StatusText = GetString("Status_Import_Cancelled");
                CommandLineService.Record(StatusText);
                RefreshViewState();
                redrawRequested?.Invoke();
                commandCompleted?.Invoke();
            }
            catch (Exception ex)
            {
                if (stateCaptured)
                {
                    // Same restore as on cancel: any layers, blocks and entities already merged
                    // when the error was thrown are dropped.
                    engine.LoadDocumentState(
                        previousEntities,
                        previousLayers,
                        previousLayerName,
                        previousColorName,
                        previousLineTypeName,
                        previousLineWeight,
                        previousDefaultLineWeight,
                        previousLineWeightDisplayEnabled,
                        previousDrawingUnits,
                        previousGridSettings,
                        previousOsnapSettings,
                        previousZoomScale,
                        previousPanX,
                        previousPanY,
                        previousBlockDefinitions);
                    if (previousIsDirty)
                    {
                        engine.MarkDirty();
                    }
                }
                StatusText = StringTable.ImportFailedPrefix() + ex.GetType().Name + StringTable.ValueSeparator() + ex.Message;
                CommandLineService.Record(StatusText);
                RefreshViewState();
                redrawRequested?.Invoke();
                commandCompleted?.Invoke();
                // The message box is awaited last, after status, redraw and command completion, so
                // the restored drawing is shown while the dialog is open.
                await ShowMessageAsync(
                    GetString("Msg_ImportFailed"),
                    GetString("Msg_ImportError") + ex.Message + StringTable.ErrorMessageSuffix());
            }
            finally
            {
                ResetDwgDxfImportState();
            }
        }

        /// <summary>
        /// Opens a DXF file as a new document tab; on cancel or error the new tab is removed and
        /// the previously active document becomes active again.
        /// </summary>
        private async Task LoadDxfFileAsync(
            string filePath,
            IProgress<ProgressReport>? progress,
            CancellationToken cancellationToken,
            float viewWidth,
            float viewHeight)
        {
            CadOpenDocument? previousDocument = documentService.ActiveDocument;
            // Stays null until the document is added, so a parse that fails or is cancelled before
            // that has no tab to remove.
            CadOpenDocument? newDocumentForRollback = null;
            try
            {
                CadDxfImportResult openedDocument = await layerCatalog.LoadDxfFileAsync(filePath, progress, cancellationToken);
                newDocumentForRollback = documentService.OpenFromFile(filePath, openedDocument.DrawingName);

                CadDrawing engine = newDocumentForRollback.Engine;
                ConfigureEntityDisplay(engine);
                engine.LoadDocumentState(
                    openedDocument.Entities,
                    openedDocument.Layers.Count == 0
                        ? new List<CadLayer> { new CadLayer(LocalizationService.Current.DefaultLayerName, "#FFFFFF", "Solid", 0f) { IsCurrent = true } }
                        : openedDocument.Layers,
                    openedDocument.CurrentLayer,
                    openedDocument.CurrentColor,
                    openedDocument.CurrentLineType,
                    openedDocument.CurrentLineWeight,
                    openedDocument.DefaultLineWeight,
                    openedDocument.LineWeightDisplayEnabled,
                    new CadDrawingUnitsSettings(),
                    openedDocument.GridSettings,
                    openedDocument.SnapSettings,
                    openedDocument.Viewport.ZoomScale,
                    openedDocument.Viewport.PanX,
                    openedDocument.Viewport.PanY,
                    openedDocument.BlockDefinitions);

                // sidecarがある場合はメタデータを引き継ぐ
                newDocumentForRollback.NodSidecarData = openedDocument.SidecarLoaded
                    ? openedDocument.Sidecar?.NodEquivalentData ?? new CadNodSidecarData()
                    : new CadNodSidecarData();
                // Sidecar metadata is used only when the sidecar loaded; otherwise the document
                // gets an empty dictionary rather than null.
                newDocumentForRollback.AppMetadata = openedDocument.SidecarLoaded
                    ? openedDocument.Sidecar?.AppMetadata ?? new Dictionary<string, object>()
                    : new Dictionary<string, object>();

                // Without a loaded sidecar the document goes through the extra import step, which
                // may also be cancelled and then rolls back this new tab.
                if (!openedDocument.SidecarLoaded)
                    await ImportDocumentAsync(filePath, newDocumentForRollback, cancellationToken);

                engine.MarkDirty();
                AttachDocument(newDocumentForRollback);
                ApplySettingsToEngine();
                SelectedEntity = null;
                // Null when the engine finds no bounds, for example in an empty drawing; the
                // viewport then keeps the zoom and pan loaded from the file.
                SKRect? originalWorldBounds = engine.GetSelectionBounds();
                if (originalWorldBounds.HasValue) {
                    SKRect worldBounds = originalWorldBounds.Value;
                    // Fitting needs a positive view size; with a zero width or height the loaded
                    // viewport is kept. 40 is passed as the fit margin.
                    if (viewWidth > 0f && viewHeight > 0f) {
                        engine.Viewport.FitToWorldBounds(worldBounds, viewWidth, viewHeight, 40f);
                    }
                }

                string diagnosticsSummary = openedDocument.Diagnostics.BuildSummary();
                StatusText = openedDocument.SidecarLoaded
                    ? StringTable.OpenedFilePrefix() + Path.GetFileName(filePath) + StringTable.OpenedWithSidecarSuffix()
                    : openedDocument.SidecarLoadFailed
                        ? StringTable.OpenedFilePrefix() + Path.GetFileName(filePath) + StringTable.SidecarLoadFailedSeparator() + openedDocument.SidecarLoadErrorDetail
                        : StringTable.OpenedFilePrefix() + Path.GetFileName(filePath) + StringTable.OpenedSuffix();
                CommandLineService.Record(StatusText);
                // For a drawing with no entities the diagnostics' own summary is logged instead of
                // the one built above.
                CommandLineService.Record(
                    openedDocument.Entities.Count == 0
                        ? openedDocument.Diagnostics.GetSummary()
                        : diagnosticsSummary);
                LogImportSummary(openedDocument.Diagnostics);
                PinRecentFile(filePath);
                RefreshViewState();
                SyncDocumentTabs();
                commandCompleted?.Invoke();
            }
            catch (OperationCanceledException)
            {
                if (newDocumentForRollback is not null)
                {
                    documentService.CloseDocument(newDocumentForRollback);
                }
                // The previous document is brought back only if one was active before the load
                // started.
                if (previousDocument is not null)
                {
                    documentService.ActivateDocument(previousDocument);
                    AttachDocument(previousDocument);
                }
                StatusText = StringTable.LoadCancelledPrefix() + Path.GetFileName(filePath) + StringTable.LoadCancelledSuffix();
                CommandLineService.Record(StatusText);
                RefreshViewState();
                SyncDocumentTabs();
                commandCompleted?.Invoke();
            }
            catch (Exception ex)
            {
                if (newDocumentForRollback is not null)
                {
                    documentService.CloseDocument(newDocumentForRollback);
                }
                if (previousDocument is not null)
                {
                    documentService.ActivateDocument(previousDocument);
                    AttachDocument(previousDocument);
                }
                StatusText = StringTable.LoadFailedPrefix() + ex.Message;
                CommandLineService.Record(StatusText);
                RefreshViewState();
                SyncDocumentTabs();
                commandCompleted?.Invoke();
                await ShowMessageAsync(GetString("Msg_LoadFailed"), GetString("Msg_LoadFileError") + ex.Message + StringTable.ErrorMessageSuffix());
            }
        }
    }
}
