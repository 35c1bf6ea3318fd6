/*
 * Moves application metadata and foreign named-object-dictionary content between a CadDocument and
 * sidecar models. On import, ReadSidecarFromDocument parses a JSON payload from an XRecord under
 * the app's root dictionary entry. CollectForeignRootEntries turns flat plugin dictionaries and
 * text-only XRecords into sidecar values. WriteForeignEntries snapshots the remaining root entries
 * into an opaque JSON string kept in KeyValueData. On export, ApplyOpaqueEntries decodes that
 * string and recreates missing objects, and AddLabelEntity places a hidden MText carrier that
 * TryGetMetadataPayload and IsMetadataEntity later recognise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.XData;
using CSMath;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;

namespace CadImport;

public sealed partial class CadEntityImporter
{
    /// <summary>
    /// Adds the text ac as a tiny, invisible MText on the carrier layer and also tags it with an
    /// extended-data string record under the app's AppId. IsMetadataEntity accepts either marker,
    /// so the entity is still found when only one of them survives. Marks MetadataCarrierUsed on
    /// the export statistics.
    /// </summary>
    private static void AddLabelEntity(CadDocument aa, IDictionary<string, Layer> ab, string ac, ExportStatistics ad)
    {
        // The layer is resolved first because the MText initialiser assigns it.
        var ae = GetOrCreateMetadataLayer(aa, ab);
        var ah = new MText(ac)
        {
            InsertPoint = new XYZ(0, 0, 0),
            Height = 0.1,
            RectangleWidth = 1,
            HorizontalWidth = 1,
            LineSpacingStyle = LineSpacingStyleType.AtLeast,
            Layer = ae,
            IsInvisible = true,
            Color = ACadSharp.Color.ByLayer
        };
        var af = ah;
        var ag = GetOrAddAppId(aa, SeltaNoCadMetadataPayload.AppName);
        // The extended-data record holds only the PayloadRecordKind marker; the payload itself is
        // the MText value.
        af.ExtendedData.Add(ag, [new ExtendedDataString(SeltaNoCadMetadataPayload.PayloadRecordKind)]);
        aa.Entities.Add(af);
        ad.MetadataCarrierUsed = true;
    }

    /// <summary>
    /// Returns the carrier layer from the ab cache or adds it to the document. A cached layer is
    /// forced off, non-plotting and frozen on every call, so a same-named layer found elsewhere is
    /// hidden as well. Colour 8 is applied only to a newly created layer.
    /// </summary>
    private static Layer GetOrCreateMetadataLayer(CadDocument aa, IDictionary<string, Layer> ab)
    {
        if (ab.TryGetValue(SeltaNoCadMetadataPayload.MetadataCarrierLayerName, out var ac))
        {
            ac.IsOn = false;
            ac.PlotFlag = false;
            // The |= keeps the layer's other flags and adds Frozen; a new layer gets Frozen alone.
            ac.Flags |= LayerFlags.Frozen;
            return ac;
        }

        var ad = new Layer(SeltaNoCadMetadataPayload.MetadataCarrierLayerName)
        {
            Color = new ACadSharp.Color(8),
            IsOn = false,
            PlotFlag = false,
            Flags = LayerFlags.Frozen
        };
        // The cache stores what TryAdd returns rather than ad, so later lookups use the instance
        // the document's layer table holds.
        var ae = aa.Layers.TryAdd(ad);
        ab[SeltaNoCadMetadataPayload.MetadataCarrierLayerName] = ae;
        return ae;
    }

    /// <summary>
    /// Reads the app's own sidecar: the root entry NodRootDictionaryName must be a CadDictionary
    /// holding an XRecord named NodXRecordName. ac ends as 1 only when a payload was parsed,
    /// otherwise 0. A missing step, bad JSON or an exception gives an empty CadNodSidecarData,
    /// never null.
    /// </summary>
    private static CadNodSidecarData ReadSidecarFromDocument(CadDocument aa, ImportStatistics ab, out int ac)
    {
        ac = 0;
        try
        {
            if (!aa.RootDictionary.TryGetEntry<CadDictionary>(SeltaNoCadMetadataPayload.NodRootDictionaryName, out var ad) || ad == null ||
                !ad.TryGetEntry<XRecord>(SeltaNoCadMetadataPayload.NodXRecordName, out var ae) || ae == null)
            {
                return new CadNodSidecarData();
            }

            // Entries with group codes 1 and 3 are joined in stored order, so JSON split across
            // several text entries is rebuilt; other codes are ignored and a null value adds
            // nothing.
            var af = DeserializePayload(string.Concat(ae.Entries
                .Where(static bb => bb.Code is 1 or 3)
                .Select(static bb => bb.Value?.ToString() ?? string.Empty)));
            if (af == null)
            {
                return new CadNodSidecarData();
            }

            // The counters are set only after a successful parse.
            ac = 1;
            ab.NodXRecordsImported = 1;
            return ToSidecarData(af);
        }
        catch (Exception ba)
        {
            // The exception is reported as a message instead of being rethrown, so the import
            // continues without the sidecar.
            ab.Messages.Add("攵主⁝找牴⁩剭獡摥⁉敐敎摦屄牯i" + ba.Message);
            return new CadNodSidecarData();
        }
    }

    /// <summary>
    /// Copies plugin-owned root entries into the sidecar: a CadDictionary whose entries are all
    /// text XRecords becomes a string map in Dictionaries, and a text-only XRecord becomes a
    /// KeyValueData string. Blank names, the app's own root entry, reserved opaque prefixes and
    /// unreadable objects are skipped. Names already present in ab keep their existing value and
    /// are not counted.
    /// </summary>
    private static void CollectForeignRootEntries(CadDocument aa, CadNodSidecarData ab, ImportStatistics ac)
    {
        try
        {
            foreach (var name in aa.RootDictionary.EntryNames)
            {
                if (string.IsNullOrWhiteSpace(name) ||
                    name.Equals(SeltaNoCadMetadataPayload.NodRootDictionaryName, StringComparison.OrdinalIgnoreCase) ||
                    IsReservedEntryName(name) ||
                    !aa.RootDictionary.TryGetEntry<NonGraphicalObject>(name, out var object0) || object0 == null)
                {
                    continue;
                }

                // Object types other than CadDictionary and XRecord match no case and are ignored
                // here.
                switch (object0)
                {
                    case CadDictionary dictionary:
                        if (ab.Dictionaries.ContainsKey(name) || !TryReadDictionaryValues(dictionary, out var values))
                        {
                            continue;
                        }

                        ab.Dictionaries[name] = values;
                        ac.PluginNodDictionariesImported += 1;
                        break;
                    case XRecord xRecord:
                        if (ab.KeyValueData.ContainsKey(name) || !TryReadXRecordText(xRecord, out var text))
                        {
                            continue;
                        }

                        ab.KeyValueData[name] = text;
                        ac.PluginNodValuesImported += 1;
                        break;
                }
            }
        }
        catch (Exception ba)
        {
            // One failure stops the whole loop; entries already copied stay in ab.
            ac.Messages.Add("攵⁝找⁩剭⹤楳瑣杩獵敨層捩楯慮物q" + ba.Message);
        }
    }

    /// <summary>
    /// Matches either opaque prefix ignoring case; such names are excluded from plugin value
    /// import.
    /// </summary>
    private static bool IsReservedEntryName(string aa)
    {
        return aa.StartsWith(SeltaNoCadMetadataPayload.OpaqueNodEntryPrefix, StringComparison.OrdinalIgnoreCase) ||
               aa.StartsWith(SeltaNoCadMetadataPayload.OpaqueNodNestedEntryPrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// All-or-nothing: a blank name, a non-XRecord entry or an XRecord failing TryReadXRecordText
    /// empties values and returns false. Example: entries A (text XRecord) and B (nested
    /// dictionary) give false with an empty map. An empty dictionary also gives false because Count
    /// is 0. Keys compare ignoring case, so names differing only in case overwrite one another.
    /// </summary>
    private static bool TryReadDictionaryValues(CadDictionary aa, out Dictionary<string, object?> values)
    {
        values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in aa.EntryNames)
        {
            if (!string.IsNullOrWhiteSpace(name) &&
                aa.TryGetEntry<NonGraphicalObject>(name, out var object0) &&
                object0 is XRecord xRecord &&
                TryReadXRecordText(xRecord, out var text))
            {
                values[name] = text;
                continue;
            }

            // The map is replaced so callers never see a partial result.
            values = [];
            return false;
        }

        return values.Count > 0;
    }

    /// <summary>
    /// Accepts an XRecord only if every entry is code 1 with a string value, except code 280
    /// entries, which are skipped; the strings are joined in order. Example: (280, 0), (1, "ab"),
    /// (1, "cd") gives "abcd", while adding (70, 5) makes it fail. With no code 1 entry it returns
    /// false and an empty string.
    /// </summary>
    private static bool TryReadXRecordText(XRecord aa, out string ab)
    {
        ab = string.Empty;
        var bb = new List<string>();
        foreach (var entry in aa.Entries)
        {
            if (entry.Code == 280)
            {
                continue;
            }

            if (entry.Code != 1 || entry.Value is not string text)
            {
                return false;
            }

            bb.Add(text);
        }

        if (bb.Count == 0)
        {
            return false;
        }

        ab = string.Concat(bb);
        return true;
    }

    /// <summary>
    /// Serialises every root entry not named NodRootDictionaryName and not a key of ab.Dictionaries
    /// into a CadOpaqueNodData tree, stored as JSON under OpaqueNodDictionaryName in KeyValueData.
    /// Unlike CollectForeignRootEntries it keeps XRecords of any value type, dictionary variables
    /// and nested dictionaries, and records unsupported objects as unpreserved. When no entry
    /// qualifies nothing is written, so an existing value under that key stays.
    /// </summary>
    private static void WriteForeignEntries(CadDocument aa, CadNodSidecarData ab, ImportStatistics ac)
    {
        try
        {
            var ad = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                SeltaNoCadMetadataPayload.NodRootDictionaryName
            };
            foreach (var key in ab.Dictionaries.Keys)
            {
                ad.Add(key);
            }

            var ae = new CadOpaqueNodData();
            foreach (var name in aa.RootDictionary.EntryNames)
            {
                if (ad.Contains(name) || !aa.RootDictionary.TryGetEntry<NonGraphicalObject>(name, out var object0) || object0 == null)
                {
                    continue;
                }

                // The name is passed twice: once as the entry name and once as the starting path
                // used in unpreserved messages.
                ae.Entries.Add(ToOpaqueEntry(name, object0, ae, name));
            }

            if (ae.Entries.Count > 0)
            {
                ab.KeyValueData[SeltaNoCadMetadataPayload.OpaqueNodDictionaryName] = JsonSerializer.Serialize(ae, jsonOptions);
                ac.ForeignNodEntriesImported = ae.Entries.Count;
                ac.ForeignNodEntriesUnpreserved = ae.UnpreservedEntries.Count;
                // Only the first 10 unpreserved paths get their own message and the rest are
                // summed up; for example 13 unpreserved entries give 10 messages plus one
                // reporting 3.
                foreach (var item in ae.UnpreservedEntries.Take(10))
                {
                    ac.Messages.Add("猧⁩湮牯敳潧楮敪⁣琡" + item);
                }

                if (ae.UnpreservedEntries.Count > 10)
                {
                    ac.Messages.Add($"{ae.UnpreservedEntries.Count - 10}栠牥来楳整摲牥摯捩敵瑮獵物楴");
                }
            }
        }
        catch (Exception ba)
        {
            // Any failure is reported and the import continues without the opaque snapshot.
            ac.Messages.Add("唧光*#K䙟唧" + ba.Message);
        }
    }

    /// <summary>
    /// Converts one object recursively. XRecords keep every entry through ToXRecordEntry,
    /// dictionary variables keep their value, and dictionaries keep HardOwnerFlag and their
    /// children. Any other type becomes a placeholder of OpaqueUnpreservedKind, and its path ad is
    /// added to ac.UnpreservedEntries, which the whole tree shares. ad grows by a separator and the
    /// child name at each level.
    /// </summary>
    private static CadOpaqueNodEntry ToOpaqueEntry(string aa, NonGraphicalObject ab, CadOpaqueNodData ac, string ad)
    {
        switch (ab)
        {
            case XRecord xRecord:
            {
                var ae = new CadOpaqueNodEntry
                {
                    Name = aa,
                    Kind = SeltaNoCadMetadataPayload.OpaqueXRecordKind,
                    ObjectTypeName = ab.GetType().Name
                };
                foreach (var entry in xRecord.Entries)
                {
                    ae.Records.Add(ToXRecordEntry(entry.Code, entry.Value));
                }

                return ae;
            }
            case DictionaryVariable dictionaryVariable:
                return new CadOpaqueNodEntry
                {
                    Name = aa,
                    Kind = SeltaNoCadMetadataPayload.OpaqueDictionaryVariableKind,
                    ObjectTypeName = ab.GetType().Name,
                    Value = dictionaryVariable.Value ?? string.Empty
                };
            case CadDictionary dictionary:
            {
                var ae = new CadOpaqueNodEntry
                {
                    Name = aa,
                    Kind = SeltaNoCadMetadataPayload.OpaqueDictionaryKind,
                    ObjectTypeName = ab.GetType().Name,
                    HardOwnerFlag = dictionary.HardOwnerFlag
                };
                foreach (var name in dictionary.EntryNames)
                {
                    if (dictionary.TryGetEntry<NonGraphicalObject>(name, out var object0) && object0 != null)
                    {
                        // Children whose lookup fails or returns null are dropped without a
                        // placeholder.
                        ae.Children.Add(ToOpaqueEntry(name, object0, ac, ad + "攧" + name));
                    }
                }

                return ae;
            }
            default:
                ac.UnpreservedEntries.Add(ad + " 湵灳捯敩楦摥摯橢捥⁴祴数" + ab.GetType().Name + "怠据楲楧扩敌瑴");
                return new CadOpaqueNodEntry
                {
                    Name = aa,
                    Kind = SeltaNoCadMetadataPayload.OpaqueUnpreservedKind,
                    ObjectTypeName = ab.GetType().Name
                };
        }
    }

    /// <summary>
    /// Maps a group value to a type tag and an invariant-culture string that FromXRecordEntry can
    /// parse back. Floats and doubles use the R format to round-trip; points are joined with
    /// semicolons, e.g. XYZ(1, 2.5, -3) gives "1;2.5;-3". A byte is tagged as Int16, so it returns
    /// as a short. Unlisted types fall back to Convert.ToString under OpaqueToStringKind.
    /// </summary>
    private static CadOpaqueXRecordEntry ToXRecordEntry(int aa, object? ab)
    {
        var (string0, string1) = ab switch
        {
            null => (SeltaNoCadMetadataPayload.OpaqueNullKind, string.Empty),
            string text => (SeltaNoCadMetadataPayload.OpaqueStringKind, text),
            bool boolValue => (SeltaNoCadMetadataPayload.OpaqueBoolKind, boolValue ? "1" : "0"),
            byte byteValue => (SeltaNoCadMetadataPayload.OpaqueInt16Kind, byteValue.ToString(CultureInfo.InvariantCulture)),
            short shortValue => (SeltaNoCadMetadataPayload.OpaqueInt16Kind, shortValue.ToString(CultureInfo.InvariantCulture)),
            int intValue => (SeltaNoCadMetadataPayload.OpaqueInt32Kind, intValue.ToString(CultureInfo.InvariantCulture)),
            long longValue => (SeltaNoCadMetadataPayload.OpaqueInt64Kind, longValue.ToString(CultureInfo.InvariantCulture)),
            ulong ulongValue => (SeltaNoCadMetadataPayload.OpaqueUInt64Kind, ulongValue.ToString(CultureInfo.InvariantCulture)),
            float floatValue => (SeltaNoCadMetadataPayload.OpaqueFloatKind, floatValue.ToString("R", CultureInfo.InvariantCulture)),
            double doubleValue => (SeltaNoCadMetadataPayload.OpaqueDoubleKind, doubleValue.ToString("R", CultureInfo.InvariantCulture)),
            byte[] bytes => (SeltaNoCadMetadataPayload.OpaqueBinaryKind, Convert.ToBase64String(bytes)),
            XYZ point3D => (SeltaNoCadMetadataPayload.OpaquePoint3DKind, $"{point3D.X.ToString("R", CultureInfo.InvariantCulture)};{point3D.Y.ToString("R", CultureInfo.InvariantCulture)};{point3D.Z.ToString("R", CultureInfo.InvariantCulture)}"),
            XY point2D => (SeltaNoCadMetadataPayload.OpaquePoint2DKind, $"{point2D.X.ToString("R", CultureInfo.InvariantCulture)};{point2D.Y.ToString("R", CultureInfo.InvariantCulture)}"),
            _ => (SeltaNoCadMetadataPayload.OpaqueToStringKind, Convert.ToString(ab, CultureInfo.InvariantCulture) ?? string.Empty)
        };

        return new CadOpaqueXRecordEntry
        {
            Code = aa,
            Type = string0,
            Value = string1
        };
    }

    /// <summary>
    /// Reverses ToXRecordEntry by tag. A parse error yields null, and so do unreadable points,
    /// because the point parsers return null; CreateObjectFromEntry then leaves that entry out.
    /// Unlisted tags, including OpaqueToStringKind, come back as the raw string, so the original
    /// type is not restored. Bool is true only for the exact text "1".
    /// </summary>
    private static object? FromXRecordEntry(CadOpaqueXRecordEntry aa)
    {
        try
        {
            return aa.Type switch
            {
                SeltaNoCadMetadataPayload.OpaqueNullKind => null,
                SeltaNoCadMetadataPayload.OpaqueStringKind => aa.Value,
                SeltaNoCadMetadataPayload.OpaqueBoolKind => aa.Value == "1",
                SeltaNoCadMetadataPayload.OpaqueInt16Kind => short.Parse(aa.Value, CultureInfo.InvariantCulture),
                SeltaNoCadMetadataPayload.OpaqueInt32Kind => int.Parse(aa.Value, CultureInfo.InvariantCulture),
                SeltaNoCadMetadataPayload.OpaqueInt64Kind => long.Parse(aa.Value, CultureInfo.InvariantCulture),
                SeltaNoCadMetadataPayload.OpaqueUInt64Kind => ulong.Parse(aa.Value, CultureInfo.InvariantCulture),
                SeltaNoCadMetadataPayload.OpaqueFloatKind => float.Parse(aa.Value, NumberStyles.Float, CultureInfo.InvariantCulture),
                SeltaNoCadMetadataPayload.OpaqueDoubleKind => double.Parse(aa.Value, NumberStyles.Float, CultureInfo.InvariantCulture),
                SeltaNoCadMetadataPayload.OpaqueBinaryKind => Convert.FromBase64String(aa.Value),
                SeltaNoCadMetadataPayload.OpaquePoint3DKind => ParsePoint3d(aa.Value),
                SeltaNoCadMetadataPayload.OpaquePoint2DKind => ParsePoint2d(aa.Value),
                _ => aa.Value
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Needs exactly three semicolon-separated invariant doubles; "1;2" or "1;x;3" gives null
    /// rather than an exception.
    /// </summary>
    private static XYZ? ParsePoint3d(string aa)
    {
        var xx = aa.Split(';');
        if (xx.Length != 3 ||
            !double.TryParse(xx[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ||
            !double.TryParse(xx[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) ||
            !double.TryParse(xx[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
        {
            return null;
        }

        return new XYZ(x, y, z);
    }

    /// <summary>
    /// Same as ParsePoint3d but with exactly two parts.
    /// </summary>
    private static XY? ParsePoint2d(string aa)
    {
        var xx = aa.Split(';');
        if (xx.Length != 2 ||
            !double.TryParse(xx[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ||
            !double.TryParse(xx[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
        {
            return null;
        }

        return new XY(x, y);
    }

    /// <summary>
    /// Finds the opaque JSON under OpaqueNodDictionaryName. The value may be a string or a
    /// string-kind JsonElement, which is how System.Text.Json reads object-typed values back. Any
    /// other value, blank text, bad JSON or data whose HasData is false gives false with an empty
    /// CadOpaqueNodData.
    /// </summary>
    private static bool TryReadOpaqueData(CadNodSidecarData nodSidecarData, out CadOpaqueNodData aa)
    {
        aa = new CadOpaqueNodData();
        if (nodSidecarData == null || !nodSidecarData.KeyValueData.TryGetValue(SeltaNoCadMetadataPayload.OpaqueNodDictionaryName, out var ab))
        {
            return false;
        }

        var ac = ab switch
        {
            string text => text,
            JsonElement jsonElement when jsonElement.ValueKind == JsonValueKind.String => jsonElement.GetString(),
            _ => null
        };
        if (string.IsNullOrWhiteSpace(ac))
        {
            return false;
        }

        try
        {
            var ad = JsonSerializer.Deserialize<CadOpaqueNodData>(ac, jsonOptions);
            if (ad == null || !ad.HasData)
            {
                return false;
            }

            aa = ad;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Recreates opaque entries in the root dictionary without replacing anything. An existing
    /// entry of the same name is merged only when it is a CadDictionary and the stored kind is
    /// OpaqueDictionaryKind, by adding missing children; any other clash counts as skipped. Entries
    /// with no match are built by CreateObjectFromEntry and counted as exported, and a failure on
    /// one entry is counted as skipped while the loop goes on.
    /// </summary>
    private static void ApplyOpaqueEntries(CadDocument aa, CadNodSidecarData nodSidecarData, ExportStatistics ab)
    {
        if (!TryReadOpaqueData(nodSidecarData, out var ac))
        {
            return;
        }

        foreach (var ae in ac.Entries)
        {
            // The app's own root dictionary name is never recreated from opaque data.
            if (string.IsNullOrWhiteSpace(ae.Name) || ae.Name.Equals(SeltaNoCadMetadataPayload.NodRootDictionaryName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            try
            {
                if (aa.RootDictionary.TryGetEntry<NonGraphicalObject>(ae.Name, out var object0) && object0 != null)
                {
                    if (object0 is CadDictionary dictionary && ae.Kind == SeltaNoCadMetadataPayload.OpaqueDictionaryKind)
                    {
                        ApplyChildEntries(dictionary, ae, ab);
                    }
                    else
                    {
                        ab.SkippedMetadataCount += 1;
                    }

                    continue;
                }

                NonGraphicalObject? object1 = CreateObjectFromEntry(ae, ab);
                if (object1 != null)
                {
                    aa.RootDictionary.Add(ae.Name, object1);
                    ab.ForeignNodEntriesExported += 1;
                }
            }
            catch
            {
                ab.SkippedMetadataCount += 1;
            }
        }
    }

    /// <summary>
    /// Adds only children whose names the existing dictionary lacks; existing children are left as
    /// they are and not merged deeper. Each added child counts as one exported entry, though its
    /// descendants are not counted.
    /// </summary>
    private static void ApplyChildEntries(CadDictionary aa, CadOpaqueNodEntry ab, ExportStatistics ac)
    {
        foreach (var ae in ab.Children)
        {
            if (string.IsNullOrWhiteSpace(ae.Name) || aa.ContainsKey(ae.Name))
            {
                continue;
            }

            var object0 = CreateObjectFromEntry(ae, ac);
            if (object0 != null)
            {
                aa.Add(ae.Name, object0);
                ac.ForeignNodEntriesExported += 1;
            }
        }
    }

    /// <summary>
    /// Builds a new object from an opaque entry, recursing into dictionary children. XRecord
    /// entries whose value decodes to null are dropped, so OpaqueNullKind values do not come back.
    /// Blank or duplicate child names keep only the first. Any other kind counts as skipped and
    /// returns null, so nothing is added for it.
    /// </summary>
    private static NonGraphicalObject? CreateObjectFromEntry(CadOpaqueNodEntry aa, ExportStatistics ab)
    {
        switch (aa.Kind)
        {
            case SeltaNoCadMetadataPayload.OpaqueXRecordKind:
            {
                var xRecord = new XRecord(aa.Name);
                foreach (var entry in aa.Records)
                {
                    var value = FromXRecordEntry(entry);
                    if (value != null)
                    {
                        xRecord.CreateEntry(entry.Code, value);
                    }
                }

                return xRecord;
            }
            case SeltaNoCadMetadataPayload.OpaqueDictionaryVariableKind:
                return new DictionaryVariable()
                {
                    Name = aa.Name,
                    Value = aa.Value
                };
            case SeltaNoCadMetadataPayload.OpaqueDictionaryKind:
            {
                var dictionary = new CadDictionary(aa.Name)
                {
                    HardOwnerFlag = aa.HardOwnerFlag
                };
                foreach (var entry in aa.Children)
                {
                    if (string.IsNullOrWhiteSpace(entry.Name) || dictionary.ContainsKey(entry.Name))
                    {
                        continue;
                    }

                    var object0 = CreateObjectFromEntry(entry, ab);
                    if (object0 != null)
                    {
                        dictionary.Add(entry.Name, object0);
                    }
                }

                return dictionary;
            }
            default:
                ab.SkippedMetadataCount += 1;
                return null;
        }
    }

    /// <summary>
    /// Returns false only when the entity is not a metadata carrier. For a carrier it returns true
    /// even when the text is no valid payload; a message is logged and ac stays an empty payload,
    /// so true does not mean a payload was read. For MText, Value is preferred over PlainText.
    /// </summary>
    private static bool TryGetMetadataPayload(Entity aa, ImportStatistics ab, out SeltaNoCadMetadataPayload ac)
    {
        ac = new SeltaNoCadMetadataPayload();
        if (!IsMetadataEntity(aa))
        {
            return false;
        }

        var text = aa switch
        {
            MText mText => mText.Value ?? mText.PlainText ?? string.Empty,
            TextEntity textEntity => textEntity.Value ?? string.Empty,
            _ => string.Empty
        };
        var text2 = DeserializePayload(text);
        if (text2 == null)
        {
            ab.Messages.Add("唧‧ⵐ楳畣慭剨⁥攠据潤敤摳牯田扥灡慳泹灩牯湥祴儠卉");
            return true;
        }

        ac = text2;
        return true;
    }

    private static bool IsMetadataEntity(Entity aa)
    {
        // An entity counts as a carrier if its layer name matches the carrier layer ignoring case,
        // or if its extended data under AppName has any string record equal to PayloadRecordKind;
        // AddLabelEntity sets both.
        if (aa.Layer?.Name.Equals(SeltaNoCadMetadataPayload.MetadataCarrierLayerName, StringComparison.OrdinalIgnoreCase) == true)
        {
            return true;
        }

        if (aa.ExtendedData.TryGet(SeltaNoCadMetadataPayload.AppName, out var extendedData2))
        {
            return extendedData2.Records.Any(static aa => aa.Value is string text && text.Equals(SeltaNoCadMetadataPayload.PayloadRecordKind, StringComparison.OrdinalIgnoreCase));
        }

        return false;
    }

    /// <summary>
    /// Builds the payload for export with ExportVersion 1, the app names passed through
    /// NormalizeAppNames, and a copy of appMetadata, or an empty map when it is null. A null
    /// sidecar is treated as an empty one.
    /// </summary>
    private static SeltaNoCadMetadataPayload BuildMetadataPayload(CadNodSidecarData nodSidecarData, IReadOnlyList<string> aa, Dictionary<string, object?>? appMetadata)
    {
        // Works on a copy so the caller's sidecar is not changed. SeltaNoData is moved to the
        // payload's top level and cleared inside the nested sidecar so it is stored once;
        // ToSidecarData moves it back on import.
        var nodSidecarData2 = CloneSidecarData(nodSidecarData ?? new CadNodSidecarData());
        var dictionary = CloneDictionary(nodSidecarData2.SeltaNoData);
        nodSidecarData2.SeltaNoData = (new Dictionary<string, object?>());
        return new SeltaNoCadMetadataPayload
        {
            ExportVersion = 1,
            NamedObjectDictionary = nodSidecarData2,
            SeltaNoData = dictionary,
            RegisteredApplications = [.. NormalizeAppNames(aa)],
            AppMetadata = appMetadata == null ? ([]) : CloneDictionary(appMetadata)
        };
    }

    /// <summary>
    /// Clones the nested sidecar, or an empty one when it is null, then overwrites its SeltaNoData
    /// with a copy of the payload's top-level SeltaNoData.
    /// </summary>
    private static CadNodSidecarData ToSidecarData(SeltaNoCadMetadataPayload aa)
    {
        var nodSidecarData = CloneSidecarData(aa.NamedObjectDictionary ?? new CadNodSidecarData());
        nodSidecarData.SeltaNoData = CloneDictionary(aa.SeltaNoData);
        return nodSidecarData;
    }

    /// <summary>
    /// Returns null for blank text or any deserialisation error instead of throwing, so callers
    /// only check for null. It uses the same jsonOptions that WriteForeignEntries uses to
    /// serialise.
    /// </summary>
    private static SeltaNoCadMetadataPayload? DeserializePayload(string aa)
    {
        if (string.IsNullOrWhiteSpace(aa))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<SeltaNoCadMetadataPayload>(aa, jsonOptions);
        }
        catch
        {
            return null;
        }
    }
}
