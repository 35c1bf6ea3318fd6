/*
 * Holds one clipboard snapshot of entities and their layers, and hands out fresh copies for
 * pasting. LoadEntities keeps only eligible entity kinds, clones them and the layers they use,
 * replaces CurrentItem and raises ClipboardChanged. GetEntities and GetEntitiesOffsetFrom clone
 * the stored entities again, reset their identity and translate them, so each paste gets its own
 * objects.
 */
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace CadImport;

public sealed class ClipboardService
{
    private Action? clipboardChanged;

    public event Action? ClipboardChanged
    {
        add => clipboardChanged += value;
        remove => clipboardChanged -= value;
    }

    public DrawingSnapshot? CurrentItem { get; private set; }

    /// <summary>
    /// Returns false when CurrentItem is null, because the lifted comparison null &gt; 0 is false.
    /// </summary>
    public bool HasEntities => CurrentItem?.Entities.Count > 0;

    public int LoadEntities(IEnumerable<ScEntity> entities, IEnumerable<CadLayer> layers, string sourceDrawingName, string sourceDrawingPath, ScPoint? basePoint = null, bool isBlockSelection = false)
    {
        List<ScEntity> orderedEntities = entities
            .Where(IsClipboardEligible)
            .Select(entity => entity.Clone())
            .ToList();

        // Layer names are matched case-insensitively, and only layers used by kept entities are
        // copied.
        HashSet<string> requiredLayerNames = orderedEntities
            .Select(entity => entity.LayerName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        List<CadLayer> clonedLayers = layers
            .Where(layer => requiredLayerNames.Contains(layer.Name))
            .Select(CloneLayer)
            .ToList();

        // With no eligible entities the clipboard is cleared to null, and the change event is
        // still raised.
        CurrentItem = orderedEntities.Count == 0
            ? null
            : new DrawingSnapshot(
                orderedEntities,
                clonedLayers,
                basePoint,
                isBlockSelection,
                sourceDrawingName,
                sourceDrawingPath,
                DateTimeOffset.Now);
        clipboardChanged?.Invoke();
        return orderedEntities.Count;
    }

    public IReadOnlyList<ScEntity> GetEntitiesOffsetFrom(ScPoint worldPoint)
    {
        if (CurrentItem is null)
        {
            return Array.Empty<ScEntity>();
        }

        ScPoint basePoint = CurrentItem.EffectiveBasePoint;
        // The shift moves the snapshot's effective base point onto worldPoint. For example, base
        // (2,3) and target (10,10) give an offset of (8,7).
        float deltaX = worldPoint.X - basePoint.X;
        float deltaY = worldPoint.Y - basePoint.Y;
        return GetPreciseOffsetEntities(deltaX, deltaY);
    }

    public IReadOnlyList<ScEntity> GetEntities()
    {
        return GetPreciseOffsetEntities(0f, 0f);
    }

    private IReadOnlyList<ScEntity> GetPreciseOffsetEntities(float offsetX, float offsetY)
    {
        if (CurrentItem is null)
        {
            return Array.Empty<ScEntity>();
        }

        List<ScEntity> offsetEntities = new();
        foreach (ScEntity sourceEntity in CurrentItem.Entities)
        {
            ScEntity clone = sourceEntity.Clone();
            clone.ResetIdentity();
            clone.Translate(offsetX, offsetY);
            offsetEntities.Add(clone);
        }

        return offsetEntities;
    }

    public static bool IsClipboardEligible(ScEntity entity)
    {
        return entity is
            ScLeader or
            ScLine or
            ScPolyline or
            ScCircle or
            ScArc or
            ScWipeout or
            ScDText or
            ScMText;
    }

    private static CadLayer CloneLayer(CadLayer source)
    {
        // A copied layer is never marked current.
        return new CadLayer(source.Name, source.ColorName, source.LineTypeName, source.LineWeight)
        {
            IsOn = source.IsOn,
            IsFrozen = source.IsFrozen,
            IsLocked = source.IsLocked,
            IsPlotEnabled = source.IsPlotEnabled,
            IsCurrent = false
        };
    }
}
