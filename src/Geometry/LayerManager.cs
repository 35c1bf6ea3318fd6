/*
 * Groups layer operations on a CadDrawing: listing and thawing frozen layers, turning all layers
 * on, isolating, freezing or locking the layer of a picked entity, selecting entities that share
 * its layer, and moving entities to a named layer. Most methods return how many layers or entities
 * changed and call MarkDirty only when something did. Freezing and single-layer thawing instead go
 * through SetLayerFrozen and report its result.
 */
namespace Geometry;

/// <summary>
/// 画層の表示・凍結状態と画層移動をまとめて操作するクラス
/// </summary>
public sealed class LayerManager
{
    public IReadOnlyList<string> GetFrozenLayerNames(global::CadImport.CadDrawing document)
    {
        // Returns a new list, so later freezing or thawing does not change it.
        return document.Layers.Layers.Where(layer => layer.IsFrozen).Select(layer => layer.Name).ToList();
    }

    public int ThawLayerByName(global::CadImport.CadDrawing document, string? layerName)
    {
        global::GalriNor.App.CAD.Models.CadLayer? layer = document.Layers.FindLayer(layerName);
        if (layer == null || !layer.IsFrozen)
        {
            return 0;
        }

        // Returns 1 only when SetLayerFrozen reports success, so an unknown or already thawed
        // layer gives 0.
        return document.SetLayerFrozen(layer, false) ? 1 : 0;
    }

    public int SelectEntitiesOnSameLayer(global::CadImport.CadDrawing document, global::GalriNor.App.CAD.Entities.ScEntity entity)
    {
        // The count is taken from what ApplySelection returns, not from the filtered entities.
        return document.ApplySelection(
            document.Entities.Where(item => item.LayerName.Equals(entity.LayerName, StringComparison.OrdinalIgnoreCase)),
            false).Count;
    }

    public bool FreezeEntityLayer(global::CadImport.CadDrawing document, global::GalriNor.App.CAD.Entities.ScEntity entity)
    {
        global::GalriNor.App.CAD.Models.CadLayer? layer = document.Layers.FindLayer(entity.LayerName);
        return layer != null && document.SetLayerFrozen(layer, true);
    }

    public int ThawAllLayers(global::CadImport.CadDrawing document)
    {
        // Flags are changed directly here, and the drawing is marked dirty once after the loop
        // rather than once per layer.
        int changed = 0;
        foreach (global::GalriNor.App.CAD.Models.CadLayer layer in document.Layers.Layers)
        {
            if (!layer.IsFrozen)
            {
                continue;
            }

            layer.IsFrozen = false;
            changed++;
        }

        if (changed > 0)
        {
            document.MarkDirty();
        }
        return changed;
    }

    public int TurnOnAllLayers(global::CadImport.CadDrawing document)
    {
        int changed = 0;
        foreach (global::GalriNor.App.CAD.Models.CadLayer layer in document.Layers.Layers)
        {
            // A layer that is off, frozen or both is counted once and has both flags fixed.
            if (layer.IsOn && !layer.IsFrozen)
            {
                continue;
            }

            layer.IsOn = true;
            layer.IsFrozen = false;
            changed++;
        }

        if (changed > 0)
        {
            document.MarkDirty();
        }
        return changed;
    }

    public int IsolateEntityLayer(global::CadImport.CadDrawing document, global::GalriNor.App.CAD.Entities.ScEntity entity)
    {
        int changed = 0;
        foreach (global::GalriNor.App.CAD.Models.CadLayer layer in document.Layers.Layers)
        {
            // Only visibility changes and frozen flags stay as they are; if no layer name matches,
            // every layer is turned off.
            bool on = layer.Name.Equals(entity.LayerName, StringComparison.OrdinalIgnoreCase);
            if (layer.IsOn == on)
            {
                continue;
            }

            layer.IsOn = on;
            changed++;
        }

        if (changed > 0)
        {
            document.MarkDirty();
        }
        return changed;
    }

    public int LockEntityLayer(global::CadImport.CadDrawing document, global::GalriNor.App.CAD.Entities.ScEntity entity)
    {
        // This returns 1 only when the picked entity's layer was found unlocked and is locked now.
        global::GalriNor.App.CAD.Models.CadLayer? layer = document.Layers.FindLayer(entity.LayerName);
        if (layer == null || layer.IsLocked)
        {
            return 0;
        }

        // Locking marks the drawing dirty, but no undo checkpoint is recorded here.
        layer.IsLocked = true;
        document.MarkDirty();
        return 1;
    }

    public int MoveEntitiesToLayer(global::CadImport.CadDrawing document, IEnumerable<global::GalriNor.App.CAD.Entities.ScEntity> entities, string? layerName)
    {
        // The sequence is materialized once, so it is enumerated a single time and its count can
        // be returned.
        List<global::GalriNor.App.CAD.Entities.ScEntity> targetEntities = entities.ToList();
        if (targetEntities.Count == 0 || string.IsNullOrWhiteSpace(layerName))
        {
            return 0;
        }

        // A missing target layer is created with the point layer color before any entity moves.
        LabelFactory.EnsureLayer(document, layerName, global::CadImport.CadDrawing.PointLayerColor, false);
        // The checkpoint is taken only when there is work, and before the first entity changes
        // layer.
        document.RecordUndoCheckpoint();
        foreach (global::GalriNor.App.CAD.Entities.ScEntity targetEntity in targetEntities)
        {
            targetEntity.SetLayerName(layerName);
        }
        document.MarkDirty();
        // Entities already on the target layer are still counted.
        return targetEntities.Count;
    }
}
