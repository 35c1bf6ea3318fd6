/*
 * Turns loosely typed values from project JSON and setting dictionaries into doubles, floats,
 * ints, bools, points, color names and handles. Missing properties, explicit nulls and numbers
 * stored as strings are all tolerated. The JsonNode readers return null when a value can't be
 * read, while the object-based converters use the Try pattern and report failure through their
 * bool result. Text is always parsed with the invariant culture, so "1.5" reads the same on every
 * machine. Drawing units are taken from the project itself, or from AppSettings when the project's
 * copy is absent or still at its defaults, and are then clamped.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using CadImport;
using Localization;
using Platform;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Scalc;

namespace GalriNor.App.Services.Project;

public sealed partial class ScalcProjectService
{
    /// <summary>
    /// Used by DeserializeProperty. The camelCase policy lets stored names such as "lengthType"
    /// bind to PascalCase members.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    private readonly CadDrawingFileService documentWriter = new();

    /// <summary>
    /// Returns null when the object is null, the property is absent, it holds JSON null, or
    /// ConvertNodeToDouble can't read it.
    /// </summary>
    private static double? ReadDoubleProperty(JsonObject? node, string propertyName)
    {
        if (node is null || !node.TryGetPropertyValue(propertyName, out var value) || value is null)
        {
            return null;
        }

        return ConvertNodeToDouble(value);
    }

    /// <summary>
    /// Tries a double, then a float, then a numeric string. For example, 2.5 and "2.5" both give
    /// 2.5, while "abc", true and any object or array give null.
    /// </summary>
    private static double? ConvertNodeToDouble(JsonNode? node)
    {
        if (node is null)
        {
            return null;
        }

        if (node is JsonValue value)
        {
            if (value.TryGetValue<double>(out var doubleValue))
            {
                return doubleValue;
            }

            if (value.TryGetValue<float>(out var floatValue))
            {
                return floatValue;
            }

            if (value.TryGetValue<string>(out var text)
                && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            {
                return parsed;
            }
        }

        return null;
    }

    /// <summary>
    /// Tries a float first so float-sized values are not rounded through a double. A double beyond
    /// float range becomes infinity under the cast.
    /// </summary>
    private static float? ConvertNodeToFloat(JsonNode? node)
    {
        if (node is null)
        {
            return null;
        }

        if (node is JsonValue value)
        {
            if (value.TryGetValue<float>(out var floatValue))
            {
                return floatValue;
            }

            if (value.TryGetValue<double>(out var doubleValue))
            {
                return (float)doubleValue;
            }

            if (value.TryGetValue<string>(out var text)
                && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            {
                return parsed;
            }
        }

        return null;
    }

    /// <summary>
    /// Only a real JSON boolean counts. The string "true" or the number 1 gives null, not a flag.
    /// </summary>
    private static bool? ReadBoolProperty(JsonObject? node, string propertyName)
    {
        if (node is null || !node.TryGetPropertyValue(propertyName, out var value) || value is null)
        {
            return null;
        }

        if (value is not JsonValue jsonValue || !jsonValue.TryGetValue<bool>(out var flag))
        {
            return null;
        }

        return flag;
    }

    /// <summary>
    /// Returns default(T) for an absent or null property. JsonException from a value of the wrong
    /// shape is not caught here.
    /// </summary>
    private static T? DeserializeProperty<T>(JsonObject source, string propertyName)
    {
        if (!source.TryGetPropertyValue(propertyName, out var value) || value is null)
        {
            return default;
        }

        return JsonSerializer.Deserialize<T>(value, SerializerOptions);
    }

    /// <summary>
    /// When the project's units are kept, that same instance is clamped in place and returned.
    /// Clamping also runs on the AppSettings copy and on the fresh fallback, so callers always get
    /// clamped precisions.
    /// </summary>
    private static CadDrawingUnitsSettings LoadDrawingUnits(ScalcProject project)
    {
        var units = project.CadDrawingUnits;
        if (units is null || IsDefaultDrawingUnits(units))
        {
            units = DeserializeProperty<CadDrawingUnitsSettings>(project.AppSettings, StringTable.cgC())
                ?? new CadDrawingUnitsSettings();
        }

        units.ClampPrecisions();
        return units;
    }

    /// <summary>
    /// A project whose user picked exactly these values is also treated as unset, and the
    /// AppSettings copy replaces it if one exists.
    /// </summary>
    private static bool IsDefaultDrawingUnits(CadDrawingUnitsSettings units)
    {
        return units.LengthType == default
            && units.LengthPrecision == 4
            && units.AngleType == default
            && units.AnglePrecision == 4
            && !units.ClockwiseAngles
            && units.InsertionScale == CadInsertionScale.Meters
            && units.LightingUnits == CadLightingUnits.International;
    }

    /// <summary>
    /// A deep copy means later edits to the result leave the source tree untouched. Null stays
    /// null, and so do both clone helpers.
    /// </summary>
    private static JsonObject? CloneObject(JsonObject? source)
    {
        return source?.DeepClone() as JsonObject;
    }

    private static JsonArray? CloneArray(JsonArray? source)
    {
        return source?.DeepClone() as JsonArray;
    }

    /// <summary>
    /// Any text CadLineWeight.TryParse rejects yields the caller's fallback rather than an error.
    /// </summary>
    private static int ParseLineWeight(string text, int fallback)
    {
        if (!CadLineWeight.TryParse(text, out var lineWeight))
        {
            return fallback;
        }

        return lineWeight;
    }

    private static int ParseColorIndex(string text)
    {
        return LayerStandards.ColorNameToAci(text);
    }

    /// <summary>
    /// Ints, longs, JSON numbers, JSON strings and plain strings are all reduced to an index before
    /// being turned back into a name. Anything else, null included, uses index 7, and so does a
    /// JSON number that doesn't fit in an int.
    /// </summary>
    private static string FormatColorValue(object? value)
    {
        var colorIndex = value switch
        {
            int intValue => intValue,
            long longValue => (int)longValue,
            JsonElement element when element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var number) => number,
            JsonElement element when element.ValueKind == JsonValueKind.String => LayerStandards.ColorNameToAci(element.GetString()),
            string text => LayerStandards.ColorNameToAci(text),
            _ => 7
        };

        return LayerStandards.ColorAciToName(colorIndex);
    }

    /// <summary>
    /// Uses the first eight lowercase hex digits of the Guid, strips leading zeros and uppercases
    /// them. For example, "00a3f1c2-…" gives "A3F1C2". If those eight digits are all zero, the
    /// trimmed text is empty and the index is used, as it is for Guid.Empty. The prefix is added in
    /// both cases.
    /// </summary>
    private static string FormatHandle(Guid id, int index, string prefix = "")
    {
        var handle = id == Guid.Empty
            ? index.ToString(CultureInfo.InvariantCulture)
            : id.ToString().Substring(0, 8).TrimStart('0').ToUpperInvariant();

        return prefix + (string.IsNullOrWhiteSpace(handle)
            ? index.ToString(CultureInfo.InvariantCulture)
            : handle);
    }

    /// <summary>
    /// A JSON string yields its unquoted text, while other JSON elements yield their ToString text.
    /// </summary>
    private static string? ToStringValue(object? value)
    {
        return value switch
        {
            null => null,
            JsonElement { ValueKind: JsonValueKind.String } element => element.GetString(),
            JsonElement element => element.ToString(),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// result starts at 0 so it is defined on every path, and a failed TryParse also leaves it 0.
    /// Booleans, objects and null return false.
    /// </summary>
    private static bool TryConvertToDouble(object? value, out double result)
    {
        result = 0d;
        return value switch
        {
            double doubleValue => SetOutValue(out result, doubleValue),
            float floatValue => SetOutValue(out result, (double)floatValue),
            int intValue => SetOutValue(out result, (double)intValue),
            long longValue => SetOutValue(out result, (double)longValue),
            JsonElement element when element.ValueKind == JsonValueKind.Number && element.TryGetDouble(out var number) => SetOutValue(out result, number),
            JsonElement element when element.ValueKind == JsonValueKind.String => double.TryParse(element.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out result),
            string text => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out result),
            _ => false
        };
    }

    /// <summary>
    /// Longs outside the int range are rejected rather than wrapped. Doubles are not accepted, and
    /// a JSON 3.5 fails TryGetInt32 and returns false.
    /// </summary>
    private static bool TryConvertToInt(object? value, out int result)
    {
        result = 0;
        return value switch
        {
            int intValue => SetOutValue(out result, intValue),
            long longValue when longValue >= int.MinValue && longValue <= int.MaxValue => SetOutValue(out result, (int)longValue),
            JsonElement element when element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var number) => SetOutValue(out result, number),
            JsonElement element when element.ValueKind == JsonValueKind.String => int.TryParse(element.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result),
            string text => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out result),
            _ => false
        };
    }

    /// <summary>
    /// Accepts an ScPoint as is, or a JSON object whose first two coordinates are required. The
    /// third coordinate defaults to 0 when it is missing or unreadable.
    /// </summary>
    private static bool TryConvertToPoint(object? value, out ScPoint point)
    {
        point = default;
        if (value is ScPoint scPoint)
        {
            point = scPoint;
            return true;
        }

        if (value is not JsonElement { ValueKind: JsonValueKind.Object } element)
        {
            return false;
        }

        var x = ReadJsonDouble(element, StringTable.brr());
        var y = ReadJsonDouble(element, StringTable.bhY());
        var z = ReadJsonDouble(element, StringTable.CYI()).GetValueOrDefault();
        if (x.HasValue && y.HasValue)
        {
            point = new ScPoint(x.Value, y.Value, z);
            return true;
        }

        return false;
    }

    /// <summary>
    /// A missing property, an unparsable string, or a boolean, null or object value gives null.
    /// </summary>
    private static double? ReadJsonDouble(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var property))
        {
            return null;
        }

        if (property.ValueKind == JsonValueKind.String)
        {
            if (double.TryParse(property.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            {
                return parsed;
            }

            return null;
        }

        if (property.ValueKind == JsonValueKind.Number && property.TryGetDouble(out var number))
        {
            return number;
        }

        return null;
    }

    /// <summary>
    /// Lets a switch arm assign the out parameter and yield true in one expression.
    /// </summary>
    private static bool SetOutValue<T>(out T target, T value)
    {
        target = value;
        return true;
    }
}
