/*
 * Draws a cursor overlay on a Skia canvas: a crosshair and, when enabled, a square pick box, both
 * centred on the cursor. Nothing is drawn without a cursor position.
 */
using System;
using SkiaSharp;

namespace GalriNor.App.Rendering.CAD;

public sealed class CadCursorOverlayRenderer
{
    public void Render(
        SKCanvas canvas,
        SKSize viewportSize,
        SKPoint? cursorPosition,
        int crosshairSize,
        double pickBoxSize,
        bool showPickBox,
        SKColor crosshairColor,
        SKColor pickBoxColor,
        bool snapTriggered)
    {
        if (!cursorPosition.HasValue)
        {
            return;
        }

        var point = cursorPosition.Value;
        if (crosshairSize > 0)
        {
            DrawCrosshair(canvas, viewportSize, point, crosshairSize, crosshairColor);
        }

        if (showPickBox)
        {
            DrawPickBox(canvas, point, (float)pickBoxSize, pickBoxColor);
        }
    }

    private static void DrawCrosshair(SKCanvas canvas, SKSize viewportSize, SKPoint point, int crosshairSize, SKColor color)
    {
        if (crosshairSize <= 0)
        {
            return;
        }

        // Below 100, the size is a percentage of the smaller viewport side, split across both
        // arms. For example, 800×600 at 50 gives arms of 150 px each way. At 100 or more, each arm
        // spans the larger side, so the lines reach past every edge.
        var armLength = crosshairSize >= 100
            ? MathF.Max(viewportSize.Width, viewportSize.Height)
            : MathF.Min(viewportSize.Width, viewportSize.Height) * (crosshairSize / 100f) / 2f;
        if (armLength <= 0)
        {
            return;
        }

        // A stroke width of 0 is Skia's hairline, which stays one pixel wide whatever the canvas
        // transform.
        using var paint = new SKPaint
        {
            Color = color,
            IsAntialias = false,
            StrokeWidth = 0,
            Style = SKPaintStyle.Stroke
        };

        canvas.DrawLine(point.X - armLength, point.Y, point.X + armLength, point.Y, paint);
        canvas.DrawLine(point.X, point.Y - armLength, point.X, point.Y + armLength, paint);
    }

    private static void DrawPickBox(SKCanvas canvas, SKPoint point, float boxSize, SKColor color)
    {
        // The box side is clamped to 1–64 px and centred on the cursor.
        var size = System.Math.Clamp(boxSize, 1f, 64f);
        var halfSize = size / 2f;
        using var paint = new SKPaint
        {
            Color = color,
            IsAntialias = false,
            StrokeWidth = 0,
            Style = SKPaintStyle.Stroke
        };

        canvas.DrawRect(point.X - halfSize, point.Y - halfSize, size, size, paint);
    }
}
