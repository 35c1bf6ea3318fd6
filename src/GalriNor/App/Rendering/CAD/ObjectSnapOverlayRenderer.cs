/*
 * Draws the snap marker for a snap result in screen space. The snap's world point is mapped to the
 * screen through the drawing's viewport, and the marker size is clamped. A glyph is picked by snap
 * kind, and a text label box is placed below and to the right of the marker. DrawSnapMarker
 * creates the stroke paint and passes its color to DrawMarkerLabel, so the label border matches
 * the glyph.
 */
using System;
using CadImport;
using SkiaSharp;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.Rendering.CAD;

/// <summary>Viewport-local AutoCAD/standard object-snap markers.</summary>
public sealed class ObjectSnapOverlayRenderer
{
    public void DrawSnapMarker(SKCanvas canvas, CadDrawing p, CadSnapResult? snap, bool interacting, double markerSizePx)
    {
        // A null snap draws nothing, not even the label.
        if (snap is not CadSnapResult snapPoint) return;
        SKPoint center = p.Viewport.WorldToScreen(snapPoint.Point);
        // Size is clamped to 4–48 px, so 2 becomes 4 and 100 becomes 48. The stroke width is s/5
        // clamped to 1.5–4, so s = 10 gives 2.
        float s = (float)Math.Clamp(markerSizePx, 4, 48);
        // The interacting flag picks the brighter stroke color, and that color also becomes the
        // label's border.
        using var ink = new SKPaint
        {
            Color = interacting ? new SKColor(34, 216, 200) : new SKColor(0, 115, 105),
            IsAntialias = true,
            StrokeWidth = Math.Clamp(s / 5f, 1.5f, 4f),
            Style = SKPaintStyle.Stroke,
        };
        // Kinds with no case here draw no glyph but still get a label.
        switch (snapPoint.Kind)
        {
            case OsnapKind.Point:
                canvas.DrawLine(center.X - s, center.Y, center.X + s, center.Y, ink);
                canvas.DrawLine(center.X, center.Y - s, center.X, center.Y + s, ink);
                canvas.DrawCircle(center, Math.Clamp(s / 3f, 2, 6), ink);
                break;
            // The Endpoint square is s wide and centered on the point, while the Node square is 2s
            // wide.
            case OsnapKind.Endpoint: canvas.DrawRect(center.X - s / 2, center.Y - s / 2, s, s, ink); break;
            case OsnapKind.Midpoint:
                // The triangle's apex is s above center, and its base is s below center and 2s
                // wide.
                using (var path = new SKPath())
                {
                    path.MoveTo(center.X, center.Y - s); path.LineTo(center.X + s, center.Y + s);
                    path.LineTo(center.X - s, center.Y + s); path.Close();
                    canvas.DrawPath(path, ink);
                }
                break;
            case OsnapKind.Center: canvas.DrawCircle(center, s, ink); break;
            case OsnapKind.Insertion: canvas.DrawRect(center.X - s / 3, center.Y - s / 3, s * 2 / 3, s * 2 / 3, ink); break;
            case OsnapKind.Node: canvas.DrawCircle(center, s / 2, ink); canvas.DrawRect(center.X - s, center.Y - s, s * 2, s * 2, ink); break;
            case OsnapKind.Intersection: canvas.DrawLine(center.X - s, center.Y - s, center.X + s, center.Y + s, ink); canvas.DrawLine(center.X + s, center.Y - s, center.X - s, center.Y + s, ink); break;
            // Three segments form a step shape: left half-line to the center, up by s, then right
            // along the top.
            case OsnapKind.Perpendicular: canvas.DrawLine(center.X - s, center.Y, center.X, center.Y, ink); canvas.DrawLine(center.X, center.Y, center.X, center.Y - s, ink); canvas.DrawLine(center.X, center.Y - s, center.X + s, center.Y - s, ink); break;
            case OsnapKind.Tangent: canvas.DrawLine(center.X - s, center.Y + s, center.X + s, center.Y - s, ink); canvas.DrawCircle(center, s / 3, ink); break;
        }
        DrawMarkerLabel(canvas, center, snapPoint.Kind, ink.Color, interacting, s);
    }

    private static void DrawMarkerLabel(
        SKCanvas canvas,
        SKPoint center,
        OsnapKind kind,
        SKColor accent,
        bool interacting,
        float markerSize)
    {
        // The label text is the enum member's name.
        string label = kind.ToString();
        // With s = 10, the text size is 11.5 (1.15·s, clamped to 11–18) and the offset is 14 (s +
        // 4, clamped to 12–28).
        float textSize = Math.Clamp(markerSize * 1.15f, 11f, 18f);
        float offset = Math.Clamp(markerSize + 4, 12, 28);
        using var text = new SKPaint
        {
            Color = interacting ? SKColors.White : SKColors.Black,
            IsAntialias = true,
            TextSize = textSize,
            Style = SKPaintStyle.Fill,
        };
        using var background = new SKPaint
        {
            Color = interacting ? new SKColor(10, 22, 27, 220) : new SKColor(235, 248, 246, 230),
            Style = SKPaintStyle.Fill,
        };
        using var border = new SKPaint
        {
            Color = accent,
            StrokeWidth = 1,
            Style = SKPaintStyle.Stroke,
        };
        var bounds = default(SKRect);
        // MeasureText fills bounds, and only its width is used to size the box.
        text.MeasureText(label, ref bounds);
        float padX = 5;
        float labelHeight = Math.Max(textSize + 7, 17);
        // The box's width is the text width plus 5 px padding on each side. Its height is
        // max(textSize + 7, 17), so textSize 11.5 gives 18.5.
        var rect = new SKRect(
            center.X + offset,
            center.Y + offset - 2,
            center.X + offset + padX * 2 + bounds.Width,
            center.Y + offset - 2 + labelHeight);
        // Background goes first, then border, then text, so the border sits on the fill. The text
        // baseline sits 5 px above the box bottom.
        canvas.DrawRect(rect, background);
        canvas.DrawRect(rect, border);
        canvas.DrawText(label, rect.Left + padX, rect.Bottom - 5, text);
    }
}
