/*
 * Creates single-line and multiline text entities, first making sure the target layer exists in
 * the drawing. Layer, height, color, alignment and rotation come from the options, while linetype,
 * line weight and text style come from the drawing's current settings. When a role is given, XDATA
 * is attached under one shared application name, with the role as its first item.
 */
using CadImport;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace Geometry;

/// <summary>
/// Builds text and multiline text labels with one layer and XDATA policy.
/// </summary>
public sealed class LabelFactory
{
    public const string AnnotationAppId = "SeltaNoAnnotation";

    public ScDText CreateText(CadDrawing canvas, ScPoint insertionPoint, string text, LabelCreationOptions options)
    {
        EnsureLayer(canvas, options.LayerName);
        var entity = new ScDText(insertionPoint, text, options.TextHeight, options.LayerName, options.ColorName,
            canvas.CurrentLineTypeName, canvas.CurrentLineWeight, canvas.TextStyles.CurrentStyle);
        entity.SetAttachmentPoint(options.AttachmentPoint);
        entity.SetRotationDegrees(options.RotationDegrees);
        // A null, empty or whitespace role attaches no XDATA.
        if (!string.IsNullOrWhiteSpace(options.XDataRole)) entity.SetXData(BuildXData(options.XDataRole!));
        return entity;
    }

    public ScMText CreateMText(CadDrawing canvas, ScPoint insertionPoint, string text, float reference, LabelCreationOptions options)
    {
        EnsureLayer(canvas, options.LayerName);
        // Width is at least six text heights; for example, height 2.5 with reference 10 gives
        // width 15.
        var entity = new ScMText(insertionPoint, text, options.TextHeight, MathF.Max(reference, options.TextHeight * 6),
            options.LayerName, options.ColorName, canvas.CurrentLineTypeName, canvas.CurrentLineWeight, canvas.TextStyles.CurrentStyle);
        entity.SetAttachmentPoint(options.AttachmentPoint);
        entity.SetRotationDegrees(options.RotationDegrees);
        if (!string.IsNullOrWhiteSpace(options.XDataRole)) entity.SetXData(BuildXData(options.XDataRole!));
        return entity;
    }

    public static void EnsureLayer(CadDrawing canvas, string layerName, string defaultColor = "3 Green", bool enforceColor = false)
    {
        var existing = canvas.Layers.FindLayer(layerName);
        if (existing is not null)
        {
            // Recolors an existing layer only when enforcing and the color differs, ignoring case;
            // the drawing is marked dirty only on that change.
            if (enforceColor && !existing.ColorName.Equals(defaultColor, StringComparison.OrdinalIgnoreCase))
            {
                existing.ColorName = defaultColor;
                canvas.MarkDirty();
            }

            return;
        }

        canvas.Layers.ImportLayer(new CadLayer(layerName, defaultColor, ScLineType.Continuous, -1f));
        canvas.MarkDirty();
    }

    public static CadXData BuildXData(string role, params CadXDataItem[] items) => new()
    {
        ApplicationName = AnnotationAppId,
        Items = [CadXDataItem.FromString(role), .. items.Select(item => item.Clone())],
    };

    /// <summary>
    /// Falls back to 2.5 when the current style height is zero or negative.
    /// </summary>
    public static float GetDefaultTextHeight(CadDrawing canvas) => canvas.TextStyles.CurrentStyle.Height > 0
        ? canvas.TextStyles.CurrentStyle.Height
        : 2.5f;
}
