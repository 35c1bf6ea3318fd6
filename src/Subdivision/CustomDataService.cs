/*
 * Reads values out of a CAD sidecar: it lists stored entries in case-insensitive key order, finds
 * one value by a loosely matched key name, and matches an entity to a row of survey data. Key
 * search tolerates surrounding spaces and letter case, and walks nested dictionaries, sequences,
 * JSON objects and JSON arrays depth-first. Row matching first flattens each candidate into a
 * case-insensitive dictionary, then compares the entity's id, handle or lot number against fixed
 * columns. Each value returned or compared goes through ToInvariantString, so results do not
 * depend on the current culture.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Collections;
using ParcelImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;

namespace Subdivision;

public sealed class CustomDataService
{
    public const string CustomDataDictionaryName = "MyCustomData";

    public const string SeltaNoDictionaryName = "SeltaNo";

    /// <summary>
    /// Keys of the drawing scale values kept in the custom data: the survey scale denominator and
    /// the text height factor applied to it.
    /// </summary>
    public static class Keys
    {
        public static string Denominator => Localization.StringTable.SurveyScaleDenominatorKey();

        public static string Scale => Localization.StringTable.TextHeightFactorKey();
    }

    public IReadOnlyList<KeyValueEntry> GetCustomDataEntries(CadNodSidecarData XDataSidecar)
    {
        // A sidecar without the AisNod dictionary yields an empty list, not null.
        if (!XDataSidecar.Dictionaries.TryGetValue(SeltaNoSidecarDictionaryNames.AisNod, out var seltaNoDataRow))
        {
            return Array.Empty<KeyValueEntry>();
        }

        return GetSeltaNoRows(seltaNoDataRow);
    }

    public IReadOnlyList<KeyValueEntry> GetAllEntries(CadNodSidecarData XDataSidecar)
    {
        var result = new List<KeyValueEntry>();
        // Each group is sorted on its own, so every plain key-value entry comes before the
        // prefixed SeltaNo entries; for example, keys "b" and "A" come out as "A", "b".
        foreach (var item in XDataSidecar.KeyValueData.OrderBy(static item => item.Key, StringComparer.OrdinalIgnoreCase))
        {
            result.Add(new KeyValueEntry(item.Key, item.Value));
        }

        foreach (var item in XDataSidecar.SeltaNoData.OrderBy(static item => item.Key, StringComparer.OrdinalIgnoreCase))
        {
            result.Add(new KeyValueEntry("seltano." + item.Key, item.Value));
        }

        return result;
    }

    public bool TryFindValue(CadNodSidecarData XDataSidecar, string AxeName, out string Value)
    {
        Value = string.Empty;
        // A blank name returns false with Value left as an empty string.
        if (string.IsNullOrWhiteSpace(AxeName))
        {
            return false;
        }

        // Search order is the top-level AisNod keys, then the top-level SeltaNo keys, then a deep
        // search through each SeltaNo value. The first hit wins, so a name found in AisNod shadows
        // the same name elsewhere.
        if (XDataSidecar.Dictionaries.TryGetValue(SeltaNoSidecarDictionaryNames.AisNod, out var seltaNoDataRow)
            && TryGetValue(seltaNoDataRow, AxeName, out Value))
        {
            return true;
        }

        if (TryGetValue(XDataSidecar.SeltaNoData, AxeName, out Value))
        {
            return true;
        }

        foreach (var row in XDataSidecar.SeltaNoData.Values)
        {
            if (TryGetValue(row, AxeName, out Value))
            {
                return true;
            }
        }

        return false;
    }

    public SeltaNoLotInfoLookupResult LookupLotInfo(CadNodSidecarData XDataSidecar, ScEntity ScEntity)
    {
        // lotInfo is used as TryReadLotInfo left it, and its LotNumber becomes the fallback key
        // for the row match.
        LotInfoBuilder.TryReadLotInfo(ScEntity, out var lotInfo);
        var seltaNoDataRow = FindLotInfo(XDataSidecar, ScEntity, lotInfo.LotNumber);
        return new SeltaNoLotInfoLookupResult(lotInfo, seltaNoDataRow);
    }

    private static IReadOnlyList<KeyValueEntry> GetSeltaNoRows(Dictionary<string, object> dictionary)
    {
        var result = new List<KeyValueEntry>();
        result.AddRange(dictionary.OrderBy(static item => item.Key, StringComparer.OrdinalIgnoreCase)
            .Select(static item => new KeyValueEntry(item.Key, item.Value)));
        return new ListReadOnlyWrapper<KeyValueEntry>(result);
    }

    private static string FindKey(Dictionary<string, object> dictionary, string AxeName)
    {
        if (dictionary.ContainsKey(AxeName))
        {
            return AxeName;
        }

        // The fallback compares trimmed keys while ignoring case. For example, the name " lot "
        // finds the key "LOT" and returns the stored spelling "LOT". The first such key in
        // enumeration order wins, and null means no key matched.
        var axeName = AxeName.Trim();
        foreach (var item in dictionary.Keys)
        {
            if (string.Equals(item?.Trim(), axeName, StringComparison.OrdinalIgnoreCase))
            {
                return item;
            }
        }

        return null;
    }

    private static bool TryGetValue(Dictionary<string, object> dictionary, string AxeName, out string AxeValue)
    {
        var axeName = FindKey(dictionary, AxeName);
        if (axeName is null)
        {
            AxeValue = string.Empty;
            return false;
        }

        // The stored key spelling from FindKey is needed for the indexer, since the trimmed or
        // differently cased name may not be found by the dictionary's comparer.
        AxeValue = ToInvariantString(dictionary[axeName]);
        return true;
    }

    private static bool TryGetValue(object source, string AxeName, out string AxeValue)
    {
        // The search is depth-first. Within a JSON object, each property's subtree is searched
        // before the next property is tried, so in {"a":{"Lot":"1"},"Lot":"2"} a search for "Lot"
        // returns "1". For dictionaries, every top-level key is checked before any nested value.
        switch (source)
        {
            case Dictionary<string, object> dictionary:
                if (TryGetValue(dictionary, AxeName, out AxeValue))
                {
                    return true;
                }
                foreach (var value in dictionary.Values)
                {
                    if (TryGetValue(value, AxeName, out AxeValue))
                    {
                        return true;
                    }
                }
                break;

            case JsonElement { ValueKind: JsonValueKind.Object } element:
                foreach (var property in element.EnumerateObject())
                {
                    if (string.Equals(property.Name.Trim(), AxeName.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        AxeValue = ToInvariantString(property.Value);
                        return true;
                    }

                    if (TryGetValue(property.Value, AxeName, out AxeValue))
                    {
                        return true;
                    }
                }
                break;

            case JsonElement { ValueKind: JsonValueKind.Array } element:
                foreach (var item in element.EnumerateArray())
                {
                    if (TryGetValue(item, AxeName, out AxeValue))
                    {
                        return true;
                    }
                }
                break;
            
            // Covers lists of rows or of mixed objects; scalar values and JSON strings or numbers
            // fall through to false.
            case IEnumerable<object> values when source is not string:
                foreach (var item in values)
                {
                    if (TryGetValue(item, AxeName, out AxeValue))
                    {
                        return true;
                    }
                }
                break;
        }

        AxeValue = string.Empty;
        return false;
    }

    private static Dictionary<string, object> FindLotInfo(CadNodSidecarData XDataSidecar, ScEntity ScEntity, string LotNumber)
    {
        // Row sources are tried in this fixed order, and the first matching row across them is
        // returned, so a match in AxeLotWS hides any in WidProp or AisNd. Null means no source
        // held a matching row.
        foreach (var key in new[] { SeltaNoSidecarDictionaryNames.AxeLotWS, SeltaNoSidecarDictionaryNames.WidProp, SeltaNoSidecarDictionaryNames.AisNd })
        {
            if (XDataSidecar.SeltaNoData.TryGetValue(key, out var value))
            {
                foreach (var row in XDataRows(value))
                {
                    if (RowMatches(row, ScEntity, LotNumber))
                    {
                        return row;
                    }
                }
            }
        }

        return null;
    }

    private static bool RowMatches(Dictionary<string, object> row, ScEntity ScEntity, string LotNumber)
    {
        // The id is written with IdFormat so it compares as text against stored id values.
        var id = ScEntity.Id.ToString(SeltaNoSidecarDictionaryNames.IdFormat);
        var handle = ScEntity.EnsureHandle();
        // A row matches on id, or on the handle in either the Handle or Feature column. Only when
        // the lot number is non-blank can it also match on the LN or Claimant column, so a blank
        // lot number never matches an empty column.
        return ValueMatches(row, SeltaNoSidecarDictionaryNames.Id, id)
            || ValueMatches(row, SeltaNoSidecarDictionaryNames.Handle, handle)
            || ValueMatches(row, SeltaNoSidecarDictionaryNames.Feature, handle)
            || !string.IsNullOrWhiteSpace(LotNumber)
                && (ValueMatches(row, SeltaNoSidecarDictionaryNames.LN, LotNumber)
                || ValueMatches(row, SeltaNoSidecarDictionaryNames.Claimant, LotNumber));
    }

    private static bool ValueMatches(Dictionary<string, object> row, string AxeName, string ExpectedValue)
    {
        return row.TryGetValue(AxeName, out var value)
            && string.Equals(ToInvariantString(value), ExpectedValue, StringComparison.OrdinalIgnoreCase);
    }

    private static IEnumerable<Dictionary<string, object>> XDataRows(object source)
    {
        if (source is IEnumerable<Dictionary<string, object>> rows)
        {
            foreach (var row in rows)
            {
                // Each row is copied with a case-insensitive comparer so ValueMatches finds
                // columns whatever their case. A source row with keys that differ only in case,
                // such as "Id" and "ID", makes this copy throw ArgumentException.
                yield return new Dictionary<string, object>(row, StringComparer.OrdinalIgnoreCase);
            }

            yield break;
        }

        // Items that are neither dictionaries nor JSON objects are skipped, and a source of any
        // other shape yields no rows.
        if (source is System.Collections.Generic.IEnumerable<object> values && source is not string)
        {
            foreach (var value in values)
            {
                if (ScRow(value) is { } sourceRow)
                {
                    yield return sourceRow;
                }
            }

            yield break;
        }

        if (source is JsonElement { ValueKind: JsonValueKind.Array } element)
        {
            foreach (var item in element.EnumerateArray())
            {
                if (ScRow(item) is { } sourceRow)
                {
                    yield return sourceRow;
                }
            }
        }
    }

    private static Dictionary<string, object> ScRow(object source)
    {
        // A JSON object element goes to the JsonElement overload, which flattens it; other values
        // give null so callers skip them.
        return source switch
        {
            Dictionary<string, object> dictionary => new Dictionary<string, object>(dictionary, StringComparer.OrdinalIgnoreCase),
            JsonElement { ValueKind: JsonValueKind.Object } element => ScRow(element),
            _ => null
        };
    }

    private static Dictionary<string, object> ScRow(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in element.EnumerateObject())
        {
            // String values keep their text and others keep their JSON text, so 12.50 stays
            // "12.50" and a nested object becomes its JSON. Properties that differ only in case
            // collapse to the last one.
            row[property.Name] = property.Value.ValueKind == JsonValueKind.String
                ? property.Value.GetString()
                : property.Value.ToString();
        }

        return row;
    }

    public static string ToInvariantString(object value)
    {
        // double and float are matched before the general IFormattable case so they use round-trip
        // "R": 1234.5 becomes "1234.5" in any culture, with no digits lost. Other formattable
        // values, such as int or decimal, also use the invariant culture.
        return value switch
        {
            null => string.Empty,
            string text => text,
            double number => number.ToString("R", CultureInfo.InvariantCulture),
            float number => number.ToString("R", CultureInfo.InvariantCulture),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            JsonElement element when element.ValueKind == JsonValueKind.String => element.GetString() ?? string.Empty,
            JsonElement element => element.ToString(),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty
        };
    }
}
