/*
 * Defines the standard layer names and their LayerInfo specs, and uses them to find, create and
 * adjust layers in a drawing and to convert colors. Specs are looked up through a case-insensitive
 * dictionary built once at type initialization, and names without a spec fall back to a white
 * continuous layer. ResolveLayer, GetOrCreateLayer and CreateLayerFromName share one name rule
 * that turns blank names into the localized default name. GetOrCreateLayer, EnsureDefaultLayer and
 * SyncLayerWithSpec also mark the drawing dirty when they add or change a layer.
 */
using System.Globalization;
using CadImport;
using GalriNor.App.CAD.Layers;
using GalriNor.App.CAD.Models;

namespace Platform;

public static class LayerStandards
{
    /// <summary>
    /// MotherLot polylines are the outlines the adjoining-line cleaner tests against. Names such as
    /// ResultantLot, ConsolidationBoundary and the corner names have no spec below, so resolving
    /// them yields a white continuous layer.
    /// </summary>
    public const string MotherLot = "MotherLot";
    public const string ResultantLot = "ResultantLot";
    public const string Easement = "Easement";
    public const string RoadLot = "RoadLot";
    public const string Alley = "Alley";
    public const string Boundary = "Boundary";
    public const string TieLine = "TieLine";
    public const string ParcelBdry = "ParcelBdry";
    public const string ParcelTieline = "ParcelTieline";
    public const string ConsolidationBoundary = "ConsolidationBoundary";
    public const string ConstructionLine = "ConstructionLine";
    public const string TempLine = "TempLine";
    public const string RedParcels = "RedParcels";
    public const string TitleBlock = "TitleBlock";
    public const string CornerMon = "CornerMon";
    public const string BdryCornerMon = "BdryCornerMon";
    public const string CornerNo = "CornerNo";
    public const int DefaultColorIndex = 7;

    public static readonly LayerInfo ParcelBoundaryLayer =
        new(MotherLot, 5, CadLineTypeCatalog.Continuous, -1f);

    /// <summary>
    /// This spec carries the Boundary name, the layer whose lines and polylines the cleaner may
    /// delete.
    /// </summary>
    public static readonly LayerInfo ConstructionLayer =
        new(Boundary, 3, CadLineTypeCatalog.Continuous, -1f);

    public static readonly LayerInfo TieLineLayer =
        new(TieLine, 6, CadLineTypeCatalog.Continuous, -1f);

    /// <summary>
    /// Unlike the other specs, its name comes from the localized string table, the same lookup
    /// EnsureDefaultLayer uses, so it follows the localization rather than the TitleBlock constant.
    /// </summary>
    public static readonly LayerInfo TitleBlockLayer =
        new(Localization.StringTable.CadPlottingTitleBlockLayer(), 1, CadLineTypeCatalog.Continuous, -1f);

    public static readonly LayerInfo RedParcelsLayer =
        new(RedParcels, 1, CadLineTypeCatalog.Continuous, -1f);

    public static readonly LayerInfo RoadLotLayer =
        new(RoadLot, 2, CadLineTypeCatalog.Continuous, -1f);

    public static readonly LayerInfo AlleyLayer =
        new(Alley, 1, CadLineTypeCatalog.Continuous, -1f);

    public static readonly LayerInfo EasementLayer =
        new(Easement, 7, CadLineTypeCatalog.Continuous, -1f);

    public static readonly LayerInfo TieLineSpecLayer =
        new(ParcelTieline, 7, CadLineTypeCatalog.Continuous, -1f);

    public static readonly LayerInfo ParcelBdryLayer =
        new(ParcelBdry, 7, CadLineTypeCatalog.Continuous, -1f);

    /// <summary>
    /// Must stay declared above knownLayersByName. Static fields initialize in textual order, and
    /// that initializer reads this list through SeltaNoParcelLayers, so moving it below would
    /// hand Concat a null list and fail type initialization.
    /// </summary>
    private static readonly IReadOnlyList<LayerInfo> parcelLayers =
    [
        ParcelBoundaryLayer,
        ConstructionLayer,
        TieLineLayer,
    ];

