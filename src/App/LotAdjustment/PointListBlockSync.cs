/*
 * Reads imported survey point blocks from a drawing's model space into records and writes
 * point-list edits back to them. Each point's number, description, group, type and tinable value
 * are kept as prefixed strings in the block's extended data, and its elevation as the first
 * numeric item. Reading parses those prefixes, and writing rebuilds the whole item set.
 * ApplyPointListChanges records one undo checkpoint, applies deletions, then edits, then
 * creations, and finally refreshes the spatial index and marks the drawing dirty. New points reuse
 * the block definition of an existing imported point, or else a definition named "_sc_point".
 */
using App.Validation;
using CadImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Survey;

namespace App.LotAdjustment;

public sealed class PointListBlockSync
{
    public const string DefaultKey = "Default";

    public IReadOnlyList<ImportedPointRecord> ReadImportedPoints(CadDrawing modelSpace)
    {
        var points = new List<ImportedPointRecord>();
        // Records come out in model-space entity order, and only block references the importer
        // recognises as imported points are included.
        foreach (var entity in modelSpace.Entities)
        {
            if (entity is not ScBlockReference blockReference)
                continue;

            if (!TopoPointImporter.IsImportedBlockReference(blockReference))
                continue;

            points.Add(ToImportedPoint(blockReference));
        }

        return points;
    }

    public void ApplyPointListChanges(CadDrawing modelSpace, IReadOnlyList<PointListEditedEntry> editedEntries, IReadOnlyList<PointListNewEntry> newEntries, IReadOnlyList<ScBlockReference> deletedEntries)
    {
        // With nothing to apply it returns before the undo checkpoint, so no empty undo step is
        // recorded and the drawing is not marked dirty.
        if (editedEntries.Count == 0 && newEntries.Count == 0 && deletedEntries.Count == 0)
            return;

        modelSpace.RecordUndoCheckpoint();

        foreach (var deletedReference in deletedEntries)
        {
            // The labels are listed with ToList so that the removals below do not run while the
            // lazy query is still enumerating the entity collection.
            var linkedTexts = GetLinkedLabelTexts(modelSpace, deletedReference).ToList();
            foreach (var text in linkedTexts)
            {
                modelSpace.RemoveEntity(text);
            }
            
            modelSpace.RemoveEntity(deletedReference);
        }

        foreach (var editedEntry in editedEntries)
        {
            ApplyEditedEntry(editedEntry);
        }

        // When no template exists, the new entries are not created, while the deletions and edits
        // above still apply; HasBlockDefinition lets callers check this first.
        var template = FindPointTemplate(modelSpace);
        if (template is not null)
        {
            foreach (var newEntry in newEntries)
            {
                CreateNewPoint(modelSpace, newEntry, template);
            }
        }

        // This runs after every move, removal and addition, so the index reflects the final
        // positions.
        modelSpace.RefreshSpatialIndex();
        modelSpace.MarkDirty();
    }

    public bool HasBlockDefinition(CadDrawing modelSpace)
    {
        return FindPointTemplate(modelSpace) is not null;
    }

    private static ImportedPointRecord ToImportedPoint(ScBlockReference blockReference)
    {
        var pointNumber = string.Empty;
        var description = string.Empty;
        var pointGroup = "Default";

        // A later item with the same prefix overwrites an earlier one. A blank group keeps
        // "Default", and the number and description default to empty.
        foreach (var item in blockReference.XData.Items)
        {
            var text = item.StringValue;
            if (string.IsNullOrEmpty(text))
                continue;

            if (TryGetStructuredValue(text, CadPointBlockXData.PointNumberPrefix, out var parsedPointNumber))
            {
                pointNumber = parsedPointNumber;
                continue;
            }

            if (TryGetStructuredValue(text, CadPointBlockXData.DescriptionPrefix, out var parsedDescription))
            {
                description = parsedDescription;
                continue;
            }

            if (TryGetStructuredValue(text, CadPointBlockXData.PointGroupPrefix, out var parsedGroup) && !string.IsNullOrWhiteSpace(parsedGroup))
            {
                pointGroup = parsedGroup;
                continue;
            }
        }

        // The elevation is the first item that has a numeric value, and the insertion point's Z is
        // used when none does; for example, items [string, string, 12.5] give z = 12.5.
        var elevation = blockReference.XData.Items
            .Select(static item => item.DoubleValue)
            .FirstOrDefault(static value => value.HasValue);
        var z = elevation ?? blockReference.InsertionPoint.PreciseZ;

        return new ImportedPointRecord(blockReference, pointNumber, blockReference.InsertionPoint.PreciseX, blockReference.InsertionPoint.PreciseY, z, description, pointGroup);
    }

    private static void ApplyEditedEntry(PointListEditedEntry editedEntry)
    {
        var blockReference = editedEntry.Entity;
        
        // Only the horizontal offset is applied, so a point stored at (100, 200) and edited to
        // (101.5, 200) is translated by (1.5, 0). The edited elevation goes into the extended
        // data, not the insertion Z.
        var deltaEasting = editedEntry.Easting - blockReference.InsertionPoint.PreciseX;
        var deltaNorthing = editedEntry.Northing - blockReference.InsertionPoint.PreciseY;
        
        if (deltaEasting != 0 || deltaNorthing != 0)
        {
            blockReference.Translate(deltaEasting, deltaNorthing);
        }
        
        // The edit does not carry type or tinable, so their current values are read first and
        // copied into the rebuilt data, which replaces every item.
        var currentType = TryGetXDataValue(blockReference.XData, CadPointBlockXData.PointTypePrefix, "Default");
        var currentTinable = TryGetXDataValue(blockReference.XData, CadPointBlockXData.TinablePrefix, string.Empty);
        
        blockReference.SetXData(BuildPointXData(editedEntry.PointNumber, editedEntry.Description, editedEntry.PointGroup, editedEntry.Elevation, currentType, currentTinable));
    }

