/*
 * Shared SkiaSharp helpers that draw preview and highlight overlays in screen space through a view
 * transform. DrawEntity is the common renderer. It handles lines, polylines, circles and arcs with
 * the caller's paint and leaves every other type to the entity's own Draw. The other helpers
 * choose a paint (dashed, translucent, or wide with round ends) and then call DrawEntity or
 * DrawLine. Each helper disposes its paint when it returns.
 */
using CadImport;
using SkiaSharp;
using GalriNor.App.CAD.Entities;

namespace Geometry;

internal static class EntityDrawing
{
    public static void DrawDashedLine(SKCanvas canvas, ViewTransform view, ScPoint start, ScPoint end, bool highlighted)
    {
        using var paint = new SKPaint
        {
            Color = highlighted ? SKColors.Gold : SKColors.DarkOrange,
            IsAntialias = true,
            StrokeWidth = 1f,
            Style = SKPaintStyle.Stroke,
            PathEffect = SKPathEffect.CreateDash(new[] { 10f, 7f }, 0f)
        };

        canvas.DrawLine(view.WorldToScreen(start), view.WorldToScreen(end), paint);
    }

    /// <summary>
    /// Each entity is cloned before transform runs, so the preview can move or rotate it without
    /// changing the entity in the drawing.
    /// </summary>
    public static void DrawEntities(SKCanvas canvas, ViewTransform view, IEnumerable<ScEntity> entities, Action<ScEntity> transform, bool highlighted)
    {
        using var paint = new SKPaint
        {
            Color = highlighted ? new SKColor(180, 205, 230, 130) : new SKColor(40, 85, 140, 120),
            IsAntialias = true,
            StrokeWidth = 1f,
            Style = SKPaintStyle.Stroke
        };

        foreach (var entity in entities)
        {
            var copy = entity.Clone();
            transform(copy);
            DrawEntity(canvas, view, copy, paint);
        }
    }

    public static void DrawHighlight(SKCanvas canvas, ViewTransform view, ScEntity entity, bool highlighted)
    {
        using var paint = new SKPaint
        {
            Color = highlighted ? new SKColor(130, 190, 255, 170) : new SKColor(20, 95, 180, 150),
            IsAntialias = true,
            StrokeWidth = 4f,
            Style = SKPaintStyle.Stroke,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round
        };

        DrawEntity(canvas, view, entity, paint);
    }

    public static void DrawEntity(SKCanvas canvas, ViewTransform view, ScEntity entity, SKPaint paint)
    {
        switch (entity)
        {
            case ScLine line:
                canvas.DrawLine(view.WorldToScreen(line.Start), view.WorldToScreen(line.End), paint);
                return;
            case ScPolyline polyline:
                // Segments that TryGetSegment rejects are skipped, not drawn.
                for (var index = 0; index < polyline.SegmentCount; index++)
                {
                    if (polyline.TryGetSegment(index, out var start, out var end))
                    {
                        canvas.DrawLine(view.WorldToScreen(start), view.WorldToScreen(end), paint);
                    }
                }
                return;
            case ScCircle circle:
                // The world radius times ZoomScale gives the screen radius in pixels.
                canvas.DrawCircle(view.WorldToScreen(circle.Center), circle.Radius * view.ZoomScale, paint);
                return;
            case ScArc arc:
                var center = view.WorldToScreen(arc.Center);
                var radius = arc.Radius * view.ZoomScale;
                // The rectangle bounds the full circle in screen space. Skia counts positive
                // angles clockwise, so negating the start and the sweep makes the arc run the
                // other way on screen.
                canvas.DrawArc(new SKRect(center.X - radius, center.Y - radius, center.X + radius, center.Y + radius), -arc.StartAngleDegrees, -arc.SweepAngleDegrees, false, paint);
                return;
            default:
                // These types draw themselves, so the paint passed in is not applied to them.
                entity.Draw(canvas, view.WorldToScreen, view.ZoomScale, true);
                return;
        }
    }
}