    /// <summary>
    /// Keys compare ignoring case. Two specs whose names match ignoring case, including the
    /// localized title name, would make ToDictionary throw during type initialization.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, LayerInfo> knownLayersByName =
        SeltaNoParcelLayers
            .Concat(new[]
            {
                TitleBlockLayer,
                RedParcelsLayer,
                RoadLotLayer,
                AlleyLayer,
                EasementLayer,
                TieLineSpecLayer,
                ParcelBdryLayer,
            })
            .ToDictionary(layer => layer.Name, StringComparer.OrdinalIgnoreCase);

    public static IReadOnlyList<LayerInfo> SeltaNoParcelLayers => parcelLayers;

    /// <summary>
    /// Null becomes empty and the name is trimmed before lookup. On a miss the out value is null
    /// despite its non-nullable type, so callers must check the return value first.
    /// </summary>
    public static bool TryGetLayerSpec(string layerName, out LayerInfo layer)
    {
        return knownLayersByName.TryGetValue((layerName ?? string.Empty).Trim(), out layer!);
    }

    /// <summary>
    /// Looks the layer up before ResolveLayer runs, so it can tell whether one was created and mark
    /// the drawing dirty only then; ResolveLayer itself never marks it. The raw name is passed on,
    /// and ResolveLayer applies the same trimming and default-name rule.
    /// </summary>
    public static CadLayer GetOrCreateLayer(CadDrawing store, string layerName)
    {
        var resolvedName = string.IsNullOrWhiteSpace(layerName) ? Localization.StringTable.DefaultLayerName() : layerName.Trim();
        var existingLayer = store.Layers.FindLayer(resolvedName);
        var layer = ResolveLayer(store.Layers, layerName);
        if (existingLayer is null)
        {
            store.MarkDirty();
        }

        return layer;
    }

    /// <summary>
    /// An existing layer is returned unchanged even if it differs from its spec. Otherwise a layer
    /// is imported, built from the spec, or white and continuous when the name has no spec.
    /// </summary>
    public static CadLayer ResolveLayer(LayerManager layers, string layerName)
    {
        var resolvedName = string.IsNullOrWhiteSpace(layerName) ? Localization.StringTable.DefaultLayerName() : layerName.Trim();
        var existingLayer = layers.FindLayer(resolvedName);
        if (existingLayer is not null)
        {
            return existingLayer;
        }

        if (!TryGetLayerSpec(resolvedName, out var definition))
        {
            return layers.ImportLayer(new CadLayer(
                resolvedName,
                CadColorPalette.White,
                CadLineTypeCatalog.Continuous,
                -1f));
        }

        return layers.ImportLayer(definition.ToCadLayer());
    }

    /// <summary>
    /// Uses the same resolution as ResolveLayer but builds a new layer without looking in or adding
    /// to any layer manager.
    /// </summary>
    public static CadLayer CreateLayerFromName(string layerName)
    {
        var resolvedName = string.IsNullOrWhiteSpace(layerName) ? Localization.StringTable.DefaultLayerName() : layerName.Trim();
        if (!TryGetLayerSpec(resolvedName, out var definition))
        {
            return new CadLayer(
                resolvedName,
                CadColorPalette.White,
                CadLineTypeCatalog.Continuous,
                -1f);
        }

        return definition.ToCadLayer();
    }

    /// <summary>
    /// Ensures the title block layer exists. An existing layer is reset to the title block
    /// color and line type and made visible, thawed, unlocked and plottable.
    /// </summary>
    public static CadLayer EnsureDefaultLayer(CadDrawing store)
    {
        var existingLayer = store.Layers.FindLayer(Localization.StringTable.CadPlottingTitleBlockLayer());
        if (existingLayer is not null)
        {
            existingLayer.ColorName = TitleBlockLayer.ColorName;
            existingLayer.LineTypeName = TitleBlockLayer.Linetype;
            existingLayer.IsOn = true;
            existingLayer.IsFrozen = false;
            existingLayer.IsLocked = false;
            existingLayer.IsPlotEnabled = true;
            // Marked dirty on every call that finds the layer, even when its settings already
            // matched.
            store.MarkDirty();
            return existingLayer;
        }

        var layer = store.Layers.ImportLayer(TitleBlockLayer.ToCadLayer());
        store.MarkDirty();
        return layer;
    }

