/*
 * Runs the importer's long-running CAD operations on the thread pool: importing DWG/DXF files,
 * reading block attribute definitions, reading the sidecar metadata, exporting with sidecar data,
 * and rendering PNG previews. Every read path first loads the file with ReadCadDocument and then
 * hands the document to the shared helpers of this partial class. Each Task.Run gets
 * CancellationToken.None, so the caller's token is observed only by the explicit checks inside
 * each delegate and by the helpers that receive it. Import and preview paths also record elapsed
 * time and approximate heap sizes in their diagnostics.
 */
using ACadSharp.Entities;
using ACadSharp.IO;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CadImport;

public sealed partial class CadEntityImporter
{
    /// <summary>
    /// Reports progress, reads and converts the file, then adds timing and memory figures to the
    /// result's diagnostics. A cancellation surfaces as OperationCanceledException from the awaited
    /// task.
    /// </summary>
    public async Task<CadDwgDxfImportResult> ImportDwgDxfAsync(
        string path,
        CancellationToken cancellationToken = default,
        IProgress<ProgressReport>? progress = null)
    {
        return await Task.Run(() =>
        {
            // GetTotalMemory(false) does not force a collection, so the before and after values
            // are approximate heap sizes, not exact allocation counts.
            long memoryBefore = GC.GetTotalMemory(false);
            Stopwatch importTimer = Stopwatch.StartNew();
            progress?.Report(ProgressReport.Create("Opening CAD file", Path.GetFileName(path)));
            cancellationToken.ThrowIfCancellationRequested();

            progress?.Report(ProgressReport.Create("Reading/parsing DWG/DXF", Path.GetFileName(path)));
            // Reading is not interrupted by the token; cancellation is checked only once the read
            // returns.
            ACadSharp.CadDocument doc = ReadCadDocument(path, out List<string> notifications);

            cancellationToken.ThrowIfCancellationRequested();
            CadDwgDxfImportResult result = ImportCadDocument(doc, path, notifications, cancellationToken, progress);
            importTimer.Stop();
            // The timer and the memory-after value are both taken before the Android collection
            // below, so neither includes the cost or effect of that collection.
            result.Diagnostics.ImportElapsedMs = importTimer.Elapsed.TotalMilliseconds;
            result.Diagnostics.MemoryBeforeImportBytes = memoryBefore;
            result.Diagnostics.MemoryAfterImportBytes = GC.GetTotalMemory(false);
            if (OperatingSystem.IsAndroid())
            {
                // Two forced, blocking, non-compacting full collections with a finalizer wait
                // between them: memory released by finalizers after the first pass is reclaimed by
                // the second.
                GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: false);
                GC.WaitForPendingFinalizers();
                GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: false);
            }

            // The final report is at 95 percent and pairs the converted entity count with the
            // source entity count, which can differ.
            progress?.Report(ProgressReport.Create("Import finished", $"{result.Entities.Count} entities converted", 95, result.Entities.Count, result.Diagnostics.SourceEntityCount));

            return result;
        }, CancellationToken.None);
    }

    /// <summary>
    /// Reads the document and returns the attribute definitions collected from it. Reader
    /// notifications are discarded.
    /// </summary>
    public async Task<IReadOnlyList<ScBlockAttributeDefinition>> ReadBlockAttributeDefinitionsAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        return await Task.Run(() =>
        {
            ACadSharp.CadDocument document = ReadCadDocument(path, out _);
            cancellationToken.ThrowIfCancellationRequested();
            return CollectAttributeDefinitions(document);
        }, CancellationToken.None);
    }

    public async Task<CadNodSidecarReadResult> ReadNodSidecarAsync(
        string dwgPath,
        CancellationToken cancellationToken = default)
    {
        return await Task.Run(() =>
        {
            // Loads the drawing, starts from the sidecar and registered applications read from the
            // document, and may replace them with a metadata payload found on an entity.
            ACadSharp.CadDocument document = ReadCadDocument(dwgPath, out List<string> notifications);
            cancellationToken.ThrowIfCancellationRequested();

            var diagnostics = new ImportStatistics
            {
                FileName = Path.GetFileName(dwgPath)
            };
            diagnostics.Messages.AddRange(notifications);

            List<string> appNames = ReadRegisteredApplications(document, diagnostics);
            var sidecar = ReadSidecarFromDocument(document, diagnostics, out int rawTypedXDataRecords);

            // Uses model space entities when ModelSpace is not null, otherwise the document's
            // entity collection.
            foreach (Entity entity in document.ModelSpace?.Entities ?? document.Entities)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!TryGetMetadataPayload(entity, diagnostics, out SeltaNoCadMetadataPayload? metadata))
                {
                    continue;
                }

                // Only the first entity carrying a payload is considered. If the document-level
                // read already found raw typed XData records, the loop stops and the document
                // sidecar is kept.
                if (rawTypedXDataRecords != 0)
                {
                    break;
                }

                // Otherwise the entity payload replaces the sidecar, and its application names are
                // merged with the existing ones and normalized.
                sidecar = ToSidecarData(metadata!);
                appNames = NormalizeAppNames(appNames.Concat(metadata!.RegisteredApplications));
                diagnostics.MetadataCarrierRestored = true;
                break;
            }

            // Foreign entries are gathered and written after the sidecar is chosen, so they apply
            // to whichever sidecar won.
            CollectForeignRootEntries(document, sidecar, diagnostics);
            WriteForeignEntries(document, sidecar, diagnostics);

            return new CadNodSidecarReadResult(
                sidecar,
                appNames,
                diagnostics);
        }, CancellationToken.None);
    }

    /// <summary>
    /// Builds a CadDocument from the drawing and sidecar data, then writes it as DWG or DXF
    /// according to the path's extension.
    /// </summary>
    public async Task<CadDwgDxfExportResult> ExportDwgDxfWithSidecarAsync(
        string path,
        CadDrawing pointsDocument,
        string documentName,
        CadNodSidecarData? nodSidecarData,
        IEnumerable<string>? foreignApplicationNames = null,
        Dictionary<string, object?>? nodForeignData = null,
        bool useGeodeticMetadataCarrier = false,
        CancellationToken cancellationToken = default)
    {
        return await Task.Run(() =>
        {
            var exportDiagnostics = new ExportStatistics();
            string extension = Path.GetExtension(path);
            // Passed to BuildDocument: the metadata carrier is enabled for every non-DWG path, and
            // for DWG only when the caller requests it.
            bool isDwgExport = extension.Equals(".dwg", StringComparison.OrdinalIgnoreCase);
            ACadSharp.CadDocument document = BuildDocument(
                pointsDocument,
                documentName,
                nodSidecarData,
                foreignApplicationNames,
                nodForeignData,
                useGeodeticMetadataCarrier || !isDwgExport,
                exportDiagnostics);
            cancellationToken.ThrowIfCancellationRequested();

            // Extensions are compared case-insensitively, so "Plan.DXF" goes to the DXF branch.
            if (extension.Equals(".dwg", StringComparison.OrdinalIgnoreCase))
            {
                using var writer = new DwgWriter(path, document);
                writer.Write();
            }
            else if (extension.Equals(".dxf", StringComparison.OrdinalIgnoreCase))
            {
                // The third argument is the DxfWriter binary flag, so the output is ASCII DXF.
                using var writer = new DxfWriter(path, document, false);
                writer.Write();
            }
            else
            {
                // Any other extension throws here, after the document was built but before any
                // file is written.
                throw new NotSupportedException("Build DWG запрашивает запись через ACadSharp DwgWriter до внешнего .NET 8 AutoCAD-конвертера. AutoCAD desktop в прямой embedded APS WebView не подключается.");
            }

            // The entity count comes from the input drawing, and the format comes from the
            // extension, for example ".dwg" becomes "DWG".
            return new CadDwgDxfExportResult(
                path,
                pointsDocument.Entities.Count,
                extension.TrimStart('.').ToUpperInvariant(),
                exportDiagnostics.ExportedXDataCount,
                exportDiagnostics.ExportedRegisteredAppCount,
                exportDiagnostics.ExportedNodXRecordCount,
                exportDiagnostics.MetadataCarrierUsed,
                exportDiagnostics.SkippedMetadataCount);
        }, CancellationToken.None);
    }

    /// <summary>
    /// Returns only the encoded PNG bytes; the token is passed on to the renderer after the read.
    /// </summary>
    public async Task<byte[]> RenderPreviewPngAsync(
        string path,
        int width,
        int height,
        CancellationToken cancellationToken = default)
    {
        return await Task.Run(() =>
        {
            ACadSharp.CadDocument document = ReadCadDocument(path, out _);
            cancellationToken.ThrowIfCancellationRequested();
            return RenderDocumentToPng(document, width, height, cancellationToken);
        }, CancellationToken.None);
    }

    /// <summary>
    /// Like RenderPreviewPngAsync, but also returns diagnostics with the source summary, render
    /// time, bitmap size and approximate heap sizes.
    /// </summary>
    public async Task<CadDwgDxfPreviewResult> RenderPreviewResultAsync(
        string path,
        int width,
        int height,
        CancellationToken cancellationToken = default)
    {
        return await Task.Run(() =>
        {
            long memoryBefore = GC.GetTotalMemory(false);
            Stopwatch previewTimer = Stopwatch.StartNew();
            ACadSharp.CadDocument document = ReadCadDocument(path, out List<string> notifications);
            cancellationToken.ThrowIfCancellationRequested();

            // The metadata is built before rendering, and the preview time covers both reading the
            // file and rendering it.
            ImportStatistics diagnostics = CreateImportMetadata(document, path, notifications);
            byte[] previewBytes = RenderDocumentToPng(document, width, height, cancellationToken);
            previewTimer.Stop();
            diagnostics.PreviewElapsedMs = previewTimer.Elapsed.TotalMilliseconds;
            diagnostics.PreviewBitmapBytes = previewBytes.Length;
            diagnostics.MemoryBeforeImportBytes = memoryBefore;
            diagnostics.MemoryAfterImportBytes = GC.GetTotalMemory(false);

            return new CadDwgDxfPreviewResult(
                path,
                previewBytes,
                diagnostics.BuildSourceSummary(),
                diagnostics);
        }, CancellationToken.None);
    }
}
