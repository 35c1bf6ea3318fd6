/*
 * Builds a map of bearing and distance strings for each lot from up to two JSON array files in a
 * drawing folder, keyed by lot number without regard to case and then by stake position.
 * LoadFromDrawing reads the first file, then a second file named after the drawing when a name is
 * given. Both readers write into the same matches dictionary and warnings list, so the second file
 * overwrites any entry with the same lot and index. Missing files and read failures become
 * warnings instead of exceptions, and both return paths pass true as the result's first argument.
 */
using System.Text.Json;
using Collections;
using Localization;

namespace Boundary;

/// <summary>
/// Because error is true, any code that references this class fails to compile.
/// </summary>
[Obsolete("Lot Description uses LdcConformanceContext through LdcConformanceAnnotationService.", error: true)]
public sealed class LegacyLotDescriptionLoader
{
    public LotCorrectionSet LoadFromDrawing(string drawingDirectory, string? drawingName, IReadOnlyDictionary<string, string> descriptions)
    {
        // A blank or nonexistent folder returns at once, with an empty map, a single warning and a
        // count of zero.
        if (string.IsNullOrWhiteSpace(drawingDirectory) || !Directory.Exists(drawingDirectory))
        {
            return new LotCorrectionSet(true, new Dictionary<string, Dictionary<int, BearingDistance>>(StringComparer.OrdinalIgnoreCase), new SingleItemList<string>("Missing ETD.JSON, LOT STAKE.JSON, and Drawing Name.JSON. Using LOT_LIST fallback."), 0);
        }

        var warnings = new List<string>();
        var matches = new Dictionary<string, Dictionary<int, BearingDistance>>(StringComparer.OrdinalIgnoreCase);
        // The order of these calls matters: the second reader runs last, so its values replace the
        // first reader's for a shared lot and index.
        ReadEtdStakes(Path.Combine(drawingDirectory, StringTable.bpk()), matches, warnings);
        if (!string.IsNullOrWhiteSpace(drawingName))
        {
            ReadDrawingNameStakes(Path.Combine(drawingDirectory, drawingName + StringTable.bPg()), matches, warnings);
        }

        // This warning is added only when every file that was read existed and parsed but yielded
        // no lots, because a missing file or a failure already adds its own warning.
        if (matches.Count == 0 && warnings.Count == 0)
        {
            warnings.Add("Missing ETD.JSON, LOT STAKE.JSON, and Drawing Name.JSON. Using LOT_LIST fallback.");
        }

        // The count covers the inner entries; for example, lot A with 3 stakes and lot B with 2
        // stakes give 5.
        var matchCount = matches.Values.Sum(values => values.Count);
        return new LotCorrectionSet(true, matches, warnings, matchCount);
    }

