/*
 * Computes where and how to draw an editable text box over the drawing canvas, turning world
 * geometry into screen position, pixel sizes, rotation, alignment and font. FromTextEntity starts
 * from an existing text entity and its text-space bounds. FromPointAndStyle starts from an anchor,
 * a size and a text style, and always gives an unrotated, left-aligned box. Both return the same
 * immutable placement record for the view.
 */
using System;
using Avalonia.Media;
using CadImport;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.Views;

internal sealed record TextEditOverlayPlacement(
    double Left,
    double Top,
    double Width,
    double Height,
    double FontSize,
    double LineHeight,
    double RotationDegrees,
    Avalonia.Media.TextAlignment TextAlignment,
    Avalonia.Media.FontFamily FontFamily);

internal static class TextEditOverlayPlacementCalculator
{
    public static TextEditOverlayPlacement FromTextEntity(ScText text, ViewTransform transform)
    {
        var local = text.GetTextSpaceBounds();
        if (local.IsEmpty)
        {
            local = new SKRect(0, -text.Height, MathF.Max(text.Height * 4f, 1f), MathF.Max(text.Height * 0.25f, 0.001f));
        }

        // The top-left of the local bounds goes through the entity's own transform, so the overlay
        // origin follows the text's position and rotation.
        var worldAnchor = text.TransformToWorld(new ScPoint(local.Left, local.Top, 0f));
        var screen = transform.WorldToScreen(worldAnchor);
        // Minimums of 16 by 18 pixels keep the box usable when zoomed out: 2 world units at zoom 5
        // is 10 pixels, raised to 16.
        var width = Math.Max(local.Width * transform.ZoomScale, 16f);
        var height = Math.Max(local.Height * transform.ZoomScale, 18f);
        var fontSize = Math.Max(text.GetScaledHeight(transform.ZoomScale), 1f);
        var lineHeight = Math.Max(text.GetLineSpacing(transform.ZoomScale), 1f);
        var alignment = ToAvaloniaAlignment(text.HorizontalJustification);
        // A blank font name falls back to Consolas, the same fallback FromPointAndStyle uses.
        var fontFamily = new FontFamily(string.IsNullOrWhiteSpace(text.FontName) ? "Consolas" : text.FontName);

        return new TextEditOverlayPlacement(
            Left: screen.X,
            Top: screen.Y,
            Width: width,
            Height: height,
            FontSize: fontSize,
            LineHeight: lineHeight,
            RotationDegrees: -text.RotationDegrees,
            TextAlignment: alignment,
            FontFamily: fontFamily);
    }

    public static TextEditOverlayPlacement FromPointAndStyle(
        ScPoint anchor,
        float width,
        float height,
        float textHeight,
        CadTextStyle style,
        ViewTransform transform)
    {
        var screen = transform.WorldToScreen(anchor);
        var fontName = string.IsNullOrWhiteSpace(style.FontName) ? "Consolas" : style.FontName;
        // The typeface is only needed to get the cap-height scale, and it is disposed when the
        // method returns.
        using var paintTypeface = SKTypeface.FromFamilyName(fontName);
        var fontSize = ScText.GetCapHeightScale(textHeight, paintTypeface) * transform.ZoomScale;

        // Height and line height both use 1.5 times the text height. With textHeight 2 at zoom 10,
        // the line height is 30 and the box is at least 30 pixels tall.
        return new TextEditOverlayPlacement(
            Left: screen.X,
            Top: screen.Y,
            Width: Math.Max(width * transform.ZoomScale, 16f),
            Height: Math.Max(height * transform.ZoomScale, textHeight * 1.5f * transform.ZoomScale),
            FontSize: Math.Max(fontSize, 1f),
            LineHeight: Math.Max(textHeight * 1.5f * transform.ZoomScale, 1f),
            RotationDegrees: 0d,
            TextAlignment: Avalonia.Media.TextAlignment.Left,
            FontFamily: new FontFamily(fontName));
    }

    /// <summary>
    /// Center and Middle both map to centred. Every justification other than Right falls back to
    /// left.
    /// </summary>
    private static Avalonia.Media.TextAlignment ToAvaloniaAlignment(TextHorizontalJustification justification) =>
        justification switch
        {
            TextHorizontalJustification.Center or TextHorizontalJustification.Middle => Avalonia.Media.TextAlignment.Center,
            TextHorizontalJustification.Right => Avalonia.Media.TextAlignment.Right,
            _ => Avalonia.Media.TextAlignment.Left,
        };
}
