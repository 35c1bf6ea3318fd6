using GalriNor.App.CAD.Entities;
using System.Collections.Generic;

namespace GalriNor.App.Services.Survey;

/// <summary>
/// Input parameters for automatic technical description table generation.
/// </summary>
/// <param name="CommandName">Command output name.</param>
/// <param name="StorageNodeName">Internal storage node name.</param>
/// <param name="UndoActionName">Undo operation name.</param>
/// <param name="SourcePolylines">External boundary lines selected for table generation.</param>
/// <param name="RequireLotInformation">Whether to treat missing lot information as an error.</param>
/// <param name="TableSettings">Technical description table configuration.</param>
/// <param name="ActiveDocumentPath">Path of the active document.</param>
public sealed record TechnicalDescriptionTableOptions(
    string CommandName,
    string StorageNodeName,
    string UndoActionName,
    IReadOnlyList<ScPolyline>? SourcePolylines = null,
    bool RequireLotInformation = false,
    TdTableSettings? TableSettings = null,
    string? ActiveDocumentPath = null);
