/*
 * Reads and edits the lot information on closed parcel polylines in a CAD drawing, and keeps two
 * copies of it in step: an XData record on the polyline and rows in an optional sidecar (NOD)
 * store. ReadPolylineRecord takes the XData first and falls back to a sidecar row matched by
 * entity id or handle. ApplyLotEdit checks the edit form, snapshots the drawing for undo, moves
 * the polyline to the canonical parcel layer, then rewrites the XData, the sidecar values and the
 * parcel rows from one LotInfoEntity. Sidecar rows can arrive as typed dictionaries or as
 * JsonElement arrays, so the readers accept both. LotEditCommand holds before and after snapshots
 * of entities, layers, the current layer and the sidecar data.
 */
using System.Globalization;
using System.Text.Json;
using CadImport;
using Collections;
using Localization;
using Platform;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Parcel;

namespace ParcelImport;

public sealed class ParcelLotEditor

{
    /// <summary>
    /// Accepted parcel types. Matching against this array is case-insensitive, and the array's own
    /// spelling is what NormalizeParcelLayerName returns and what the polyline's layer is set to.
    /// </summary>
    public static readonly string[] ParcelLayerNames = [CadDocumentLayerService.ParcelLayer, CadDocumentLayerService.PinLayer, CadDocumentLayerService.LandCommentLayer, CadDocumentLayerService.LandCommentDisplayLayer, CadDocumentLayerService.LandCommentCalcLayer, CadDocumentLayerService.LandCommentLeaderLayer];

    /// <summary>
    /// If TryReadLotInfo succeeds, its XData result wins and the sidecar is never read. Otherwise a
    /// matching sidecar row replaces it. If no row matches, the lotInfo produced by TryReadLotInfo
    /// is kept. The fromXData flag tells the caller which source was used.
    /// </summary>
    public PolylineLotRecord ReadPolylineRecord(ScPolyline polyline, CadNodSidecarData nodData)
    {
        bool fromXData = LotInfoBuilder.TryReadLotInfo(polyline, out LotInfoEntity lotInfo);
        if (!fromXData && TryReadSidecarLotInfo(polyline, nodData, out LotInfoEntity sidecarInfo))
        {
            lotInfo = sidecarInfo;
        }
        // Neither source may name a layer, so the polyline's current layer fills the gap.
        if (string.IsNullOrWhiteSpace(lotInfo.LayerName))
        {
            LotInfoEntity updated = lotInfo with { LayerName = polyline.LayerName };
            lotInfo = updated;
        }
        return new PolylineLotRecord(polyline, lotInfo, fromXData);
    }

