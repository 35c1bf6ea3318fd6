/*
 * Immutable record holding what was read from a drawing file: entities, block definitions, layers,
 * text styles, registered application names, NOD sidecar data and import diagnostics.
 */
namespace GalriNor.App.CAD.Services;

using System.Collections.Generic;
using CadImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

public sealed record CadDwgDxfImportResult(
    string DrawingName,
    string SourceFilePath,
    List<ScEntity> Entities,
    List<ScBlockDefinition> BlockDefinitions,
    List<CadLayer> Layers,
    List<string> RegisteredApplications,
    CadNodSidecarData NodSidecarData,
    int NativeNodXRecordCount,
    ImportStatistics Diagnostics)
{
    /// <summary>
    /// Defaults to an empty list, so a result built without text styles still gives callers a list
    /// rather than null.
    /// </summary>
    public List<CadTextStyle> TextStyles { get; init; } = [];

    /// <summary>
    /// Recomputed from SourceFilePath by the importer on every read, so it is never stored
    /// separately from the path.
    /// </summary>
    public string Format => CadEntityImporter.GetFormatFromPath(SourceFilePath);

    /// <summary>
    /// Rebuilt on every read from the current entity and layer counts, so later changes to those
    /// lists show up in the summary.
    /// </summary>
    public string Summary => Format + " 読み込み: " + Diagnostics.BuildImportReport(Entities.Count, Layers.Count);
}
