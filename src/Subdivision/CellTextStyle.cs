/*
 * Reads and writes survey metadata and preference values kept in a CAD drawing's sidecar data and
 * in a preferences JSON file. SurveyInfoSidecar merges survey values from two sidecar stores, a
 * named custom-data dictionary and the SeltaNo data entry, into one string map; either store may
 * hold a plain dictionary or a JsonElement. It writes records back to both stores.
 * PreferencesSidecar lays drawing-stored preferences over the file's values, copies chosen file
 * values into drawings that lack them, saves values to the file, and derives scale factors as
 * drawing scale × factor / 1000.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Alignment;
using Localization;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Survey;

namespace Subdivision;

public static class SurveyInfoSidecar
{
    public const string ApplicationKey = "SeltaNo";
    public const string CustomDataKey = "MyCustomData";
    public const string SurveyInfoKey = "SurveyInfo";

    public static SurveyInfoRecord FromSidecar(CadNodSidecarData sidecar)
    {
        // Custom data is read first and the SeltaNo entry second, so a non-blank SeltaNo
        // value wins for any key found in both stores.
        return SurveyInfoRecord.FromDictionary(ReadSurveyDictionary(sidecar));
    }

    public static void WriteToSidecar(CadNodSidecarData sidecar, SurveyInfoRecord record)
    {
        // Creates and registers an empty custom-data dictionary when none exists, so the values
        // written below reach the sidecar.
        Dictionary<string, object> customData = GetOrCreateDictionary(sidecar, StringTable.CustomDataDictionaryKey());
        // Each record value goes into both stores, so a later ReadSurveyDictionary gets the same
        // value from either one.
        Dictionary<string, string> values = record.ToDictionary(true);
        // Existing SeltaNo entries are copied first so keys that this record does not write are
        // kept. The entry is always stored back as a plain dictionary, even if it was read as a
        // JsonElement.
        Dictionary<string, object> surveyData = ReadSeltaNoEntries(sidecar);
        foreach (KeyValuePair<string, string> pair in values)
        {
            customData[pair.Key] = pair.Value;
            surveyData[pair.Key] = pair.Value;
        }
        sidecar.ApplicationName = StringTable.ApplicationNameValue();
        sidecar.SeltaNoData[StringTable.SurveyInfoDataKey()] = surveyData;
    }

    public static Dictionary<string, string> ReadSurveyDictionary(CadNodSidecarData sidecar)
    {
        // The merged map ignores key case, so "Name" from one store and "NAME" from the other
        // count as one key.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (sidecar.Dictionaries.TryGetValue(StringTable.CustomDataDictionaryKey(), out Dictionary<string, object> customData))
        {
            MergeSource(customData, result);
        }
        if (sidecar.SeltaNoData.TryGetValue(StringTable.SurveyInfoDataKey(), out object surveyData))
        {
            MergeSource(surveyData, result);
        }
        return result;
    }

    private static Dictionary<string, object> GetOrCreateDictionary(CadNodSidecarData sidecar, string name)
    {
        // An existing dictionary is returned as it is, with its own key comparer, and is not
        // replaced.
        if (!sidecar.Dictionaries.TryGetValue(name, out Dictionary<string, object> dictionary))
        {
            dictionary = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            sidecar.Dictionaries[name] = dictionary;
        }
        return dictionary;
    }

    private static Dictionary<string, object> ReadSeltaNoEntries(CadNodSidecarData sidecar)
    {
        var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        if (!sidecar.SeltaNoData.TryGetValue(StringTable.SurveyInfoDataKey(), out object existing))
        {
            return result;
        }
        // Copies into a new map, so the stored entry is changed only when WriteToSidecar assigns
        // the result back.
        if (existing is Dictionary<string, object> dictionary)
        {
            foreach (KeyValuePair<string, object> pair in dictionary)
            {
                result[pair.Key] = pair.Value;
            }
        }
        else if (existing is JsonElement element && element.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty property in element.EnumerateObject())
            {
                result[property.Name] = ToPlainValue(property.Value);
            }
        }
        // An entry of any other shape, or a non-object JsonElement, gives an empty copy, so
        // WriteToSidecar then stores only this record's values.
        return result;
    }

    private static void MergeSource(object source, Dictionary<string, string> target)
    {
        if (source is Dictionary<string, object> dictionary)
        {
            foreach (KeyValuePair<string, object> pair in dictionary)
            {
                MergeValue(pair.Key, ToText(pair.Value), target);
            }
        }
        else if (source is JsonElement element && element.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty property in element.EnumerateObject())
            {
                MergeValue(property.Name, ToText(property.Value), target);
            }
        }
    }

    private static void MergeValue(string key, string value, Dictionary<string, string> target)
    {
        // A blank value never replaces a non-blank one already merged: custom "Name"="A" then
        // SeltaNo "Name"="" leaves "A". A blank value for a key not yet present is still stored.
        if (string.IsNullOrWhiteSpace(value) && target.TryGetValue(key, out string existing) && !string.IsNullOrWhiteSpace(existing))
        {
            return;
        }
        target[key] = value;
    }

    private static string ToText(object value)
    {
        switch (value)
        {
            case null:
                return string.Empty;
            case string text:
                return text;
            case JsonElement element:
                if (element.ValueKind == JsonValueKind.String)
                {
                    return element.GetString() ?? string.Empty;
                }
                // Non-string JSON values become their JSON text, so the number 12.5 becomes
                // "12.5".
                return element.ToString();
            default:
                // Invariant culture keeps numbers culture-neutral: the double 2.5 becomes "2.5"
                // even on a comma-decimal system.
                return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }
    }

    private static object ToPlainValue(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Undefined:
            case JsonValueKind.Null:
                return null;
            case JsonValueKind.String:
                return element.GetString() ?? string.Empty;
            case JsonValueKind.Number:
                // Whole numbers that fit in a long stay integral (3 becomes 3L); others become
                // double (2.5 stays 2.5).
                if (element.TryGetInt64(out long whole))
                {
                    return whole;
                }
                if (element.TryGetDouble(out double number))
                {
                    return number;
                }
                break;
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
        }
        // Objects, arrays and numbers that neither parse succeeds on are cloned, so they stay
        // usable after their source JsonDocument is disposed.
        return element.Clone();
    }
}

public static class PreferencesSidecar
{
    public const string CalloutArrowKey = "fCalloutArrow";
    public const double DefaultArrowScale = 2.0;
    private const string PreferencesFileName = "pref.json";
    private const string PreferencesSectionName = "Preferences";

    /// <summary>
    /// Keys that ApplyMissingPreferences copies from the preferences file into a drawing that has
    /// no value for them.
    /// </summary>
    private static readonly string[] InheritedKeys = new string[]
    {
        StringTable.InheritedPreferenceKey1(),
        StringTable.InheritedPreferenceKey2(),
        StringTable.InheritedPreferenceKey3(),
        StringTable.InheritedPreferenceKey4(),
        StringTable.InheritedPreferenceKey5(),
        StringTable.InheritedPreferenceKey6()
    };

    /// <summary>
    /// Keys whose drawing value LoadAllPreferences keeps even when the file also has a value.
    /// </summary>
    private static readonly HashSet<string> DrawingOwnedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        StringTable.DrawingScaleKey(),
        StringTable.DrawingOnlyKey1(),
        StringTable.DrawingOnlyKey2()
    };

    /// <summary>
    /// Keys SavePreferences never writes to the preferences file, so they stay only in drawings.
    /// </summary>
    private static readonly HashSet<string> NonGlobalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        StringTable.DrawingOnlyKey1(),
        StringTable.DrawingOnlyKey2(),
        StringTable.NonGlobalKey1(),
        StringTable.NonGlobalKey2(),
        StringTable.NonGlobalKey3(),
        StringTable.NonGlobalKey4(),
        StringTable.NonGlobalKey5()
    };

    public static Dictionary<string, string> LoadMergedPreferences(CadNodSidecarData sidecar, SupportFileLocator supportFileService = null)
    {
        // File values come first and sidecar values replace them, blank ones included: file
        // "X"="5" with sidecar "X"="" gives "".
        var result = new Dictionary<string, string>(ReadPreferencesFile(supportFileService), StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, string> pair in SidecarStore.CollectStringValues(sidecar, StringTable.PreferencesSection()))
        {
            result[pair.Key] = pair.Value;
        }
        return result;
    }

    public static Dictionary<string, string> LoadAllPreferences(CadNodSidecarData sidecar, SupportFileLocator supportFileService = null)
    {
        Dictionary<string, string> result = LoadMergedPreferences(sidecar, supportFileService);
        // The file is read again and its non-blank values win over the drawing's, except for
        // drawing-owned keys. File "X"="5" with drawing "X"="7" gives 5, but a drawing scale of
        // 500 stays 500.
        foreach (KeyValuePair<string, string> pair in ReadPreferencesFile(supportFileService))
        {
            if (!DrawingOwnedKeys.Contains(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value))
            {
                result[pair.Key] = pair.Value;
            }
        }
        return result;
    }

    public static bool SavePreferences(IReadOnlyDictionary<string, string> values, SupportFileLocator supportFileService = null)
    {
        SupportFileLocator locator = supportFileService ?? SupportFileLocator.Shared;
        try
        {
            // Starts from the current file contents, so keys absent from values are kept;
            // non-global keys already in the file are also kept.
            Dictionary<string, string> stored = ReadPreferencesFile(locator);
            foreach (KeyValuePair<string, string> pair in values)
            {
                if (!NonGlobalKeys.Contains(pair.Key))
                {
                    stored[pair.Key] = pair.Value;
                }
            }
            // The file is written at the path ResolveLocalFile returns, which may differ from the
            // one ReadPreferencesFile just read via ResolveWithFallback.
            string path = locator.ResolveLocalFile(StringTable.PreferencesFileName(), false);
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            // Written as {"section": [ {key: value, ...} ]}, the same shape ReadPreferencesFile
            // expects, with values as JSON strings.
            var document = new Dictionary<string, Dictionary<string, string>[]>
            {
                [StringTable.PreferencesSection()] = new Dictionary<string, string>[] { stored }
            };
            File.WriteAllText(path, JsonSerializer.Serialize(document, new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool ApplyMissingPreferences(CadNodSidecarData sidecar, SupportFileLocator supportFileService = null)
    {
        Dictionary<string, string> stored = ReadPreferencesFile(supportFileService);
        if (stored.Count == 0)
        {
            return false;
        }
        Dictionary<string, string> current = SidecarStore.CollectStringValues(sidecar, StringTable.PreferencesSection());
        bool changed = false;
        foreach (string key in InheritedKeys)
        {
            if (stored.TryGetValue(key, out string storedValue) && !string.IsNullOrWhiteSpace(storedValue))
            {
                // Only keys missing or blank in the drawing are filled; a non-blank drawing value
                // is never overwritten.
                if (!current.TryGetValue(key, out string currentValue) || string.IsNullOrWhiteSpace(currentValue))
                {
                    current[key] = storedValue;
                    changed = true;
                }
            }
        }
        if (changed)
        {
            // The section is stored back only when a key was filled, so an unchanged drawing is
            // not written.
            SidecarStore.StoreValueSet(sidecar, StringTable.PreferencesSection(), current, true);
        }
        return changed;
    }

    public static double GetArrowScaleFactor(CadNodSidecarData sidecar, SupportFileLocator supportFileService = null)
    {
        return ComputeScaleFactor(sidecar, StringTable.CalloutArrowFactorKey(), DefaultArrowScale, supportFileService);
    }

    public static double ComputeScaleFactor(CadNodSidecarData sidecar, string factorKey, double defaultFactor, SupportFileLocator supportFileService = null)
    {
        // With no sidecar, only the file's values are used.
        Dictionary<string, string> values = sidecar == null ? ReadPreferencesFile(supportFileService) : LoadMergedPreferences(sidecar, supportFileService);
        double drawingScale = ReadPositiveNumber(values, StringTable.DrawingScaleKey(), 1000.0);
        double factor = ReadPositiveNumber(values, factorKey, defaultFactor);
        // Drawing scale 500 and factor 2 give 500 × 2 / 1000 = 1.0; with no drawing scale, 1000
        // makes the result equal the factor.
        double scaled = drawingScale * factor / 1000.0;
        // Both inputs are already positive and finite, so this catches overflow to infinity (1e308
        // × 1e308) or underflow to zero. The fallback is the unscaled default factor.
        if (!double.IsFinite(scaled) || !(scaled > 0.0))
        {
            return Math.Max(defaultFactor, 0.001);
        }
        // Very small results are raised to 0.001: 1 × 0.5 / 1000 = 0.0005 becomes 0.001.
        return Math.Max(scaled, 0.001);
    }

    /// <summary>
    /// Same calculation as ComputeScaleFactor, on a caller-supplied map instead of loaded
    /// preferences.
    /// </summary>
    public static double ComputeScaleFactorFromValues(IReadOnlyDictionary<string, string> values, string factorKey, double defaultFactor)
    {
        double drawingScale = ReadPositiveNumber(values, StringTable.DrawingScaleKey(), 1000.0);
        double factor = ReadPositiveNumber(values, factorKey, defaultFactor);
        double scaled = drawingScale * factor / 1000.0;
        if (!double.IsFinite(scaled) || !(scaled > 0.0))
        {
            return Math.Max(defaultFactor, 0.001);
        }
        return Math.Max(scaled, 0.001);
    }

    public static double ComputeDefaultScale(CadNodSidecarData sidecar, SupportFileLocator supportFileService = null)
    {
        return ComputeScaleFromValues(sidecar == null ? ReadPreferencesFile(supportFileService) : LoadMergedPreferences(sidecar, supportFileService));
    }

    public static double ComputeScaleFromValues(IReadOnlyDictionary<string, string> values)
    {
        // A null map acts as empty, giving the defaults 1000 and 2 and so a scale of 2.0.
        IReadOnlyDictionary<string, string> source = values ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        double drawingScale = ReadPositiveNumber(source, StringTable.DrawingScaleKey(), 1000.0);
        double factor = ReadPositiveNumber(source, StringTable.DefaultScaleFactorKey(), 2.0);
        return ClampScale(drawingScale, factor);
    }

    public static double ClampScale(double drawingScale, double factor)
    {
        double scaled = drawingScale * factor / 1000.0;
        if (!double.IsFinite(scaled) || !(scaled > 0.0))
        {
            // Callers may pass any numbers, so zero, negative, NaN or infinite input gives the
            // fixed default 2.0 rather than the caller's factor.
            return 2.0;
        }
        return Math.Max(scaled, 0.001);
    }

    public static Dictionary<string, string> ReadPreferencesFile(SupportFileLocator supportFileService = null)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        SupportFileLocator locator = supportFileService ?? SupportFileLocator.Shared;
        try
        {
            string path = locator.ResolveWithFallback(StringTable.PreferencesFileName(), false);
            if (!File.Exists(path))
            {
                return result;
            }
            using FileStream stream = File.OpenRead(path);
            using JsonDocument document = JsonDocument.Parse(stream);
            // Only the first object in the section's array is read; a missing section, a
            // non-array, an empty array or a non-object first item gives an empty map.
            if (!document.RootElement.TryGetProperty(StringTable.PreferencesSection(), out JsonElement section)
                || section.ValueKind != JsonValueKind.Array
                || section.GetArrayLength() == 0)
            {
                return result;
            }
            JsonElement first = section[0];
            if (first.ValueKind != JsonValueKind.Object)
            {
                return result;
            }
            foreach (JsonProperty property in first.EnumerateObject())
            {
                // Non-string JSON values are kept as their JSON text, so 500 becomes "500" and
                // true becomes "True".
                result[property.Name] = property.Value.ValueKind != JsonValueKind.String
                    ? property.Value.ToString()
                    : property.Value.GetString() ?? string.Empty;
            }
        }
        catch
        {
        }
        // Any read or parse error is swallowed, leaving only the values collected before it.
        return result;
    }

    private static double ReadPositiveNumber(IReadOnlyDictionary<string, string> values, string key, double fallback)
    {
        if (!values.TryGetValue(key, out string text) || string.IsNullOrWhiteSpace(text))
        {
            return fallback;
        }
        if (!TryParsePositive(text, out double number))
        {
            return fallback;
        }
        return number;
    }

    private static bool TryParsePositive(string text, out double number)
    {
        const NumberStyles styles = NumberStyles.Float | NumberStyles.AllowThousands;
        // The invariant culture without group separators is tried first, so "2.5" reads as 2.5.
        // The current culture is tried only when that fails, such as "2,5" on a comma-decimal
        // system; last, invariant with group separators, so "1,000.5" still reads as 1000.5.
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
            && !double.TryParse(text, styles, CultureInfo.CurrentCulture, out number)
            && !double.TryParse(text, styles, CultureInfo.InvariantCulture, out number))
        {
            return false;
        }
        // A parsed value is accepted only if finite and above zero, so "0", "-3" and "Infinity"
        // make callers use their fallback.
        return double.IsFinite(number) && number > 0.0;
    }
}
