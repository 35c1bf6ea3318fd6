/*
 * Carries one loaded support drawing: source path, format, imported entities, block definitions,
 * layers, model-space attribute definitions, diagnostics and a summary.
 */
using CadImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Services
{
    public sealed record SupportDrawingLoadResult(string SourceFilePath, string Format, List<ScEntity> Entities, List<ScBlockDefinition> BlockDefinitions, List<CadLayer> Layers, IReadOnlyList<ScBlockAttributeDefinition> ModelSpaceAttributeDefinitions, ImportStatistics Diagnostics,
        string Summary);
}