    /// <summary>
    /// Every check runs before anything is changed. A failure returns without an undo entry, layer
    /// change or metadata write. Only after all checks pass is the undo snapshot pushed, and it is
    /// pushed before the first change so that it holds the state before the edit.
    /// </summary>
    public EditLotInfoUpdateResult ApplyLotEdit(CadDrawing drawing, CadNodSidecarData? nodData, ScPolyline? polyline, ParcelDetails details, bool recordUndo)
    {
        // The polyline must be one of this drawing's entities. A polyline left over from another
        // drawing or from an undo is rejected.
        if (polyline == null || !drawing.Entities.Contains(polyline))
        {
            return EditLotInfoUpdateResult.Failure("U gēng xīn Parcel Info shí wèi zhǎo dào shēn zài Lot line.");
        }
        if (!polyline.IsClosed || polyline.Vertices.Count < 3)
        {
            return EditLotInfoUpdateResult.Failure("Jǐn bì hé de Lot line cái kě yǐ biān jí Parcel Info.");
        }
        if (!IsParcelLayer(details.ParcelType))
        {
            return EditLotInfoUpdateResult.Failure("Parcel Type bì xū shì Lot huò Multiple lease.");
        }
        if (string.IsNullOrWhiteSpace(details.LotNumber))
        {
            return EditLotInfoUpdateResult.Failure("Lot No. bù néng wéi kōng.");
        }
        // NumberStyles.Integer with the invariant culture accepts " 3 " and "-3" but rejects "3.0"
        // and "1,000".
        if (!int.TryParse(details.PriorityNumber, NumberStyles.Integer, CultureInfo.InvariantCulture, out int priorityNumber))
        {
            return EditLotInfoUpdateResult.Failure("Priority No. bì xū shì zhěng shù.");
        }
        if (!int.TryParse(details.ObjectCount, NumberStyles.Integer, CultureInfo.InvariantCulture, out int objectCount))
        {
            return EditLotInfoUpdateResult.Failure("Object Count bì xū shì zhěng shù.");
        }
        if (recordUndo)
        {
            drawing.PushUndo(new LotEditCommand("U gēng xīn Parcel Info", drawing, nodData));
        }
        // Cannot throw here, because IsParcelLayer has already confirmed that the trimmed type
        // matches an entry in ParcelLayerNames.
        string text = NormalizeParcelLayerName(details.ParcelType);
        EnsureParcelLayer(drawing, text);
        if (!polyline.LayerName.Equals(text, StringComparison.OrdinalIgnoreCase))
        {
            polyline.SetLayerName(text);
        }
        // The area is always recomputed from the vertices. Math.Abs drops the sign that the vertex
        // winding gives to the signed area, so a clockwise square of side 10 stores 100, not -100.
        // The block number is stored without its prefix.
        LotInfoEntity lotInfo = new LotInfoEntity(polyline.Id.ToString(), polyline.EnsureHandle(), text, details.LotNumber.Trim(), details.Claimant.Trim(), priorityNumber, objectCount, StripBlockPrefix(details.BlockNumber), Math.Abs(LotInfoBuilder.PolygonSignedArea(polyline.Vertices)));
        // XData goes on the polyline first. The sidecar write is skipped when nodData is null, so
        // the XData is the only copy in that case.
        WriteLotXData(polyline, lotInfo);
        WriteSidecarLotInfo(nodData, lotInfo);
        drawing.MarkDirty();
        return EditLotInfoUpdateResult.Success(lotInfo);
    }

