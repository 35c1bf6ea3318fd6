/*
 * Converts between CAD-side drawing data and the Scalc project model, covering extended data
 * (XData), registered application names, document metadata, linetypes, text styles and the
 * named-object dictionary. XData conversion treats one entry as primary, chosen by a match with
 * the StringTable.bLc() name, and carries every other entry as foreign data. Application-name and
 * linetype lists are merged as case-insensitive sets and come out sorted. JSON children read from
 * existing projects or the named-object dictionary are cloned before reuse, so the source trees
 * stay unchanged. ApplySidecarData fills the named-object dictionary, which BuildSeltaNoData and
 * ParseSeltaNoData then read back.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Scalc;

namespace GalriNor.App.Services.Project;

public sealed partial class ScalcProjectService
{
    /// <summary>
    /// Builds the Scalc XData list with the primary entry first, followed by foreign entries.
    /// Entries with no items are skipped. A blank application name is replaced by the
    /// StringTable.bLc() name. Names are compared case-insensitively and the first occurrence wins.
    /// For example, primary "AppA" followed by foreign "appa" and "AppB" gives two entries: "AppA"
    /// holding the primary items, then "AppB".
    /// </summary>
    private static List<ScalcXData> ConvertToScalcXData(CadXData xData, IReadOnlyList<CadXData>? foreignXData = null)
    {
        List<ScalcXData> list = new();
        HashSet<string> hashSet = new(StringComparer.OrdinalIgnoreCase);
        if (xData.Items.Count > 0)
        {
            // The resolved name is recorded in the set, so a foreign entry with the same name
            // cannot add a second copy.
            string appName = string.IsNullOrWhiteSpace(xData.ApplicationName) ? StringTable.bLc() : xData.ApplicationName;
            hashSet.Add(appName);
            list.Add(new ScalcXData
            {
                AppName = appName,
                Values = xData.Items.Select(ToScalcTypedValue).ToList()
            });
        }

        foreach (CadXData item in foreignXData ?? Array.Empty<CadXData>())
        {
            if (item.Items.Count != 0)
            {
                string foreignAppName = string.IsNullOrWhiteSpace(item.ApplicationName) ? StringTable.bLc() : item.ApplicationName;
                // HashSet.Add returns false for a name already taken, which drops the duplicate
                // entry completely.
                if (hashSet.Add(foreignAppName))
                {
                    list.Add(new ScalcXData
                    {
                        AppName = foreignAppName,
                        Values = item.Items.Select(ToScalcTypedValue).ToList()
                    });
                }
            }
        }

        return list;
    }

    /// <summary>
    /// Converts only the primary entry back to CadXData, and returns an empty CadXData when the
    /// list is empty. Values whose type code or payload cannot be converted become null in
    /// ToCadXDataItem; OfType then drops them instead of failing the whole entry.
    /// </summary>
    private static CadXData ConvertToCadXData(IReadOnlyList<ScalcXData> xDataList)
    {
        ScalcXData? scalcXData = FindPrimaryXData(xDataList);
        if (scalcXData == null)
        {
            return new CadXData();
        }

        return new CadXData
        {
            ApplicationName = (string.IsNullOrWhiteSpace(scalcXData.AppName) ? StringTable.bLc() : scalcXData.AppName),
            Items = scalcXData.Values.Select(ToCadXDataItem).OfType<CadXDataItem>().ToList()
        };
    }

    /// <summary>
    /// Prefers the entry named like StringTable.bLc(), compared case-insensitively, and otherwise
    /// takes the first entry. Returns null only for an empty list.
    /// </summary>
    private static ScalcXData? FindPrimaryXData(IReadOnlyList<ScalcXData> xDataList)
    {
        return xDataList.FirstOrDefault((ScalcXData item) => string.Equals(item.AppName, StringTable.bLc(), StringComparison.OrdinalIgnoreCase)) ?? xDataList.FirstOrDefault();
    }

    /// <summary>
    /// Returns every entry except the primary one, as CadXData. The primary is excluded by
    /// reference, so another entry with equal contents is still kept. Entries with no values are
    /// dropped, and unconvertible values are filtered as in ConvertToCadXData.
    /// </summary>
    private static List<CadXData> ConvertOtherXData(IReadOnlyList<ScalcXData> xDataList)
    {
        ScalcXData? scalcXData = FindPrimaryXData(xDataList);
        List<CadXData> list = new();
        foreach (ScalcXData entry in xDataList)
        {
            if (entry != scalcXData && entry.Values.Count != 0)
            {
                list.Add(new CadXData
                {
                    ApplicationName = (string.IsNullOrWhiteSpace(entry.AppName) ? StringTable.bLc() : entry.AppName),
                    Items = entry.Values.Select(ToCadXDataItem).OfType<CadXDataItem>().ToList()
                });
            }
        }

        return list;
    }

    /// <summary>
    /// Copies the typed field that matches the group code: 1000 uses the string, 1010 the point,
    /// 1040 the double, and 1070 or 1071 the integer. Any other code falls back to the item's
    /// generic Value.
    /// </summary>
    private static ScalcTypedValue ToScalcTypedValue(CadXDataItem item)
    {
        return new ScalcTypedValue
        {
            TypeCode = item.Code,
            Value = item.Code switch
            {
                1000 => item.StringValue,
                1010 => item.PointValue,
                1040 => item.DoubleValue,
                1070 => item.IntegerValue,
                1071 => item.IntegerValue,
                _ => item.Value
            }
        };
    }

    /// <summary>
    /// Rebuilds a CAD item from a stored value. It returns null for unknown codes, and for point,
    /// double or integer codes whose value fails to convert. Codes 1002–1004 keep their own code
    /// with a string payload, and 1011–1013 and 1041–1042 do the same for points and doubles.
    /// String codes never fail: a missing value becomes an empty string.
    /// </summary>
    private static CadXDataItem? ToCadXDataItem(ScalcTypedValue typedValue)
    {
        return typedValue.TypeCode switch
        {
            1000 => CadXDataItem.FromString(ToStringValue(typedValue.Value) ?? string.Empty),
            1002 or 1003 or 1004 => new CadXDataItem
            {
                Code = typedValue.TypeCode,
                StringValue = ToStringValue(typedValue.Value) ?? string.Empty
            },
            1005 => CadXDataItem.FromHandle(ToStringValue(typedValue.Value) ?? string.Empty),
            1010 when TryConvertToPoint(typedValue.Value, out var point) => CadXDataItem.FromPoint(point),
            1011 or 1012 or 1013 when TryConvertToPoint(typedValue.Value, out var otherPoint) => new CadXDataItem
            {
                Code = typedValue.TypeCode,
                PointValue = otherPoint
            },
            1040 when TryConvertToDouble(typedValue.Value, out var value) => CadXDataItem.FromDouble(value),
            1041 or 1042 when TryConvertToDouble(typedValue.Value, out var otherValue) => new CadXDataItem
            {
                Code = typedValue.TypeCode,
                DoubleValue = otherValue
            },
            1070 when TryConvertToInt(typedValue.Value, out var integerValue) => CadXDataItem.FromInteger(integerValue),
            1071 when TryConvertToInt(typedValue.Value, out var longIntegerValue) => CadXDataItem.FromLongInteger(longIntegerValue),
            _ => null,
        };
    }

    /// <summary>
    /// Keeps every current entry and adds each existing entry whose application name is not already
    /// present, compared case-insensitively. The current list is changed in place and returned.
    /// When one side is null or empty, the other list is returned as it is, without copying.
    /// </summary>
    private static List<ScalcXData> MergeXDataLists(List<ScalcXData> current, List<ScalcXData>? existing)
    {
        if (existing == null || existing.Count == 0)
        {
            return current;
        }

        if (current.Count == 0)
        {
            return existing;
        }

        HashSet<string> hashSet = new(current.Select((ScalcXData entry) => entry.AppName), StringComparer.OrdinalIgnoreCase);
        foreach (ScalcXData oldEntry in existing)
        {
            if (!hashSet.Contains(oldEntry.AppName))
            {
                current.Add(oldEntry);
            }
        }

        return current;
    }

    /// <summary>
    /// Gathers application names from the new project, the existing project (which may be null),
    /// and all XData on entities and block definitions. The StringTable.bLc() name is always
    /// included. Blank names are skipped, and names are not trimmed. The result has no
    /// case-insensitive duplicates and is sorted case-insensitively.
    /// </summary>
    private static List<string> CollectRegisteredApplications(ScalcProject project, ScalcProject existingProject)
    {
        HashSet<string> hashSet = new(StringComparer.OrdinalIgnoreCase) { StringTable.bLc() };
        foreach (string registeredApplication in project.RegisteredApplications)
        {
            if (!string.IsNullOrWhiteSpace(registeredApplication))
            {
                hashSet.Add(registeredApplication);
            }
        }

        foreach (string existingApplication in existingProject?.RegisteredApplications ?? new List<string>())
        {
            if (!string.IsNullOrWhiteSpace(existingApplication))
            {
                hashSet.Add(existingApplication);
            }
        }

        foreach (ScalcXData xData in project.Entities.SelectMany((ScalcEntity item) => item.XData).Concat(project.Blocks.SelectMany((ScalcBlockDefinition item) => item.XData)))
        {
            if (!string.IsNullOrWhiteSpace(xData.AppName))
            {
                hashSet.Add(xData.AppName);
            }
        }

        return hashSet.OrderBy((string name) => name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Like CollectRegisteredApplications, but for an arbitrary list: it trims each name before
    /// adding it, so " AppA " and "appa" collapse into one entry. A null input yields only the
    /// StringTable.bLc() name.
    /// </summary>
    private static List<string> NormalizeApplicationNames(IEnumerable<string> applications)
    {
        HashSet<string> hashSet = new(StringComparer.OrdinalIgnoreCase) { StringTable.bLc() };
        foreach (string item in applications ?? Array.Empty<string>())
        {
            if (!string.IsNullOrWhiteSpace(item))
            {
                hashSet.Add(item.Trim());
            }
        }

        return hashSet.OrderBy((string name) => name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Starts from a clone of the existing metadata so the existing project is not changed. Both
    /// timestamps receive the same UtcNow value.
    /// </summary>
    private static JsonObject BuildDocumentMetadata(CadDrawingDocument document, ScalcProject existingProject)
    {
        JsonObject jsonObject = CloneObject(existingProject?.Metadata) ?? new JsonObject();
        DateTimeOffset value = DateTimeOffset.UtcNow;
        // The first timestamp key is written only when it is missing, so a saved value survives
        // later rebuilds; the key on the next line is overwritten every time.
        if (!jsonObject.ContainsKey(StringTable.cHj()))
        {
            jsonObject[StringTable.cHj()] = value;
        }

        jsonObject[StringTable.cHK()] = value;
        jsonObject[StringTable.Chz()] = document.DrawingName;
        jsonObject[StringTable.cHk()] = StringTable.aqg();
        return jsonObject;
    }

    /// <summary>
    /// Writes the two values both as top-level properties and inside a nested object. Nothing is
    /// written unless both values are present and non-blank.
    /// </summary>
    private static void ApplyMetadataToDocument(JsonObject target, Dictionary<string, object> metadata)
    {
        string? primaryValue = GetOrCreateDictionary(metadata, StringTable.cHL());
        string? secondaryValue = GetOrCreateDictionary(metadata, StringTable.cHl());
        if (string.IsNullOrWhiteSpace(primaryValue) || string.IsNullOrWhiteSpace(secondaryValue))
        {
            return;
        }

        target[StringTable.cGW()] = StringTable.cHM();
        target[StringTable.cHm()] = primaryValue;
        target[StringTable.cde()] = secondaryValue;
        target[StringTable.cHN()] = new JsonObject
        {
            [StringTable.cHm()] = primaryValue,
            [StringTable.cde()] = secondaryValue
        };
    }

    /// <summary>
    /// Reverses ApplyMetadataToDocument: a top-level property is used first, and the nested object
    /// is the fallback. Blank values leave the dictionary unchanged.
    /// </summary>
    private static void ExtractMetadata(Dictionary<string, object> metadata, JsonObject source)
    {
        string? primaryValue = GetChildString(source, StringTable.cHm()) ?? ReadNestedString(source, StringTable.cHN(), StringTable.cHm());
        string? secondaryValue = GetChildString(source, StringTable.cde()) ?? ReadNestedString(source, StringTable.cHN(), StringTable.cde());
        if (!string.IsNullOrWhiteSpace(primaryValue))
        {
            metadata[StringTable.cHL()] = primaryValue;
        }

        if (!string.IsNullOrWhiteSpace(secondaryValue))
        {
            metadata[StringTable.cHl()] = secondaryValue;
        }
    }

    private static string? ReadNestedString(JsonObject source, string objectKey, string propertyKey)
    {
        // Returns null when the key is missing or its value is not a JSON object, such as an array
        // or a string.
        return source.TryGetPropertyValue(objectKey, out JsonNode? value) && value is JsonObject node ? GetChildString(node, propertyKey) : null;
    }

    /// <summary>
    /// Reads a value as text; it never adds to the dictionary. A JsonElement string gives its
    /// unquoted content, while other element kinds give their raw JSON text, for example a number
    /// 12 gives "12". Any other object uses ToString, and a missing or null value gives null.
    /// </summary>
    private static string? GetOrCreateDictionary(Dictionary<string, object> metadata, string key)
    {
        return metadata.TryGetValue(key, out var value) && value != null
            ? value is JsonElement ? ((JsonElement)value).ValueKind != JsonValueKind.String ? ((JsonElement)value).ToString() : ((JsonElement)value).GetString() : value.ToString()
            : null;
    }

    /// <summary>
    /// Existing linetype objects are cloned and kept first, in their original order; entries with a
    /// blank name are dropped. After that, every name used by a layer or entity, plus the
    /// StringTable.bHv() name, that has no existing object gets a new object appended in
    /// case-insensitive sorted order.
    /// </summary>
    private static List<JsonObject> BuildLinetypes(CadDrawingDocument document, ScalcProject existingProject)
    {
        HashSet<string> hashSet = new(StringComparer.OrdinalIgnoreCase) { StringTable.bHv() };
        List<JsonObject> list = new();
        foreach (CadLayer layer in document.Layers)
        {
            hashSet.Add(layer.LineTypeName);
        }

        foreach (CadEntityDocument item in document.Entities)
        {
            hashSet.Add(item.LineType);
        }

        foreach (JsonObject lineType in existingProject?.Linetypes ?? new List<JsonObject>())
        {
            string? lineTypeName = GetChildString(lineType, StringTable.CVw());
            if (!string.IsNullOrWhiteSpace(lineTypeName))
            {
                hashSet.Add(lineTypeName);
                list.Add(CloneObject(lineType) ?? lineType);
            }
        }

        foreach (string name in hashSet.OrderBy((string name) => name, StringComparer.OrdinalIgnoreCase))
        {
            // A linear search per name; this check stops a name that came from an existing
            // definition from being added a second time.
            if (!list.Any((JsonObject entry) => string.Equals(GetChildString(entry, StringTable.CVw()), name, StringComparison.OrdinalIgnoreCase)))
            {
                // A new definition has an empty pattern array. Its description is empty unless the
                // name matches StringTable.bHv(), which gets the StringTable.cHn() text.
                list.Add(new JsonObject
                {
                    [StringTable.CVw()] = name,
                    [StringTable.cEK()] = (name.Equals(StringTable.bHv(), StringComparison.OrdinalIgnoreCase) ? StringTable.cHn() : string.Empty),
                    [StringTable.cHO()] = new JsonArray()
                });
            }
        }

        return list;
    }

    private static JsonObject TextStyleToJson(CadTextStyle style)
    {
        return new JsonObject
        {
            [StringTable.CVw()] = style.Name,
            [StringTable.cgy()] = style.FontName,
            [StringTable.cgZ()] = style.FontStyle,
            [StringTable.cgX()] = style.Height,
            [StringTable.cgz()] = style.WidthFactor,
            [StringTable.cHA()] = style.ObliqueAngle,
            [StringTable.cHo()] = style.IsAnnotative,
            [StringTable.cHP()] = style.MatchTextOrientationToLayout,
            [StringTable.cHa()] = style.IsUpsideDown,
            [StringTable.cHB()] = style.IsBackwards,
            [StringTable.cHp()] = style.IsVertical
        };
    }

    /// <summary>
    /// Reads the same keys that TextStyleToJson writes, so the two round-trip. A missing or
    /// unreadable key takes its default: height 0, width factor 1, oblique angle 0 and all flags
    /// false.
    /// </summary>
    private static CadTextStyle JsonToTextStyle(JsonObject source)
    {
        return new CadTextStyle(GetChildString(source, StringTable.CVw()) ?? StringTable.WS())
        {
            FontName = GetChildString(source, StringTable.cgy()) ?? StringTable.aOp(),
            FontStyle = GetChildString(source, StringTable.cgZ()) ?? StringTable.biJ(),
            Height = GetChildFloat(source, StringTable.cgX()) ?? 0f,
            WidthFactor = GetChildFloat(source, StringTable.cgz()) ?? 1f,
            ObliqueAngle = GetChildFloat(source, StringTable.cHA()) ?? 0f,
            IsAnnotative = ReadBoolProperty(source, StringTable.cHo()) ?? false,
            MatchTextOrientationToLayout = ReadBoolProperty(source, StringTable.cHP()) ?? false,
            IsUpsideDown = ReadBoolProperty(source, StringTable.cHa()) ?? false,
            IsBackwards = ReadBoolProperty(source, StringTable.cHB()) ?? false,
            IsVertical = ReadBoolProperty(source, StringTable.cHp()) ?? false
        };
    }

    private static JsonObject CreateNamedObjectDictionary()
    {
        return new JsonObject
        {
            [StringTable.ZU()] = ScalcNamedObjectDictionary.CreateDefaultNamedObjects()
        };
    }

    /// <summary>
    /// Every section is cloned, because a System.Text.Json node that already has a parent cannot be
    /// attached under another parent. A missing section becomes an empty object or array, so
    /// callers never see null sections.
    /// </summary>
    private static ScalcSeltaNoData ParseSeltaNoData(JsonObject? namedObjectDictionary)
    {
        JsonObject? jsonObject = GetChildObject(namedObjectDictionary, StringTable.ZU());
        return new ScalcSeltaNoData
        {
            SurveyInfo = CloneObject(GetChildObject(jsonObject, StringTable.aYc())) ?? new JsonObject(),
            Preferences = CloneObject(GetChildObject(jsonObject, StringTable.pl())) ?? new JsonObject(),
            WorkflowState = CloneObject(GetChildObject(jsonObject, StringTable.cHQ())) ?? new JsonObject(),
            LotData = CloneArray(GetChildArray(jsonObject, StringTable.bXl())) ?? new JsonArray(),
            Parcels = CloneArray(GetChildArray(jsonObject, StringTable.bvE())) ?? new JsonArray(),
            CustomTables = CloneObject(GetChildObject(jsonObject, StringTable.cHq())) ?? new JsonObject()
        };
    }

    /// <summary>
    /// Named sections come from the dictionary, the other keys of the StringTable.ZU() child are
    /// merged into the extension data, and the sketchpad is taken from the document.
    /// </summary>
    private static ScalcSeltaNoData BuildSeltaNoData(CadDrawingDocument document, ScalcProject existingProject, JsonObject namedObjectDictionary)
    {
        ScalcSeltaNoData scalcSeltaNoData = ParseSeltaNoData(namedObjectDictionary);
        scalcSeltaNoData.ExtensionData = ExtractMetadata(existingProject?.SeltaNoData?.ExtensionData, namedObjectDictionary);
        scalcSeltaNoData.Sketchpad = document.Sketchpad;
        return scalcSeltaNoData;
    }

    /// <summary>
    /// Copies the existing extension data, then overwrites it with each non-null, non-reserved key
    /// of the StringTable.ZU() child, matching keys case-insensitively. Returns null instead of an
    /// empty dictionary, so nothing is stored when no data exists.
    /// </summary>
    private static Dictionary<string, JsonElement>? ExtractMetadata(Dictionary<string, JsonElement>? existingExtensionData, JsonObject namedObjectDictionary)
    {
        JsonObject? jsonObject = GetChildObject(namedObjectDictionary, StringTable.ZU());
        Dictionary<string, JsonElement> dictionary = existingExtensionData == null ? new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase) : new Dictionary<string, JsonElement>(existingExtensionData, StringComparer.OrdinalIgnoreCase);
        if (jsonObject != null)
        {
            foreach (KeyValuePair<string, JsonNode?> item in jsonObject)
            {
                if (!IsReservedSurveyKey(item.Key) && item.Value != null)
                {
                    dictionary[item.Key] = JsonSerializer.SerializeToElement(item.Value, SerializerOptions);
                }
            }
        }

        return dictionary.Count == 0 ? null : dictionary;
    }

    /// <summary>
    /// The reserved keys are the six sections that ParseSeltaNoData reads, plus StringTable.auq().
    /// These stay out of the extension data so they are not stored twice.
    /// </summary>
    private static bool IsReservedSurveyKey(string key)
    {
        return key.Equals(StringTable.aYc(), StringComparison.OrdinalIgnoreCase) || key.Equals(StringTable.pl(), StringComparison.OrdinalIgnoreCase) || key.Equals(StringTable.cHQ(), StringComparison.OrdinalIgnoreCase) || key.Equals(StringTable.bXl(), StringComparison.OrdinalIgnoreCase) || key.Equals(StringTable.bvE(), StringComparison.OrdinalIgnoreCase) || key.Equals(StringTable.cHq(), StringComparison.OrdinalIgnoreCase) || key.Equals(StringTable.auq(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sidecar entries are applied in order: dictionaries first, then key-value data, then
    /// SeltaNoData. A later write replaces an earlier one that uses the same key. Blank keys are
    /// ignored.
    /// </summary>
    private static void ApplySidecarData(JsonObject namedObjectDictionary, CadNodSidecarData? nodData)
    {
        EnsureDefaultNamedObjects(namedObjectDictionary);
        if (nodData == null)
        {
            return;
        }

        foreach (var dictionaryEntry in nodData.Dictionaries)
        {
            if (!string.IsNullOrWhiteSpace(dictionaryEntry.Key))
            {
                namedObjectDictionary[dictionaryEntry.Key] = ToJsonObject(dictionaryEntry.Value);
            }
        }

        foreach (var keyValueEntry in nodData.KeyValueData)
        {
            if (!string.IsNullOrWhiteSpace(keyValueEntry.Key))
            {
                namedObjectDictionary[keyValueEntry.Key] = ToJsonNode(keyValueEntry.Value);
            }
        }

        // Called again because the loops above may have replaced top-level entries; the
        // SeltaNoData values go into the object returned at this point.
        JsonObject jsonObject = EnsureDefaultNamedObjects(namedObjectDictionary);
        foreach (var surveyEntry in nodData.SeltaNoData)
        {
            if (!string.IsNullOrWhiteSpace(surveyEntry.Key))
            {
                jsonObject[surveyEntry.Key] = ToJsonNode(surveyEntry.Value);
            }
        }

        // Falls back to the StringTable.boq() dictionary for the survey-info section, but only
        // when no SeltaNoData entry has already set that section.
        if (nodData.Dictionaries.TryGetValue(StringTable.boq(), out var value) && !jsonObject.ContainsKey(StringTable.aYc()))
        {
            jsonObject[StringTable.aYc()] = ToJsonObject(value);
        }
    }
}
