/*
 * Builds the technical description table for a returns drawing and condenses the builder's outcome
 * into a survey returns result. Each call creates a fresh table builder and passes it the drawing,
 * sidecar data, tie point and plotting settings with fixed string-table options. The outcome then
 * becomes a status message with the counts.
 */
using CadImport;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;
using TiePoints;
using TiePoints;

namespace Subdivision;

/// <summary>
/// TD Table renderer for the Returns workflow.
/// </summary>
public sealed class TdTableExporter
{
    public const string TdTableKey = "TdTable";

    public SurveyReturnsTdTableResult BuildTdTable(
        CadDrawing returnResult,
        CadNodSidecarData nod,
        ScPoint tiePoint,
        SurveyPlottingSettings pos,
        string? activeDocumentPath = null)
    {
        var engine = new TechnicalDescriptionTableBuilder(null, null);
        // Only the last option changes between calls: the active document path, which may be null.
        TechnicalDescriptionTableResult outcome = engine.Create(
            returnResult,
            nod,
            tiePoint,
            pos,
            new TechnicalDescriptionTableOptions(
                StringTable.axi(),
                StringTable.CWu(),
                StringTable.CWV(),
                null,
                false,
                null,
                activeDocumentPath));

        // Success reports the layer name and counts; failure passes the builder's own message
        // through.
        string message = outcome.Success
            ? $"TD Table rendered on layer '{StringTable.CHw()}' " +
              $"({outcome.PolylineCount} polyline(s), {outcome.EntityCount} entities)."
            : $"TD Table failed: {outcome.Message}";

        return new SurveyReturnsTdTableResult(
            Success: outcome.Success,
            Message: message,
            PolylineCount: outcome.PolylineCount,
            EntityCount: outcome.EntityCount);
    }
}
