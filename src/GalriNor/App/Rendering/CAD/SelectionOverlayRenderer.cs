/*
 * Draws the drag-selection rectangle between two screen points, with a dashed outline for crossing
 * selections. BuildRect orders the corners so any drag direction yields a valid rectangle. The
 * record struct carries the points, the mode and the colors. The colors are set only by the
 * five-argument constructor or by init, and otherwise stay at the default SKColor.
 */
using System;
using SkiaSharp;

namespace GalriNor.App.Rendering.CAD;

/// <summary>Viewport-local selection rectangles drawn above the CAD canvas.</summary>
public sealed class SelectionOverlayRenderer
{
    public void DrawSelectionWindow(SKCanvas canvas, SelectionWindowOverlay? window)
    {
        // A null window draws nothing.
        if (window is not SelectionWindowOverlay overlay) return;

        SKRect rect = BuildRect(overlay.Start, overlay.Current);
        using var fill = new SKPaint
        {
            Color = overlay.FillColor,
            IsAntialias = false,
            Style = SKPaintStyle.Fill,
        };
        // The dash pattern (6 on, 4 off) applies only when IsCrossing is set, and the outline is
        // solid otherwise. Antialiasing is off for both paints.
        using var stroke = new SKPaint
        {
            Color = overlay.StrokeColor,
            IsAntialias = false,
            StrokeWidth = 1f,
            Style = SKPaintStyle.Stroke,
            PathEffect = overlay.IsCrossing
                ? SKPathEffect.CreateDash([6f, 4f], 0f)
                : null
        };

        // The fill is drawn before the stroke, so the outline is not covered.
        canvas.DrawRect(rect, fill);
        canvas.DrawRect(rect, stroke);
    }

    /// <summary>
    /// Start (50,40) and current (10,90) give the rectangle left 10, top 40, right 50, bottom 90.
    /// </summary>
    private static SKRect BuildRect(SKPoint a, SKPoint b)
        => new(
            MathF.Min(a.X, b.X),
            MathF.Min(a.Y, b.Y),
            MathF.Max(a.X, b.X),
            MathF.Max(a.Y, b.Y));
}

/// <summary>Screen-space selection window overlay model.</summary>
public readonly record struct SelectionWindowOverlay(
    SKPoint Start,
    SKPoint Current,
    bool IsCrossing)
{
    /// <summary>
    /// Chains to the primary constructor, then sets both colors.
    /// </summary>
    public SelectionWindowOverlay(
        SKPoint start,
        SKPoint current,
        bool isCrossing,
        SKColor strokeColor,
        SKColor fillColor)
        : this(start, current, isCrossing)
    {
        StrokeColor = strokeColor;
        FillColor = fillColor;
    }

    public SKColor StrokeColor { get; init; }

    public SKColor FillColor { get; init; }
}
