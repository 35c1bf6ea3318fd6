/*
 * Scans a drawing's closed polylines in one pass and groups those on the Exterior layer into lots
 * under block keys, summing lot areas and keeping outlines and edge labels, while LotLine
 * polylines supply one survey area and outline per block. Lot and block labels come from a parcel
 * record, lot info, or extended-data strings that are either JSON objects or plain tokens; a
 * handle-based name is the last resort. The block key is shared by every dictionary, and the
 * combined block-and-lot key by the outline and edge-label maps. ResultantLotData carries the
 * collections and compares each block's rounded lot total with its survey area.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using App.LotAdjustment;
using Boundary;
using CadImport;
using Localization;
using ParcelImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models.Parcel;
using GalriNor.App.Services.Survey;

namespace App.LotAdjustment
{
    /// <summary>
    /// Collects resultant lots from the closed Exterior and LotLine polylines of a drawing,
    /// grouped by block together with their areas and edge labels.
    /// </summary>
    public sealed partial class ResultantLotCalculator
    {
        private readonly SurveyBuilder _surveyBuilder = new();
        /// <summary>
        /// Supplies the parcel record that GetLotKey consults before any other source.
        /// </summary>
        private readonly ParcelEntityConverter _parcelEntityConverter = new();

        public ResultantLotData BuildResultantLots(CadDrawing document)
        {
            // Maps block key to lot key to summed area, so each lot's area can be totalled per
            // block.
            var resultantLotsByBlock = new SortedDictionary<string, SortedDictionary<string, double>>(
                NaturalOrderComparer.Instance);
            // Keyed by normalized block, like the other block maps; if several LotLine polylines
            // give the same block, the last one read overwrites the area and outline.
            var blockLotAreas = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var blockLotPolylines = new Dictionary<string, ScPolyline>(StringComparer.OrdinalIgnoreCase);
            // Keyed by JoinBlockLot; only the first Exterior polyline for a key is kept here and
            // in lineNumbersByKey.
            var polylinesByKey = new Dictionary<string, ScPolyline>(StringComparer.OrdinalIgnoreCase);
            var blockToLots = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var lineNumbersByKey = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var resultantParcels = new List<ResultantParcel>();

            foreach (var polyline in document.Entities.OfType<ScPolyline>())
            {
                // Open polylines and those with fewer than three vertices enclose no area, so they
                // are ignored.
                if (!polyline.IsClosed || polyline.Vertices.Count < 3)
                {
                    continue;
                }

                if (polyline.LayerName.Equals(ResultantLotLayers.Exterior, StringComparison.OrdinalIgnoreCase))
                {
                    var lotNumber = GetLotKey(polyline);
                    // The block comes from a block property in JSON extended data or the third
                    // extended-data string; with neither it normalizes to "unbound".
                    var blockNumber = NormalizeBlockNumber(GetXDataLotNumber(polyline));
                    // The absolute value keeps the area positive even if ComputeArea returns a
                    // negative result.
                    var area = Math.Abs(SurveyBuilder.ComputeArea(polyline.Vertices));

                    if (!resultantLotsByBlock.TryGetValue(blockNumber, out var lotsByNumber))
                    {
                        lotsByNumber = new SortedDictionary<string, double>(NaturalOrderComparer.Instance);
                        resultantLotsByBlock[blockNumber] = lotsByNumber;
                        // The lot list is created together with the area map, so the indexer below
                        // always finds an entry for the block.
                        blockToLots[blockNumber] = new List<string>();
                    }

                    // Repeated block-and-lot pairs add up, so outlines of 100.4 and 50.2 for the
                    // same lot store 150.6.
                    lotsByNumber[lotNumber] = lotsByNumber.TryGetValue(lotNumber, out var value)
                        ? value + area
                        : area;
                    if (!blockToLots[blockNumber].Contains(lotNumber, StringComparer.OrdinalIgnoreCase))
                    {
                        blockToLots[blockNumber].Add(lotNumber);
                    }

                    var key = JoinBlockLot(blockNumber, lotNumber);
                    if (!polylinesByKey.ContainsKey(key))
                    {
                        polylinesByKey[key] = polyline;
                        lineNumbersByKey[key] = SurveyBuilder.GetEdgeLabels(polyline);
                    }

                    // Unlike polylinesByKey, every Exterior polyline is added here, duplicates
                    // included, each with its own area and edge labels.
                    resultantParcels.Add(new ResultantParcel(
                        blockNumber,
                        lotNumber,
                        polyline,
                        area,
                        SurveyBuilder.GetEdgeLabels(polyline)));
                }
                else if (polyline.LayerName.Equals(ResultantLotLayers.LotLine, StringComparison.OrdinalIgnoreCase))
                {
                    // A LotLine polyline's lot key is reused as its block label, then cleaned;
                    // polylines with no usable block are skipped.
                    var blockNumber = ExtractBlockNumber(GetLotKey(polyline));
                    if (string.IsNullOrWhiteSpace(blockNumber))
                    {
                        continue;
                    }

                    var normalizedBlockKey = NormalizeBlockNumber(blockNumber);
                    var area = Math.Abs(SurveyBuilder.ComputeArea(polyline.Vertices));
                    blockLotAreas[normalizedBlockKey] = area;
                    blockLotPolylines[normalizedBlockKey] = polyline;
                }
            }

            // Lists follow the drawing's entity order while filling, so each is sorted once
            // afterwards.
            foreach (var lots in blockToLots.Values)
            {
                lots.Sort(NaturalOrderComparer.Instance);
            }

            return new ResultantLotData(
                resultantLotsByBlock,
                blockLotAreas,
                blockLotPolylines,
                polylinesByKey,
                blockToLots,
                lineNumbersByKey,
                resultantParcels);
        }

        /// <summary>
        /// Resolves the lot number for any parcel entity: reads the parcel record first, then the
        /// lot info; if neither matches, scans the xdata strings for a lot number property or a
        /// plain value; finally falls back to "Lot#" + the last four characters of the entity handle.
        /// </summary>
        public string GetLotKey(ScEntity entity)
        {
            if (_parcelEntityConverter.TryGetRecord(entity, out var parcel) && !string.IsNullOrWhiteSpace(parcel.LotNumber))
            {
                return parcel.LotNumber.Trim();
            }

            if (LotInfoBuilder.TryReadLotInfo(entity, out var lotInfo)
                && !string.IsNullOrWhiteSpace(lotInfo.LotNumber))
            {
                return lotInfo.LotNumber.Trim();
            }

            foreach (var value in ReadStrings(entity))
            {
                if (TryReadFirstStringProperty(
                    value,
                    ["lotNumber", "LotNumber", "lot_number", "Lot"],
                    out var lotNumber))
                {
                    return lotNumber.Trim();
                }

                if (LooksLikeNumberToken(value))
                {
                    return value;
                }
            }

            // Example: a handle of "1A2B3C" yields "Lot#2B3C", while a handle of "2AF" is shorter
            // than four characters and is used whole, giving "Lot#2AF".
            var handleSuffix = entity.EnsureHandle();
            var maxSuffix = Math.Min(handleSuffix.Length, 4);
            return $"Lot#{handleSuffix[^maxSuffix..]}";
        }

        public static string? GetXDataLotNumber(ScEntity entity)
        {
            var values = ReadStrings(entity).ToList();
            foreach (var value in values)
            {
                if (TryReadFirstStringProperty(
                    value,
                    ["blockNumber", "BlockNumber", "block_number", "Block"],
                    out var blockNumber))
                {
                    return blockNumber;
                }
            }

            // Without a block property, the third extended-data string is used when there are at
            // least three, so the order of the strings matters.
            return values.Count < 3 ? null : values[2].Trim();
        }

        /// <summary>Canonical block identifier; null/empty becomes "unbound".</summary>
        public static string NormalizeBlockNumber(string? blockNumber)
        {
            if (string.IsNullOrWhiteSpace(blockNumber))
            {
                return "unbound";
            }

            var trimmed = blockNumber.Trim();
            const string prefix = "block";

            // Example: "Block 5" becomes "block5", "B12" becomes "block12" and "7" becomes
            // "block7", so spelling variants share one key.
            if (trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return prefix + trimmed[prefix.Length..].Trim();
            }

            if (trimmed.StartsWith("b", StringComparison.OrdinalIgnoreCase))
            {
                return prefix + trimmed[1..].Trim();
            }

            return prefix + trimmed;
        }

        /// <summary>
        /// Example: block "block5" and lot "12" give "block5::12".
        /// </summary>
        public static string JoinBlockLot(string blockNumber, string lotNumber) =>
            $"{blockNumber}::{lotNumber}";

        /// <summary>Pads every digit group to ten digits with leading zeros and uppercases the result.</summary>
        public static string PadDigitGroups(string value) =>
            ZeroPaddedNumber().Replace(value.Trim(), match => match.Value.PadLeft(10, '0')).ToUpperInvariant();

        private static string? ExtractBlockNumber(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var cleaned = value.Trim();
            // Strips text matching the StringTable pattern, ignoring case, then the trim below
            // drops leading and trailing dashes, colons and hash signs.
            cleaned = Regex.Replace(cleaned, StringTable.CachedText12328(), StringTable.Bqh(), RegexOptions.IgnoreCase);
            cleaned = cleaned.Trim().Trim('-', ':', '#');
            if (!string.IsNullOrWhiteSpace(cleaned))
            {
                return cleaned;
            }

            // Only reached when cleaning left nothing; the first run of digits with an optional
            // trailing letter in the raw value is taken instead.
            var match = TwoDigitNumber().Match(value);
            return match.Success ? match.Value : null;
        }

        private static IEnumerable<string> ReadStrings(ScEntity entity)
        {
            // Group code 1000 is the DXF extended-data string code; blank strings are skipped and
            // the rest trimmed, keeping their stored order.
            return entity.XData.Items
                .Where(item => item.Code == 1000 && !string.IsNullOrWhiteSpace(item.StringValue))
                .Select(item => item.StringValue.Trim());
        }

        private static bool LooksLikeNumberToken(string value)
        {
            // A token is accepted when it is at most 64 characters, does not open with a brace,
            // and contains no colon, so JSON text and key-value strings fall through to the next
            // candidate.
            return !value.StartsWith("{", StringComparison.Ordinal)
                && !value.StartsWith("id:", StringComparison.OrdinalIgnoreCase)
                && !value.Contains(':', StringComparison.Ordinal)
                && value.Length <= 64;
        }

        private static bool TryReadFirstStringProperty(
            string value,
            string[] propertyNames,
            out string? result)
        {
            result = null;
            // A valid JSON text that starts with a brace has an object root, so the property
            // lookup below can enumerate it without failing.
            if (!value.TrimStart().StartsWith("{", StringComparison.Ordinal))
            {
                return false;
            }

            try
            {
                using var document = JsonDocument.Parse(value);
                foreach (var propertyName in propertyNames)
                {
                    if (TryGetPropertyRecursive(document.RootElement, propertyName, out var property))
                    {
                        // Property names are tried in list order, and the first one present
                        // decides the result. If its value is blank, the method returns false
                        // without trying later names. A non-string value is treated the same as
                        // a blank one.
                        result = property.ValueKind == JsonValueKind.String ? property.GetString() : null;
                        return !string.IsNullOrWhiteSpace(result);
                    }
                }
            }
            catch (JsonException)
            {
                // Malformed JSON counts as having no property instead of stopping the lookup.
                return false;
            }

            return false;
        }

        private static bool TryGetPropertyRecursive(
            JsonElement element,
            string propertyName,
            out JsonElement result)
        {
            // Names match ignoring case, and only the root object's own properties are examined;
            // nested objects are not searched.
            foreach (var property in element.EnumerateObject())
            {
                if (property.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    result = property.Value;
                    return true;
                }
            }

            result = default!;
            return false;
        }

        /// <summary>
        /// Matches every run of digits; PadDigitGroups pads each run separately, so "12a" becomes
        /// "000000012A".
        /// </summary>
        [GeneratedRegex(@"\d+")]
        private static partial Regex ZeroPaddedNumber();

        /// <summary>
        /// Matches digits plus at most one letter, so "Block 12B-x" yields "12B".
        /// </summary>
        [GeneratedRegex(@"\d+[A-Za-z]?")]
        private static partial Regex TwoDigitNumber();
    }
}

namespace GalriNor.App.Services.Survey
{
    /// <summary>Report text together with the data it was built from.</summary>
    public sealed record ResultantLotReportResult(string ReportText, ResultantLotData Data);

    /// <summary>Aggregate state the report renderer needs.</summary>
    public sealed record ResultantLotData(
        SortedDictionary<string, SortedDictionary<string, double>> ResultantLotsByBlock,
        Dictionary<string, double> BlockLotAreas,
        Dictionary<string, ScPolyline> BlockLotPolylines,
        Dictionary<string, ScPolyline> PolylinesByKey,
        Dictionary<string, List<string>> BlockToLots,
        Dictionary<string, List<string>> LineNumbersByKey,
        List<ResultantParcel> ResultantParcels)
    {
        /// <summary>True when any block's rounded sum of resultant areas differs from its rounded survey block area.</summary>
        public bool HasAreaImbalance => ResultantLotsByBlock.Keys.Any(HasAreaImbalanceForBlock);

        private bool HasAreaImbalanceForBlock(string blockNumber)
        {
            // Each lot area is rounded before summing, with .NET's default round-half-to-even, so
            // 100.4 and 50.5 give 100 + 50 = 150.
            var resultantTotal = ResultantLotsByBlock[blockNumber].Values.Sum(Math.Round);
            // A block with no LotLine area compares against 0, so it shows an imbalance whenever
            // its rounded lot total is at least 1.
            var surveyArea = BlockLotAreas.TryGetValue(blockNumber, out var area) ? Math.Round(area) : 0;
            // Both sides are whole numbers, so the 0.001 tolerance flags any difference of one
            // unit or more; with 150 against a survey area of 150.6, rounded to 151, the block is
            // out of balance.
            return Math.Abs(surveyArea - resultantTotal) > 0.001;
        }
    }
}
