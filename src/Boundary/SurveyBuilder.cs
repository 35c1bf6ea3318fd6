/*
 * Collects closed polylines from a drawing into the fixed set of layers and measures each polygon
 * with the shoelace formula. It labels each one with a lot number taken from the first source that
 * yields one. It then sums areas per lot within each layer. The resulting ParcelSummary is what
 * the report builder and its balance calculator read, through the LayerNames indices and
 * GetLayerTotal.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using CadImport;
using ParcelImport;
using GalriNor.App.CAD.Entities;

namespace Boundary;

public sealed partial class SurveyBuilder
{
    /// <summary>
    /// Consulted first when looking up a lot number.
    /// </summary>
    private readonly ParcelEntityConverter _parcelReader = new();

    /// <summary>
    /// Other code addresses layers by index: 1 mother_lot, 2 consolidation_boundary, 3
    /// block_and_lot, 4 road_name, 5 alley.
    /// </summary>
    public static readonly string[] LayerNames = ["local_area_boundary", "mother_lot", "consolidation_boundary", "block_and_lot", "road_name", "alley"];
    public static readonly string[] SecondaryLayerNames = ["block_and_lot", "road_name", "alley"];

    public ParcelSummary BuildSurvey(CadDrawing document)
    {
        // Buckets match case-insensitively, so "MOTHER_LOT" lands in mother_lot, while the parcel
        // keeps the entity's own spelling.
        var polylinesByLayer = LayerNames.ToDictionary(
            layer => layer,
            _ => new List<ClassifiedParcel>(),
            StringComparer.OrdinalIgnoreCase);

        foreach (var polyline in document.Entities.OfType<ScPolyline>())
        {
            if (!polyline.IsClosed ||
                polyline.Vertices.Count < 3 ||
                !polylinesByLayer.ContainsKey(polyline.LayerName))
            {
                continue;
            }

            // The sign depends on vertex order, so it is dropped; degenerate shapes with zero area
            // are then skipped.
            var area = Math.Abs(ComputeArea(polyline.Vertices));
            if (area <= 0)
            {
                continue;
            }

            var lotNumber = GetLotNumber(polyline);
            polylinesByLayer[polyline.LayerName].Add(new ClassifiedParcel(
                polyline.LayerName,
                lotNumber,
                polyline,
                area,
                GetEdgeLabels(polyline)));
        }

        var totalsByLayer = new Dictionary<string, SortedDictionary<string, double>>(StringComparer.OrdinalIgnoreCase);
        foreach (var layer in LayerNames)
        {
            var totals = new SortedDictionary<string, double>(NaturalOrderComparer.Instance);
            foreach (var polyline in polylinesByLayer[layer])
            {
                // Polylines sharing a lot number on one layer are summed into one row: two parts
                // of lot "7" with 100 and 50 give 150.
                totals[polyline.LotNumber] = totals.TryGetValue(polyline.LotNumber, out var existing)
                    ? existing + polyline.Area
                    : polyline.Area;
            }

            totalsByLayer[layer] = totals;
        }

        return new ParcelSummary(polylinesByLayer, totalsByLayer);
    }

    /// <summary>
    /// Rounds each lot before summing, with halves going to even: lots of 10.4 and 20.5 give 10 +
    /// 20 = 30. An unknown layer gives 0.
    /// </summary>
    public static double GetLayerTotal(ParcelSummary statistics, string layerName)
    {
        return statistics.AreaTotalsByLayer.TryGetValue(layerName, out var totals)
            ? totals.Values.Sum(Math.Round)
            : 0;
    }

    /// <summary>
    /// Sources are tried in order: converter record, LotInfoBuilder metadata, then XData strings
    /// with group code 1000. The first XData string that is either JSON with a lot field or a short
    /// opaque token wins. Otherwise the fallback is built from the entity handle.
    /// </summary>
    public string GetLotNumber(ScEntity entity)
    {
        if (_parcelReader.TryGetRecord(entity, out var parcelRecord) &&
            !string.IsNullOrWhiteSpace(parcelRecord.LotNumber))
        {
            return parcelRecord.LotNumber.Trim();
        }

        if (LotInfoBuilder.TryReadLotInfo(entity, out var metadata) && !string.IsNullOrWhiteSpace(metadata.LotNumber))
        {
            return metadata.LotNumber.Trim();
        }

        foreach (var item in entity.XData.Items)
        {
            if (item.Code != 1000 ||
                string.IsNullOrWhiteSpace(item.StringValue))
            {
                continue;
            }

            var value = item.StringValue.Trim();
            if (TryReadLotNumberFromJson(value, ["lot_number", "lotNumber", "LOT_NUMBER", "lot_no"], out var parsed))
            {
                return parsed.Trim();
            }

            if (IsCompactOpaqueMetadata(value))
            {
                return value;
            }
        }

        var fallback = entity.EnsureHandle();
        // "U" plus at most the last four handle characters: handle "2A3F1" gives "UA3F1", and "1B"
        // gives "U1B".
        return "U" + fallback[^Math.Min(fallback.Length, 4)..];
    }

    public static List<string> GetEdgeLabels(ScPolyline polyline)
    {
        var result = new List<string>();
        // A closed ring gets one more edge, the one that wraps back to vertex 1. An empty vertex
        // list yields no iterations, so the modulo below never divides by zero.
        var count = polyline.IsClosed ? polyline.Vertices.Count : Math.Max(0, polyline.Vertices.Count - 1);
        for (var index = 0; index < count; index++)
        {
            // For 4 closed vertices the labels are 1-2, 2-3, 3-4 and 4-1.
            var end = (index + 1) % polyline.Vertices.Count;
            result.Add($"{index + 1}-{end + 1}");
        }

        return result;
    }

    public static double ComputeArea(IReadOnlyList<ScPoint> vertices)
    {
        if (vertices.Count < 3)
        {
            return 0;
        }

        // The products are accumulated in decimal. The explicit casts throw OverflowException for
        // NaN, infinities or coordinates beyond decimal's range.
        decimal sum = 0;
        for (var index = 0; index < vertices.Count; index++)
        {
            var point = vertices[index];
            var next = vertices[(index + 1) % vertices.Count];
            sum += (decimal)point.PreciseX * (decimal)next.PreciseY - (decimal)next.PreciseX * (decimal)point.PreciseY;
        }

        // This is the signed shoelace area. For the unit square (0,0),(1,0),(1,1),(0,1) the terms
        // are 0, 1, 1 and 0, giving 2/2 = 1.
        return (double)(sum / 2m);
    }

    private static bool IsCompactOpaqueMetadata(string value)
    {
        // Rejects the literal PARCEL_BOUNDARY, JSON, "ScPolyline|" records, anything with a colon,
        // and strings over 64 characters.
        return !value.Equals("PARCEL_BOUNDARY", StringComparison.OrdinalIgnoreCase) &&
               !value.StartsWith("{", StringComparison.Ordinal) &&
               !value.StartsWith("ScPolyline|", StringComparison.OrdinalIgnoreCase) &&
               !value.Contains(':', StringComparison.Ordinal) &&
               value.Length <= 64;
    }

    /// <summary>
    /// Names are tried in array order, and property names are matched ignoring case. The first
    /// match that is not a string ends the search with false rather than trying the next name.
    /// Malformed JSON also yields false.
    /// </summary>
    private static bool TryReadLotNumberFromJson(string value, string[] names, out string result)
    {
        result = null!;
        if (!value.TrimStart().StartsWith("{", StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(value);
            foreach (var name in names)
            {
                if (TryGetPropertyIgnoreCase(document.RootElement, name, out var property))
                {
                    if (property.ValueKind != JsonValueKind.String)
                    {
                        return false;
                    }

                    result = property.GetString()!;
                    return !string.IsNullOrWhiteSpace(result);
                }
            }
        }
        catch (JsonException)
        {
        }

        return false;
    }

    private static bool TryGetPropertyIgnoreCase(JsonElement root, string name, out JsonElement property)
    {
        foreach (var candidate in root.EnumerateObject())
        {
            if (candidate.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                property = candidate.Value;
                return true;
            }
        }

        property = default;
        return false;
    }

    public static string FormatLotKey(string lotNumber)
    {
        // Each digit run is left-padded to ten digits and the result is upper-cased, so "12a"
        // becomes "0000000012A". Runs longer than ten digits are kept whole.
        return DigitPattern().Replace(lotNumber.Trim(), match => match.Value.PadLeft(10, '0')).ToUpperInvariant();
    }

    [GeneratedRegex(@"\d+")]
    private static partial Regex DigitPattern();
}
