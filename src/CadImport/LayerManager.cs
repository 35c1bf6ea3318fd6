/*
 * Keeps the drawing's ordered list of layers and tracks which one is current, with a root layer
 * present from construction. Lookups go through FindLayer, which compares names
 * case-insensitively, so creation, import, rename and removal all treat names that differ only in
 * case as the same layer. ImportLayer and Upsert copy layers in from another source, while
 * ReplaceLayers rebuilds the whole list and then restores the root layer and a current layer. The
 * one-line aliases only forward to these methods.
 */
using GalriNor.App.CAD.Models;
using GalriNor.App;

namespace CadImport;

public sealed class LayerManager
{
    /// <summary>
    /// Starts with only the root layer, flagged current, so CurrentLayer has a match before any
    /// other call.
    /// </summary>
    private readonly List<CadLayer> _layers =
    [
        new CadLayer(
            AppConstants.RootLayerName,
            AppConstants.DefaultLayerColor,
            AppConstants.DefaultLayerLineType,
            0f)
        {
            IsCurrent = true
        }
    ];

    public IReadOnlyList<CadLayer> Layers => _layers;

    /// <summary>
    /// First throws if no layer is flagged. SetCurrentLayer, ResetLayers and ReplaceLayers each
    /// leave one layer flagged, and RemoveLayer refuses the current one, which keeps a match
    /// present.
    /// </summary>
    public CadLayer CurrentLayer => _layers.First(layer => layer.IsCurrent);

    /// <summary>
    /// Searching "walls" finds a layer named "Walls"; the first match in list order is returned.
    /// </summary>
    public CadLayer? FindLayer(string name) => _layers.FirstOrDefault(delegate(CadLayer layer)
    {
        return layer.Name.Equals(name, StringComparison.OrdinalIgnoreCase);
    });

    public CadLayer CreateLayer(string name)
    {
        // A taken name gets a number appended: if "Walls" exists the result is "Walls1", and if
        // that is taken too, "Walls2".
        var uniqueName = CreateUniqueName(name);
        var layer = new CadLayer(
            uniqueName,
            AppConstants.DefaultLayerColor,
            AppConstants.DefaultLayerLineType,
            0f);

        _layers.Add(layer);
        return layer;
    }

    public CadLayer ImportLayer(CadLayer source)
    {
        // A matching name returns the existing layer unchanged, and none of the source's settings
        // are copied onto it. The source name is used as given, without trimming.
        var existing = FindLayer(source.Name);
        if (existing is not null)
        {
            return existing;
        }

        // The copy is never current, so importing does not move the current layer.
        var layer = new CadLayer(
            source.Name,
            source.ColorName,
            source.LineTypeName,
            source.LineWeight)
        {
            IsOn = source.IsOn,
            IsFrozen = source.IsFrozen,
            IsLocked = source.IsLocked,
            IsPlotEnabled = source.IsPlotEnabled,
            IsCurrent = false,
        };

        _layers.Add(layer);
        return layer;
    }

    public bool RemoveLayer(string name)
    {
        var layer = FindLayer(name);
        // The root layer and the current layer cannot be removed; a false result means nothing
        // changed.
        if (layer is null || layer.Name == AppConstants.RootLayerName || layer.IsCurrent)
        {
            return false;
        }

        return _layers.Remove(layer);
    }

    public bool RenameLayer(string currentName, string newName)
    {
        var layer = FindLayer(currentName);
        var normalizedName = NormalizeName(newName);

        // The new name must be non-blank after trimming and not already used. Changing only the
        // casing of a name is refused, since the case-insensitive lookup then finds the layer
        // itself.
        if (layer is null || layer.Name == AppConstants.RootLayerName || string.IsNullOrWhiteSpace(normalizedName) || FindLayer(normalizedName) is not null)
        {
            return false;
        }

        layer.Name = normalizedName;
        return true;
    }

    public bool SetCurrentLayer(string name)
    {
        var layer = FindLayer(name);
        if (layer is null)
        {
            return false;
        }

        // All flags are cleared before one is set, so exactly one layer ends up current. An
        // unknown name returns false and leaves the flags as they were.
        foreach (var item in _layers)
        {
            item.IsCurrent = false;
        }

        layer.IsCurrent = true;
        return true;
    }

    public void ResetLayers()
    {
        // Leaves the same single root layer that a new instance holds.
        _layers.Clear();
        _layers.Add(new CadLayer(
            AppConstants.RootLayerName,
            AppConstants.DefaultLayerColor,
            AppConstants.DefaultLayerLineType,
            0f)
        {
            IsCurrent = true,
        });
    }

