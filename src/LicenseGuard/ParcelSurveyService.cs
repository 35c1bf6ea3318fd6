/*
 * Reads closed polylines on the parcel layers of a CAD drawing into table rows, and writes edited
 * rows back as application XData on each polyline plus a snapshot in the drawing's NOD sidecar
 * data. BuildParcelRows feeds the table; SaveParcels validates the selection, keeps only rows
 * whose stored values differ, records undo state before anything changes, rewrites XData, then
 * stores every selected row in the sidecar. BuildPolylineGroup resolves a row back to its polyline
 * and returns every polyline carrying the same label, with their combined bounds. The XData layout
 * written by ApplyMetadataToEntity (two integers, two strings, an optional block string) is the
 * same layout GetManagedSurveyMetadataItems strips before copying the rest, so the two must change
 * together. The remaining members format rows as CSV, a totals summary, or a filtered search
 * result.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using CadImport;
using Collections;
using Localization;
using ParcelImport;
using Subdivision;
using GalriNor.App.CAD;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Parcel;
using SkiaSharp;
using GalriNor.App.Models.Parcel;
using TiePoints;

namespace LicenseGuard;

/// <summary>
/// Parcel-first database workflow backed by native CAD entities and NOD XData.
/// </summary>
public sealed class ParcelSurveyService : ParcelEntityConverter
{
    // The prefix the block value is stored under in a parcel's XData (see ApplyMetadataToEntity).
    private static readonly string ParcelMetadataPrefix = StringTable.CachedText12326();

    public static readonly string[] SearchableFieldNames =
    [
        ParcelKeys.Name,
        ParcelKeys.Claimant,
        ParcelKeys.Area,
        ParcelKeys.HektarAmount
    ];

    /// <summary>
    /// Case-insensitive set of layer names; only closed polylines on one of these layers count as
    /// parcels anywhere in this class.
    /// </summary>
    private static readonly HashSet<string> ParcelLayerNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ParcelKeys.BlockLayer,
        ParcelKeys.LotLayer,
        ParcelKeys.ParcelBoundaryLayer,
        ParcelKeys.SurveyLayer,
        ParcelKeys.SubdivisionLayer,
        ParcelKeys.ClaimLayer
    };

    public IReadOnlyList<ParcelRow> BuildParcelRows(
        CadDrawing drawing,
        CadNodSidecarData? nodData)
    {
        // Computed once per call so every row is judged against the same sidecar flag.
        var hasParcelDatabase = HasParcelDatabaseMetadata(nodData);
        var items = drawing.Entities
            .OfType<ScPolyline>()
            .Where(IsSurveyControlledLayerPolyline)
            .Select(polyline =>
            {
                // The success flag is discarded, so a polyline whose lot info cannot be read still
                // yields a row built from whatever values are in metadata.
                _ = LotInfoBuilder.TryReadLotInfo(polyline, out var metadata);
                // A blank lot number or claimant shows as ParcelIdUtil.NotAssigned, which
                // ValidateSelection later leaves out of its duplicate check.
                var lotNumber = string.IsNullOrWhiteSpace(metadata.LotNumber) ? ParcelIdUtil.NotAssigned : metadata.LotNumber;
                var claimant = string.IsNullOrWhiteSpace(metadata.Claimant) ? ParcelIdUtil.NotAssigned : metadata.Claimant;
                var priorityNumber = metadata.PriorityNumber;
                var objectCount = metadata.ObjectCount;
                var blockNumber = metadata.BlockNumber;
                // Vertex order gives the signed area its sign, so the absolute value is taken
                // before rounding to whole units; for example -1234.6 becomes 1235.
                var area = Math.Round(Math.Abs(LotInfoBuilder.PolygonSignedArea(polyline.Vertices)), 0);
                var effectiveShowBlock = ShouldShowBlock(hasParcelDatabase, polyline.LayerName, priorityNumber, objectCount, blockNumber);
                // When the block is shown, the lot number becomes lot, the ParcelKeys.Char45
                // separator and the block, and that combined text is also what feeds the CSV line.
                var displayLotNumber = effectiveShowBlock ? BuildPolylineLabelText(lotNumber, blockNumber) : lotNumber;

                return new ParcelRow(
                    polyline,
                    polyline.Id.ToString("D"),
                    polyline.EnsureHandle(),
                    displayLotNumber,
                    claimant,
                    area,
                    polyline.LayerName,
                    priorityNumber,
                    objectCount,
                    blockNumber,
                    effectiveShowBlock,
                    BuildCsvLine(displayLotNumber, blockNumber, polyline.LayerName));
            })
            .OrderBy(item => item.SortKey, StringComparer.Ordinal)
            .ToList();

        // Rows are sorted ordinally by SortKey and handed out read-only through the wrapper.
        return new ListReadOnlyWrapper<ParcelRow>(items);
    }

    public ParcelDatabaseSaveResult SaveParcels(
        CadDrawing drawing,
        CadNodSidecarData? nodData,
        IEnumerable<ParcelEntry> selectedTableItems,
        bool addSurveyConditions)
    {
        var selectedItems = selectedTableItems.ToList();
        // Validation covers every selected row, including rows that turn out to need no write; the
        // first failure ends the save with no change made.
        if (!ValidateSelection(drawing, selectedItems, out var validationError))
        {
            return ParcelDatabaseSaveResult.Failure(validationError);
        }

        // Rows whose XData already matches are dropped here, so an unchanged selection writes
        // nothing to the entities.
        var parcelItemsToApply = selectedItems.Where(IsSaveParcelAllowed).ToList();
        if (parcelItemsToApply.Count > 0 && addSurveyConditions)
        {
            // Undo state is recorded only when something will be written and survey conditions are
            // requested; without sidecar data only a plain checkpoint is taken.
            if (nodData is null)
            {
                drawing.RecordUndoCheckpoint();
            }
            else
            {
                // The command snapshots entities and sidecar data in its constructor, so it must
                // be created before ApplyMetadataToEntity or ApplyPersistedParcelDatabaseState
                // touch anything.
                drawing.PushUndo(new SidecarChangeCommand($"{nameof(ParcelSurveyService)}.{nameof(ApplyPersistedParcelDatabaseState)}", drawing.Entities, nodData));
            }
        }

        var appliedEntities = new List<ScPolyline>();
        foreach (var item in parcelItemsToApply)
        {
            if (item.Entity is null)
            {
                continue;
            }

            ApplyMetadataToEntity(item.Entity, item);
            appliedEntities.Add(item.Entity);
        }

        // The sidecar snapshot receives every selected row, not only the ones written above, and
        // is updated even when no entity changed.
        ApplyPersistedParcelDatabaseState(nodData, selectedItems);
        if (appliedEntities.Count > 0)
        {
            drawing.MarkDirty();
        }

        // The count here is of rows actually written, so a selection whose rows all match their
        // stored XData also gets the first message.
        var message = appliedEntities.Count == 0
            ? "No parcel rows were selected. Parcel data unchanged."
            : "Parcel data saved to the drawing.";

        return new ParcelDatabaseSaveResult(
            Succeeded: true,
            Message: message,
            UpdatedCount: appliedEntities.Count,
            UpdatedEntities: appliedEntities);
    }

    public EntitySelection? BuildPolylineGroup(CadDrawing drawing, ParcelEntry item)
    {
        // The row's own polyline must still be found; without it no group is returned, even if
        // other polylines carry the same label.
        var entity = ResolveEntity(drawing, item);
        if (entity is null)
        {
            return null;
        }

        // Gathers every closed parcel-layer polyline that matches the row by reference, id, handle
        // or stored label; DistinctBy keeps one entry per id.
        var closedPolylines = drawing.Entities
            .OfType<ScPolyline>()
            .Where(IsSurveyControlledLayerPolyline)
            .Where(polyline => MatchesPolylineLabelItem(polyline, item, entity))
            .Cast<ScEntity>()
            .DistinctBy(e => e.Id)
            .ToList();

        // The resolved polyline may be open or on a layer outside ParcelLayerNames and thus
        // filtered out above, so it is added back on its own.
        if (closedPolylines.Count == 0)
        {
            closedPolylines.Add(entity);
        }

        // Fails when no member has finite, non-zero-size bounds, in which case no selection is
        // returned.
        if (!TryGetBounds(closedPolylines, out var extent))
        {
            return null;
        }

        return new EntitySelection(
            closedPolylines,
            extent);
    }

    public int CountClaimantMatches(IEnumerable<ParcelEntry> items, string claimant, string searchText)
    {
        // Counts rows whose claimant equals the given claimant ignoring case; a partial claimant
        // does not match.
        return items.Count(item => string.Equals(item.Claimant, claimant, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds CSV text with a header row and one line per entry; text fields are quoted only when
    /// needed, and Area is written with two decimals in invariant culture, so 1234.5 becomes
    /// 1234.50.
    /// </summary>
    public static string GetRecords(IEnumerable<ParcelEntry> items)
    {
        var sb = new StringBuilder();
        sb.AppendLine("ParcelNo,Claimant,Area,Layer");
        foreach (var item in items)
        {
            sb.Append(EscapeCsv(item.ParcelNo)).Append(',');
            sb.Append(EscapeCsv(item.Claimant)).Append(',');
            sb.Append(item.Area.ToString("0.00", CultureInfo.InvariantCulture)).Append(',');
            sb.Append(EscapeCsv(item.Layer));
            sb.AppendLine();
        }

        return sb.ToString();
    }

    public static string ToJsonArray(IEnumerable<ParcelEntry> items)
    {
        var rows = items.ToList();
        // For example three rows totalling 25000.4 give "3 selected | 25000 m2 | 2.5000 ha";
        // Math.Round rounds halves to even, so 12.5 prints as 12.
        var totalArea = rows.Sum(item => item.Area);
        // The total is printed in square metres rounded to whole units and in hectares with four decimals.
        return $"{rows.Count} selected | {Math.Round(totalArea, 0).ToString("0", CultureInfo.InvariantCulture)} m2 | {(totalArea / 10000).ToString("0.0000", CultureInfo.InvariantCulture)} ha";
    }

    public IReadOnlyList<ParcelRecord> SearchParcels(IEnumerable<ScEntity> entities, string searchText)
    {
        // Calls the base converter's record reader explicitly, since the static GetRecords in this
        // class takes table entries instead.
        var parcels = base.GetRecords(entities);
        if (string.IsNullOrWhiteSpace(searchText))
        {
            return parcels;
        }

        // Case-insensitive substring match on lot number, survey number, claimant or owner; a null
        // field never matches.
        return parcels.Where(row =>
            Contains(row.LotNumber, searchText) ||
            Contains(row.SurveyNumber, searchText) ||
            Contains(row.Claimant, searchText) ||
            Contains(row.Owner, searchText)).ToArray();
    }

    private static bool ValidateSelection(
        CadDrawing drawing,
        IReadOnlyList<ParcelEntry> items,
        out string error)
    {
        foreach (var item in items)
        {
            // The entity check runs before the blank-number check, so the message reports the
            // first row that fails either test in selection order.
            if (item.Entity is null || !drawing.Entities.Contains(item.Entity))
            {
                error = $"Selected parcel no {item.ParcelNo} no longer exists in the drawing.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(item.ParcelNo))
            {
                error = "Cannot save selected parcel data because one or more selected rows do not have a valid parcel number.";
                return false;
            }
        }

        // The key is the trimmed, upper-cased layer and identity, so "12" on LOT and " 12 " on lot
        // collide; rows still marked NotAssigned may repeat freely.
        var duplicate = items
            .Where(item => !item.ParcelNo.Equals(ParcelIdUtil.NotAssigned, StringComparison.OrdinalIgnoreCase))
            .GroupBy(item => item.Layer.Trim().ToUpperInvariant() + "|" + GetParcelIdentity(item).Trim().ToUpperInvariant())
            .FirstOrDefault(group => group.Count() > 1);

        if (duplicate is not null)
        {
            var first = duplicate.First();
            error = $"Cannot save selected parcel data because parcel/block {GetParcelIdentity(first)} appears more than once on layer {first.Layer}.";
            return false;
        }

        error = string.Empty;
        return true;
    }

    private static ScPolyline? ResolveEntity(CadDrawing drawing, ParcelEntry item)
    {
        if (item.Entity is not null && drawing.Entities.Contains(item.Entity))
        {
            return item.Entity;
        }

        // A failed parse leaves Guid.Empty, which the id test below skips so only the handle can
        // match.
        _ = Guid.TryParse(item.EntityId, out var entityId);
        // Searches every polyline, not only closed parcel-layer ones, and takes the first in
        // drawing order that matches by id or by handle ignoring case.
        return drawing.Entities
            .OfType<ScPolyline>()
            .FirstOrDefault(polyline =>
                (entityId != Guid.Empty && polyline.Id == entityId) ||
                (!string.IsNullOrWhiteSpace(item.Handle) && polyline.EnsureHandle().Equals(item.Handle, StringComparison.OrdinalIgnoreCase)));
    }

    private static bool MatchesPolylineLabelItem(ScPolyline polyline, ParcelEntry item, ScPolyline selectedEntity)
    {
        // Matches are tried from cheapest to broadest: same object, same id, same handle, then lot
        // info read from the polyline, then the converter's record metadata.
        if (ReferenceEquals(polyline, selectedEntity))
        {
            return true;
        }

        _ = Guid.TryParse(item.EntityId, out var entityId);
        if (entityId != Guid.Empty && polyline.Id == entityId)
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(item.Handle) && polyline.EnsureHandle().Equals(item.Handle, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The label tests compare against the identity without any appended block, with the block
        // checked separately by MatchesBlockFilter.
        var expectedLot = GetParcelIdentity(item);
        var expectedLayer = item.Layer.Trim();
        var expectedBlock = NormalizeBlockText(item.BlockNumber);
        if (LotInfoBuilder.TryReadLotInfo(polyline, out var metadata) &&
            MatchesParcelLayer(polyline.LayerName, metadata.LayerName, expectedLayer) &&
            MatchesParcelLabel(metadata.LotNumber, expectedLot) &&
            MatchesBlockFilter(expectedLayer, metadata.BlockNumber, expectedBlock))
        {
            return true;
        }

        // Fallback for polylines whose lot info cannot be read or does not match; the layer and
        // block are taken from the record's metadata under either of two key names.
        var converter = new ParcelEntityConverter();
        if (converter.TryGetRecord(polyline, out var parcelRecord) &&
            MatchesParcelLayer(polyline.LayerName, GetFirstMetadataValue(parcelRecord, ParcelKeys.ParcelLayerProperty, ParcelKeys.LayerProperty), expectedLayer) &&
            MatchesParcelLabel(parcelRecord.LotNumber, expectedLot) &&
            MatchesBlockFilter(expectedLayer, GetFirstMetadataValue(parcelRecord, ParcelKeys.BlockProperty, ParcelKeys.BlockNumberProperty), expectedBlock))
        {
            return true;
        }

        return false;
    }

    private static bool TryGetBounds(
        IReadOnlyList<ScEntity> entities,
        out SKRect bounds)
    {
        // The result is seeded from the first valid rectangle instead of unioned into
        // SKRect.Empty, so an empty starting rectangle never enters the total.
        bounds = SKRect.Empty;
        var hasBounds = false;

        foreach (var entity in entities)
        {
            var entityBounds = entity.GetCachedBounds();
            // Entities with non-finite or zero-width or zero-height bounds, such as a degenerate
            // polyline, are skipped rather than failing the whole group.
            if (!IsValidRect(entityBounds))
            {
                continue;
            }

            if (!hasBounds)
            {
                bounds = entityBounds;
                hasBounds = true;
            }
            else
            {
                bounds.Union(entityBounds);
            }
        }

        return hasBounds && IsValidRect(bounds);
    }

    private static bool IsValidRect(SKRect bounds)
    {
        return float.IsFinite(bounds.Left) &&
               float.IsFinite(bounds.Top) &&
               float.IsFinite(bounds.Right) &&
               float.IsFinite(bounds.Bottom) &&
               bounds.Width > 0 &&
               bounds.Height > 0;
    }

    /// <summary>
    /// Matches when either the polyline's actual layer or the layer recorded in its metadata equals
    /// the expected one, ignoring case.
    /// </summary>
    private static bool MatchesParcelLayer(string layerName, string metadataLayer, string expectedLayerName)
    {
        return layerName.Equals(expectedLayerName, StringComparison.OrdinalIgnoreCase) ||
               (!string.IsNullOrWhiteSpace(metadataLayer) && metadataLayer.Equals(expectedLayerName, StringComparison.OrdinalIgnoreCase));
    }

    private static bool MatchesParcelLabel(string metadataLot, string expectedLot)
    {
        // Both sides are trimmed and compared ignoring case, so " a1" matches "A1".
        return metadataLot.Trim().Equals(expectedLot.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static bool MatchesBlockFilter(string layerName, string metadataBlock, string blockFilter)
    {
        // The block only narrows matches for lot-layer rows that carry a block; on other layers,
        // or with no block, every candidate passes.
        if (layerName.Equals(ParcelKeys.LotLayer, StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(blockFilter))
        {
            // The filter is normalized by the caller, so only the metadata side is normalized
            // here; a null block becomes empty and then fails any non-blank filter.
            var normalizedMetadataBlock = NormalizeBlockText(metadataBlock ?? string.Empty);
            return normalizedMetadataBlock.Equals(blockFilter, StringComparison.OrdinalIgnoreCase);
        }

        return true;
    }

    private static string GetFirstMetadataValue(ParcelRecord record, params string[] keys)
    {
        // Keys are tried in order and the first one holding non-blank text wins; if none does, an
        // empty string is returned.
        foreach (var key in keys)
        {
            if (record.Metadata.TryGetPropertyValue(key, out var node) &&
                !string.IsNullOrWhiteSpace(node?.ToString()))
            {
                return node!.ToString();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Checks if a selected item needs to be updated in the drawing.
    /// </summary>
    private static bool IsSaveParcelAllowed(ParcelEntry item)
    {
        // A row with no polyline has nothing to write to.
        if (item.Entity is null)
        {
            return false;
        }

        // A polyline with no readable lot info is always written so it gains fresh metadata.
        if (!LotInfoBuilder.TryReadLotInfo(item.Entity, out var metadata))
        {
            return true;
        }

        var expectedLotNumber = GetParcelIdentity(item);
        // Lot number and claimant compare case-sensitively, so a case-only edit still counts as a
        // change; the block compares ignoring case after normalization.
        if (!string.Equals(metadata.LotNumber, expectedLotNumber, StringComparison.Ordinal) ||
            !string.Equals(metadata.Claimant, item.Claimant, StringComparison.Ordinal) ||
            metadata.PriorityNumber != GetPriorityNumber(item, expectedLotNumber) ||
            metadata.ObjectCount != item.ObjectCount ||
            !string.Equals(metadata.BlockNumber, NormalizeBlockText(item.BlockNumber), StringComparison.OrdinalIgnoreCase))
        {
            return true; // Metadata changed
        }

        return false; // Everything matches, skip this save
    }

    private static void ApplyMetadataToEntity(ScPolyline entity, ParcelEntry item)
    {
        // The identity drops any block appended to a concatenated label, so the block is never
        // written twice.
        var parcelNo = GetParcelIdentity(item);
        var blockNumber = NormalizeBlockText(item.BlockNumber);
        // The order priority, object count, parcel number, claimant is fixed;
        // GetManagedSurveyMetadataItems removes the first two integers and first two strings on
        // the next save, so reordering here would strip the wrong values.
        var xdataItems = new List<CadXDataItem>
        {
            CadXDataItem.FromLongInteger(GetPriorityNumber(item, parcelNo)),
            CadXDataItem.FromLongInteger(item.ObjectCount),
            CadXDataItem.FromString(parcelNo),
            CadXDataItem.FromString(item.Claimant)
        };

        // Only lot-layer rows store a block, written as the metadata prefix followed by the
        // normalized block text.
        if (item.Layer.Equals(ParcelKeys.LotLayer, StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(blockNumber))
        {
            xdataItems.Add(CadXDataItem.FromString(StringTable.CachedText12326() + blockNumber));
        }

        // The old items are read before SetXData replaces the whole XData, so anything this class
        // does not manage is carried over after the freshly written values.
        xdataItems.AddRange(GetManagedSurveyMetadataItems(entity.XData.Items));
        entity.SetXData(new CadXData
        {
            ApplicationName = ParcelKeys.App,
            Items = xdataItems
        });
    }

    /// <summary>
    /// Returns clones of the existing XData items minus the values this class writes itself, so
    /// saving twice does not stack duplicates.
    /// </summary>
    private static List<CadXDataItem> GetManagedSurveyMetadataItems(IReadOnlyList<CadXDataItem> items)
    {
        var copy = new List<CadXDataItem>();
        var numericValuesToSkip = 2;
        var stringValuesToSkip = 2;

        foreach (var item in items)
        {
            // The first two integer items with codes 1070 or 1071 are taken to be the priority and
            // object count written earlier; an item with those codes but no integer value is kept.
            if (item.Code is 1070 or 1071)
            {
                if (item.IntegerValue.HasValue && numericValuesToSkip > 0)
                {
                    numericValuesToSkip--;
                    continue;
                }
            }

            // Blank strings are never counted or filtered and are always copied.
            if (item.Code == 1000 &&
                !string.IsNullOrWhiteSpace(item.StringValue))
            {
                var stringValue = item.StringValue.Trim();
                // The first two non-blank strings are the parcel number and claimant written
                // earlier.
                if (stringValuesToSkip > 0)
                {
                    stringValuesToSkip--;
                    continue;
                }

                // Any later string carrying the block prefix or one of the parcel tags is dropped,
                // since a save rewrites those values itself.
                if (stringValue.StartsWith(ParcelMetadataPrefix, StringComparison.OrdinalIgnoreCase) ||
                    stringValue.Equals(ParcelKeys.BlockTag, StringComparison.OrdinalIgnoreCase) ||
                    stringValue.StartsWith(ParcelKeys.AdfnLotNoTag, StringComparison.OrdinalIgnoreCase) ||
                    stringValue.StartsWith(ParcelKeys.LotTag, StringComparison.OrdinalIgnoreCase) ||
                    stringValue.StartsWith(ParcelKeys.LotCapitalTag, StringComparison.OrdinalIgnoreCase) ||
                    stringValue.StartsWith(ParcelKeys.ParcelsTag, StringComparison.OrdinalIgnoreCase) ||
                    stringValue.StartsWith(ParcelKeys.ParcelAppTag, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
            }

            copy.Add(item.Clone());
        }

        return copy;
    }

    /// <summary>
    /// Undo entry that restores both the drawing's entity list and the sidecar data to their state
    /// when the command was built.
    /// </summary>
    private sealed class SidecarChangeCommand : IUndoAction
    {
        private readonly List<ScEntity> _entitiesBefore;
        private readonly CadNodSidecarData _nodDataBefore;
        /// <summary>
        /// The live sidecar object other code holds; undo and redo overwrite its members in place
        /// instead of replacing it.
        /// </summary>
        private readonly CadNodSidecarData _nodData;
        private List<ScEntity>? _entitiesAfter;
        private CadNodSidecarData? _nodDataAfter;
        private readonly string _label;

        public SidecarChangeCommand(
            string label,
            IReadOnlyList<ScEntity> entitiesBefore,
            CadNodSidecarData nodData)
        {
            _label = label;
            // Entities are cloned one by one so later edits to the live entities do not alter this
            // snapshot.
            _entitiesBefore = CloneEntities(entitiesBefore);
            _nodData = nodData;
            _nodDataBefore = Clone(nodData);
        }

        public string Name => _label;

        public void Capture(CadDrawing drawing)
        {
            // Only the first call records the after state; later calls leave it unchanged.
            if (_entitiesAfter is null)
            {
                _entitiesAfter = CloneEntities(drawing.Entities);
            }

            if (_nodDataAfter is null)
            {
                _nodDataAfter = Clone(_nodData);
            }
        }

        public void Undo(CadDrawing drawing)
        {
            drawing.ReplaceEntities(_entitiesBefore);
            CopyInto(_nodData, _nodDataBefore);
        }

        public void Redo(CadDrawing drawing)
        {
            // Before Capture has run there is no after state, so Redo leaves the drawing and
            // sidecar as they are.
            if (_entitiesAfter is not null)
            {
                drawing.ReplaceEntities(_entitiesAfter);
            }

            if (_nodDataAfter is not null)
            {
                CopyInto(_nodData, _nodDataAfter);
            }
        }

        private static List<ScEntity> CloneEntities(IReadOnlyList<ScEntity> entities)
        {
            return entities.Select(entity => entity.Clone()).ToList();
        }

        private static CadNodSidecarData Clone(CadNodSidecarData data)
        {
            // Deep copy through a JSON round trip; a null result falls back to an empty sidecar
            // object.
            var json = System.Text.Json.JsonSerializer.Serialize(data);
            return System.Text.Json.JsonSerializer.Deserialize<CadNodSidecarData>(json) ?? new CadNodSidecarData();
        }

        /// <summary>
        /// Assigns a fresh copy of the snapshot's collections onto the live object that other code
        /// holds, instead of swapping the object itself.
        /// </summary>
        private static void CopyInto(CadNodSidecarData target, CadNodSidecarData source)
        {
            // Cloning again means the live object never shares collections with the stored
            // snapshot, so edits after an undo cannot corrupt later undo or redo.
            source = Clone(source);
            target.ApplicationName = source.ApplicationName;
            target.Dictionaries = source.Dictionaries;
            target.KeyValueData = source.KeyValueData;
            target.SeltaNoData = source.SeltaNoData;
        }
    }

    private static void ApplyPersistedParcelDatabaseState(CadNodSidecarData? nodData, IReadOnlyList<ParcelEntry> selectedItems)
    {
        if (nodData is null)
        {
            return;
        }

        // The same records are stored under three keys; the second and third hold per-record
        // shallow copies, so replacing a value in one key's record does not alter the others.
        var parcelRecords = selectedItems.Select(CreateParcelRecordSnapshot).ToList();
        nodData.ApplicationName = ParcelKeys.NodApplicationName;
        nodData.SeltaNoData[ParcelKeys.Parcels] = parcelRecords;
        nodData.SeltaNoData[ParcelKeys.AdfnLotNo] = parcelRecords.Select(record => new Dictionary<string, object?>(record, StringComparer.OrdinalIgnoreCase)).ToList();
        nodData.SeltaNoData[ParcelKeys.AdfnLotArea] = parcelRecords.Select(record => new Dictionary<string, object?>(record, StringComparer.OrdinalIgnoreCase)).ToList();

        var app = GetManagedDictionary(nodData, ParcelKeys.ParcelApp);
        // The saved timestamp and row count are rewritten on every save, and the count is of all
        // selected rows, not only those written to entities.
        app[ParcelKeys.SavedAtUtc] = DateTimeOffset.UtcNow.ToString(AppInfo.DefaultTimestampFormat);
        app[ParcelKeys.SelectedRowCount] = selectedItems.Count.ToString(CultureInfo.InvariantCulture);
    }

    private static Dictionary<string, object?> CreateParcelRecordSnapshot(ParcelEntry item)
    {
        // Lot and LotCapital hold the identity without any appended block, while ParcelNo keeps
        // the text exactly as entered.
        var number = GetParcelIdentity(item);
        var priorityNumber = GetPriorityNumber(item, number);
        return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            [ParcelKeys.Id] = item.EntityId,
            [ParcelKeys.Handle] = item.Handle,
            [ParcelKeys.Layer] = item.Layer,
            [ParcelKeys.ParcelLayer] = item.Layer,
            [ParcelKeys.Lot] = number,
            [ParcelKeys.LotCapital] = number,
            [ParcelKeys.ParcelNo] = item.ParcelNo,
            [ParcelKeys.Claimant] = item.Claimant,
            [ParcelKeys.BlockNumber] = NormalizeBlockText(item.BlockNumber),
            [ParcelKeys.Block] = NormalizeBlockText(item.BlockNumber),
            [ParcelKeys.PriorityNumber] = priorityNumber,
            [ParcelKeys.ObjectCount] = item.ObjectCount,
            [ParcelKeys.Area] = item.Area,
            [ParcelKeys.Application] = ParcelKeys.App,
            [ParcelKeys.SnapshotSavedAtUtc] = DateTimeOffset.UtcNow.ToString(AppInfo.DefaultTimestampFormat)
        };
    }

    private static Dictionary<string, object?> GetManagedDictionary(CadNodSidecarData data, string name)
    {
        // A missing dictionary is created and stored in the sidecar first, so writes to the
        // returned dictionary persist.
        if (!data.Dictionaries.TryGetValue(name, out var dictionary))
        {
            dictionary = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            data.Dictionaries[name] = dictionary;
        }

        return dictionary;
    }

    private static bool IsSurveyControlledLayerPolyline(ScPolyline polyline)
    {
        // Open polylines are excluded even on parcel layers.
        return polyline.IsClosed &&
               ParcelLayerNames.Contains(polyline.LayerName);
    }

    private static bool HasParcelDatabaseMetadata(CadNodSidecarData? nodData)
    {
        if (nodData is null)
        {
            return false;
        }

        // True only when the sidecar's parcel-database section holds the Saved key with the
        // ParcelKeys.True value, compared ignoring case.
        var values = SidecarStore.CollectStringValues(nodData, ParcelKeys.ParcelDatabase);
        return values.TryGetValue(ParcelKeys.Saved, out string saved) &&
               saved.Equals(ParcelKeys.True, StringComparison.OrdinalIgnoreCase);
    }

    private static bool ShouldShowBlock(bool hasParcelDatabase, string layerName, int priorityNumber, int objectCount, string blockNumber)
    {
        // A block is shown only for lot-layer polylines with a non-blank block, and then only when
        // the sidecar flag is set or the priority is exactly 5 with an object count of exactly 21;
        // priority 5 with 20 objects hides it.
        return layerName.Equals(ParcelKeys.LotLayer, StringComparison.OrdinalIgnoreCase) &&
               !string.IsNullOrWhiteSpace(blockNumber) &&
               (hasParcelDatabase || (priorityNumber == 5 && objectCount == 21));
    }

    private static string BuildPolylineLabelText(string lotNumber, string blockNumber)
    {
        // The block is normalized first, so a block stored with the metadata prefix appears
        // without it.
        return lotNumber + ParcelKeys.Char45 + NormalizeBlockText(blockNumber);
    }

    private static string GetParcelIdentity(ParcelEntry item)
    {
        var value = item.ParcelNo.Trim();
        // Only labels built by joining lot and block are split, at the first ParcelKeys.Char45
        // separator; other parcel numbers keep the separator and are only trimmed.
        if (item.WasConcatenated && value.Contains(ParcelKeys.Char45, StringComparison.OrdinalIgnoreCase))
        {
            return value.Split(new[] { ParcelKeys.Char45 }, StringSplitOptions.None)[0].Trim();
        }

        return value;
    }

    private static int GetPriorityNumber(ParcelEntry item, string parcelNo)
    {
        // A positive priority on the row wins; zero or negative falls back to a value derived from
        // the parcel number.
        if (item.PriorityNumber > 0)
        {
            return item.PriorityNumber;
        }

        return LotInfoBuilder.LotSuffixToNumber(parcelNo);
    }

    private static string NormalizeBlockText(string value)
    {
        var text = value.Trim();
        // Text without the prefix is only trimmed; with it, the prefix is removed without regard
        // to case and the rest trimmed again.
        if (!text.StartsWith(StringTable.CachedText12326(), StringComparison.OrdinalIgnoreCase))
        {
            return text;
        }

        return text[StringTable.CachedText12326().Length..].Trim();
    }

    private static string BuildCsvLine(string parcelNo, string blockNumber, string layer)
    {
        if (layer.Equals(ParcelKeys.BlockLayer, StringComparison.OrdinalIgnoreCase))
        {
            // Block-layer labels pad numeric numbers to five digits, so "42" becomes "Block 00042"
            // and "A" becomes "Block A".
            if (!int.TryParse(parcelNo, out var val))
                return $"Block {parcelNo}";
            return $"Block {val:00000}";
        }

        if (layer.Equals(ParcelKeys.LotLayer, StringComparison.OrdinalIgnoreCase))
        {
            var district = 0;
            var block = 0;
            var lotSuffix = string.Empty;

            // Parse district
            int.TryParse(NormalizeBlockText(blockNumber), out district);

            // Parse block and lot
            if (parcelNo.Contains('-', StringComparison.Ordinal))
            {
                // Only the first two parts are used; for "7-" followed by the lot prefix and "3",
                // with block "2", the result is "District 00002 Block 00007 Lot 00003".
                var parts = parcelNo.Split('-', StringSplitOptions.None);
                if (parts.Length >= 2)
                {
                    int.TryParse(parts[0], out block);
                    // Strip the lot prefix from the suffix
                    lotSuffix = parts[1].StartsWith(ParcelKeys.LotPrefix, StringComparison.OrdinalIgnoreCase) ? parts[1][ParcelKeys.LotPrefix.Length..] : parts[1];
                }
            }
            else
            {
                int.TryParse(parcelNo, out block);
            }

            if (!string.IsNullOrEmpty(lotSuffix))
            {
                if (!int.TryParse(lotSuffix, out var lotVal))
                {
                    return $"District {district:00000} Block {block:00000} Lot {lotSuffix}";
                }

                return $"District {district:00000} Block {block:00000} Lot {lotVal:00000}";
            }

            // Without a lot part, for example "15" with block "2", the result is "District 00002
            // Block 00015".
            return $"District {district:00000} Block {block:00000}";
        }

        // Any other layer gives "Lot", the layer name, then the number padded to five digits when
        // numeric, so "42" on LOT gives "Lot LOT - 00042".
        if (!int.TryParse(parcelNo, out var val2))
        {
            return $"Lot {layer} - {parcelNo}";
        }

        return $"Lot {layer} - {val2:00000}";
    }

    private static string EscapeCsv(string value)
    {
        // Values free of commas, quotes and line breaks are written as they are.
        if (!value.Contains(',', StringComparison.Ordinal) &&
            !value.Contains('"', StringComparison.Ordinal) &&
            !value.Contains('\n', StringComparison.Ordinal) &&
            !value.Contains('\r', StringComparison.Ordinal))
        {
            return value;
        }

        // Otherwise the value is wrapped in ParcelKeys.QuoteChar, and each QuoteChar inside it is
        // replaced with ParcelKeys.DoubleQuoteChar.
        return ParcelKeys.QuoteChar + value.Replace(ParcelKeys.QuoteChar, ParcelKeys.DoubleQuoteChar, StringComparison.Ordinal) + ParcelKeys.QuoteChar;
    }

    private static bool Contains(string? value, string filter)
    {
        // A null value counts as no match rather than throwing.
        return value?.Contains(filter, StringComparison.OrdinalIgnoreCase) == true;
    }
}
