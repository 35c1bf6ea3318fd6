using CadImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.Services.Project;

/// <summary>
/// Outcome of saving part of a drawing as a project: the number of objects written and the file.
/// </summary>
public sealed record ProjectSaveResult(int ObjectCount, string FilePath);

/// <summary>
/// Saves a chosen set of entities as a project file of their own. The entities are copied into a
/// new drawing together with the layers they sit on, so the source drawing is left untouched, and
/// the copy is written through the project service with the source drawing's metadata.
/// </summary>
public sealed class ProjectStore
{
    private readonly SeltaNoProjectService projectService;

    public ProjectStore(SeltaNoProjectService? projectService = null)
    {
        this.projectService = projectService ?? new SeltaNoProjectService();
    }

    public async Task<ProjectSaveResult> SaveEntitiesAsProjectAsync(
        IReadOnlyList<ScEntity> entities,
        CadDrawing source,
        string filePath,
        string projectName,
        Dictionary<string, object>? metadata,
        CadNodSidecarData? sidecar,
        IEnumerable<string>? registeredApplications)
    {
        var drawing = new CadDrawing();
        foreach (string layerName in entities.Select(entity => entity.LayerName).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            CadLayer? layer = source.Layers.FindLayer(layerName);
            if (layer != null)
            {
                drawing.Layers.ImportLayer(layer);
            }
        }

        IReadOnlyList<ScEntity> copies = drawing.AddEntities(entities.Select(entity => entity.Clone()));
        await projectService.SaveProjectAsync(filePath, drawing, projectName, metadata, sidecar, registeredApplications);
        return new ProjectSaveResult(copies.Count, filePath);
    }
}
