/*
 * Builds a read-only list of a plan's road lots and alleys ordered by draw order, and normalizes
 * text by layer. Values on the road and alley name layers go through the name formatter, and
 * values on any other layer are trimmed.
 */
using App.Validation;
using Collections;
using GalriNor.App.CAD;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;

namespace App.LotAdjustment;

public sealed class PolylineOrdering
{
    public IReadOnlyList<ScPolyline> OrderByDrawOrder(EtdParcelExtractionResult plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        var plotLots = new List<ScPolyline>();
        // Road lots and alleys are sorted together, so alleys interleave with road lots by
        // SpatialDrawOrder. OrderBy is stable, so on a tie a road lot stays ahead of an alley.
        plotLots.AddRange(plan.RoadLots
            .Concat(plan.Alleys)
            .OrderBy(x => x.SpatialDrawOrder));
        return new ListReadOnlyWrapper<ScPolyline>(plotLots);
    }

    public string NormalizeInput(string layerName, string rawValue)
    {
        // A null value becomes an empty string, but a whitespace-only value comes back untrimmed.
        // Past this check, layerName must be non-null.
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return rawValue ?? string.Empty;
        }

        if (!layerName.Equals("Road Name", StringComparison.OrdinalIgnoreCase)
            && !layerName.Equals("Alley Name", StringComparison.OrdinalIgnoreCase))
        {
            return rawValue.Trim();
        }

        return NameFormatter.ReorientTokenizedText(layerName, rawValue, null);
    }
}
