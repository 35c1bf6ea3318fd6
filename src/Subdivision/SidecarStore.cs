/*
 * Reads and writes string metadata in a CadNodSidecarData object across three stores: the
 * station-description section in Dictionaries, named lists in SeltaNoData, and KeyValueData as a
 * read fallback. Stored values may be Dictionary<string, object> or JsonElement, and ToStringValue
 * turns each into text. StoreValueSet replaces a list and can mirror its keys into the section,
 * and MergeValueSet reads the existing list first. ImportJsonFile flattens a JSON file into keys,
 * writes them into the section, records where they came from, and stores its dictionary and
 * entities objects as lists. Custom attribute rows are saved both as section keys and as a row
 * list, and loading prefers the row list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using App.BluetoothTransfer;
using GalriNor.App;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Shell;

namespace Subdivision
{
    /// <summary>
    /// Reads and writes survey metadata held in CAD sidecar data and imports JSON sidecar files.
    /// </summary>
    public static class SidecarStore
    {
        public const string CustomDataKey = "MyCustomData";

        /// <summary>
        /// Only these keys are taken from the dictionary-named list by CollectWellKnownValues. Any
        /// other key in that list is ignored at that step.
        /// </summary>
        private static readonly string[] StationIdentityDictionaryKeys =
        {
            ConfigConstants.SidecarKeyStationDescription,
            ConfigConstants.SidecarKeyStationIdentity,
            ConfigConstants.SidecarKeyStationCategory,
            ConfigConstants.SidecarKeyCategory2,
            ConfigConstants.SidecarKeyCategory1,
            ConfigConstants.SidecarKeyOtherIdent,
            ConfigConstants.SidecarKeyMonument,
            ConfigConstants.SidecarKeyMonumentType,
            ConfigConstants.SidecarKeyStationDescriptionKetentuan,
            ConfigConstants.SidecarKeyType,
            ConfigConstants.SidecarKeyAttribute,
            ConfigConstants.SidecarKeyHgtAnt,
            ConfigConstants.SidecarKeyHgtTapak,
            ConfigConstants.SidecarKeyHgtTanah,
            ConfigConstants.SidecarKeyCodeTanah,
            ConfigConstants.SidecarKeyUtilityStreet,
            ConfigConstants.SidecarKeyUtilityMethod,
            ConfigConstants.SidecarKeyUtilityInvert,
            ConfigConstants.SidecarKeyUtilityPipeSize,
            ConfigConstants.SidecarKeySpecialDescription,
            ConfigConstants.SidecarKeySpecialDiameter,
            ConfigConstants.SidecarKeySpecialZero,
            ConfigConstants.SidecarKeySpecialCoordinate,
            ConfigConstants.SidecarKeySpecialCoordinateZero,
            ConfigConstants.SidecarKeyBuildMethod,
            ConfigConstants.SidecarKeyBuildLot,
            ConfigConstants.SidecarKeyBuildStore,
            ConfigConstants.SidecarKeyBuildingBlock,
            ConfigConstants.SidecarKeyUnitNumber,
            ConfigConstants.SidecarKeyUnitType
        };

        /// <summary>
        /// The section is read first and the list second. Because AddMetadata keeps an existing
        /// non-blank value, the list overrides the section only with non-blank values.
        /// </summary>
        public static Dictionary<string, string> CollectStringValues(CadNodSidecarData data, string resultantListName)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (data.Dictionaries.TryGetValue(ConfigConstants.SidecarSectionStationDescription, out var dictionaryMetadata))
            {
                AppendMetadata(dictionaryMetadata, result);
            }

            if (data.SeltaNoData.TryGetValue(resultantListName, out var resultantMetadata))
            {
                AppendMetadata(resultantMetadata, result);
            }

            return result;
        }

        /// <summary>
        /// The section wins over KeyValueData. A key present in the section with an empty value
        /// returns empty without falling back. A key missing from both stores gives an empty
        /// string.
        /// </summary>
        public static string ReadSettingValue(CadNodSidecarData data, string key)
        {
            if (data.Dictionaries.TryGetValue(ConfigConstants.SidecarSectionStationDescription, out var dictionaryMetadata)
                && dictionaryMetadata.TryGetValue(key, out var dictionaryValue))
            {
                return ToStringValue(dictionaryValue);
            }

            return data.KeyValueData.TryGetValue(key, out var keyValue) ? ToStringValue(keyValue) : string.Empty;
        }

        public static string GetPrimaryLabel(CadNodSidecarData data)
        {
            // Trimming first means a whitespace-only value also yields the default description.
            string value = ReadSettingValue(data, ConfigConstants.SidecarKeyStationDescription).Trim();
            return string.IsNullOrWhiteSpace(value) ? ConfigConstants.DefaultStationDescription : value;
        }

        public static Dictionary<string, string> CollectSurveyValues(CadNodSidecarData data, string resultantListName)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (data.SeltaNoData.TryGetValue(resultantListName, out var value))
            {
                AppendMetadata(value, result);
            }

            return result;
        }

        /// <summary>
        /// First the identity keys are copied, trimmed, from the dictionary-named list. Then the
        /// resultant list's entries overwrite them, except station-title keys. Blank values are
        /// skipped in both stages, so they never erase a filled value.
        /// </summary>
        public static Dictionary<string, string> CollectWellKnownValues(CadNodSidecarData data)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var extractedMetadata = CollectSurveyValues(data, ConfigConstants.SidecarJsonPropertyDictionary);
            foreach (string key in StationIdentityDictionaryKeys)
            {
                if (extractedMetadata.TryGetValue(key, out var value)
                    && !string.IsNullOrWhiteSpace(value))
                {
                    result[key] = value.Trim();
                }
            }

            // A key present in both lists takes the resultant list's value.
            foreach (var item in CollectSurveyValues(data, ConfigConstants.SidecarResultantListResultantList))
            {
                if (IsStationTitleMetadataKey(item.Key) || string.IsNullOrWhiteSpace(item.Value))
                {
                    continue;
                }

                result[item.Key] = item.Value.Trim();
            }

            return result;
        }

        /// <summary>
        /// Adds or overwrites keys in target but never removes keys already there.
        /// </summary>
        public static void CopyAllValuesInto(CadNodSidecarData data, IDictionary<string, string> target)
        {
            foreach (KeyValuePair<string, string> item in CollectWellKnownValues(data))
            {
                target[item.Key] = item.Value;
            }
        }

        public static void SetSidecarValue(CadNodSidecarData data, string key, string value)
        {
            // Creates the section if needed. A null value is stored as an empty string.
            GetOrCreateDictionary(data, ConfigConstants.SidecarSectionStationDescription)[key] = value ?? string.Empty;
        }

        private static bool IsStationTitleMetadataKey(string key)
        {
            return key.Equals(ConfigConstants.SidecarKeyStationLabel, StringComparison.OrdinalIgnoreCase)
                || key.Equals(ConfigConstants.SidecarKeyStationTitle, StringComparison.OrdinalIgnoreCase)
                || key.Equals(ConfigConstants.SidecarKeyDescriptionAlias, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sets ApplicationName on every call, so any write marks the data as belonging to this
        /// application.
        /// </summary>
        public static void StoreValueSet(
            CadNodSidecarData data,
            string resultantListName,
            IReadOnlyDictionary<string, string> metadata,
            bool mirrorToDictionary = true)
        {
            data.ApplicationName = ConfigConstants.SidecarApplicationName;
            var nodMetadata = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in metadata)
            {
                nodMetadata[item.Key] = item.Value ?? string.Empty;
            }
            // The list is replaced rather than merged, so keys missing from metadata are dropped
            // from it. MergeValueSet keeps them.
            data.SeltaNoData[resultantListName] = nodMetadata;

            if (!mirrorToDictionary)
            {
                return;
            }

            // Mirroring only adds or overwrites section keys. Keys absent from metadata stay in
            // the section.
            var dictionaryMetadata = GetOrCreateDictionary(data, ConfigConstants.SidecarSectionStationDescription);
            foreach (var item in metadata)
            {
                dictionaryMetadata[item.Key] = item.Value ?? string.Empty;
            }
        }

        /// <summary>
        /// Existing list values are read as strings and then overlaid. An incoming empty or null
        /// value does overwrite a filled one here, unlike in AddMetadata.
        /// </summary>
        public static void MergeValueSet(
            CadNodSidecarData data,
            string resultantListName,
            IReadOnlyDictionary<string, string> metadata,
            bool mirrorToDictionary = true)
        {
            var merged = CollectSurveyValues(data, resultantListName);
            foreach (var item in metadata)
            {
                merged[item.Key] = item.Value ?? string.Empty;
            }

            StoreValueSet(data, resultantListName, merged, mirrorToDictionary);
        }

        /// <summary>
        /// The row list is preferred. If it is missing or yields no rows, every section key without
        /// the description suffix becomes a row, including keys that were not saved as custom
        /// attributes.
        /// </summary>
        public static IReadOnlyList<SeltaNoCustomAttributeRow> LoadCustomAttributeRows(CadNodSidecarData data)
        {
            if (data.SeltaNoData.TryGetValue(ConfigConstants.SidecarResultantListCustomAttributesSecondary, out var customRows))
            {
                var rows = ParseCustomAttributeRows(customRows);
                if (rows.Count > 0)
                {
                    return rows;
                }
            }

            if (!data.Dictionaries.TryGetValue(ConfigConstants.SidecarSectionStationDescription, out var dictionaryMetadata))
            {
                return Array.Empty<SeltaNoCustomAttributeRow>();
            }

            var fallbackRows = new List<SeltaNoCustomAttributeRow>();
            // For example, keys Owner and Owner plus the suffix produce one row tagged Owner, with
            // the second key's value as its description.
            fallbackRows.AddRange(dictionaryMetadata
                .Where(item => !item.Key.EndsWith(ConfigConstants.CustomDescriptionSuffix, StringComparison.OrdinalIgnoreCase))
                .Select(item => new SeltaNoCustomAttributeRow
                {
                    AttributeTag = item.Key,
                    Value = ToStringValue(item.Value),
                    Description = dictionaryMetadata.TryGetValue(item.Key + ConfigConstants.CustomDescriptionSuffix, out var description)
                        ? ToStringValue(description)
                        : string.Empty
                }));

            return fallbackRows;
        }

        /// <summary>
        /// Tags are trimmed and blank tags skipped. A description key is written only when the
        /// description is non-blank, so an earlier description key stays when a row's description
        /// is cleared. The row list is rebuilt from rows on every save.
        /// </summary>
        public static void SaveCustomAttributeRows(CadNodSidecarData data, IReadOnlyList<SeltaNoCustomAttributeRow> rows)
        {
            var dictionary = GetOrCreateDictionary(data, ConfigConstants.SidecarSectionStationDescription);
            var customRows = new List<Dictionary<string, object>>();

            foreach (var row in rows)
            {
                var tag = row.AttributeTag.Trim();
                if (tag.Length == 0)
                {
                    continue;
                }

                dictionary[tag] = row.Value ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(row.Description))
                {
                    dictionary[tag + ConfigConstants.CustomDescriptionSuffix] = row.Description;
                }

                customRows.Add(new Dictionary<string, object>
                {
                    [ConfigConstants.JsonPropertyAttributeTag] = tag,
                    [ConfigConstants.JsonPropertyValue] = row.Value ?? string.Empty,
                    [ConfigConstants.JsonPropertyDescription] = row.Description ?? string.Empty
                });
            }

            // The stored List<Dictionary<string, object>> is read back by ParseCustomAttributeRows
            // through its IEnumerable<object> branch.
            data.SeltaNoData[ConfigConstants.SidecarResultantListCustomAttributesSecondary] = customRows;
        }

        /// <summary>
        /// Throws if the file cannot be opened or does not parse as JSON, before the data is
        /// changed. Returns the number of collected keys.
        /// </summary>
        public static int ImportJsonFile(CadNodSidecarData data, string sidecarPath)
        {
            using var stream = File.OpenRead(sidecarPath);
            using var document = JsonDocument.Parse(stream);

            var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The whole root is flattened into compound keys. Then the direct properties of the
            // dictionary, entities and grips objects are added under their bare names. Because
            // keys ignore case, a bare name can overwrite a top-level leaf with the same name.
            ReadObject(document.RootElement, string.Empty, metadata);
            ReadNamedObject(document.RootElement, ConfigConstants.SidecarJsonPropertyDictionary, metadata);
            ReadNamedObject(document.RootElement, ConfigConstants.SidecarJsonPropertyEntities, metadata);
            ReadNamedObject(document.RootElement, ConfigConstants.SidecarJsonPropertyGrips, metadata);

            foreach (var key in metadata.Keys.ToArray())
            {
                var compatibilityKey = key.ToLowerInvariant();
                if (!metadata.ContainsKey(compatibilityKey))
                {
                    metadata[compatibilityKey] = metadata[key];
                }
            }

            // Imported keys overwrite same-named section keys and leave the others.
            var dictionaryMetadata = GetOrCreateDictionary(data, ConfigConstants.SidecarSectionStationDescription);
            foreach (KeyValuePair<string, string> item in metadata)
            {
                dictionaryMetadata[item.Key] = item.Value;
            }

            // Records the file path, a UTC load time, the key count and a copy of the keys in a
            // source list, replacing any earlier record.
            data.SeltaNoData[ConfigConstants.SidecarResultantListSidecarSource] =
                new Dictionary<string, object>
                {
                    [ConfigConstants.SidecarJsonPropertyPath] = sidecarPath,
                    [ConfigConstants.SidecarJsonPropertyLoadedAt] = DateTimeOffset.UtcNow.ToString(ConfigConstants.FileTimestampFormat),
                    [ConfigConstants.SidecarJsonPropertyMetadataCount] = metadata.Count,
                    [ConfigConstants.JsonPropertyMetadata] = metadata.ToDictionary(
                        item => item.Key,
                        item => (object)item.Value,
                        StringComparer.OrdinalIgnoreCase)
                };
            // Only the dictionary and entities objects become lists of their own. StoreValueSet
            // mirrors them into the section again.
            ReadNamedObject(document.RootElement, ConfigConstants.SidecarJsonPropertyDictionary, data);
            ReadNamedObject(document.RootElement, ConfigConstants.SidecarJsonPropertyEntities, data);
            return metadata.Count;
        }

        /// <summary>
        /// Opens <paramref name="path"/> in the platform's file explorer and throws if the launch fails.
        /// </summary>
        public static async Task OpenFileExplorerAsync(string path)
        {
            // Any failure reported by the launcher becomes an InvalidOperationException carrying
            // its message and exception.
            FileExplorerLaunchResult result = await new FileExplorerLauncher().OpenFolderAsync(path);
            if (!result.Succeeded)
            {
                throw new InvalidOperationException(result.Message, result.Exception);
            }
        }

        /// <summary>
        /// Does nothing when the root is not an object or the section is missing or not an object.
        /// Section names are matched ignoring case.
        /// </summary>
        private static void ReadNamedObject(
            JsonElement root,
            string sectionName,
            CadNodSidecarData data)
        {
            if (root.ValueKind != JsonValueKind.Object
                || !TryGetProperty(root, sectionName, out var section)
                || section.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            ReadAllProperties(section, values);
            StoreValueSet(data, sectionName, values);
        }

        /// <summary>
        /// Flattens recursively. For example, {"a":{"b":1},"c":[true]} yields a key of a, the
        /// compound separator and b, with value 1. It also yields a key of c with the index 0
        /// inside the collection brackets.
        /// </summary>
        private static void ReadObject(JsonElement element, string prefix, Dictionary<string, string> target)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    foreach (var property in element.EnumerateObject())
                    {
                        // Top-level properties have no prefix, so they keep their bare names.
                        var key = string.IsNullOrWhiteSpace(prefix)
                            ? property.Name
                            : prefix + ConfigConstants.SidecarJsonKeyCompoundSeparator + property.Name;
                        ReadObject(property.Value, key, target);
                    }
                    break;

                case JsonValueKind.Array:
                    var index = 0;
                    foreach (var item in element.EnumerateArray())
                    {
                        ReadObject(item, $"{prefix}{ConfigConstants.SidecarJsonKeyCollectionOpenBracket}{index}{ConfigConstants.SidecarJsonKeyCollectionCloseBracket}", target);
                        index++;
                    }
                    break;

                case JsonValueKind.String:
                case JsonValueKind.Number:
                case JsonValueKind.True:
                case JsonValueKind.False:
                case JsonValueKind.Null:
                case JsonValueKind.Undefined:
                    // A scalar root has an empty prefix and is dropped. JSON null and undefined
                    // values become empty strings.
                    if (!string.IsNullOrWhiteSpace(prefix))
                    {
                        target[prefix] = element.ValueKind == JsonValueKind.Null || element.ValueKind == JsonValueKind.Undefined
                            ? string.Empty
                            : ToStringValue(element);
                    }
                    break;
            }
        }

        private static void ReadNamedObject(
            JsonElement root,
            string sectionName,
            Dictionary<string, string> target)
        {
            if (root.ValueKind != JsonValueKind.Object
                || !TryGetProperty(root, sectionName, out var section)
                || section.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            ReadAllProperties(section, target);
        }

        /// <summary>
        /// Only one level is read. A nested object or array is stored as its JSON text, not
        /// flattened.
        /// </summary>
        private static void ReadAllProperties(JsonElement element, Dictionary<string, string> target)
        {
            foreach (var property in element.EnumerateObject())
            {
                target[property.Name] = ToStringValue(property.Value);
            }
        }

        /// <summary>
        /// Linear scan ignoring case, where the first match wins. The element must be an object, or
        /// EnumerateObject throws.
        /// </summary>
        private static bool TryGetProperty(JsonElement element, string propertyName, out JsonElement value)
        {
            foreach (var property in element.EnumerateObject())
            {
                if (property.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }

            value = default;
            return false;
        }

        /// <summary>
        /// Only these two shapes are read. Any other value, including other dictionary types, adds
        /// nothing.
        /// </summary>
        private static void AppendMetadata(object? source, Dictionary<string, string> target)
        {
            if (source is Dictionary<string, object> nodDictionary)
            {
                foreach (var item in nodDictionary)
                {
                    AddMetadata(item.Key, ToStringValue(item.Value), target);
                }

                return;
            }

            if (source is JsonElement element && element.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in element.EnumerateObject())
                {
                    AddMetadata(property.Name, ToStringValue(property.Value), target);
                }
            }
        }

        /// <summary>
        /// A blank value never replaces a non-blank one, but the reverse does. For example, A=x
        /// then A=blank keeps x, while A=blank then A=x gives x.
        /// </summary>
        private static void AddMetadata(string key, string value, Dictionary<string, string> target)
        {
            if (string.IsNullOrWhiteSpace(value) && target.TryGetValue(key, out var existingValue)
                && !string.IsNullOrWhiteSpace(existingValue))
            {
                return;
            }

            target[key] = value;
        }

        private static string ReadString(JsonElement element, string propertyName)
        {
            return TryGetProperty(element, propertyName, out var property) ? ToStringValue(property) : string.Empty;
        }

        /// <summary>
        /// String JSON elements lose their quotes. Other JSON elements use their JSON text, and
        /// other values use the invariant culture, so 1.5 stays 1.5 in every locale.
        /// </summary>
        private static string ToStringValue(object? value)
        {
            return value switch
            {
                null => string.Empty,
                string text => text,
                JsonElement element when element.ValueKind == JsonValueKind.String => element.GetString() ?? string.Empty,
                JsonElement element => element.ToString(),
                _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty
            };
        }

        /// <summary>
        /// Creates and registers the section on first use with case-insensitive keys, so later
        /// lookups by any casing hit it.
        /// </summary>
        private static Dictionary<string, object> GetOrCreateDictionary(CadNodSidecarData data, string dictionaryName)
        {
            if (!data.Dictionaries.TryGetValue(dictionaryName, out var dictionary))
            {
                dictionary = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                data.Dictionaries[dictionaryName] = dictionary;
            }

            return dictionary;
        }

        /// <summary>
        /// Accepts a JSON array, whose non-object items are skipped, or an enumerable of objects,
        /// as SaveCustomAttributeRows stores. In the second branch each row uses a default
        /// comparer, so property names must match case exactly, unlike the JSON branch. Items that
        /// are not dictionaries give rows with empty fields.
        /// </summary>
        private static List<SeltaNoCustomAttributeRow> ParseCustomAttributeRows(
            object value)
        {
            var rows = new List<SeltaNoCustomAttributeRow>();

            if (value is JsonElement element && element.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in element.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    rows.Add(new SeltaNoCustomAttributeRow
                    {
                        AttributeTag = ReadString(item, ConfigConstants.JsonPropertyAttributeTag),
                        Value = ReadString(item, ConfigConstants.JsonPropertyValue),
                        Description = ReadString(item, ConfigConstants.JsonPropertyDescription)
                    });
                }

                return rows;
            }

            if (value is IEnumerable<object> enumerable)
            {
                foreach (var item in enumerable)
                {
                    var metadata = new Dictionary<string, string>();
                    AppendMetadata(item, metadata);
                    rows.Add(new SeltaNoCustomAttributeRow
                    {
                        AttributeTag = metadata.TryGetValue(ConfigConstants.JsonPropertyAttributeTag, out var tag) ? tag : string.Empty,
                        Value = metadata.TryGetValue(ConfigConstants.JsonPropertyValue, out var stored) ? stored : string.Empty,
                        Description = metadata.TryGetValue(ConfigConstants.JsonPropertyDescription, out var description) ? description : string.Empty
                    });
                }
            }

            return rows;
        }
    }
}
