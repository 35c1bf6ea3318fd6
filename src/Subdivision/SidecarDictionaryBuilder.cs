/*
 * Flattens a document's sidecar data into one string dictionary whose keys ignore case. Values are
 * layered in a fixed order: prefixed store values, then general key-value data, then the survey
 * section table, then the two store calls at the end, so a step that assigns by key replaces what
 * earlier steps wrote.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Alignment;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace Subdivision;

public sealed class SidecarDictionaryBuilder
{
    private static readonly string[] SidecarPrefixes = new string[7] { "EXT_", "SURVEY_", "GIS_", "DICTIONARY_", "DC_", "NATIONALGRID_", "SCC_" };

    public Dictionary<string, string> Build(CadNodSidecarData data)
    {
        ArgumentNullException.ThrowIfNull(data, "data");
        Dictionary<string, string> dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, object> value;
        // Prefixes are read in array order, so a later prefix overwrites a key already taken under
        // an earlier one.
        foreach (string prefix in SidecarPrefixes)
        {
            foreach (KeyValuePair<string, string> item in SidecarStore.CollectStringValues(data, prefix))
            {
                dictionary[item.Key] = item.Value;
            }
        }
        foreach (KeyValuePair<string, object> keyValueDatum in data.KeyValueData)
        {
            // TryAdd keeps any prefixed value already present, so this data only fills gaps.
            dictionary.TryAdd(keyValueDatum.Key, ToText(keyValueDatum.Value));
        }
        if (data.Dictionaries.TryGetValue("SURVEYSECTIONDATA", out value))
        {
            foreach (KeyValuePair<string, object> item2 in value)
            {
                // Section values assign by key and so replace values from both earlier steps.
                dictionary[item2.Key] = ToText(item2.Value);
            }
        }
        SignatoryStore.WriteSidecarValues(data, dictionary, true, null);
        SidecarStore.CopyAllValuesInto(data, dictionary);
        return dictionary;
    }

    private static string ToText(object value)
    {
        // JSON strings are unwrapped without quotes, other JSON kinds keep their raw JSON text,
        // and anything else is converted with the invariant culture; null becomes an empty string.
        switch (value)
        {
        case string result:
            return result;
        case JsonElement { ValueKind: JsonValueKind.String } jsonElement:
            return jsonElement.GetString() ?? string.Empty;
        case JsonElement jsonElement:
            return jsonElement.ToString();
        default:
            return Convert.ToString(value, (System.IFormatProvider?)System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        }
    }
}
