/*
 * Creates text labels for parcels in a CAD drawing, from polylines or from block references, and
 * returns how many were made. Three polyline methods pass a per-polyline text callback to one
 * shared PolylineLabeler. The other paths build text through LabelFactory, collect it in a list
 * and commit it in a single AddEntitiesWithUndo call. Label text comes from prefixed XData
 * strings, a block attribute or name, or the polyline area. The options-driven paths then fill a
 * format template and map the alignment strings to an attachment point.
 */
using CadImport;
using Localization;
using GalriNor.App;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Geometry;

public sealed class ParcelLabeler
{
    /// <summary>
    /// Shared by the three polyline methods that delegate to CreateLabels; the class holds no other
    /// state.
    /// </summary>
    private readonly PolylineLabeler _labeling = new();

    public int LabelPolylinesWithValue(CadDrawing database, IEnumerable<ScPolyline> parcels, string? manualValue = null)
    {
        // Captured by the callback and advanced only when no keyed value is found. Unlabelled
        // parcels read "LOT 1", "LOT 2" in enumeration order. When manualValue is non-null the
        // lookup never returns null, so no LOT numbers appear.
        int number = 1;
        return _labeling.CreateLabels(
            database,
            parcels,
            polyline =>
            {
                string[] keys = [ScStandardCadLayerManager.ParcelLabels, "TxtLabel", StringTable.bVM(), StringTable.aKM()];
                return ResolveBlockParcelLabel(polyline, keys, manualValue) ?? $"LOT {number++}";
            },
            ScStandardCadLayerManager.ParcelLabels,
            LabelFactory.GetDefaultTextHeight(database),
            ScStandardCadLayerManager.ParcelLabels);
    }

    public int LabelBlockReferences(CadDrawing database, IEnumerable<ScPolyline> parcels)
    {
        return _labeling.CreateLabels(
            database,
            parcels,
            polyline => $"{PolylineMath.AbsoluteArea(polyline).ToString()}{StringTable.bQk()}",
            StringTable.hT(),
            LabelFactory.GetDefaultTextHeight(database),
            StringTable.hT());
    }

    public int LabelPolylinesWithFallback(CadDrawing database, IEnumerable<ScPolyline> parcels, string fallbackValue)
    {
        return _labeling.CreateLabels(
            database,
            parcels,
            polyline => ResolveBlockParcelLabel(polyline, [StringTable.jC(), StringTable.bAY(), StringTable.bXt()], fallbackValue)!,
            StringTable.jC(),
            LabelFactory.GetDefaultTextHeight(database),
            StringTable.jC());
    }

    public int LabelBlockReferences(CadDrawing database, IEnumerable<ScBlockReference> parcelBlocks)
    {
        var options = new LabelBlockParcelOptions(
            BlockParcelLabelMode.Off,
            1,
            string.Empty,
            1f,
            StringTable.WJ(),
            database.TextStyles.CurrentStyleName,
            "{PARCEL_ID}",
            true,
            false,
            "CENTER",
            "MIDDLE");
        var op = new LabelFactory();
        var texts = new List<ScEntity>();
        foreach (var block in parcelBlocks)
        {
            // The attribute tag match ignores case. With no "TxtLabel" attribute, the block name
            // becomes the label.
            var label = block.Attributes.FirstOrDefault(a => a.Tag.Equals("TxtLabel", StringComparison.OrdinalIgnoreCase))?.Value ?? block.BlockName;
            // Runs once per block, inside the loop, before that block's text is created.
            LabelFactory.EnsureLayer(database, options.LayerName, StringTable.bvm(), false);
            // Each text is placed at the block's insertion point.
            texts.Add(op.CreateText(database, block.InsertionPoint, ResolveBlockParcelLabel(options, label), CreateLabelOptions(database, options)));
        }

        // All texts go in one call, so they are added together as one undoable step.
        database.AddEntitiesWithUndo(texts, StringTable.dgE());
        return texts.Count;
    }

    public int LabelPolylinesWithOptions(CadDrawing database, IEnumerable<ScPolyline> parcels, LabelBlockParcelOptions options)
    {
        var op = new LabelFactory();
        var texts = new List<ScEntity>();
        // The layer is ensured once, before the loop, so every text created below can use it.
        LabelFactory.EnsureLayer(database, options.LayerName, StringTable.bvm(), false);

        // Open polylines are skipped entirely.
        foreach (var parcel in parcels.Where(p => p.IsClosed))
        {
            var label = ResolveBlockParcelLabel(parcel);
            // Closed parcels whose XData yields no usable id get no text and are not counted.
            if (string.IsNullOrWhiteSpace(label))
            {
                continue;
            }

            texts.Add(op.CreateText(
                database,
                PolylineMath.FindLabelAnchor(parcel),
                ResolveBlockParcelLabel(options, label),
                CreateLabelOptions(database, options)));
        }

        database.AddEntitiesWithUndo(texts, StringTable.dgE());
        return texts.Count;
    }

