using System.Text.Json;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;

namespace CadImport;

public sealed partial class DxfExporter
{
    /// <summary>
    /// Same naming as the sidecar reader in CadHost, so the written file reads back unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions SidecarJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    /// <summary>
    /// Writes the drawing as DXF and, beside it, the .sccad sidecar with the drawing settings,
    /// layers, application metadata and the drawing's NOD data, which DXF itself does not carry.
    /// </summary>
    public async Task<CadDxfExportResult> ExportAsync(
        string path,
        CadDrawing drawing,
        string drawingName,
        string? sourceFile,
        CadNodSidecarData nodSidecarData,
        Dictionary<string, object>? appMetadata,
        CancellationToken cancellationToken = default)
    {
        // A blank path throws here, and nothing is written.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(drawing);

        // The DXF is written before the sidecar. If the sidecar write fails or is cancelled, the
        // DXF stays on disk without its sidecar.
        CadDwgDxfExportResult written = await new CadEntityImporter().ExportDwgDxfWithSidecarAsync(
            path,
            drawing,
            drawingName,
            nodSidecarData,
            cancellationToken: cancellationToken);

        // The sidecar sits beside the requested path with its extension replaced: "plans/lot.dxf"
        // becomes "plans/lot.sccad".
        string sidecarPath = Path.ChangeExtension(path, ".sccad");
        var sidecar = new CadDxfSidecarDocument
        {
            DrawingName = drawingName ?? string.Empty,
            SourceFile = sourceFile ?? string.Empty,
            CreatedBy = SeltaNoCadConstants.AppName,
            ExportedAt = DateTimeOffset.UtcNow,
            DrawingSettings = new CadSidecarDrawingSettings
            {
                CurrentLayer = drawing.CurrentLayerName,
                CurrentColor = drawing.CurrentColorName,
                CurrentLineType = drawing.CurrentLineTypeName,
                CurrentLineWeight = drawing.CurrentLineWeight,
                DefaultLineWeight = drawing.DefaultLineWeight,
                LineWeightDisplayEnabled = drawing.LineWeightDisplayEnabled
            },
            Viewport = new CadViewportDocument
            {
                ZoomScale = drawing.Viewport.ZoomScale,
                PanX = drawing.Viewport.PanX,
                PanY = drawing.Viewport.PanY
            },
            GridSettings = drawing.GridSettings,
            SnapSettings = drawing.OsnapSettings,
            Layers = drawing.Layers.Layers.ToList(),
            AppMetadata = appMetadata is null
                ? new Dictionary<string, object?>()
                : appMetadata.ToDictionary(pair => pair.Key, pair => (object?)pair.Value),
            NodEquivalentData = nodSidecarData ?? new CadNodSidecarData()
        };

        // This is the last point where cancellation stops the export before the sidecar file is
        // created.
        cancellationToken.ThrowIfCancellationRequested();
        await File.WriteAllTextAsync(sidecarPath, JsonSerializer.Serialize(sidecar, SidecarJsonOptions), cancellationToken);

        // For three entities carrying 2, 0 and 1 XData items, XDataEntityCount is 2 and
        // XDataItemCount is 3.
        return new CadDxfExportResult
        {
            DxfPath = written.FilePath,
            SidecarPath = sidecarPath,
            EntityCount = written.EntityCount,
            SourceEntityCount = drawing.Entities.Count,
            XDataEntityCount = drawing.Entities.Count(entity => entity.XData.Items.Count > 0),
            XDataItemCount = drawing.Entities.Sum(entity => entity.XData.Items.Count),
            XDataRecordCount = written.ExportedXDataCount
        };
    }
}
