/*
 * Opens and saves project files stored as JSON text. OpenAsync tries three layouts in turn: a
 * wrapped project carrying both format and schema-version properties, which BuildDrawing turns
 * into a drawing; a file with a property named by a string-table key, whose Drawing is returned;
 * and finally a bare drawing document. If none of these yields a drawing, it throws. SaveAsync
 * first reads any wrapped project already at the path and hands it to BuildProject with the
 * freshly written document. It marks the drawing saved only after the write completes. All file
 * I/O goes through ReadTextAsync and WriteTextAsync, which defer to the Android storage helper
 * when direct file access throws.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using CadImport;
using Localization;
using ParcelImport;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models;
using GalriNor.App.Models.Scalc;

namespace GalriNor.App.Services.Project;

public sealed partial class ScalcProjectService
{
    public async Task<CadDrawingDocument> OpenAsync(string filePath)
    {
        string json = await ReadTextAsync(filePath);
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;
        // Property names are passed through the serializer's naming policy so they match the
        // casing written on save. The null-forgiving operator assumes SerializerOptions always
        // sets a policy.
        if (root.TryGetProperty(SerializerOptions.PropertyNamingPolicy!.ConvertName(nameof(ScalcProject.Format)), out _) && root.TryGetProperty(SerializerOptions.PropertyNamingPolicy!.ConvertName(nameof(ScalcProject.SchemaVersion)), out _))
        {
            ScalcProject? project = JsonSerializer.Deserialize<ScalcProject>(json, SerializerOptions);
            // A null result falls through to the next layout rather than failing.
            if (project != null)
            {
                CadDrawingDocument drawing = BuildDrawing(project, Path.GetFileNameWithoutExtension(filePath));
                ReportDocumentSummary(StringTable.eBO(), filePath, drawing);
                return drawing;
            }
        }
        if (root.TryGetProperty(StringTable.btt(), out _))
        {
            SeltaNoProjectFile? projectFile = JsonSerializer.Deserialize<SeltaNoProjectFile>(json, SerializerOptions);
            if (projectFile?.Drawing != null)
            {
                ReportDocumentSummary(StringTable.eBo(), filePath, projectFile.Drawing);
                return projectFile.Drawing;
            }
        }
        // This is the last resort: any JSON that deserializes into a drawing document is accepted
        // here.
        CadDrawingDocument? plainDrawing = JsonSerializer.Deserialize<CadDrawingDocument>(json, SerializerOptions);
        if (plainDrawing != null)
        {
            ReportDocumentSummary(StringTable.eBP(), filePath, plainDrawing);
            return plainDrawing;
        }
        throw new InvalidOperationException(StringTable.eBp());
    }

    public async Task SaveAsync(string filePath, CadDrawing project, string sourceName, Dictionary<string, object>? metadata, CadNodSidecarData? nodEquivalentData, IEnumerable<string>? registeredApplications)
    {
        // Returns null for a missing or unreadable file, so the first save to a new path still
        // proceeds.
        ScalcProject? existing = await ReadProjectAsync(filePath);
        CadDrawingDocument document = documentWriter.CreateDocument(project, sourceName, metadata);
        ReportDocumentSummary(StringTable.eBQ(), filePath, document);
        // Substituting an empty sidecar keeps the indexer on the parcel key below from
        // dereferencing null.
        document.NodEquivalentData = nodEquivalentData ?? new CadNodSidecarData();
        document.RegisteredApplications = NormalizeApplicationNames(registeredApplications);
        JsonArray parcelRecords = new ParcelEntityConverter().ToJsonArray(project.Entities);
        // The parcel key is added only when at least one parcel record exists.
        if (parcelRecords.Count > 0)
        {
            document.NodEquivalentData.SeltaNoData[StringTable.bvE()] = parcelRecords;
        }
        string contents = JsonSerializer.Serialize(BuildProject(document, existing), SerializerOptions);
        await WriteTextAsync(filePath, contents);
        // If WriteTextAsync throws, this line is skipped and the drawing stays unsaved.
        project.MarkSaved();
    }

    private async Task<ScalcProject?> ReadProjectAsync(string filePath)
    {
        try
        {
            string json = await ReadTextAsync(filePath);
            using JsonDocument document = JsonDocument.Parse(json);
            // Only the format property is checked here, which is looser than OpenAsync's test that
            // also requires the schema version.
            if (!document.RootElement.TryGetProperty(SerializerOptions.PropertyNamingPolicy!.ConvertName(nameof(ScalcProject.Format)), out _))
            {
                return null;
            }
            return JsonSerializer.Deserialize<ScalcProject>(json, SerializerOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Lazily yields the top-level entities first, then each block definition's entities in
    /// definition order.
    /// </summary>
    private static IEnumerable<CadEntityDocument> EnumerateEntities(CadDrawingDocument drawing)
    {
        foreach (CadEntityDocument entity in drawing.Entities)
        {
            yield return entity;
        }
        foreach (CadBlockDefinitionDocument block in drawing.BlockDefinitions)
        {
            foreach (CadEntityDocument entity in block.Entities)
            {
                yield return entity;
            }
        }
    }

    private static async Task<string> ReadTextAsync(string filePath)
    {
        try
        {
            return await File.ReadAllTextAsync(filePath);
        }
        catch when (AndroidSafProjectFileService.TryResolveName(filePath, out var content))
        {
            return content;
        }
    }

    private static async Task WriteTextAsync(string filePath, string content)
    {
        try
        {
            await File.WriteAllTextAsync(filePath, content);
        }
        catch when (AndroidSafProjectFileService.CanAccess(filePath, content))
        {
        }
    }
}