    public ScDText CreateNumberedText(CadDrawing database, ScPoint insertionPoint, int parcelNumber, LabelBlockParcelOptions options)
    {
        // Unlike the batch methods, this one does not call AddEntitiesWithUndo. It returns the
        // single text to the caller.
        LabelFactory.EnsureLayer(database, options.LayerName, StringTable.bvm(), false);
        var op = new LabelFactory();
        return op.CreateText(
            database,
            insertionPoint,
            ResolveBlockParcelLabel(options, parcelNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            CreateLabelOptions(database, options));
    }

    private static LabelCreationOptions CreateLabelOptions(CadDrawing database, LabelBlockParcelOptions options)
    {
        return new LabelCreationOptions(
            options.LayerName,
            LabelTextSize(database, options),
            StringTable.bHx(),
            ParseTextAnchor(options),
            0f,
            StringTable.dgd());
    }

    private static float LabelTextSize(CadDrawing database, LabelBlockParcelOptions options)
    {
        // The floor keeps the size positive. For example, a multiplier of 0 gives 0.001, and a
        // default height of 2.5 with multiplier 0.4 gives 1.0.
        return MathF.Max(0.001f, LabelFactory.GetDefaultTextHeight(database) * options.TextHeightMultiplier);
    }

    private static TextAttachmentPoint ParseTextAnchor(LabelBlockParcelOptions options)
    {
        // Any horizontal value other than LEFT or RIGHT, such as "CENTER", selects the centre
        // column. Any vertical value other than TOP or BOTTOM selects the middle row. Comparisons
        // ignore case.
        string horizontal = options.HorizontalAlignment;
        string vertical = options.VerticalAlignment;
        if (horizontal.Equals("LEFT", StringComparison.OrdinalIgnoreCase))
        {
            return vertical.Equals("TOP", StringComparison.OrdinalIgnoreCase) ? TextAttachmentPoint.TopLeft :
                vertical.Equals("BOTTOM", StringComparison.OrdinalIgnoreCase) ? TextAttachmentPoint.BottomLeft : TextAttachmentPoint.MiddleLeft;
        }
        if (horizontal.Equals("RIGHT", StringComparison.OrdinalIgnoreCase))
        {
            return vertical.Equals("TOP", StringComparison.OrdinalIgnoreCase) ? TextAttachmentPoint.TopRight :
                vertical.Equals("BOTTOM", StringComparison.OrdinalIgnoreCase) ? TextAttachmentPoint.BottomRight : TextAttachmentPoint.MiddleRight;
        }
        return vertical.Equals("TOP", StringComparison.OrdinalIgnoreCase) ? TextAttachmentPoint.TopCenter :
            vertical.Equals("BOTTOM", StringComparison.OrdinalIgnoreCase) ? TextAttachmentPoint.BottomCenter : TextAttachmentPoint.MiddleCenter;
    }

    private static string ResolveBlockParcelLabel(LabelBlockParcelOptions options, string label)
    {
        // The default format applies only when LabelFormat is blank. For example, with
        // UseDoubleSpace, label "A3" and ParcelNumber "7", the result is "A3  7".
        string defaultFormat = options.UseDoubleSpace ? "{PARCEL_ID}  {PARCEL_NO}" : "{PARCEL_ID}";
        // Placeholders are matched case-insensitively, and a null ParcelNumber becomes an empty
        // string.
        return (string.IsNullOrWhiteSpace(options.LabelFormat) ? defaultFormat : options.LabelFormat)
            .Replace("{PARCEL_ID}", label, StringComparison.OrdinalIgnoreCase)
            .Replace("{PARCEL_NO}", options.ParcelNumber ?? string.Empty, StringComparison.OrdinalIgnoreCase);
    }

    private static string? ResolveBlockParcelLabel(ScEntity entity)
    {
        // Only XData items with group code 1000, the DXF string code, are kept, trimmed and in
        // their stored order.
        var values = entity.XData.Items
            .Where(item => item.Code == 1000 && !string.IsNullOrWhiteSpace(item.StringValue))
            .Select(item => item.StringValue.Trim())
            .ToList();

        if (entity.LayerName.Equals(ScStandardCadLayerManager.MarcLots, StringComparison.OrdinalIgnoreCase))
        {
            // If no value carries the AppName prefix, lookup falls through to the general prefix
            // scan below.
            var lotId = values.FirstOrDefault(v => v.StartsWith(ScMarceDataHelper.AppName, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(lotId))
            {
                return lotId[ScMarceDataHelper.AppName.Length..].Trim();
            }
        }
        else if (entity.LayerName.Equals(ScStandardCadLayerManager.MarcParcelPolys, StringComparison.OrdinalIgnoreCase) && values.Count > 0)
        {
            // On this layer the first string value wins, with LinkPrefix stripped if present. The
            // general scan is never reached.
            var source = values[0];
            return source.StartsWith(ScParcelDataHelper.LinkPrefix, StringComparison.OrdinalIgnoreCase)
                ? source[ScParcelDataHelper.LinkPrefix.Length..].Trim()
                : source;
        }

        foreach (var value in values)
        {
            // Values are tried in order, and each value is checked against the prefixes in the
            // order listed. The first hit returns its trimmed remainder.
            foreach (var prefix in new[]
                     {
                         ScParcelDataHelper.LotLinkPrefix,
                         ScParcelDataHelper.ParcelLinkPrefix,
                         ScCornerLabelHelper.ExplicitParcelSizePrefix,
                         ScCornerLabelHelper.ParcelSizePrefix
                     })
            {
                if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return value[prefix.Length..].Trim();
                }
            }
        }

        return null;
    }

    private static string? ResolveBlockParcelLabel(ScEntity entity, string[] keys, string? fallback)
    {
        // This scans every XData item regardless of group code. Item order outranks key order: an
        // earlier item matching any key wins over a later item matching the first key.
        foreach (var item in entity.XData.Items)
        {
            string? value = item.StringValue;
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }
            foreach (string key in keys)
            {
                // Keys match only when followed by a colon. For example, the item " TxtLabel: 12 "
                // does not match because of its leading space, while "txtlabel: 12 " yields "12".
                string prefix = key + ":";
                if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return value[prefix.Length..].Trim();
                }
            }
        }
        return fallback;
    }
}
