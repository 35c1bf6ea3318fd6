using System.Collections.Generic;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.Services.Survey;

/// <summary>
/// Result of the Lot-description build: the composed layout, per-lot counts, template
/// metadata, and any missing templates.
/// </summary>
public sealed record LotDescriptionBuildResult(
    int LotsProcessed,
    int PagesGenerated,
    int EntitiesGenerated,
    string? TemplateFileName,
    IReadOnlyList<string> MissingMetadata,
    IReadOnlyList<string> MissingTemplates,
    int AppliedConformanceCorrections,
    IReadOnlyList<CadLayer> TemplateLayers,
    IReadOnlyList<ScBlockDefinition> Definitions,
    IReadOnlyList<ScEntity> Entities);