    public void ReplaceLayers(IEnumerable<CadLayer> layers, string currentLayerName)
    {
        // The list is cleared first because the duplicate check below searches the list being
        // rebuilt.
        _layers.Clear();
        foreach (var source in layers)
        {
            // Blank names become the root name and other names are trimmed. Of names that match
            // case-insensitively after this, the first one wins and later ones are skipped.
            var layerName = string.IsNullOrWhiteSpace(source.Name) ? AppConstants.RootLayerName : source.Name.Trim();
            if (FindLayer(layerName) is not null)
            {
                continue;
            }

            // Unlike ImportLayer, this passes the line weight through CadLineWeight.Normalize
            // before storing it.
            _layers.Add(new CadLayer(
                layerName,
                source.ColorName,
                source.LineTypeName,
                (float)CadLineWeight.Normalize(source.LineWeight))
            {
                IsOn = source.IsOn,
                IsFrozen = source.IsFrozen,
                IsLocked = source.IsLocked,
                IsPlotEnabled = source.IsPlotEnabled,
                IsCurrent = false,
            });
        }

        // If the source had no root layer, one is put first with default settings; for example, an
        // empty sequence gives a list holding only the root layer.
        if (_layers.Count == 0 || FindLayer(AppConstants.RootLayerName) is null)
        {
            _layers.Insert(0, new CadLayer(
                AppConstants.RootLayerName,
                AppConstants.DefaultLayerColor,
                AppConstants.DefaultLayerLineType,
                0f));
        }

        // An unknown current name falls back to the root layer, which the previous step guarantees
        // exists.
        if (!SetCurrentLayer(currentLayerName))
        {
            SetCurrentLayer(AppConstants.RootLayerName);
        }
    }

    // The names below are the ones callers use for the same lookups and inserts as above.

    public CadLayer? FindByName(string name) => FindLayer(name);

    public CadLayer? TryFindByName(string name) => FindLayer(name);

    public CadLayer? Get(string name) => FindLayer(name);

    public CadLayer? A(string name) => FindLayer(name);

    public CadLayer A(CadLayer layer) => ImportLayer(layer);

    public CadLayer Add(CadLayer layer) => ImportLayer(layer);

    public CadLayer Ensure(CadLayer layer) => ImportLayer(layer);

    public CadLayer EnsureLayer(CadLayer layer) => ImportLayer(layer);

    public CadLayer? Find(string name) => FindLayer(name);

    public CadLayer? GetLayer(string name) => FindLayer(name);

    public CadLayer? TryGet(string name) => FindLayer(name);

    public CadLayer? TryGetLayer(string name) => FindLayer(name);

    public bool Contains(string name) => FindLayer(name) is not null;

    /// <summary>
    /// The layer's lock state, or the fallback when no layer has that name.
    /// </summary>
    public bool IsLocked(string name, bool fallback) => FindLayer(name)?.IsLocked ?? fallback;

    public CadLayer AddLayer(string name) => CreateLayer(name);

    public CadLayer AddLayer(CadLayer layer) => ImportLayer(layer);

    public CadLayer AddIfMissing(CadLayer layer) => ImportLayer(layer);

    public CadLayer GetOrAdd(CadLayer layer) => ImportLayer(layer);

    /// <summary>
    /// Unlike the Add aliases, these overwrite an existing layer's colour, linetype and weight.
    /// </summary>
    public CadLayer AddOrUpdate(CadLayer layer) => Upsert(layer);

    public CadLayer AddOrUpdateLayer(CadLayer layer) => Upsert(layer);

    public bool B(string name) => RemoveLayer(name);

    public bool Delete(string name) => RemoveLayer(name);

    /// <summary>
    /// Adds the layer, or gives an existing layer of that name the source's colour, linetype and
    /// line weight.
    /// </summary>
    public CadLayer Upsert(CadLayer source)
    {
        // The name match is case-insensitive. The existing layer keeps its own name and its on,
        // frozen, locked and plot flags, and the weight is stored without normalizing.
        var existing = FindLayer(source.Name);
        if (existing is null)
        {
            return ImportLayer(source);
        }

        existing.ColorName = source.ColorName;
        existing.LineTypeName = source.LineTypeName;
        existing.LineWeight = source.LineWeight;
        return existing;
    }

    private string CreateUniqueName(string preferredName)
    {
        var baseName = NormalizeName(preferredName);
        // Blank input falls back to AppConstants.LayerPrefix, which then goes through the same
        // numbering.
        if (string.IsNullOrWhiteSpace(baseName))
        {
            baseName = AppConstants.LayerPrefix;
        }

        var candidate = baseName;
        var index = 1;
        while (FindLayer(candidate) is not null)
        {
            candidate = $"{baseName}{index}";
            index++;
        }

        return candidate;
    }

    private static string NormalizeName(string name)
    {
        // A null name throws here, so CreateLayer and RenameLayer need a non-null name.
        return name.Trim();
    }
}