    /// <summary>
    /// The input is trimmed, so " lot " would match a layer named "LOT". A null name gives false.
    /// </summary>
    public static bool IsParcelLayer(string layerName)
    {
        return Enumerable.Any(ParcelLayerNames, (string name) => name.Equals(layerName?.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Applies the same closed, at-least-three-vertices rule that ApplyLotEdit enforces.
    /// </summary>
    public static bool IsClosedPolygon(ScPolyline polyline)
    {
        return polyline.IsClosed && polyline.Vertices.Count >= 3;
    }

    /// <summary>
    /// Layout of the record: priority and object count as long integers, then lot number and
    /// claimant as strings. A prefixed block string follows only on the pin layer and only when the
    /// block number is not blank. After these come all older items that KeepOtherXDataItems keeps.
    /// That function assumes this leading layout when it decides what to drop.
    /// </summary>
    private static void WriteLotXData(ScPolyline polyline, LotInfoEntity lotInfo)
    {
        List<CadXDataItem> items = [
            CadXDataItem.FromLongInteger(lotInfo.PriorityNumber),
            CadXDataItem.FromLongInteger(lotInfo.ObjectCount),
            CadXDataItem.FromString(lotInfo.LotNumber),
            CadXDataItem.FromString(lotInfo.Claimant)];
        if (lotInfo.LayerName.Equals(CadDocumentLayerService.PinLayer, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(lotInfo.BlockNumber))
        {
            items.Add(CadXDataItem.FromString(StringTable.CachedText12326() + lotInfo.BlockNumber.Trim()));
        }
        items.AddRange(KeepOtherXDataItems(polyline.XData.Items));
        polyline.SetXData(new CadXData
        {
            ApplicationName = ScEntityMetadataRules.XDataNamespace,
            Items = items
        });
    }

    /// <summary>
    /// Drops the items that WriteLotXData is about to write again: the first two integer items
    /// (code 1070 or 1071 with an IntegerValue), the first two code-1000 strings, and any string
    /// carrying the block prefix. Everything else is cloned in its original order. Example: [1071
    /// 5, 1071 2, "A-1", "", prefix+"3", "note"] keeps only ["note"].
    /// </summary>
    private static List<CadXDataItem> KeepOtherXDataItems(IReadOnlyList<CadXDataItem> existingItems)
    {
        List<CadXDataItem> kept = [];
        int integersToSkip = 2;
        int stringsToSkip = 2;
        foreach (CadXDataItem item in existingItems)
        {
            // The unsigned subtraction is true only for codes 1070 and 1071. An integer-coded item
            // without an IntegerValue is not counted and falls through to be kept.
            if ((uint)(item.Code - 1070) <= 1u)
            {
                bool skip;
                if (item.IntegerValue.HasValue)
                {
                    int remaining = integersToSkip;
                    // The counter keeps falling below zero after two hits, so every later integer
                    // item gives skip false and is kept.
                    integersToSkip = remaining - 1;
                    skip = remaining > 0;
                }
                else
                {
                    skip = false;
                }
                if (skip)
                {
                    continue;
                }
            }
            // The first two strings are the old lot number and claimant and are dropped. The
            // counter counts blank strings too, so a blank claimant is dropped like any other.
            if (item.Code == 1000 && stringsToSkip > 0)
            {
                stringsToSkip--;
                continue;
            }
            if (item.Code == 1000 && !string.IsNullOrWhiteSpace(item.StringValue))
            {
                string text = item.StringValue.Trim();
                // The old prefixed block string is dropped, because WriteLotXData writes it fresh.
                if (text.StartsWith(StringTable.CachedText12326(), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Items with these prefixes belong to other features and are kept, carried over
                // after the items written in WriteLotXData, like untagged data from other tools.
                if (text.StartsWith(CadXDataSettings.XDataTreeOrderPrefix, StringComparison.OrdinalIgnoreCase) || text.StartsWith(CadXDataSettings.XDataTreeOrderPrefixAlt, StringComparison.OrdinalIgnoreCase) || text.StartsWith(PlanoBatchRules.XDataTextLinkLinePrefix, StringComparison.OrdinalIgnoreCase) || text.StartsWith(LandCommentRules.XDataCommentPhysicalPrefix, StringComparison.OrdinalIgnoreCase) || text.StartsWith(LandCommentRules.XDataCommentDisplayPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    kept.Add(item.Clone());
                    continue;
                }
            }

            kept.Add(item.Clone());
        }
        return kept;
    }

    /// <summary>
    /// Does nothing without a sidecar. Otherwise it writes the same values in three places. One is
    /// a flat key-value set, where several fields appear under both an Sc-prefixed key and a plain
    /// key and numbers are held as invariant strings. The others are the upserted parcel row and
    /// two copied row sections.
    /// </summary>
    private static void WriteSidecarLotInfo(CadNodSidecarData? nodData, LotInfoEntity lotInfo)
    {
        if (nodData == null)
        {
            return;
        }
        nodData.ApplicationName = ParcelLotInfoRules.NodApplicationName;
        Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [ParcelLotInfoRules.KeyScIFeatureClass] = ParcelLotInfoRules.ValueCadLot,
            [ParcelLotInfoRules.KeyScFeatureClass] = ParcelLotInfoRules.ValueCadLot,
            [ParcelLotInfoRules.KeyScLayerName] = lotInfo.LayerName,
            [ParcelLotInfoRules.KeyLayerName] = lotInfo.LayerName,
            [ParcelLotInfoRules.KeyScLotNumber] = lotInfo.LotNumber,
            [ParcelLotInfoRules.KeyLotNumber] = lotInfo.LotNumber,
            [ParcelLotInfoRules.KeyScClaimant] = lotInfo.Claimant,
            [ParcelLotInfoRules.KeyScBlockNumber] = lotInfo.BlockNumber,
            [ParcelLotInfoRules.KeyBlockNo] = lotInfo.BlockNumber,
            [ParcelLotInfoRules.KeyScPriorityNo] = lotInfo.PriorityNumber.ToString(CultureInfo.InvariantCulture),
            [ParcelLotInfoRules.KeyScObjectCount] = lotInfo.ObjectCount.ToString(CultureInfo.InvariantCulture),
            [ParcelLotInfoRules.KeyScArea] = lotInfo.Area.ToString(ParcelLotInfoRules.AreaFormat, CultureInfo.InvariantCulture),
            [ParcelLotInfoRules.KeyEntityId] = lotInfo.EntityId,
            [ParcelLotInfoRules.KeyHandle] = lotInfo.Handle,
            [ParcelLotInfoRules.KeyXDataApplication] = ScEntityMetadataRules.XDataNamespace,
            [ParcelLotInfoRules.KeyLastUpdate] = DateTimeOffset.UtcNow.ToString(ParcelLotInfoRules.LastUpdateFormat)
        };
        SidecarStore.StoreValueSet(nodData, ParcelLotInfoRules.KeyValueDataSection, values, mirrorToDictionary: true);
        // The existing rows are read back, whether they are typed or JsonElement, and the lot's
        // row is updated in place or appended.
        List<Dictionary<string, object>> rows = ReadParcelRows(nodData.SeltaNoData.TryGetValue(ParcelLotInfoRules.NodSectionParcels, out object obj) ? obj : null);
        UpsertParcelRow(rows, lotInfo);
        nodData.SeltaNoData[ParcelLotInfoRules.NodSectionParcels] = rows;
        // Each section receives its own dictionary per row. An edit to one section's row therefore
        // does not show in the others, though the values inside are shared.
        nodData.SeltaNoData[ParcelLotInfoRules.NodSectionParceles] = rows.Select((Dictionary<string, object> parcel) => new Dictionary<string, object>(parcel, StringComparer.OrdinalIgnoreCase)).ToList();
        nodData.SeltaNoData[ParcelLotInfoRules.NodSectionMultiLeasing] = rows.Select((Dictionary<string, object> parcel) => new Dictionary<string, object>(parcel, StringComparer.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// When it fails, lotInfo is left as FromEntity(polyline). Rows from the parcels section are
    /// searched before those from the second section, and the first row whose entity id or handle
    /// matches, case-insensitively, is used.
    /// </summary>
    private static bool TryReadSidecarLotInfo(ScPolyline polyline, CadNodSidecarData? nodData, out LotInfoEntity lotInfo)
    {
        lotInfo = LotInfoEntity.FromEntity(polyline);
        if (nodData == null)
        {
            return false;
        }
        List<Dictionary<string, object>> rows = [];
        if (nodData.SeltaNoData.TryGetValue(ParcelLotInfoRules.NodSectionParcels, out object value))
        {
            rows.AddRange(ReadParcelRows(value));
        }
        if (nodData.SeltaNoData.TryGetValue(ParcelLotInfoRules.NodSectionParceles, out object value2))
        {
            rows.AddRange(ReadParcelRows(value2));
        }
        string entityId = polyline.Id.ToString();
        // EnsureHandle can assign a handle to the polyline, so this read can change the entity.
        string handle = polyline.EnsureHandle();
        Dictionary<string, object>? dictionary = rows.FirstOrDefault((Dictionary<string, object> row) => string.Equals(Convert.ToString(row.GetValueOrDefault(ParcelLotInfoRules.KeyEntityId), CultureInfo.InvariantCulture), entityId, StringComparison.OrdinalIgnoreCase) || string.Equals(Convert.ToString(row.GetValueOrDefault(ParcelLotInfoRules.KeyHandle), CultureInfo.InvariantCulture), handle, StringComparison.OrdinalIgnoreCase));
        if (dictionary == null)
        {
            return false;
        }
        string text = ReadFirstString(dictionary, ParcelLotInfoRules.KeyScLotNumber, ParcelLotInfoRules.KeyLotNumber, ParcelLotInfoRules.KeyLotNo);
        // Missing values fall back as follows: layer to the polyline's layer, priority to
        // LotSuffixToNumber of the lot number, object count to 0. Each string field takes the
        // first non-blank key in the listed order. The area comes from the vertices, not from the
        // row.
        lotInfo = new LotInfoEntity(entityId, handle, FirstNonEmpty(ReadFirstString(dictionary, ParcelLotInfoRules.KeyLayerName, ParcelLotInfoRules.KeyScLayerName), polyline.LayerName), text, ReadFirstString(dictionary, ParcelLotInfoRules.KeyScClaimant, ParcelLotInfoRules.KeyClaimant), ReadInt(dictionary, ParcelLotInfoRules.KeyScPriorityNo, LotInfoBuilder.LotSuffixToNumber(text)), ReadInt(dictionary, ParcelLotInfoRules.KeyScObjectCount, 0), StripBlockPrefix(ReadFirstString(dictionary, ParcelLotInfoRules.KeyScBlockNumber, ParcelLotInfoRules.KeyBlockNo)), Math.Abs(LotInfoBuilder.PolygonSignedArea(polyline.Vertices)));
        return true;
    }

    /// <summary>
    /// A value that is neither typed rows nor a JSON array gives an empty list, and a null value
    /// does too. After a System.Text.Json round trip, object-typed values come back as JsonElement,
    /// which is why that shape is handled. Typed rows are copied into new case-insensitive
    /// dictionaries.
    /// </summary>
    private static List<Dictionary<string, object>> ReadParcelRows(object? value)
    {
        List<Dictionary<string, object>> rows = [];
        object obj = value;
        if (obj is IEnumerable<Dictionary<string, object>> dictionaries)
        {
            rows.AddRange(dictionaries.Select((Dictionary<string, object> item) => new Dictionary<string, object>(item, StringComparer.OrdinalIgnoreCase)));
        }
        else if (obj is JsonElement { ValueKind: JsonValueKind.Array } jsonElement)
        {
            foreach (JsonElement item in jsonElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                Dictionary<string, object> dictionary = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (JsonProperty item2 in item.EnumerateObject())
                {
                    // String properties are unwrapped. Any other kind is kept as its raw JSON
                    // text, for example 12 as "12", which ReadInt can still parse.
                    dictionary[item2.Name] = ((item2.Value.ValueKind == JsonValueKind.String) ? item2.Value.GetString() : item2.Value.ToString());
                }
                rows.Add(dictionary);
            }
        }
        return rows;
    }

    /// <summary>
    /// Only the first row that matches by entity id or handle is updated. Its keys are overwritten
    /// and any keys not in the new row stay as they were. With no match, the new row is appended.
    /// </summary>
    private static void UpsertParcelRow(List<Dictionary<string, object>> rows, LotInfoEntity lotInfo)
    {
        Dictionary<string, object> newValues = BuildParcelRow(lotInfo);
        int num = rows.FindIndex((Dictionary<string, object> existing) => string.Equals(Convert.ToString(existing.GetValueOrDefault(ParcelLotInfoRules.KeyEntityId), CultureInfo.InvariantCulture), lotInfo.EntityId, StringComparison.OrdinalIgnoreCase) || string.Equals(Convert.ToString(existing.GetValueOrDefault(ParcelLotInfoRules.KeyHandle), CultureInfo.InvariantCulture), lotInfo.Handle, StringComparison.OrdinalIgnoreCase));
        if (num >= 0)
        {
            foreach (KeyValuePair<string, object> item in newValues)
            {
                rows[num][item.Key] = item.Value;
            }
        }
        else
        {
            rows.Add(newValues);
        }
    }

    /// <summary>
    /// Unlike the key-value set, the row stores priority, object count and area as numbers, not
    /// strings. The last entry is the update time in UTC, keyed by StringTable.bMd().
    /// </summary>
    private static Dictionary<string, object> BuildParcelRow(LotInfoEntity lotInfo)
    {
        return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            [ParcelLotInfoRules.KeyEntityId] = lotInfo.EntityId,
            [ParcelLotInfoRules.KeyHandle] = lotInfo.Handle,
            [ParcelLotInfoRules.KeyLayerName] = lotInfo.LayerName,
            [ParcelLotInfoRules.KeyScLayerName] = lotInfo.LayerName,
            [ParcelLotInfoRules.KeyLotNumber] = lotInfo.LotNumber,
            [ParcelLotInfoRules.KeyScLotNumber] = lotInfo.LotNumber,
            [ParcelLotInfoRules.KeyScClaimant] = lotInfo.Claimant,
            [ParcelLotInfoRules.KeyBlockNo] = lotInfo.BlockNumber,
            [ParcelLotInfoRules.KeyScBlockNumber] = lotInfo.BlockNumber,
            [ParcelLotInfoRules.KeyScPriorityNo] = lotInfo.PriorityNumber,
            [ParcelLotInfoRules.KeyScObjectCount] = lotInfo.ObjectCount,
            [ParcelLotInfoRules.KeyScArea] = lotInfo.Area,
            [ParcelLotInfoRules.KeyXDataApplication] = ScEntityMetadataRules.XDataNamespace,
            [StringTable.bMd()] = DateTimeOffset.UtcNow.ToString(ParcelLotInfoRules.LastUpdateFormat)
        };
    }

    /// <summary>
    /// A layer with a standard spec is fetched or created through LayerStandards. Any other name is
    /// imported with a default colour and line type. The drawing is marked dirty only when that
    /// layer did not exist before.
    /// </summary>
    private static void EnsureParcelLayer(CadDrawing drawing, string layerName)
    {
        if (LayerStandards.TryGetLayerSpec(layerName, out LayerInfo requiredLayer))
        {
            LayerStandards.GetOrCreateLayer(drawing, layerName);
            return;
        }
        bool layerExisted = drawing.Layers.FindLayer(layerName) != null;
        drawing.Layers.ImportLayer(new CadLayer(layerName, GetDefaultLayerColor(layerName), ScLineSettingsRules.DefaultLineType, -1f));
        if (!layerExisted)
        {
            drawing.MarkDirty();
        }
    }

    /// <summary>
    /// Maps the leader, display and comment layers to colour names. The comment layer and every
    /// other layer share the same value.
    /// </summary>
    private static string GetDefaultLayerColor(string? layerName)
    {
        return layerName switch
        {
            var value when value == CadDocumentLayerService.LandCommentLeaderLayer => StringTable.bhH(),
            var value when value == CadDocumentLayerService.LandCommentDisplayLayer => StringTable.bhG(),
            var value when value == CadDocumentLayerService.LandCommentLayer => StringTable.bhh(),
            _ => StringTable.bhh(),
        };
    }

    private static string NormalizeParcelLayerName(string parcelType)
    {
        return ParcelLayerNames.First((string name) => name.Equals(parcelType.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Trims the text, removes the block prefix if present (case-insensitive), then trims again.
    /// Prefix followed by " 7 " gives "7", and "7" is returned unchanged.
    /// </summary>
    private static string StripBlockPrefix(string blockNumber)
    {
        string text = blockNumber.Trim();
        if (!text.StartsWith(StringTable.CachedText12326(), StringComparison.OrdinalIgnoreCase))
        {
            return text;
        }

        return text[StringTable.CachedText12326().Length..].Trim();
    }

    /// <summary>
    /// Returns the first value whose string form is not blank, trimmed. If none of the keys has
    /// such a value, it returns an empty string.
    /// </summary>
    private static string ReadFirstString(IReadOnlyDictionary<string, object> row, params string[] keys)
    {
        foreach (string key in keys)
        {
            if (row.TryGetValue(key, out object? value) && !string.IsNullOrWhiteSpace(Convert.ToString(value, CultureInfo.InvariantCulture)))
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture)!.Trim();
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Accepts an int, a long, a JSON number that fits in an int, or anything whose invariant
    /// string parses as an integer. Examples: "12" gives 12, "12.5" gives the fallback, and a
    /// missing key gives the fallback. A long beyond the int range throws OverflowException because
    /// of the checked cast.
    /// </summary>
    private static int ReadInt(IReadOnlyDictionary<string, object> row, string key, int fallback)
    {
        if (!row.TryGetValue(key, out object? value))
        {
            return fallback;
        }
        int result;
        return value switch
        {
            int num => num,
            long value2 => checked((int)value2),
            JsonElement { ValueKind: JsonValueKind.Number } jsonElement when jsonElement.TryGetInt32(out int value3) => value3,
            _ => int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : fallback,
        };
    }

    private static string FirstNonEmpty(params string[] values)
    {
        foreach (string text in values)
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                return text.Trim();
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Undo entry for a lot edit. It stores cloned copies of the whole entity list, all layers, the
    /// current layer and the sidecar, so Undo and Redo replace state wholesale rather than
    /// reversing single changes.
    /// </summary>
    private sealed class LotEditCommand : IUndoAction

    {
        private readonly List<ScEntity> entitiesBefore;

        private readonly List<CadLayer> layersBefore;

        private readonly string? currentLayerBefore;

        /// <summary>
        /// The live sidecar object, which Undo and Redo write into in place so that holders of the
        /// reference see the restored data.
        /// </summary>
        private readonly CadNodSidecarData? targetNodData;

        private readonly CadNodSidecarData? nodDataBefore;

        private List<ScEntity>? entitiesAfter;

        private List<CadLayer>? layersAfter;

        private string? currentLayerAfter;

        private CadNodSidecarData? nodDataAfter;

        private readonly string name;

        public string Name => this.name;

        /// <summary>
        /// Runs before the edit, so these fields hold the state before it. The sidecar is
        /// deep-copied through JSON.
        /// </summary>
        public LotEditCommand(string name, CadDrawing drawing, CadNodSidecarData? targetNodData)
        {
            this.name = name;
            this.entitiesBefore = CloneEntities(drawing.Entities);
            this.layersBefore = CloneLayers(drawing.Layers.Layers);
            this.currentLayerBefore = drawing.CurrentLayerName;
            this.targetNodData = targetNodData;
            this.nodDataBefore = targetNodData == null ? null : CloneNodData(targetNodData);
        }

        /// <summary>
        /// Each part of the after-state is recorded only once. Later calls do not overwrite what
        /// the first call stored.
        /// </summary>
        public void Capture(CadDrawing drawing)
        {
            if (this.entitiesAfter == null)
            {
                this.entitiesAfter = CloneEntities(drawing.Entities);
            }
            if (this.layersAfter == null)
            {
                this.layersAfter = CloneLayers(drawing.Layers.Layers);
            }
            if (this.currentLayerAfter == null)
            {
                this.currentLayerAfter = drawing.CurrentLayerName;
            }
            if (this.targetNodData != null && this.nodDataAfter == null)
            {
                this.nodDataAfter = CloneNodData(this.targetNodData);
            }
        }

        public void Undo(CadDrawing drawing)
        {
            drawing.ReplaceEntitiesAndLayers(this.entitiesBefore, this.layersBefore, this.currentLayerBefore);
            if (this.targetNodData != null && this.nodDataBefore != null)
            {
                RestoreNodData(this.targetNodData, this.nodDataBefore);
            }
        }

        /// <summary>
        /// Redo does nothing for the drawing until Capture has stored the after-state. A missing
        /// current layer falls back to StringTable.n().
        /// </summary>
        public void Redo(CadDrawing drawing)
        {
            if (this.entitiesAfter != null && this.layersAfter != null)
            {
                drawing.ReplaceEntitiesAndLayers(this.entitiesAfter, this.layersAfter, this.currentLayerAfter ?? StringTable.n());
            }
            if (this.targetNodData != null && this.nodDataAfter != null)
            {
                RestoreNodData(this.targetNodData, this.nodDataAfter);
            }
        }

        private static List<ScEntity> CloneEntities(IReadOnlyList<ScEntity> entities)
        {
            return entities.Select((ScEntity entity) => entity.Clone()).ToList();
        }

        private static List<CadLayer> CloneLayers(IReadOnlyList<CadLayer> layers)
        {
            // Copies name, colour, line type, weight and the five state flags into new layer
            // objects, so later edits to the drawing's layers leave the snapshot alone.
            return layers.Select((CadLayer layer) => new CadLayer(layer.Name, layer.ColorName, layer.LineTypeName, layer.LineWeight)
            {
                IsOn = layer.IsOn,
                IsFrozen = layer.IsFrozen,
                IsLocked = layer.IsLocked,
                IsPlotEnabled = layer.IsPlotEnabled,
                IsCurrent = layer.IsCurrent
            }).ToList();
        }

        private static CadNodSidecarData CloneNodData(CadNodSidecarData source)
        {
            string json = JsonSerializer.Serialize(source);
            // A null result from deserialisation is replaced by an empty sidecar object rather
            // than returned as null.
            return JsonSerializer.Deserialize<CadNodSidecarData>(json) ?? new CadNodSidecarData();
        }

        /// <summary>
        /// The snapshot is copied before its collections are attached, so later edits to the
        /// target do not change the stored snapshot.
        /// </summary>
        private static void RestoreNodData(CadNodSidecarData target, CadNodSidecarData source)
        {
            CadNodSidecarData copy = CloneNodData(source);
            target.ApplicationName = copy.ApplicationName;
            target.Dictionaries = copy.Dictionaries;
            target.KeyValueData = copy.KeyValueData;
            target.SeltaNoData = copy.SeltaNoData;
        }
    }
}