    /// <summary>
    /// Ensures a standard survey layer exists. An existing layer gets the standard color,
    /// and the standard line type only when it has none.
    /// </summary>
    public static CadLayer SyncLayerWithSpec(
        CadDrawing store,
        LayerInfo definition)
    {
        // Color is compared ignoring case and replaced when it differs, and a line type that is
        // already set is kept. Unlike EnsureDefaultLayer, visibility, freeze and lock states are
        // left alone. The drawing is marked dirty only when something changed or a layer was
        // imported.
        var existingLayer = store.Layers.FindLayer(definition.Name);
        if (existingLayer is not null)
        {
            var changed = false;
            if (!existingLayer.ColorName.Equals(definition.ColorName, StringComparison.OrdinalIgnoreCase))
            {
                existingLayer.ColorName = definition.ColorName;
                changed = true;
            }

            if (string.IsNullOrWhiteSpace(existingLayer.LineTypeName))
            {
                existingLayer.LineTypeName = definition.Linetype;
                changed = true;
            }

            if (changed)
            {
                store.MarkDirty();
            }

            return existingLayer;
        }

        var layer = store.Layers.ImportLayer(definition.ToCadLayer());
        store.MarkDirty();
        return layer;
    }

    /// <summary>
    /// Converts a color name or numeric color string into its ACI color value.
    /// Unknown names map to 7.
    /// </summary>
    public static int ColorNameToAci(string? colorName)
    {
        var trimmed = string.IsNullOrWhiteSpace(colorName) ? string.Empty : colorName.Trim();

        // Color names: ByLayer (256) and ByBlock (0)
        if (trimmed.Equals(CadColorPalette.ByLayerName, StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals(CadColorPalette.ByLayerChinese, StringComparison.OrdinalIgnoreCase))
        {
            return 256;
        }

        if (trimmed.Equals(CadColorPalette.ByBlockName, StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals(CadColorPalette.ByBlockChinese, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        // Numeric string
        var spaceIndex = trimmed.IndexOf(' ');
        // Only text before the first space is parsed, so "12 something" yields 12; trimming rules
        // out a space at index 0. Parsed numbers are clamped to 0-256, so "300" gives 256 and "-5"
        // gives 0.
        var numericPortion = spaceIndex > 0 ? trimmed[..spaceIndex] : trimmed;
        if (int.TryParse(numericPortion, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result))
        {
            return Math.Clamp(result, 0, 256);
        }

        // Remaining names are upper-cased and compared with the palette's named constants; black
        // shares 7 with white, and two pairs of gray names map to 8 and 9.
        return trimmed.ToUpperInvariant() switch
        {
            CadColorPalette.RedChinese => 1,
            CadColorPalette.YellowChinese => 2,
            CadColorPalette.GreenChinese => 3,
            CadColorPalette.CyanChinese => 4,
            CadColorPalette.BlueChinese => 5,
            CadColorPalette.MagentaChinese => 6,
            CadColorPalette.WhiteChinese => 7,
            CadColorPalette.BlackChinese => 7,
            CadColorPalette.DarkGrayChinese or CadColorPalette.GrayAltChinese => 8,
            CadColorPalette.GrayChinese or CadColorPalette.LightGrayChinese => 9,
            _ => 7,
        };
    }

    /// <summary>
    /// Converts a CAD color value (1-255) into its display name.
    /// </summary>
    public static string ColorAciToName(int colorValue)
    {
        // Negative values map by magnitude, so -3 gives the name for 3, while int.MinValue makes
        // Math.Abs throw OverflowException.
        var safeValue = Math.Abs(colorValue);
        // 0 and 256 give the ByBlock and ByLayer names. Values 10 to 255 become the number
        // followed by AciColorSuffix, and values above 256 are clamped to 255, so 300 gives 255
        // with the suffix.
        return safeValue switch
        {
            0 => CadColorPalette.ByBlockName,
            1 => CadColorPalette.Red,
            2 => CadColorPalette.Yellow,
            3 => CadColorPalette.Green,
            4 => CadColorPalette.Cyan,
            5 => CadColorPalette.Blue,
            6 => CadColorPalette.Magenta,
            7 => CadColorPalette.White,
            8 => CadColorPalette.DarkGray,
            9 => CadColorPalette.Gray,
            256 => CadColorPalette.ByLayerName,
            _ => $"{Math.Clamp(safeValue, 1, 255).ToString(CultureInfo.InvariantCulture)}{CadColorPalette.AciColorSuffix}",
        };
    }
}
