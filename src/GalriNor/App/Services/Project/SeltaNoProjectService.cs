/*
 * Thin facade that forwards saving, loading and applying drawing documents to one private
 * ScalcProjectService instance, held for the lifetime of this service.
 */
using CadImport;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.Services.Project;

public sealed class SeltaNoProjectService
{
    /// <summary>
    /// This is the extension used for saved project files; ProjectPaths hard-codes the same
    /// literal.
    /// </summary>
    public const string ProjectFileExtension = ".scalc";
    public const string ProjectFileTypeName = "SeltaNo Project";
    /// <summary>
    /// Each facade instance owns its own ScalcProjectService, so no state is shared between
    /// facades.
    /// </summary>
    private readonly ScalcProjectService scalcProjectService = new ScalcProjectService();

    public Task SaveProjectAsync(string path, CadDrawing drawing, string projectName, Dictionary<string, object>? projectMetadata = null, CadNodSidecarData? nodEquivalentData = null, IEnumerable<string>? registeredApplications = null)
    {
        return scalcProjectService.SaveAsync(path, drawing, projectName, projectMetadata, nodEquivalentData, registeredApplications);
    }

    public Task<CadDrawingDocument> LoadDrawingAsync(string path)
    {
        return scalcProjectService.OpenAsync(path);
    }

    public void ApplyDocument(CadDrawing drawing, CadDrawingDocument document)
    {
        scalcProjectService.ApplyDocument(drawing, document);
    }
}
