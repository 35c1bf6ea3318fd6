/*
 * Loads a DXF file into a new document: the CAD host imports the file, a bridge document is opened
 * for it, and that document's drawing engine is filled with the imported entities, layers,
 * settings, viewport and block definitions. Sidecar metadata is carried over when the import
 * loaded a sidecar; otherwise a separate sidecar import runs. Once the document is attached, the
 * view is fitted to the drawing, and the status text, command-line log, recent files and tabs are
 * updated. On cancellation or any other exception, a partly opened document is closed and the
 * previously active one is restored, and `commandCompleted` is still raised.
 */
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
        /// The view size is used only to fit the drawing on screen, and only when both dimensions
        /// are positive. The progress reporter and the cancellation token are passed straight to
        /// the import.
        /// </summary>
        private async Task LoadDxfFileAsync(
            string filePath,
            IProgress<ProgressReport>? progress,
            CancellationToken cancellationToken,
            float viewWidth,
            float viewHeight)
        {
            // Captured before anything is opened so that either catch block can restore it. It may
            // be null when no document was open, in which case rollback only closes the new
            // document.
            CadOpenDocument? previousDocument = documentService.ActiveDocument;
            // Stays null until `OpenBridgeDocument` returns, so a failure inside `ImportAsync`
            // leaves nothing to close.
            CadOpenDocument? newDocumentForRollback = null;
            try
            {
                CadDxfImportResult openedDocument = await cadHost.ImportAsync(filePath, progress, cancellationToken);
                newDocumentForRollback = documentService.OpenBridgeDocument(filePath, openedDocument.DrawingName);

                CadDrawing engine = newDocumentForRollback.Engine;
                ConfigureEntityDisplay(engine);
                // When the import returns no layers, the engine receives a single default layer
                // (white, Solid, weight 0) marked as current. Drawing units are reset to default
                // settings rather than taken from the file.
                engine.LoadDocumentState(
                    openedDocument.Entities,
                    openedDocument.Layers.Count == 0
                        ? new List<CadLayer> { new CadLayer(StringTable.DefaultLayerName(), "#FFFFFF", "Solid", 0f) { IsCurrent = true } }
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
                newDocumentForRollback.AppMetadata = openedDocument.SidecarLoaded
                    ? openedDocument.Sidecar?.AppMetadata ?? new Dictionary<string, object>()
                    : new Dictionary<string, object>();

                // Runs only when the import did not load a sidecar. It uses the same token, so
                // cancelling here also takes the rollback path.
                if (!openedDocument.SidecarLoaded)
                    await ImportNodSidecarAsync(filePath, newDocumentForRollback, cancellationToken);

                engine.MarkDirty();
                AttachDocument(newDocumentForRollback);
                ApplySettingsToEngine();
                SelectedEntity = null;
                // If the engine reports no bounds, the file's own zoom and pan are kept. With a
                // 0×0 view, for example before layout, the drawing is also not fitted. Fitting
                // uses a margin of 40.
                SKRect? originalWorldBounds = engine.GetSelectionBounds();
                if (originalWorldBounds.HasValue) {
                    SKRect worldBounds = originalWorldBounds.Value;
                    if (viewWidth > 0f && viewHeight > 0f) {
                        engine.Viewport.FitToBounds(worldBounds, viewWidth, viewHeight, 40f);
                    }
                }

                string diagnosticsSummary = openedDocument.Diagnostics.BuildSummary();
                // There are three outcomes. A loaded sidecar gets its own suffix. A failed sidecar
                // load gets the error detail after a separator. Otherwise the plain opened suffix
                // is used.
                StatusText = openedDocument.SidecarLoaded
                    ? StringTable.OpenedFilePrefix() + Path.GetFileName(filePath) + StringTable.OpenedWithSidecarSuffix()
                    : openedDocument.SidecarLoadFailed
                        ? StringTable.OpenedFilePrefix() + Path.GetFileName(filePath) + StringTable.SidecarLoadFailedSeparator() + openedDocument.SidecarLoadErrorDetail
                        : StringTable.OpenedFilePrefix() + Path.GetFileName(filePath) + StringTable.OpenedSuffix();
                CommandLineService.Record(StatusText);
                CommandLineService.Record(
                    openedDocument.Entities.Count == 0
                        ? openedDocument.Diagnostics.BuildSummary()
                        : diagnosticsSummary);
                ReportImportResult(openedDocument.Diagnostics);
                PinRecentFile(filePath);
                RefreshViewState();
                SyncDocumentTabs();
                commandCompleted?.Invoke();
            }
            catch (OperationCanceledException)
            {
                // Rollback closes the new document, then reactivates the previous one in the
                // document service and reattaches it here, so the service and this view model
                // point to the same document again.
                if (newDocumentForRollback is not null)
                {
                    documentService.CloseDocument(newDocumentForRollback);
                }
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
                // Same rollback as for cancellation. The error dialog is awaited only after
                // `commandCompleted` has fired.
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
                await ShowMessageAsync(DxfReaderTexts.Get("Msg_LoadFailed"), DxfReaderTexts.Get("Msg_LoadFileError") + ex.Message + StringTable.ErrorMessageSuffix());
            }
        }
    }
}
