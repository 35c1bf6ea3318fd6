/*
 * Proposes area changes that would make the rounded areas of a block's resultant lots add up to
 * its rounded block lot area. GroupSplitsByBlock walks the blocks and keeps only those that get
 * suggestions. GetSuggestionsForBlock picks lots whose fraction lies on the side of 0.5 that can
 * move the sum in the needed direction and that share a side with the block lot outline, as found
 * by FindSharedSides. Each suggestion gives the change that would carry that lot's area just
 * across 0.5.
 */
using GalriNor.App.CAD.Entities;
using GalriNor.App.Services.Survey;

namespace App.LotAdjustment;
public sealed class ResultantLotSplitter
{
    private const double Epsilon = 0.001;
    public Dictionary<string, List<AreaAdjustmentSuggestion>> GroupSplitsByBlock(ResultantLotData data)
    {
        // Keys match without regard to case, and blocks whose rounding already agrees get no
        // entry.
        Dictionary<string, List<AreaAdjustmentSuggestion>> suggestions = new(StringComparer.OrdinalIgnoreCase);

        foreach (string blockGroup in data.BlockLotAreas.Keys.OrderBy(ResultantLotCalculator.PadDigitGroups))
        {
            List<AreaAdjustmentSuggestion> blockSuggestions = GetSuggestionsForBlock(blockGroup, data);
            if (blockSuggestions.Count > 0)
            {
                suggestions[blockGroup] = blockSuggestions;
            }
        }

        return suggestions;
    }
    private static List<AreaAdjustmentSuggestion> GetSuggestionsForBlock(string blockNumber, ResultantLotData data)
    {
        if (!data.BlockLotAreas.TryGetValue(blockNumber, out double blockLotTotalDecimal) || !data.ResultantLotsByBlock.TryGetValue(blockNumber, out SortedDictionary<string, double>? blockResultantLots))
        {
            return [];
        }

        double blockLotTotalRounded = Math.Round(blockLotTotalDecimal);
        double resultantLotsTotalRounded = blockResultantLots.Values.Sum(Math.Round);
        double blockTotalDifference = blockLotTotalRounded - resultantLotsTotalRounded;

        if (Math.Abs(blockTotalDifference) <= Epsilon)
        {
            return [];
        }

        // True when the rounded lots exceed the block lot, so a lot must round down; false means a
        // lot must round up.
        bool needsAdjustment = resultantLotsTotalRounded > blockLotTotalRounded;
        List<ResultantLotCandidate> rawSuggestions = [];

        foreach (KeyValuePair<string, double> resultantLot in blockResultantLots)
        {
            double decimalPart = resultantLot.Value - Math.Floor(resultantLot.Value);

            // When lowering, only lots whose fraction currently rounds up (at least 0.5) can help;
            // when raising, only lots whose fraction currently rounds down (below 0.5) can help.
            bool isValidDecimal = needsAdjustment ? decimalPart >= 0.5 : decimalPart < 0.5;
            if (!isValidDecimal)
            {
                continue;
            }

            string resultantLotKey = ResultantLotCalculator.JoinBlockLot(blockNumber, resultantLot.Key);
            if (!data.PolylinesByKey.TryGetValue(resultantLotKey, out ScPolyline? resultantLotPolyline))
            {
                continue;
            }

            // A lot with no side on the block lot outline, or a block with no outline, yields no
            // candidate.
            List<string> sharedSides = FindSharedSides(resultantLotPolyline, data.BlockLotPolylines.GetValueOrDefault(blockNumber));
            if (sharedSides.Count == 0)
            {
                continue;
            }

            double roundingDeviation = Math.Abs(decimalPart - 0.5);
            // Priority is the distance from 0.5 in thousandths: a fraction of 0.52 gives 20, so
            // lots needing the smallest change sort first.
            rawSuggestions.Add(new ResultantLotCandidate(blockNumber, resultantLot.Key, resultantLot.Value, decimalPart, roundingDeviation, sharedSides, (int) (roundingDeviation * 1000)));
        }

        List<AreaAdjustmentSuggestion> finalSuggestions = [];
        int counter = 1;

        foreach (ResultantLotCandidate sug in rawSuggestions.OrderBy(s => s.Priority))
        {
            // Example when lowering: area 250.52 gives 0.52 - 0.499 = 0.021 and a new area of
            // 250.499, which rounds to 250; when raising, a fraction of 0.48 gives -0.021 and a
            // new area ending in .501.
            double adjustment = needsAdjustment ? sug.DecimalPart - 0.499 : sug.DecimalPart - 0.501;
            finalSuggestions.Add(new AreaAdjustmentSuggestion(counter++, sug.BlockNumber, sug.ResultantLotNumber, sug.AdjustableSegments[0], adjustment, sug.CurrentArea, sug.CurrentArea - adjustment, blockTotalDifference, blockTotalDifference + adjustment, $"Adjust {sug.ResultantLotNumber} by {adjustment:F15} on {sug.AdjustableSegments[0]}", sug.Priority));
        }

        return finalSuggestions;
    }
    private static List<string> FindSharedSides(ScPolyline resultantLot, ScPolyline? blockLot)
    {
        List<string> sharedSides = [];
        List<ScPoint> blockLotVertices = blockLot == null ? [] : [.. blockLot.Vertices];
        for (int i = 0; i < resultantLot.Vertices.Count; i++)
        {
            // The modulo closes the ring, so for four vertices the last side is labelled 4-1.
            int next = (i + 1) % resultantLot.Vertices.Count;
            ScPoint startPoint = resultantLot.Vertices[i];
            ScPoint endPoint = resultantLot.Vertices[next];

            // Each endpoint only has to lie within Epsilon of some block lot vertex; the two need
            // not be neighbours on the block lot.
            bool isOnBlockLot = blockLotVertices.Any(v => IsClose(v, startPoint, Epsilon)) && blockLotVertices.Any(v => IsClose(v, endPoint, Epsilon));
            if (isOnBlockLot)
            {
                sharedSides.Add($"{i + 1}-{next + 1}");
            }
        }

        return sharedSides;
    }
    private static bool IsClose(ScPoint p1, ScPoint p2, double tolerance) => ScPoint.PreciseDistance(p1, p2) < tolerance;
}