    private static void ReadEtdStakes(
        string path,
        Dictionary<string, Dictionary<int, BearingDistance>> matches,
        List<string> warnings)
    {
        if (!File.Exists(path))
        {
            warnings.Add(Path.GetFileName(path) + ": file was not found.");
            return;
        }

        try
        {
            using var stream = File.OpenRead(path);
            using var document = JsonDocument.Parse(stream);
            // A root that is not an array is ignored without adding a warning.
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                return;
            }

            foreach (var item in document.RootElement.EnumerateArray())
            {
                var lotNumber = ReadString(item, StringTable.cS());
                // An item is skipped when its lot number is blank or its stakes property is
                // missing or is not an array.
                if (string.IsNullOrWhiteSpace(lotNumber)
                    || !TryGetProperty(item, StringTable.@do(), out var stakes)
                    || stakes.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }

                // An existing map for the lot is reused, but the index restarts at 0 for each
                // item, so a repeated lot number overwrites positions from 0 rather than appending
                // after them.
                var lotMatches = matches.GetValueOrDefault(lotNumber) ?? new Dictionary<int, BearingDistance>();
                var index = 0;
                foreach (var stake in stakes.EnumerateArray())
                {
                    var bearing = FormatBearing(ReadString(stake, StringTable.IA()), ReadString(stake, StringTable.Bfp()), ReadString(stake, StringTable.BfQ()), ReadString(stake, StringTable.Ib()));
                    // Every occurrence of the StringTable value is removed from the distance text,
                    // ordinally.
                    var distance = ReadString(stake, StringTable.IC()).Replace(StringTable.BBj(), string.Empty, StringComparison.Ordinal);
                    lotMatches[index++] = new BearingDistance(bearing, distance);
                }

                matches[lotNumber] = lotMatches;
            }
        }
        catch (Exception ex)
        {
            // Entries written before the exception stay in matches; only the warning records the
            // failure.
            warnings.Add(StringTable.CBG() + Path.GetFileName(path) + StringTable.bIz() + ex.Message);
        }
    }

    private static void ReadDrawingNameStakes(
        string path,
        Dictionary<string, Dictionary<int, BearingDistance>> matches,
        List<string> warnings)
    {
        if (!File.Exists(path))
        {
            warnings.Add(Path.GetFileName(path) + ": file was not found.");
            return;
        }

        try
        {
            using var stream = File.OpenRead(path);
            using var document = JsonDocument.Parse(stream);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                return;
            }

            foreach (var legend in document.RootElement.EnumerateArray())
            {
                if (!TryGetProperty(legend, StringTable.CAR(), out var stakes)
                    || stakes.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }

                // The counter is local to each legend element, so the same lot in a later legend
                // overwrites from index 0. For example, lot 5 appears twice in legend 1 (indexes 0
                // and 1) and once in legend 2, which replaces index 0.
                var stakeIndexByLot = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var stake in stakes.EnumerateArray())
                {
                    var lotNumber = ReadString(stake, StringTable.cS());
                    if (string.IsNullOrWhiteSpace(lotNumber))
                    {
                        continue;
                    }

                    var lotMatches = matches.GetValueOrDefault(lotNumber) ?? new Dictionary<int, BearingDistance>();
                    var index = stakeIndexByLot.GetValueOrDefault(lotNumber);
                    var bearing = FormatBearing(ReadString(stake, StringTable.IA()), ReadString(stake, StringTable.Bfp()), ReadString(stake, StringTable.BfQ()), ReadString(stake, StringTable.Ib()));
                    // Unlike the first reader, this distance is stored as read, with nothing
                    // removed.
                    var distance = ReadString(stake, StringTable.CdW());
                    lotMatches[index] = new BearingDistance(bearing, distance);
                    matches[lotNumber] = lotMatches;
                    stakeIndexByLot[lotNumber] = index + 1;
                }
            }
        }
        catch (Exception ex)
        {
            warnings.Add(StringTable.CBG() + Path.GetFileName(path) + StringTable.bIz() + ex.Message);
        }
    }

    /// <summary>
    /// All four parts must be non-blank, or a fixed StringTable value is returned. Minutes are
    /// left-padded to two digits, so "5" becomes "05".
    /// </summary>
    private static string FormatBearing(string prefix, string degrees, string minutes, string suffix)
    {
        if (!string.IsNullOrWhiteSpace(prefix)
            && !string.IsNullOrWhiteSpace(degrees)
            && !string.IsNullOrWhiteSpace(minutes)
            && !string.IsNullOrWhiteSpace(suffix))
        {
            return prefix + StringTable.bDQ() + degrees + StringTable.X() + minutes.PadLeft(2, '0') + StringTable.bQu() + suffix;
        }

        return StringTable.bPE();
    }

    /// <summary>
    /// The match is case-insensitive and the first matching property wins; a non-object element
    /// yields false and a default value.
    /// </summary>
    private static bool TryGetProperty(JsonElement element, string name, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// A missing property gives an empty string, and a non-string value gives its raw JSON text;
    /// for example, the number 12 gives "12".
    /// </summary>
    private static string ReadString(JsonElement element, string propertyName)
    {
        if (!TryGetProperty(element, propertyName, out var value))
        {
            return string.Empty;
        }

        return value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : value.ToString();
    }
}