    private static void CreateNewPoint(CadDrawing modelSpace, PointListNewEntry newEntry, ScBlockDefinition template)
    {
        var layerName = "SCALC_POINT";
        // The point layer is created on first use, so later new points find it.
        if (modelSpace.Layers.TryGetLayer(layerName) is null)
        {
            modelSpace.Layers.Add(new CadLayer(layerName, "7", "", -1f));
        }

        // The insertion point has Z 0, and the elevation is stored only in the extended data
        // written below.
        var newBlockRef = new ScBlockReference(
            template,
            new ScPoint(newEntry.Easting, newEntry.Northing, 0),
            1.5f,
            0,
            layerName,
            "ByLayer",
            "",
            -1f);
        
        newBlockRef.SetXData(BuildPointXData(newEntry.PointNumber, newEntry.Description, newEntry.PointGroup, newEntry.Elevation, "Default", string.Empty));
        modelSpace.AddEntityInternal(newBlockRef);
    }

    private static ScBlockDefinition? FindPointTemplate(CadDrawing modelSpace)
    {
        // The definition used by the first imported point is preferred, so new points match
        // existing ones. After that a case-insensitive "_sc_point" definition is tried, and null
        // is returned when neither exists.
        var existingPointRef = modelSpace.Entities
            .OfType<ScBlockReference>()
            .FirstOrDefault(TopoPointImporter.IsImportedBlockReference);
        if (existingPointRef is not null)
            return existingPointRef.Definition;

        return modelSpace.BlockDefinitions
            .FirstOrDefault(d => d.Name.Equals("_sc_point", StringComparison.OrdinalIgnoreCase));
    }

    private static IEnumerable<ScEntity> GetLinkedLabelTexts(CadDrawing modelSpace, ScBlockReference pointReference)
    {
        // The radius is six times the absolute scale, with the scale floored at 0.5: scale 1.5
        // gives 9 and scale 0.2 gives 3.
        var maxDistance = Math.Max(Math.Abs(pointReference.ScaleFactor), 0.5f) * 6.0;
        
        // The import places a point's labels twice its scale to the right of it, so a label-layer
        // text within the radius is matched only when no other imported point has its label spot
        // nearer to the text.
        var otherPoints = modelSpace.Entities.OfType<ScBlockReference>().Where(other => other != pointReference && TopoPointImporter.IsImportedBlockReference(other)).ToList();
        // A text qualifies when it is on the point-labels layer, lies within the radius and is no
        // nearer to any other imported point's label spot. On a tie, the text is kept for both
        // points.
        return modelSpace.Entities.Where(entity =>
            entity is ScText text &&
            text.LayerName.Equals(PointLabelsService.PointLabelsLayerName, StringComparison.OrdinalIgnoreCase) &&
            ScPoint.PreciseDistance(text.InsertionPoint, pointReference.InsertionPoint) <= maxDistance &&
            LabelSpotDistance(text, pointReference) is var ownSpotDistance &&
            otherPoints.All(other => LabelSpotDistance(text, other) >= ownSpotDistance));

        // The label spot is the point shifted along X by twice its scale; for example, a point at
        // (10, 20) with scale 1.5 has its spot at (13, 20).
        static double LabelSpotDistance(ScText text, ScBlockReference point) =>
            ScPoint.PreciseDistance(text.InsertionPoint, new ScPoint(point.InsertionPoint.PreciseX + point.ScaleFactor * 2.0, point.InsertionPoint.PreciseY));
    }

    private static CadXData BuildPointXData(string pointNumber, string description, string pointGroup, double elevation, string currentType, string currentTinable)
    {
        // The elevation is written last, as the only numeric item, which is what the first-numeric
        // lookup in ToImportedPoint reads back.
        return new CadXData
        {
            ApplicationName = CadPointBlockXData.ApplicationName,
            Items =
            [
                CadXDataItem.FromString($"{CadPointBlockXData.PointGroupPrefix}{pointGroup}"),
                CadXDataItem.FromString($"{CadPointBlockXData.PointTypePrefix}{currentType}"),
                CadXDataItem.FromString($"{CadPointBlockXData.TinablePrefix}{currentTinable}"),
                CadXDataItem.FromString($"{CadPointBlockXData.PointNumberPrefix}{pointNumber}"),
                CadXDataItem.FromString($"{CadPointBlockXData.DescriptionPrefix}{description}"),
                CadXDataItem.FromDouble(elevation)
            ]
        };
    }

    private static string TryGetXDataValue(CadXData xData, string key, string defaultValue)
    {
        // This returns the first match, whereas ToImportedPoint keeps the last one; items without
        // a string value are skipped.
        foreach (var item in xData.Items)
        {
            var text = item.StringValue;
            if (text is not null && TryGetStructuredValue(text, key, out var value))
                return value;
        }

        return defaultValue;
    }

    private static bool TryGetStructuredValue(string rawValue, string key, out string value)
    {
        // The key plus the separator is matched case-insensitively and the remainder is trimmed,
        // so a prefix followed only by spaces still returns true with an empty value.
        var prefix = key + CadPointBlockXData.ValueSeparator;
        if (rawValue.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            value = rawValue[prefix.Length..].Trim();
            return true;
        }

        value = string.Empty;
        return false;
    }
}
