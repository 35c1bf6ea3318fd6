/*
 * Turns drawing polylines into an ordered list of PolylineAnnotation records. Each record's lot
 * number, block number and description are read from the polyline's code-1000 XData strings. Two
 * plain layers are always added first, and road lots and alleys are always added last. The survey
 * type picks how resultant lots sit between them. In the trail path, each legend polyline is
 * followed by the lots of its block, then the leftover lots are grouped by normalized block, and
 * that built order is kept. In the other path, lots are added flat and the whole list is sorted by
 * layer rank and then by normalized lot number.
 */
using CadImport;
using Collections;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Services.Survey;

namespace Boundary;

public sealed class LotDescriptionEntryBuilder
{
    public IReadOnlyList<PolylineAnnotation> BuildLotDescriptions(
        CadDrawing drawing,
        EtdParcelExtractionResult extraction,
        string surveyType,
        List<string>? warnings = null)
    {
        var results = new List<PolylineAnnotation>();
        // The comparison ignores case.
        var isTrailSurvey = surveyType.Equals(StringTable.WI(), StringComparison.OrdinalIgnoreCase);

        // The bounding string is set only in the trail path; when it is empty, Create uses the
        // layer name as the context.
        Add(results, drawing, StringTable.jq(), isTrailSurvey ? StringTable.Cdq() : string.Empty);
        Add(results, drawing, StringTable.jG(), isTrailSurvey ? StringTable.Cdq() : string.Empty);

        if (isTrailSurvey)
        {
            Add(results, drawing, extraction.ResultantLots, warnings);
        }
        else
        {
            foreach (var polyline in extraction.ResultantLots)
            {
                results.Add(Create(polyline, StringTable.jF(), string.Empty));
            }
        }

        foreach (var polyline in extraction.RoadLots)
        {
            results.Add(Create(polyline, StringTable.jI(), StringTable.CdR()));
        }

        foreach (var polyline in extraction.Alleys)
        {
            results.Add(Create(polyline, StringTable.jJ(), StringTable.Cdr()));
        }

        // LINQ OrderBy is stable, so records with the same rank and lot key keep the order in
        // which they were added.
        return isTrailSurvey
            ? results
            : results.OrderBy(result => OrderLegendOnly(result.LayerName)).ThenBy(result => NormalizeLotNumber(result.LotNumber), StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// The lot number of a legend polyline is matched against the block number of each resultant
    /// lot. usedPolylines records the lots already placed under a legend so that the grouping pass
    /// after the loop skips them.
    /// </summary>
    private static void Add(
        List<PolylineAnnotation> results,
        CadDrawing drawing,
        IReadOnlyList<ScPolyline> lots,
        List<string>? warnings)
    {
        var legendLots = drawing.Entities.OfType<ScPolyline>()
            .Where(polyline => polyline.LayerName.Equals(StringTable.jH(), StringComparison.OrdinalIgnoreCase))
            .Select(polyline => Create(polyline, StringTable.jH(), string.Empty))
            .OrderBy(result => NormalizeLotNumber(result.LotNumber), StringComparer.OrdinalIgnoreCase)
            .ToList();
        var resultantLots = lots
            .Select(polyline => Create(polyline, StringTable.jF(), string.Empty))
            .OrderBy(result => NormalizeLotNumber(result.LotNumber), StringComparer.OrdinalIgnoreCase)
            .ToList();
        var usedPolylines = new HashSet<ScPolyline>();

        foreach (var legendLot in legendLots)
        {
            // The lot number of the legend is used as its block for SameBlock and for the context
            // label.
            var blockNumber = legendLot.LotNumber.Trim();
            var legendContext = ToLotLabel(blockNumber);
            results.Add(legendLot with { Context = legendContext });

            foreach (var item in resultantLots.Where(result => SameBlock(result.BlockNumber, blockNumber)))
            {
                results.Add(item with { Context = legendContext });
                usedPolylines.Add(item.Polyline);
            }
        }

        // After normalization, lots whose block is blank or a placeholder share the empty key, and
        // OrderBlockPlaceholderLast moves that group to the end.
        var groupedLots = resultantLots
            .Where(result => !usedPolylines.Contains(result.Polyline))
            .GroupBy(result => NormalizeBlockNumber(result.BlockNumber), StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => OrderBlockPlaceholderLast(group.Key))
            .ThenBy(group => NormalizeLotNumber(group.Key), StringComparer.OrdinalIgnoreCase);

        foreach (var group in groupedLots)
        {
            // The empty key is replaced by a StringTable value, and each lot in that group gets a
            // warning. A key that already equals this value also triggers the warnings.
            var lotNumber = string.IsNullOrWhiteSpace(group.Key) ? StringTable.CdS() : group.Key;
            if (lotNumber.Equals(StringTable.CdS(), StringComparison.OrdinalIgnoreCase))
            {
                foreach (var item in group)
                {
                    warnings?.Add("Max Area Bounds lot " + FormatLotNumber(item.LotNumber) + ": legend polyline has no lot number.");
                }
            }

            var context = ToLotLabel(lotNumber);
            foreach (var item in group.OrderBy(result => NormalizeLotNumber(result.LotNumber), StringComparer.OrdinalIgnoreCase))
            {
                results.Add(item with { Context = context });
            }
        }
    }

    private static void Add(
        List<PolylineAnnotation> results,
        CadDrawing drawing,
        string layerName,
        string boundingAreaString)
    {
        // Create runs once here to build the sort key and again below to build the record.
        var entities = drawing.Entities.OfType<ScPolyline>()
            .Where(polyline => polyline.LayerName.Equals(layerName, StringComparison.OrdinalIgnoreCase))
            .OrderBy(polyline => NormalizeLotNumber(Create(polyline, layerName, boundingAreaString).LotNumber), StringComparer.OrdinalIgnoreCase);

        foreach (var polyline in entities)
        {
            results.Add(Create(polyline, layerName, boundingAreaString));
        }
    }

    /// <summary>
    /// Only XData items with code 1000 are used: the first string is the lot number and the second
    /// is the block number. The description is the first string that starts with the bVk prefix,
    /// with the prefix removed and the rest trimmed. For example, the strings "12", "3" and the
    /// prefix followed by " text" give lot "12", block "3" and description "text".
    /// </summary>
    private static PolylineAnnotation Create(ScPolyline polyline, string fallbackLayerName, string boundingAreaString)
    {
        var xDataStrings = polyline.XData.Items
            .Where(item => item.Code == 1000)
            .Select(item => item.StringValue ?? string.Empty)
            .ToList();
        IReadOnlyList<string> values = new ListReadOnlyWrapper<string>(xDataStrings);
        var lotNumber = values.Count > 0 ? values[0] : string.Empty;
        var blockNumber = values.Count > 1 ? values[1] : string.Empty;
        var description = values.FirstOrDefault(value => value.StartsWith(StringTable.bVk(), StringComparison.OrdinalIgnoreCase)) ?? string.Empty;

        if (description.StartsWith(StringTable.bVk(), StringComparison.OrdinalIgnoreCase))
        {
            description = description[StringTable.bVk().Length..].Trim();
        }

        return new PolylineAnnotation(
            polyline,
            fallbackLayerName,
            lotNumber,
            blockNumber,
            description,
            string.IsNullOrWhiteSpace(boundingAreaString) ? fallbackLayerName : boundingAreaString);
    }

    /// <summary>
    /// A blank lot gives one fixed label; otherwise the Cdt prefix is joined to the trimmed lot.
    /// </summary>
    private static string ToLotLabel(string lotNumber)
    {
        return string.IsNullOrWhiteSpace(lotNumber)
            ? StringTable.CdU()
            : StringTable.Cdt() + lotNumber.Trim();
    }

    private static string FormatLotNumber(string value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? StringTable.bPE()
            : value.Trim();
    }

    private static bool SameBlock(string left, string right)
    {
        return NormalizeBlockNumber(left).Equals(NormalizeBlockNumber(right), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Up to three prefixes are stripped, once each and in this fixed order, so a prefix that
    /// appears after a later one stays in place. Placeholder results become empty, so they group
    /// with blank blocks.
    /// </summary>
    private static string NormalizeBlockNumber(string value)
    {
        var text = (value ?? string.Empty).Trim();
        if (text.StartsWith(StringTable.bVk(), StringComparison.OrdinalIgnoreCase))
        {
            text = text[StringTable.bVk().Length..].Trim();
        }

        if (text.StartsWith(StringTable.aur(), StringComparison.OrdinalIgnoreCase))
        {
            text = text[StringTable.aur().Length..].Trim();
        }

        if (text.StartsWith(StringTable.bXf(), StringComparison.OrdinalIgnoreCase))
        {
            text = text[StringTable.bXf().Length..].Trim();
        }

        text = text.Trim();
        return IsPlaceholderBlockNumber(text)
            ? string.Empty
            : text;
    }

    /// <summary>
    /// Five values count as placeholders, compared without regard to case.
    /// </summary>
    private static bool IsPlaceholderBlockNumber(string value)
    {
        return value.Equals(StringTable.aNx(), StringComparison.OrdinalIgnoreCase)
               || value.Equals(StringTable.bST(), StringComparison.OrdinalIgnoreCase)
               || value.Equals(StringTable.bSt(), StringComparison.OrdinalIgnoreCase)
               || value.Equals(StringTable.BBk(), StringComparison.OrdinalIgnoreCase)
               || value.Equals(StringTable.bPE(), StringComparison.OrdinalIgnoreCase);
    }

    private static int OrderBlockPlaceholderLast(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? 1 : 0;
    }

    private static string NormalizeLotNumber(string value)
    {
        // The text is trimmed and upper-cased, then each regex match is left-padded with zeros to
        // ten characters, so a match of "7" becomes "0000000007".
        return System.Text.RegularExpressions.Regex.Replace((value ?? string.Empty).Trim().ToUpperInvariant(), StringTable.m(), match => match.Value.PadLeft(10, '0'));
    }

    /// <summary>
    /// Layers are ranked 0 to 5 in a fixed order, and any other layer ranks 6, so it sorts last.
    /// </summary>
    private static int OrderLegendOnly(string value)
    {
        if (value.Equals(StringTable.jq(), StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        if (value.Equals(StringTable.jG(), StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        if (value.Equals(StringTable.jH(), StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }

        if (value.Equals(StringTable.jF(), StringComparison.OrdinalIgnoreCase))
        {
            return 3;
        }

        if (value.Equals(StringTable.jI(), StringComparison.OrdinalIgnoreCase))
        {
            return 4;
        }

        if (value.Equals(StringTable.jJ(), StringComparison.OrdinalIgnoreCase))
        {
            return 5;
        }

        return 6;
    }
}
