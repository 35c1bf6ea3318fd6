/*
 * Validates a closed parcel polyline, derives its lot metadata and writes it in two places: as
 * XData items on the entity and as sidecar records in the nodData object. ApplyLotInfo checks the
 * polyline and its layer against the options. It fills each field from the options first, then
 * from XData already read by TryReadLotInfo, then from defaults. It passes the result to
 * WriteApplicationMetadata and StoreSidecarLotInfo before marking the drawing dirty.
 * SyncSidecarLotInfo repeats only the read-and-rewrite half for a polyline that already carries
 * XData, and both sidecar paths upsert a row keyed by entity id or handle into LotData and copy
 * that list into ParcelDefinitions.
 */
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Parcel;
using System.Text.Json;
using CadImport;
using Localization;
using Subdivision;

namespace ParcelImport;

/// <summary>Lot Info / parcel XDATA and sidecar lot data (no file IO, no UI).</summary>
public sealed class LotInfoBuilder
{
    /// <summary>
    /// Parcel layers accepted for the strict procedure; every entry also appears in the complex
    /// list below.
    /// </summary>
    private static readonly string[] ParcelLayerNamesStrict =
    [
        DeedLandConstants.LayerBoundary,
        DeedLandConstants.LayerLabel,
        DeedLandConstants.LayerMarking
    ];

    /// <summary>
    /// The complex procedure adds the three on-line layers; ResolveParcelBlockNumber searches one
    /// of them, LayerOnLineToPoint, for an enclosing polygon.
    /// </summary>
    private static readonly string[] ParcelLayerNamesComplex =
    [
        DeedLandConstants.LayerBoundary,
        DeedLandConstants.LayerLabel,
        DeedLandConstants.LayerMarking,
        DeedLandConstants.LayerOnLineToPoint,
        DeedLandConstants.LayerOnLineToLineInside,
        DeedLandConstants.LayerOnLineToLineOutside
    ];

    public const string LotInfoUpperKey = "LOTINFO";
    public const string LotInfoKey = "LotInfo";
    public const string LotDataKey = "LotData";
    public const string ParcelDefinitionsKey = "ParcelDefinitions";

    public IReadOnlyList<string> GetLayerNames(bool isComplexProcedure)
    {
        return isComplexProcedure ? ParcelLayerNamesComplex : ParcelLayerNamesStrict;
    }

