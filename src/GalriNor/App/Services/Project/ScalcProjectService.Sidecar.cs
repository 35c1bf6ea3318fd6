/*
 * Turns a project's JSON object into the CadNodSidecarData model and supplies the JSON helpers
 * used around it. BuildSidecarData sorts top-level entries into the root data, named dictionaries
 * or plain key values. It then folds imported survey values and the cropping-area dictionary
 * together through MergeMissingValues, which, as called here, only fills keys whose current value
 * is absent or blank. JsonNode and JsonElement trees become case-insensitive dictionaries of plain
 * values, and ToJsonObject/ToJsonNode convert back. The remaining members read and write points,
 * float lists and MText paragraph formats, and translate between short and long key codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Scalc;
using GalriNor.App.Services.Terrain;
using StringTable = global::Localization.StringTable;

namespace GalriNor.App.Services.Project;

public sealed partial class ScalcProjectService
{
    /// <summary>
    /// Builds the sidecar model from a project JSON object. The root entry becomes SeltaNoData,
    /// other object-valued entries become named dictionaries, and everything else goes to
    /// KeyValueData.
    /// </summary>
    private static CadNodSidecarData BuildSidecarData(JsonObject obj, ScalcSeltaNoData? seltaNoData)
    {
        var cadNodData = new CadNodSidecarData
        {
            ApplicationName = ScalcConstants.Root
        };

        foreach (var kvp in obj)
        {
            // A JSON null is kept as an explicit null entry so the key is still present in
            // KeyValueData.
            if (kvp.Value is null)
            {
                cadNodData.KeyValueData[kvp.Key] = null;
                continue;
            }

            // The root key matches case-insensitively, but only when its value is an object; a
            // non-object root value falls through to KeyValueData.
            if (kvp.Key.Equals(ScalcConstants.Root, StringComparison.OrdinalIgnoreCase) &&
                kvp.Value is JsonObject seltaNoObject)
            {
                cadNodData.SeltaNoData = ReadJsonObjectValues(seltaNoObject);
                continue;
            }

            if (kvp.Value is JsonObject objectValue)
            {
                cadNodData.Dictionaries[kvp.Key] = ReadJsonObjectValues(objectValue);
                continue;
            }

            cadNodData.KeyValueData[kvp.Key] = ReadNodeValue(kvp.Value);
        }

        // Imported survey values are read only when the caller passes a non-empty SurveyInfo
        // object.
        var surveyInfo = seltaNoData?.SurveyInfo;
        if (surveyInfo is not null && surveyInfo.Count > 0)
        {
            var importedValues = ReadJsonObjectValues(surveyInfo);
            // ReadNodeDictionary returns a copy, so the merged snapshot has to be written back
            // below.
            var snapshot = ReadNodeDictionary(cadNodData.SeltaNoData, ScalcConstants.SurveyInformation);
            // Values already in the project's survey section win; imported values only fill keys
            // that are missing or blank. Example: project Name="A", imported Name="B" and
            // Location="X" gives Name="A", Location="X".
            MergeMissingValues(snapshot, importedValues, overwriteWhenImportedValueExists: false);
            cadNodData.SeltaNoData[ScalcConstants.SurveyInformation] = snapshot;
        }

        NormalizeSidecarData(cadNodData);
        return cadNodData;
    }

    /// <summary>
    /// Makes the cropping-area dictionary and the root's survey information agree, each filling the
    /// other's missing or blank keys.
    /// </summary>
    private static void NormalizeSidecarData(CadNodSidecarData cadNodData)
    {
        // Called before the early return, so Dictionaries always holds a cropping-area entry
        // afterwards, possibly empty.
        var sidecarValues = GetOrCreateDictionary(cadNodData.Dictionaries, ScalcConstants.CroppingArea);
        var projectValues = ReadNodeDictionary(cadNodData.SeltaNoData, ScalcConstants.SurveyInformation);
        // When both sides are empty, SeltaNoData is left untouched.
        if (sidecarValues.Count == 0 && projectValues.Count == 0)
        {
            return;
        }

        // After both merges every key non-blank on either side is non-blank on both; where both
        // sides already had a value, each keeps its own. Example: project {A="1"}, sidecar {A="2",
        // B="3"} gives project {A="1", B="3"} and sidecar {A="2", B="3"}.
        MergeMissingValues(projectValues, sidecarValues, overwriteWhenImportedValueExists: false);
        MergeMissingValues(sidecarValues, projectValues, overwriteWhenImportedValueExists: false);
        cadNodData.Dictionaries[ScalcConstants.CroppingArea] = sidecarValues;
        cadNodData.SeltaNoData[ScalcConstants.SurveyInformation] = projectValues;
    }

    /// <summary>
    /// Returns the live stored instance, so callers change the stored dictionary in place; only a
    /// newly created one is known to be case-insensitive.
    /// </summary>
    private static Dictionary<string, object?> GetOrCreateDictionary(
        Dictionary<string, Dictionary<string, object?>> dictionaries,
        string name)
    {
        if (dictionaries.TryGetValue(name, out var existing))
        {
            return existing;
        }

        existing = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        dictionaries[name] = existing;
        return existing;
    }

    /// <summary>
    /// Always returns a new case-insensitive dictionary, never the stored instance; a missing name
    /// or an unsupported value type yields an empty one.
    /// </summary>
    private static Dictionary<string, object?> ReadNodeDictionary(
        Dictionary<string, object?> nodes,
        string name)
    {
        if (!nodes.TryGetValue(name, out var value))
        {
            return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        }

        return value switch
        {
            Dictionary<string, object?> dictionary => new Dictionary<string, object?>(dictionary, StringComparer.OrdinalIgnoreCase),
            JsonElement element when element.ValueKind == JsonValueKind.Object => ReadElementObject(element),
            JsonObject jsonObject => ReadJsonObjectValues(jsonObject),
            _ => new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Converts a JSON object element into a case-insensitive dictionary, recursing through
    /// ReadElementValue; a later property whose name differs only by case replaces an earlier one.
    /// </summary>
    private static Dictionary<string, object?> ReadElementObject(JsonElement element)
    {
        var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in element.EnumerateObject())
        {
            values[property.Name] = ReadElementValue(property.Value);
        }

        return values;
    }

    /// <summary>
    /// Copies each source entry into target when target lacks the key or holds a blank value; with
    /// the flag set, a non-blank source value also replaces a non-blank target value.
    /// </summary>
    private static void MergeMissingValues(
        Dictionary<string, object?> target,
        IReadOnlyDictionary<string, object?> source,
        bool overwriteWhenImportedValueExists)
    {
        foreach (var kvp in source)
        {
            // Entries with blank keys are never copied.
            if (string.IsNullOrWhiteSpace(kvp.Key))
            {
                continue;
            }

            // Blankness is judged on the invariant string form: null, "" and whitespace are blank,
            // while 0 or false are not.
            var hasImportedValue = !string.IsNullOrWhiteSpace(ToInvariantString(kvp.Value));
            if (!target.TryGetValue(kvp.Key, out var existingValue) ||
                string.IsNullOrWhiteSpace(ToInvariantString(existingValue)) ||
                (overwriteWhenImportedValueExists && hasImportedValue))
            {
                target[kvp.Key] = kvp.Value;
            }
        }
    }

    /// <summary>
    /// Produces text for blankness checks: JSON strings come back unquoted, other JSON kinds as
    /// their raw text, and numbers in invariant culture, so 1.5 gives "1.5" regardless of the
    /// current culture. A nested dictionary or list counts as non-blank because Convert.ToString
    /// returns its type name.
    /// </summary>
    private static string ToInvariantString(object? value)
    {
        return value switch
        {
            null => string.Empty,
            string text => text,
            JsonElement element when element.ValueKind == JsonValueKind.String => element.GetString() ?? string.Empty,
            JsonElement element => element.ToString() ?? string.Empty,
            IFormattable formattable => formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
            _ => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty
        };
    }

    /// <summary>
    /// Integral numbers become long and other numbers double, unlike ReadNodeValue, which returns
    /// int for small integers. Anything unmatched is kept as a cloned JsonElement so it no longer
    /// depends on its source document.
    /// </summary>
    private static object? ReadElementValue(JsonElement element)
        => element.ValueKind switch
        {
            JsonValueKind.Undefined or JsonValueKind.Null => null,
            JsonValueKind.String => element.GetString() ?? string.Empty,
            JsonValueKind.Number when element.TryGetInt64(out var integer) => integer,
            JsonValueKind.Number when element.TryGetDouble(out var floating) => floating,
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Object => ReadElementObject(element),
            JsonValueKind.Array => element.EnumerateArray().Select(ReadElementValue).ToList(),
            _ => element.Clone()
        };

    /// <summary>
    /// Ensures the root object exists and carries every default named entry without overwriting
    /// existing ones. Returns the root object, which is attached to obj.
    /// </summary>
    private static JsonObject EnsureDefaultNamedObjects(JsonObject obj)
    {
        var existing = GetChildObject(obj, ScalcConstants.Root);
        // GetChildObject also returns null when the root key holds a non-object, in which case
        // that value is replaced by the defaults.
        if (existing is null)
        {
            existing = ScalcNamedObjectDictionary.CreateDefaultNamedObjects();
            obj[ScalcConstants.Root] = existing;
            return existing;
        }

        foreach (var defaultEntry in ScalcNamedObjectDictionary.CreateDefaultNamedObjects())
        {
            if (!existing.ContainsKey(defaultEntry.Key))
            {
                // Deep-cloned because a JsonNode can belong to only one parent, and attaching a
                // node that already has one throws.
                existing[defaultEntry.Key] = defaultEntry.Value?.DeepClone();
            }
        }

        return existing;
    }

    private static JsonObject ToJsonObject(IReadOnlyDictionary<string, object?> values)
    {
        var obj = new JsonObject();
        foreach (var value in values)
        {
            obj[value.Key] = ToJsonNode(value.Value);
        }

        return obj;
    }

    /// <summary>
    /// Existing nodes are deep-cloned for the same single-parent rule; JsonElements are re-parsed
    /// from their raw text; everything else, including nested dictionaries and lists from
    /// ReadJsonObjectValues, goes through JsonSerializer with SerializerOptions.
    /// </summary>
    private static JsonNode? ToJsonNode(object? value)
    {
        if (value is null)
        {
            return null;
        }

        if (value is JsonNode node)
        {
            return node.DeepClone();
        }

        if (value is JsonElement element)
        {
            return JsonNode.Parse(element.GetRawText());
        }

        return JsonSerializer.SerializeToNode(value, SerializerOptions);
    }

    /// <summary>
    /// Keys are case-insensitive, so JSON keys that differ only by case collapse into one entry,
    /// the later one winning.
    /// </summary>
    private static Dictionary<string, object?> ReadJsonObjectValues(JsonObject obj)
    {
        var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var kvp in obj)
        {
            values[kvp.Key] = ReadNodeValue(kvp.Value);
        }

        return values;
    }

    private static object? ReadNodeValue(JsonNode? node)
    {
        if (node is null)
        {
            return null;
        }

        // Numbers try int, then long, then double, so 5 becomes int, 5000000000 becomes long and
        // 2.5 becomes double. Kinds not matched fall back to the node's JSON text.
        return node.GetValueKind() switch
        {
            JsonValueKind.Object when node is JsonObject obj => ReadJsonObjectValues(obj),
            JsonValueKind.Array when node is JsonArray array => array.Select(ReadNodeValue).ToList(),
            JsonValueKind.String => node.GetValue<string>(),
            JsonValueKind.Number when node.AsValue().TryGetValue<int>(out var integer) => integer,
            JsonValueKind.Number when node.AsValue().TryGetValue<long>(out var longValue) => longValue,
            JsonValueKind.Number when node.AsValue().TryGetValue<double>(out var floating) => floating,
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => node.ToJsonString()
        };
    }

    /// <summary>
    /// Accepts a key in either its short or long form and returns the long form. Cases are tried in
    /// order and the first match wins; one case accepts three inputs. Any other key, including
    /// null, yields an empty string.
    /// </summary>
    private static string ExpandKeyCode(string? key)
    {
        return key switch
        {
            _ when key == StringTable.cHR() || key == StringTable.bJa() => StringTable.bJa(),
            _ when key == StringTable.cHs() || key == StringTable.aUy() => StringTable.aUy(),
            _ when key == StringTable.aKa() || key == StringTable.cHt() => StringTable.aKa(),
            _ when key == StringTable.cHr() || key == StringTable.Vx() => StringTable.Vx(),
            _ when key == StringTable.cHU() || key == StringTable.ni() => StringTable.ni(),
            _ when key == StringTable.VW() || key == StringTable.cHu() => StringTable.VW(),
            _ when key == StringTable.auf() || key == StringTable.cHv() => StringTable.auf(),
            _ when key == StringTable.cfH() || key == StringTable.cHx() => StringTable.cfH(),
            _ when key == StringTable.cHS() || key == StringTable.FF() => StringTable.FF(),
            _ when key == StringTable.auL() || key == StringTable.cHY() => StringTable.auL(),
            _ when key == StringTable.cgG() || key == StringTable.auM() => StringTable.auM(),
            _ when key == StringTable.auN() => StringTable.auN(),
            _ when key == StringTable.auO() || key == StringTable.cHW() => StringTable.auO(),
            _ when key == StringTable.cHT() || key == StringTable.Ky() || key == StringTable.cHw() => StringTable.Ky(),
            _ when key == StringTable.Kz() || key == StringTable.cHX() => StringTable.Kz(),
            _ when key == StringTable.cHy() || key == StringTable.bPv() => StringTable.bPv(),
            _ when key == StringTable.cHZ() || key == StringTable.cgg() => StringTable.cgg(),
            _ when key == StringTable.ahw() || key == StringTable.cHV() => StringTable.ahw(),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Reverse of ExpandKeyCode: long names map to short codes and unknown names, including null,
    /// are returned unchanged. auM and auN both compact to cgG, and ExpandKeyCode turns cgG back
    /// into auM.
    /// </summary>
    private static string? CompactKeyCode(string? name)
    {
        return name switch
        {
            _ when name == StringTable.bJa() => StringTable.cHR(),
            _ when name == StringTable.aUy() => StringTable.cHs(),
            _ when name == StringTable.aKa() => StringTable.cHt(),
            _ when name == StringTable.Vx() => StringTable.cHr(),
            _ when name == StringTable.ni() => StringTable.cHU(),
            _ when name == StringTable.VW() => StringTable.cHu(),
            _ when name == StringTable.auf() => StringTable.cHv(),
            _ when name == StringTable.cfH() => StringTable.cHx(),
            _ when name == StringTable.FF() => StringTable.cHS(),
            _ when name == StringTable.auL() => StringTable.cHY(),
            _ when name == StringTable.auM() => StringTable.cgG(),
            _ when name == StringTable.auN() => StringTable.cgG(),
            _ when name == StringTable.auO() => StringTable.cHW(),
            _ when name == StringTable.Ky() => StringTable.cHw(),
            _ when name == StringTable.Kz() => StringTable.cHX(),
            _ when name == StringTable.bPv() => StringTable.cHy(),
            _ when name == StringTable.cgg() => StringTable.cHZ(),
            _ when name == StringTable.ahw() => StringTable.cHV(),
            _ => name
        };
    }

    /// <summary>
    /// Returns null when there is no terrain object; otherwise deserializes it with the shared
    /// SerializerOptions.
    /// </summary>
    private static TinSurface? ReadTinSurface(JsonObject obj)
    {
        var dto = GetChildObject(obj, ScalcConstants.Terrain);
        if (dto is null)
        {
            return null;
        }

        return JsonSerializer.Deserialize<TinSurface>(dto, SerializerOptions);
    }

    /// <summary>
    /// A supplied z replaces the point's own Z in the output; X and Y always come from the point.
    /// </summary>
    private static JsonObject ToJsonPoint(ScPoint point, double? z = null) => new()
    {
        [ScalcConstants.X] = point.PreciseX,
        [ScalcConstants.Y] = point.PreciseY,
        [ScalcConstants.Z] = z ?? point.PreciseZ
    };

    /// <summary>
    /// X and Y are required and a missing one yields null; a missing Z defaults to 0.
    /// </summary>
    private static ScPoint? ReadPoint(JsonObject? obj)
    {
        if (obj is null)
        {
            return null;
        }

        var x = ReadDoubleProperty(obj, ScalcConstants.X);
        var y = ReadDoubleProperty(obj, ScalcConstants.Y);
        var z = ReadDoubleProperty(obj, ScalcConstants.Z) ?? 0;
        return x is null || y is null ? null : new ScPoint(x.Value, y.Value, z);
    }

    private static List<ScPoint> ReadPoints(JsonArray? nodes)
    {
        if (nodes is null)
        {
            return [];
        }

        // Non-object entries and entries without X or Y are dropped, so the result can be shorter
        // than the array.
        return nodes.Select(node => ReadPoint(node as JsonObject)).OfType<ScPoint>().ToList();
    }

    private static List<float> ReadFloats(JsonArray? nodes)
    {
        if (nodes is null)
        {
            return [];
        }

        var values = new List<float>();
        foreach (var node in nodes)
        {
            // Entries for which ConvertNodeToFloat yields no value are skipped rather than stored
            // as zero.
            if (ConvertNodeToFloat(node) is { } val)
            {
                values.Add(val);
            }
        }

        return values;
    }

    private static List<CadMTextParagraphFormat> ReadParagraphFormats(JsonArray? nodes)
    {
        if (nodes is null)
        {
            return [];
        }

        var paragraphs = new List<CadMTextParagraphFormat>();
        // Non-object array entries are ignored.
        foreach (var obj in nodes.OfType<JsonObject>())
        {
            var alignmentStr = GetChildString(obj, ScalcConstants.AlignmentKey);
            // Parsing ignores case; a missing or unknown alignment falls back to Left.
            // Enum.TryParse also accepts numeric strings, and GetChildString turns a JSON number
            // like 2 into "2".
            var alignment = Enum.TryParse<TextHorizontalJustification>(alignmentStr, true, out var parsedAlignment)
                ? parsedAlignment
                : TextHorizontalJustification.Left;

            // Index is truncated and floored at 0 (2.7 to 2, -3 to 0); indents are floored at 0
            // except the first-line indent, which may be negative; spacing defaults to 1.5 and is
            // floored at 0.1, so 0.05 becomes 0.1.
            paragraphs.Add(
                new CadMTextParagraphFormat
                {
                    ParagraphIndex = Math.Max(0, (int)(GetChildFloat(obj, ScalcConstants.ParagraphIndexKey) ?? 0f)),
                    Alignment = alignment,
                    LeftIndent = MathF.Max(0f, GetChildFloat(obj, ScalcConstants.LeftIndentKey) ?? 0f),
                    RightIndent = MathF.Max(0f, GetChildFloat(obj, ScalcConstants.RightIndentKey) ?? 0f),
                    FirstLineIndent = GetChildFloat(obj, ScalcConstants.FirstLineIndentKey) ?? 0f,
                    LineSpacingFactor = MathF.Max(0.1f, GetChildFloat(obj, ScalcConstants.LineSpacingFactorKey) ?? 1.5f)
                });
        }

        return paragraphs;
    }

    /// <summary>
    /// Alignment is written by name so ReadParagraphFormats can parse it back; a spacing factor of
    /// zero or less is written as 1.5, and other values are written unclamped.
    /// </summary>
    private static JsonObject ToJsonParagraphFormat(CadMTextParagraphFormat paragraph) => new()
    {
        [ScalcConstants.ParagraphIndexKey] = paragraph.ParagraphIndex,
        [ScalcConstants.AlignmentKey] = paragraph.Alignment.ToString(),
        [ScalcConstants.LeftIndentKey] = paragraph.LeftIndent,
        [ScalcConstants.RightIndentKey] = paragraph.RightIndent,
        [ScalcConstants.FirstLineIndentKey] = paragraph.FirstLineIndent,
        [ScalcConstants.LineSpacingFactorKey] = paragraph.LineSpacingFactor <= 0 ? 1.5f : paragraph.LineSpacingFactor
    };

    /// <summary>
    /// Null when obj is null, the property is missing, or its value is not of the requested JSON
    /// type.
    /// </summary>
    private static JsonObject? GetChildObject(JsonObject? obj, string propertyName) =>
        obj?.TryGetPropertyValue(propertyName, out var node) == true ? node as JsonObject : null;

    private static JsonArray? GetChildArray(JsonObject? obj, string propertyName) =>
        obj?.TryGetPropertyValue(propertyName, out var node) == true ? node as JsonArray : null;

    /// <summary>
    /// String values come back unquoted; other kinds as raw JSON text, such as 12 as "12" or true
    /// as "true". A missing property or JSON null gives null.
    /// </summary>
    private static string? GetChildString(JsonObject? obj, string propertyName)
    {
        if (obj?.TryGetPropertyValue(propertyName, out var node) != true || node is null)
        {
            return null;
        }

        return node.GetValueKind() == JsonValueKind.String ? node.GetValue<string>() : node.ToJsonString();
    }

    /// <summary>
    /// Null when the node or key is missing or the value is JSON null; otherwise ConvertNodeToFloat
    /// decides the result.
    /// </summary>
    private static float? GetChildFloat(JsonObject? node, string key)
        => node?.TryGetPropertyValue(key, out var valueNode) == true && valueNode is not null ? ConvertNodeToFloat(valueNode) : null;
}
