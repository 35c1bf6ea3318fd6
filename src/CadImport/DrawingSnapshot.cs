/*
 * Captures a drawing state that does not change after it is built: the entities, copies of the
 * source layers, an optional base point and the source name, path and time. The constructor copies
 * the entity list, though the entities are the same objects, clones each layer, and works out a
 * default base point from the union of all entity bounds. EffectiveBasePoint uses the given base
 * point when the flag allows it and the default otherwise.
 */
using GalriNor.App.CAD.Models;
using System.Collections.Generic;
using System.Linq;

namespace CadImport;

public sealed class DrawingSnapshot
{
    private readonly List<GalriNor.App.CAD.Entities.ScEntity> entities;

    private readonly List<CadLayer> sourceLayers;

    /// <summary>
    /// May hold a value even when hasBasePoint is false; the flag decides whether it is used.
    /// </summary>
    private readonly System.Nullable<GalriNor.App.CAD.Entities.ScPoint> basePoint;

    private readonly bool hasBasePoint;

    private readonly string sourceDrawingName;

    private readonly string sourceDrawingPath;

    private readonly System.DateTimeOffset timestamp;

    private readonly GalriNor.App.CAD.Entities.ScPoint defaultBasePoint;

    public IReadOnlyList<GalriNor.App.CAD.Entities.ScEntity> Entities => entities;

    public IReadOnlyList<CadLayer> SourceLayers => sourceLayers;

    public System.Nullable<GalriNor.App.CAD.Entities.ScPoint> BasePoint => basePoint;

    public bool HasBasePoint => hasBasePoint;

    public string SourceDrawingName => sourceDrawingName;

    public string SourceDrawingPath => sourceDrawingPath;

    public System.DateTimeOffset Timestamp => timestamp;

    public GalriNor.App.CAD.Entities.ScPoint DefaultBasePoint => defaultBasePoint;

    public GalriNor.App.CAD.Entities.ScPoint EffectiveBasePoint
    {
        get
        {
            // For example, a snapshot built with hasBasePoint true but a null point reports the
            // bounds corner instead.
            if (!HasBasePoint || !BasePoint.HasValue)
            {
                return DefaultBasePoint;
            }

            return BasePoint.Value;
        }
    }

    public DrawingSnapshot(System.Collections.Generic.IEnumerable<GalriNor.App.CAD.Entities.ScEntity> entities, System.Collections.Generic.IEnumerable<CadLayer> sourceLayers, System.Nullable<GalriNor.App.CAD.Entities.ScPoint> basePoint, bool hasBasePoint, string sourceDrawingName, string sourceDrawingPath, System.DateTimeOffset timestamp)
    {
        this.entities = entities.ToList();
        this.sourceLayers = sourceLayers.Select(CloneLayer).ToList();
        this.basePoint = basePoint;
        // The flag is stored as true only when a point is actually present.
        this.hasBasePoint = hasBasePoint && basePoint.HasValue;
        this.sourceDrawingName = sourceDrawingName;
        this.sourceDrawingPath = sourceDrawingPath;
        this.timestamp = timestamp;
        // An empty snapshot uses the origin, since the bounds need at least one entity to start
        // from.
        defaultBasePoint = ((this.entities.Count == 0) ? new GalriNor.App.CAD.Entities.ScPoint(0f, 0f, 0f) : ComputeDefaultBasePoint(this.entities));
    }

    private static GalriNor.App.CAD.Entities.ScPoint ComputeDefaultBasePoint(System.Collections.Generic.IReadOnlyList<GalriNor.App.CAD.Entities.ScEntity> items)
    {
        // The union starts from the first entity's bounds so that no empty rectangle is mixed in.
        SkiaSharp.SKRect bounds = items[0].GetBounds();
        foreach (GalriNor.App.CAD.Entities.ScEntity entity in items.Skip(1))
        {
            bounds.Union(entity.GetBounds());
        }

        // An SKRect's Left and Top are its minimum X and Y, so the default is the minimum-X,
        // minimum-Y corner of all bounds.
        return new GalriNor.App.CAD.Entities.ScPoint(bounds.Left, bounds.Top, 0f);
    }

    private static CadLayer CloneLayer(CadLayer layer)
    {
        // IsCurrent is forced to false so that no copied layer is marked as the current one.
        return new CadLayer(layer.Name, layer.ColorName, layer.LineTypeName, layer.LineWeight)
        {
            IsOn = layer.IsOn,
            IsFrozen = layer.IsFrozen,
            IsLocked = layer.IsLocked,
            IsPlotEnabled = layer.IsPlotEnabled,
            IsCurrent = false
        };
    }
}