    /// <summary>
    /// Case-insensitive membership test, so a layer name in different casing still passes
    /// ApplyLotInfo's layer check.
    /// </summary>
    public bool HasLayerName(string layerName, bool isComplexProcedure)
    {
        return GetLayerNames(isComplexProcedure)
            .Any(layer => layer.Equals(layerName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns a Failure result without touching the drawing when any check fails; on success the
    /// polyline's XData and the sidecar are both rewritten and the drawing is marked dirty.
    /// </summary>
    public LotInfoApplyResult ApplyLotInfo(
        CadDrawing drawing,
        CadNodSidecarData nodData,
        ScPolyline polyline,
        LotInfoCommandOptions options,
        ScPoint markerPoint)
    {
        // A closed ring needs at least three vertices before the area and containment math below
        // gives a meaningful result.
        if (!polyline.IsClosed || polyline.Vertices.Count < 3)
        {
            return LotInfoApplyResult.Failure(LotInfoMessageCatalog.LwSingleShotClosedPolylineRequired);
        }

        if (!HasLayerName(polyline.LayerName, options.IsComplexProcedure))
        {
            return LotInfoApplyResult.Failure(
                $"Selected layer \"{polyline.LayerName}\" is not in the current parcel layer list ({string.Join(", ", GetLayerNames(options.IsComplexProcedure))}).");
        }

        // ParcelClass, when set, narrows the allowed layers to exactly one, compared
        // case-insensitively.
        if (!string.IsNullOrWhiteSpace(options.ParcelClass) &&
            !polyline.LayerName.Equals(options.ParcelClass, StringComparison.OrdinalIgnoreCase))
        {
            return LotInfoApplyResult.Failure(
                $"Selected layer \"{polyline.LayerName}\" does not match ParcelClass \"{options.ParcelClass}\".");
        }

        // The boolean result is ignored: on failure existingMeta still carries the FromEntity
        // values, which serve as the middle fallback below.
        TryReadLotInfo(polyline, out var existingMeta);
        // Precedence is option, then the value already stored on the entity, then the default;
        // FirstNonEmpty trims the winner.
        var lotNumber = FirstNonEmpty(
            options.LotNumber,
            existingMeta.LotNumber,
            GetDefaultLotNumber());
        var claimant = FirstNonEmpty(
            options.Claimant,
            existingMeta.Claimant,
            DeedLandConstants.DefaultClaimantFallback);
        // A positive stored count is kept, so applying again does not renumber; otherwise the
        // number is one more than the count of entities on the same layer.
        var structId = existingMeta.ObjectCount > 0
            ? existingMeta.ObjectCount
            : CountParcelPolylines(drawing, polyline.LayerName) + 1;
        // Priority is always recomputed from the lot number's last character and replaces any
        // stored priority, e.g. lot "12B" gives 2.
        var priorityNumber = LotSuffixToNumber(lotNumber);
        var blockNumber = ResolveParcelBlockNumber(
            drawing,
            polyline,
            markerPoint,
            options,
            existingMeta);

        // Area is the absolute shoelace value, so it is the same whichever way the vertices wind.
        var metadata = new LotInfoEntity(
            EntityId: polyline.Id.ToString("B"),
            Handle: polyline.EnsureHandle(),
            LayerName: polyline.LayerName,
            LotNumber: lotNumber,
            Claimant: claimant,
            PriorityNumber: priorityNumber,
            ObjectCount: structId,
            BlockNumber: blockNumber,
            Area: Math.Abs(PolygonSignedArea(polyline.Vertices)));

        // XData is written before the sidecar so both hold the same metadata record; the sidecar
        // step does nothing when nodData is null.
        WriteApplicationMetadata(polyline, metadata);
        StoreSidecarLotInfo(nodData, metadata, options);
        drawing.MarkDirty();

        return LotInfoApplyResult.Success(metadata);
    }

    public static bool TryReadLotInfo(ScEntity entity, out LotInfoEntity metadata)
    {
        metadata = LotInfoEntity.FromEntity(entity);
        // Returns false when the XData belongs to another application, or when there are no items.
        // The parcel import writes the same items under its own application name, so that name is
        // read too. On any false return, metadata still holds the FromEntity values.
        if (!entity.XData.ApplicationName.Equals(LotInfoContract.LegacyApplicationName, StringComparison.OrdinalIgnoreCase) &&
            !entity.XData.ApplicationName.Equals(StringTable.ParcelXDataAppName(), StringComparison.OrdinalIgnoreCase) ||
            entity.XData.Items.Count == 0)
        {
            return false;
        }

        // Only non-blank strings (code 1000) and integer items (codes 1070/1071) are collected;
        // the tag string and BlockPrefix strings are skipped so positions 0 and 1 line up with lot
        // number and claimant.
        var strings = new List<string>();
        var integers = new List<int>();
        foreach (var item in entity.XData.Items)
        {
            if (item.Code == 1000 && !string.IsNullOrWhiteSpace(item.StringValue))
            {
                var value = item.StringValue.Trim();
                if (!value.Equals(LotInfoContract.AppTag, StringComparison.OrdinalIgnoreCase) &&
                    !value.StartsWith(LotInfoContract.BlockPrefix, StringComparison.Ordinal))
                {
                    strings.Add(value);
                }
            }
            else if (item.Code is 1070 or 1071 && item.IntegerValue.HasValue)
            {
                integers.Add(item.IntegerValue.Value);
            }
        }

        // With no usable strings there is no lot number, so the FromEntity metadata is kept and
        // false returned.
        if (strings.Count == 0)
        {
            return false;
        }

        // The block number comes from the third string when it carries ProcXDataPrefix; otherwise
        // from the first block-style string, taking the text after '='. A block record without '='
        // yields an empty block number.
        var tail = string.Empty;
        if (strings.Count >= 3 &&
            strings[2].StartsWith(LotInfoContract.ProcXDataPrefix, StringComparison.OrdinalIgnoreCase))
        {
            tail = strings[2][LotInfoContract.ProcXDataPrefix.Length..].Trim();
        }
        else
        {
            var procRecord = strings.FirstOrDefault(
                candidate => candidate.StartsWith(LotInfoContract.BlockDefaultPrefix, StringComparison.OrdinalIgnoreCase) ||
                    candidate.StartsWith(LotInfoContract.BlockSimplePrefix, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(procRecord))
            {
                var separator = procRecord.IndexOf('=');
                tail = separator >= 0
                    ? procRecord[(separator + 1)..].Trim()
                    : string.Empty;
            }
        }

        // Integer order mirrors WriteApplicationMetadata: the first is priority, the second object
        // count. A missing priority falls back to the lot suffix number; a missing count becomes
        // 0, which makes ApplyLotInfo assign a new one.
        metadata = new LotInfoEntity(
            EntityId: entity.Id.ToString("B"),
            Handle: entity.EnsureHandle(),
            LayerName: entity.LayerName,
            LotNumber: strings[0],
            Claimant: strings.Count >= 2 ? strings[1] : string.Empty,
            PriorityNumber: integers.Count >= 1 ? integers[0] : LotSuffixToNumber(strings[0]),
            ObjectCount: integers.Count >= 2 ? integers[1] : 0,
            BlockNumber: tail,
            Area: entity is ScPolyline polyline ? Math.Abs(PolygonSignedArea(polyline.Vertices)) : 0);
        return true;
    }

    /// <summary>
    /// Maps the last character of the trimmed lot number to a number. Digits 1-9 give themselves
    /// and '0' gives 10, so "10" gives 10. Latin letters give their alphabet position
    /// case-insensitively, so "5a" gives 1 and "Lot C" gives 3. Blank input or any other final
    /// character gives 0.
    /// </summary>
    public static int LotSuffixToNumber(string lotNumber)
    {
        if (string.IsNullOrWhiteSpace(lotNumber))
        {
            return 0;
        }

        var normalized = lotNumber.Trim();
        var lastChar = normalized[^1];
        if (char.IsDigit(lastChar))
        {
            return lastChar == '0' ? 10 : lastChar - '0';
        }

        if (!char.IsLetter(lastChar))
        {
            return 0;
        }

        return char.ToUpperInvariant(lastChar) - 'A' + 1;
    }

    /// <summary>
    /// Shoelace formula on the precise coordinates; the modulo wraps the last vertex back to the
    /// first to close the ring. For the square (0,0),(1,0),(1,1),(0,1) the terms are 0, 1, 1 and 0,
    /// summing to 2, so the result is 1; positive means counter-clockwise with y pointing up.
    /// </summary>
    public static double PolygonSignedArea(IReadOnlyList<ScPoint> vertices)
    {
        if (vertices.Count < 3)
        {
            return 0;
        }

        double area = 0;
        for (var index = 0; index < vertices.Count; index++)
        {
            var current = vertices[index];
            var next = vertices[(index + 1) % vertices.Count];
            area += current.PreciseX * next.PreciseY - next.PreciseX * current.PreciseY;
        }

        return area / 2;
    }

    /// <summary>
    /// Returns a new list with a repeated closing vertex dropped and winding made non-positive
    /// (clockwise with y up); the input list is not modified.
    /// </summary>
    public static IReadOnlyList<ScPoint> NormalizeVertices(IReadOnlyList<ScPoint> vertices)
    {
        if (vertices.Count < 3)
        {
            return [.. vertices];
        }

        var working = vertices.ToList();
        // The closing point is removed only when there are more than three vertices, so a triangle
        // is never cut to two points; the tolerance is 0.01 drawing units.
        if (working.Count > 3 && ScPoint.PreciseDistance(working[0], working[^1]) <= 0.01f)
        {
            working.RemoveAt(working.Count - 1);
        }

        // Already clockwise or zero-area rings are returned unchanged.
        if (PolygonSignedArea(working) <= 0)
        {
            return working;
        }

        // Reversal keeps the first vertex in place: the square above becomes
        // (0,0),(0,1),(1,1),(1,0), with area -1.
        var reversed = new List<ScPoint>(working.Count) { working[0] };
        for (var index = working.Count - 1; index >= 1; index--)
        {
            reversed.Add(working[index]);
        }

        return reversed;
    }

    /// <summary>
    /// Re-reads the entity's XData, writes it back, then refreshes the sidecar. Returns false only
    /// when no readable lot data is found, and true even when nodData is null.
    /// </summary>
    public static bool SyncSidecarLotInfo(
        CadNodSidecarData? nodData,
        ScPolyline polyline)
    {
        if (!TryReadLotInfo(polyline, out var metadata))
        {
            return false;
        }

        // Rewriting moves items read under the parcel import application name into the legacy name
        // and layout.
        WriteApplicationMetadata(polyline, metadata);

        if (nodData is null)
        {
            return true;
        }

        var rows = ReadSeltaNoLotDataRows(
            nodData.SeltaNoData.TryGetValue(SeltaNoDefinitionsKeys.LotData, out var lotDataRaw) ? lotDataRaw : null);
        MergeIntoSeltaNoRows(rows, metadata);
        nodData.SeltaNoData[SeltaNoDefinitionsKeys.LotData] = rows;
        // ParcelDefinitions receives fresh dictionary copies, so later edits to a row in one list
        // do not show up in the other.
        nodData.SeltaNoData[SeltaNoDefinitionsKeys.ParcelDefinitions] = rows.Select(static row => new Dictionary<string, object?>(row, StringComparer.OrdinalIgnoreCase)).ToList();

        // Unlike StoreSidecarLotInfo's value set, this one has no Procedure entry, because no
        // options are passed in.
        var lotInfoStrings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [SeltaNoDefinitionsKeys.SchemaVersion] = SeltaNoDefinitionsKeys.SchemaVersionValue,
            [SeltaNoDefinitionsKeys.SchemaVersionCamel] = SeltaNoDefinitionsKeys.SchemaVersionValue,
            [SeltaNoDefinitionsKeys.LayerName] = metadata.LayerName,
            [SeltaNoDefinitionsKeys.ParcelLayer] = metadata.LayerName,
            [SeltaNoDefinitionsKeys.LotNumber] = metadata.LotNumber,
            [SeltaNoDefinitionsKeys.LotNumberCamel] = metadata.LotNumber,
            [SeltaNoDefinitionsKeys.Claimant] = metadata.Claimant,
            [SeltaNoDefinitionsKeys.BlockNumber] = metadata.BlockNumber,
            [SeltaNoDefinitionsKeys.BlockNumberCamel] = metadata.BlockNumber,
            [SeltaNoDefinitionsKeys.PriorityNumber] = metadata.PriorityNumber.ToString(System.Globalization.CultureInfo.InvariantCulture),
            [SeltaNoDefinitionsKeys.ObjectCount] = metadata.ObjectCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
            [SeltaNoDefinitionsKeys.Area] = metadata.Area.ToString(SeltaNoDefinitionsKeys.AreaFormat, System.Globalization.CultureInfo.InvariantCulture),
            [SeltaNoDefinitionsKeys.EntityId] = metadata.EntityId,
            [SeltaNoDefinitionsKeys.Handle] = metadata.Handle,
            [SeltaNoDefinitionsKeys.XdataApplication] = LotInfoContract.LegacyApplicationName,
            [SeltaNoDefinitionsKeys.LastUpdatedUtc] = DateTimeOffset.UtcNow.ToString("O")
        };

        SidecarStore.MergeValueSet(
            nodData,
            SeltaNoDefinitionsKeys.LotInfo,
            lotInfoStrings,
            true);
        return true;
    }

    /// <summary>
    /// Even-odd ray cast: each edge whose y-range straddles the point and whose crossing lies to
    /// the right of the point toggles inside. An open polyline or one with fewer than three
    /// vertices returns false.
    /// </summary>
    public static bool PolygonContainsPoint(ScPolyline polyline, ScPoint point)
    {
        var vertices = polyline.Vertices;
        if (!polyline.IsClosed || vertices.Count < 3)
        {
            return false;
        }

        // j trails i by one and starts at the last vertex, so the closing edge is tested first.
        var inside = false;
        for (int i = 0, j = vertices.Count - 1; i < vertices.Count; j = i++)
        {
            var vi = vertices[i];
            var vj = vertices[j];
            if ((vi.PreciseY > point.PreciseY) != (vj.PreciseY > point.PreciseY) &&
                point.PreciseX < (vj.PreciseX - vi.PreciseX) * (point.PreciseY - vi.PreciseY) / (vj.PreciseY - vi.PreciseY == 0 ? double.Epsilon : vj.PreciseY - vi.PreciseY) + vi.PreciseX)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>
    /// Item layout: priority and object count as long integers, then lot number, claimant, an
    /// optional block string, and finally the retained earlier items. TryReadLotInfo reads the
    /// first two integers and first two strings in that order.
    /// </summary>
    private static void WriteApplicationMetadata(ScEntity entity, LotInfoEntity metadata)
    {
        // The block string is written only for label-layer parcels that have a block number.
        var includeBlockItems = metadata.LayerName.Equals(
                DeedLandConstants.LayerLabel,
                StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(metadata.BlockNumber);

        // Retained items are collected from the old XData before it is replaced, so the previous
        // values are dropped rather than duplicated.
        var retainedLegacyItems = GetRetainedLegacyItems(entity.XData.Items, includeBlockItems);
        List<CadXDataItem> items =
        [
            CadXDataItem.FromLongInteger(metadata.PriorityNumber),
            CadXDataItem.FromLongInteger(metadata.ObjectCount),
            CadXDataItem.FromString(metadata.LotNumber),
            CadXDataItem.FromString(metadata.Claimant)
        ];
        if (includeBlockItems)
        {
            items.Add(CadXDataItem.FromString(StringTable.CachedText12326() + metadata.BlockNumber.Trim()));
        }

        items.AddRange(retainedLegacyItems);
        entity.SetXData(new CadXData
        {
            ApplicationName = LotInfoContract.LegacyApplicationName,
            Items = items
        });
    }

    /// <summary>
    /// Skips the first two integer items and the first two non-blank strings, which hold the
    /// previous priority, count, lot number and claimant. Later strings are dropped if they are
    /// block records that a new block string replaces, or if they are the tag or
    /// procedure-prefixed. Everything else, including blank strings, is cloned.
    /// </summary>
    private static List<CadXDataItem> GetRetainedLegacyItems(IReadOnlyList<CadXDataItem> items, bool includeBlockItems)
    {
        var retained = new List<CadXDataItem>();
        var pendingScalarOmits = 2;
        var pendingStringOmits = 2;
        foreach (var item in items)
        {
            if (item.Code is 1070 or 1071 && item.IntegerValue.HasValue && pendingScalarOmits > 0)
            {
                pendingScalarOmits--;
                continue;
            }

            if (item.Code == 1000 && !string.IsNullOrWhiteSpace(item.StringValue))
            {
                var value = item.StringValue.Trim();
                if (pendingStringOmits > 0)
                {
                    pendingStringOmits--;
                    continue;
                }

                // Block records are kept when no new block string is written, so a write for a
                // non-label layer does not lose them.
                var isBlockItem = value.StartsWith(LotInfoContract.ProcXDataPrefix, StringComparison.OrdinalIgnoreCase) ||
                                  value.StartsWith(LotInfoContract.BlockDefaultPrefix, StringComparison.OrdinalIgnoreCase) ||
                                  value.StartsWith(LotInfoContract.BlockSimplePrefix, StringComparison.OrdinalIgnoreCase);
                if (isBlockItem && includeBlockItems ||
                    !isBlockItem &&
                    (value.Equals(LotInfoContract.AppTag, StringComparison.OrdinalIgnoreCase) ||
                     value.StartsWith(LotInfoContract.ProcPrefix, StringComparison.OrdinalIgnoreCase) ||
                     value.StartsWith(LotInfoContract.ParcelProcedurePrefix, StringComparison.OrdinalIgnoreCase) ||
                     value.StartsWith(LotInfoContract.ParcelProcPrefix, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
            }

            retained.Add(item.Clone());
        }

        return retained;
    }

    /// <summary>
    /// Writes a flat string value set, then upserts the lot's row into LotData; does nothing when
    /// nodData is null.
    /// </summary>
    private static void StoreSidecarLotInfo(
        CadNodSidecarData? nodData,
        LotInfoEntity metadata,
        LotInfoCommandOptions options)
    {
        if (nodData is null)
        {
            return;
        }

        // Numbers use the invariant culture, so the decimal separator does not depend on the
        // machine locale.
        var lotInfoStrings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [SeltaNoDefinitionsKeys.SchemaVersion] = SeltaNoDefinitionsKeys.SchemaVersionValue,
            [SeltaNoDefinitionsKeys.SchemaVersionCamel] = SeltaNoDefinitionsKeys.SchemaVersionValue,
            [SeltaNoDefinitionsKeys.Procedure] = options.Procedure,
            [SeltaNoDefinitionsKeys.Claimant] = metadata.Claimant,
            [SeltaNoDefinitionsKeys.ParcelLayer] = metadata.LayerName,
            [SeltaNoDefinitionsKeys.LayerName] = metadata.LayerName,
            [SeltaNoDefinitionsKeys.LotNumber] = metadata.LotNumber,
            [SeltaNoDefinitionsKeys.LotNumberCamel] = metadata.LotNumber,
            [SeltaNoDefinitionsKeys.Claimant] = metadata.Claimant,
            [SeltaNoDefinitionsKeys.BlockNumber] = metadata.BlockNumber,
            [SeltaNoDefinitionsKeys.BlockNumberCamel] = metadata.BlockNumber,
            [SeltaNoDefinitionsKeys.PriorityNumber] = metadata.PriorityNumber.ToString(System.Globalization.CultureInfo.InvariantCulture),
            [SeltaNoDefinitionsKeys.ObjectCount] = metadata.ObjectCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
            [SeltaNoDefinitionsKeys.Area] = metadata.Area.ToString(SeltaNoDefinitionsKeys.AreaFormat, System.Globalization.CultureInfo.InvariantCulture),
            [SeltaNoDefinitionsKeys.EntityId] = metadata.EntityId,
            [SeltaNoDefinitionsKeys.Handle] = metadata.Handle,
            [SeltaNoDefinitionsKeys.XdataApplication] = LotInfoContract.LegacyApplicationName,
            [SeltaNoDefinitionsKeys.LastUpdatedUtc] = DateTimeOffset.UtcNow.ToString("O")
        };

        SidecarStore.MergeValueSet(
            nodData,
            SeltaNoDefinitionsKeys.LotInfo,
            lotInfoStrings,
            true);

        // Existing LotData is rebuilt as a fresh typed list before merging, so the stored value
        // becomes a list of dictionaries whatever form it was read in.
        var rows = ReadSeltaNoLotDataRows(
            nodData.SeltaNoData.TryGetValue(SeltaNoDefinitionsKeys.LotData, out var lotDataRaw) ? lotDataRaw : null);
        MergeIntoSeltaNoRows(rows, metadata);
        nodData.SeltaNoData[SeltaNoDefinitionsKeys.LotData] = rows;
        nodData.SeltaNoData[SeltaNoDefinitionsKeys.ParcelDefinitions] = rows.Select(static row => new Dictionary<string, object?>(row, StringComparer.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// Accepts either a sequence of dictionaries or a JSON array element. Any other value,
    /// including null, gives an empty list, so the next write replaces it.
    /// </summary>
    private static List<Dictionary<string, object?>> ReadSeltaNoLotDataRows(object? raw)
    {
        var result = new List<Dictionary<string, object?>>();

        if (raw is IEnumerable<Dictionary<string, object?>> typed)
        {
            result.AddRange(typed.Select(static row => new Dictionary<string, object?>(row, StringComparer.OrdinalIgnoreCase)));
        }
        else if (raw is JsonElement json && json.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in json.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                foreach (var property in item.EnumerateObject())
                {
                    // Non-string JSON values are kept as their raw text, so the number 12.5
                    // becomes the string "12.5" rather than a double.
                    row[property.Name] = property.Value.ValueKind == JsonValueKind.String
                        ? property.Value.GetString()
                        : property.Value.ToString();
                }

                result.Add(row);
            }
        }

        return result;
    }

    /// <summary>
    /// Upsert: a row matches on entity id or handle, case-insensitively. On a match only this lot's
    /// keys are overwritten and extra keys in the stored row survive; without a match the new row
    /// is appended.
    /// </summary>
    private static void MergeIntoSeltaNoRows(List<Dictionary<string, object?>> rows, LotInfoEntity metadata)
    {
        var row = ToRow(metadata);
        // Convert.ToString turns a missing key into an empty string and numbers into text, so the
        // comparison also works on rows read from JSON.
        var existingIndex = rows.FindIndex(existing =>
            string.Equals(Convert.ToString(existing.GetValueOrDefault(SeltaNoDefinitionsKeys.EntityId)), metadata.EntityId, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Convert.ToString(existing.GetValueOrDefault(SeltaNoDefinitionsKeys.Handle)), metadata.Handle, StringComparison.OrdinalIgnoreCase));
        if (existingIndex >= 0)
        {
            foreach (var key in row.Keys)
            {
                rows[existingIndex][key] = row[key];
            }

            return;
        }

        rows.Add(row);
    }

    /// <summary>
    /// Unlike the flat value set, numeric fields stay numbers here; the timestamp uses the
    /// round-trip "O" format in UTC.
    /// </summary>
    private static Dictionary<string, object?> ToRow(LotInfoEntity metadata)
    {
        return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            [SeltaNoDefinitionsKeys.EntityId] = metadata.EntityId,
            [SeltaNoDefinitionsKeys.Handle] = metadata.Handle,
            [SeltaNoDefinitionsKeys.LayerName] = metadata.LayerName,
            [SeltaNoDefinitionsKeys.ParcelLayer] = metadata.LayerName,
            [SeltaNoDefinitionsKeys.LotNumber] = metadata.LotNumber,
            [SeltaNoDefinitionsKeys.LotNumberCamel] = metadata.LotNumber,
            [SeltaNoDefinitionsKeys.Claimant] = metadata.Claimant,
            [SeltaNoDefinitionsKeys.BlockNumber] = metadata.BlockNumber,
            [SeltaNoDefinitionsKeys.BlockNumberCamel] = metadata.BlockNumber,
            [SeltaNoDefinitionsKeys.PriorityNumber] = metadata.PriorityNumber,
            [SeltaNoDefinitionsKeys.ObjectCount] = metadata.ObjectCount,
            [SeltaNoDefinitionsKeys.Area] = metadata.Area,
            [SeltaNoDefinitionsKeys.XdataApplication] = LotInfoContract.LegacyApplicationName,
            [SeltaNoDefinitionsKeys.LastUpdatedUtc] = DateTimeOffset.UtcNow.ToString("O")
        };
    }

    /// <summary>
    /// Only label-layer parcels get a block number. The order is option, then stored value, then
    /// the lot number of a closed LayerOnLineToPoint polygon containing the marker or the centroid;
    /// the first such polygon in drawing order wins.
    /// </summary>
    private static string ResolveParcelBlockNumber(
        CadDrawing drawing,
        ScPolyline polyline,
        ScPoint markerPoint,
        LotInfoCommandOptions options,
        LotInfoEntity existingMeta)
    {
        if (!polyline.LayerName.Equals(DeedLandConstants.LayerLabel, StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(options.BlockNumber))
        {
            return options.BlockNumber.Trim();
        }

        if (!string.IsNullOrWhiteSpace(existingMeta.BlockNumber))
        {
            return existingMeta.BlockNumber.Trim();
        }

        // The centroid gives a second chance when the marker point lies outside every candidate
        // polygon.
        var centroid = GetCentroid(polyline.Vertices);
        var enclosing = drawing.Entities.OfType<ScPolyline>()
            .Where(candidate =>
                candidate.IsClosed &&
                candidate.LayerName.Equals(DeedLandConstants.LayerOnLineToPoint, StringComparison.OrdinalIgnoreCase))
            .FirstOrDefault(candidate =>
                PolygonContainsPoint(candidate, markerPoint) || PolygonContainsPoint(candidate, centroid));

        // An enclosing polygon without readable lot XData yields an empty block number.
        if (enclosing is null || !TryReadLotInfo(enclosing, out var enclosingMeta))
        {
            return string.Empty;
        }

        return ExtractBlockNumber(enclosingMeta.LotNumber);
    }

    /// <summary>
    /// Strips LegacyLotNumberPrefix when present; otherwise takes the part before the first hyphen,
    /// e.g. "7-3" gives "7". A string made only of hyphens, such as "-", is returned trimmed.
    /// </summary>
    private static string ExtractBlockNumber(string lotNumber)
    {
        var trimmed = lotNumber.Trim();
        if (trimmed.StartsWith(LotInfoContract.LegacyLotNumberPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return trimmed[LotInfoContract.LegacyLotNumberPrefix.Length..].Trim();
        }

        var parts = trimmed.Split('-', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length == 0 ? trimmed : parts[0];
    }

    /// <summary>
    /// Counts every entity on the layer, whatever its type, compared case-insensitively.
    /// </summary>
    private static int CountParcelPolylines(CadDrawing drawing, string layerName)
    {
        return drawing.Entities.Count(entity => entity.LayerName.Equals(layerName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Plain vertex average rather than the area-weighted centroid, summed from X and Y; empty
    /// input gives the origin.
    /// </summary>
    private static ScPoint GetCentroid(IReadOnlyList<ScPoint> vertices)
    {
        if (vertices.Count == 0)
        {
            return new ScPoint(0f, 0f, 0f);
        }

        var x = 0d;
        var y = 0d;
        foreach (var vertex in vertices)
        {
            x += vertex.X;
            y += vertex.Y;
        }

        return new ScPoint(x / vertices.Count, y / vertices.Count, 0d);
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or an empty string when every value is null or
    /// blank.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    private static string GetDefaultLotNumber()
    {
        return DeedLandConstants.DefaultSimpleLotNumber;
    }
}
