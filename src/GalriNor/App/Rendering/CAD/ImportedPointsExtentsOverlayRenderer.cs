/*
 * Draws a dashed extents box, sample dots, a centre cross and a count label for a set of imported
 * points, but only when zoom is so far out that their markers shrink below a set pixel size. Draw
 * checks the overlay, measures the marker size on screen and projects the min/max corners. It then
 * pads small boxes to a minimum size and crops them to an extended canvas area before painting.
 * The helpers then draw in order: sample points that fall inside the box, the centre marker, and a
 * two-line label placed above the box or moved below it when there is no room.
 */
using SkiaSharp;
using CadImport;
using Localization;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Rendering.CAD;

/// <summary>
/// Draws a passive editor-only indicator for the last visible imported points.
/// </summary>
public sealed class ImportedPointsExtentsOverlayRenderer
{
    /// <summary>
    /// Pixel thresholds: the overlay only appears when the marker span is under MinScreenSpan, the
    /// box is padded to at least MinLabelSpan per side, and the label is LabelHeight pixels tall.
    /// </summary>
    private const float MinScreenSpan = 12f;
    private const float MinLabelSpan = 36f;
    private const int LabelHeight = 37;

    public void Draw(
        SKCanvas canvas,
        CadDrawing engine,
        ImportedPointsExtentsOverlay? overlay,
        bool isDarkTheme,
        SKSize canvasSize)
    {
        // A null or invalid overlay draws nothing.
        if (overlay == null || !overlay.IsValid)
        {
            return;
        }

        // The on-screen span is three marker sizes scaled by zoom and ScEntity.RenderScaling. For
        // example, 1.5 world units at an effective 4 px per unit gives 6 px.
        var world_span = overlay.MarkerWorldSize * 3d;
        var screen_span = (float)(world_span * engine.Viewport.ZoomScale * ScEntity.RenderScaling);

        // At 12 px or more the markers themselves are visible, so this indicator is suppressed.
        if (screen_span >= MinScreenSpan)
        {
            return;
        }

        var min = engine.Viewport.WorldToScreen(new ScPoint(overlay.MinX, overlay.MinY, 0.0));
        var max = engine.Viewport.WorldToScreen(new ScPoint(overlay.MaxX, overlay.MaxY, 0.0));
        // Non-finite projected corners, such as those from a degenerate viewport, would produce an
        // unusable rectangle, so nothing is drawn.
        if (!IsFinite(min) || !IsFinite(max))
        {
            return;
        }

        // CreateBounds orders the corners, so the result is valid even if WorldToScreen flips the
        // Y axis.
        var bounds = CreateBounds(min, max);
        if (bounds.Width < MinLabelSpan || bounds.Height < MinLabelSpan)
        {
            // Each axis is padded evenly on both sides up to 36 px; an axis already at least that
            // size gets zero. For example, a 20×50 box gets 8 px left and right, giving 36×50.
            var horizontal_pad = Math.Max((MinLabelSpan - bounds.Width) / 2f, 0f);
            var vertical_pad = Math.Max((MinLabelSpan - bounds.Height) / 2f, 0f);
            bounds.Inflate(horizontal_pad, vertical_pad);
        }

        // The crop only applies when the canvas size is known. A zero or negative size skips it
        // and draws the full box.
        if (canvasSize.Width > 0f && canvasSize.Height > 0f)
        {
            var visible_bounds = new SKRect(0, 0, canvasSize.Width, canvasSize.Height);
            // The 64 px margin keeps cropped edges beyond the visible area, so the dashed outline
            // is not drawn along the canvas border.
            visible_bounds.Inflate(64f, 64f);
            if (!bounds.IntersectsWith(visible_bounds))
            {
                return;
            }

            // Cropping keeps the rectangle, and therefore the label position, within reach of the
            // visible area even when the extents are huge on screen.
            bounds = SKRect.Intersect(bounds, visible_bounds);
        }

        var center = engine.Viewport.WorldToScreen(overlay.Center);
        // Each colour is looked up in CadRenderThemePalette with a key, and a dark- or light-theme
        // colour is passed as the second argument.
        var accentColor = CadRenderThemePalette.GetThemeColor(
            StringTable.aZG(),
            isDarkTheme
                ? new SKColor(34, 216, 200)
                : new SKColor(19, 184, 174));
        var strokeColor = accentColor.WithAlpha(235);
        // The fill reuses the stroke colour at an alpha of about 20/255, giving only a faint tint
        // over the drawing.
        var fillColor = strokeColor.WithAlpha(isDarkTheme ? (byte)22 : (byte)20);
        var labelFillColor = CadRenderThemePalette.GetThemeColor(
            StringTable.ca(),
            isDarkTheme
                ? new SKColor(9, 22, 26)
                : new SKColor(235, 250, 247))
            .WithAlpha(isDarkTheme ? (byte)226 : (byte)235);
        var labelTextColor = CadRenderThemePalette.GetThemeColor(
            StringTable.cC(),
            isDarkTheme ? SKColors.White : new SKColor(15, 38, 38));

        using var fill_paint = new SKPaint
        {
            Color = fillColor,
            IsAntialias = false,
            Style = SKPaintStyle.Fill
        };
        using var stroke_paint = new SKPaint
        {
            Color = strokeColor,
            IsAntialias = true,
            StrokeWidth = 1.5f,
            Style = SKPaintStyle.Stroke,
            PathEffect = SKPathEffect.CreateDash(new[] { 10f, 6f }, 0f)
        };
        using var marker_paint = new SKPaint
        {
            Color = strokeColor,
            IsAntialias = true,
            StrokeWidth = 1.8f,
            Style = SKPaintStyle.Stroke
        };

        // Fill is drawn before the dashed stroke, so the outline stays on top. The label is drawn
        // last so it covers the box, points and marker.
        canvas.DrawRect(bounds, fill_paint);
        canvas.DrawRect(bounds, stroke_paint);
        DrawSamplePoints(canvas, engine, overlay, bounds, strokeColor);
        DrawCenterMarker(canvas, center, marker_paint);
        DrawLabel(
            canvas,
            bounds,
            StringTable.DRd() + overlay.PointCount.ToString(),
            StringTable.DRE(),
            strokeColor,
            labelFillColor,
            labelTextColor);
    }

    private static bool IsFinite(SKPoint point)
    {
        // float.IsFinite rejects both NaN and the infinities.
        return float.IsFinite(point.X) && float.IsFinite(point.Y);
    }

    private static SKRect CreateBounds(SKPoint first, SKPoint second)
    {
        // Builds a normalised rectangle from two corners in any order.
        return new SKRect(
            Math.Min(first.X, second.X),
            Math.Min(first.Y, second.Y),
            Math.Max(first.X, second.X),
            Math.Max(first.Y, second.Y));
    }

    /// <summary>
    /// Draws each sample point whose screen position lies within the box plus a 2 px tolerance.
    /// Nothing is drawn for an empty list or when no point lands inside.
    /// </summary>
    private static void DrawSamplePoints(
        SKCanvas canvas,
        CadDrawing engine,
        ImportedPointsExtentsOverlay overlay,
        SKRect bounds,
        SKColor strokeColor)
    {
        var sample_points = overlay.SamplePoints;
        if (sample_points.Count == 0)
        {
            return;
        }

        var tol_bounds = bounds;
        tol_bounds.Inflate(2f, 2f);

        // Points that pass are packed into the front of the array. visible_count ends as the
        // number kept.
        var screen_points = new SKPoint[sample_points.Count];
        var visible_count = 0;
        for (var index = 0; index < sample_points.Count; index++)
        {
            var screen_point = engine.Viewport.WorldToScreen(sample_points[index]);
            if (!IsFinite(screen_point) || !tol_bounds.Contains(screen_point.X, screen_point.Y))
            {
                continue;
            }

            screen_points[visible_count++] = screen_point;
        }

        if (visible_count == 0)
        {
            return;
        }

        // DrawPoints draws the whole array, so unused trailing slots must be cut off first.
        if (visible_count != screen_points.Length)
        {
            Array.Resize(ref screen_points, visible_count);
        }

        using var sample_paint = new SKPaint
        {
            Color = strokeColor.WithAlpha(200),
            IsAntialias = false,
            StrokeWidth = 2.5f,
            StrokeCap = SKStrokeCap.Round,
            Style = SKPaintStyle.Stroke
        };

        canvas.DrawPoints(SKPointMode.Points, screen_points, sample_paint);
    }

    private static void DrawCenterMarker(SKCanvas canvas, SKPoint center, SKPaint markerPaint)
    {
        // A 16 px cross with a 4 px-radius circle at the projected overlay centre.
        canvas.DrawLine(center.X - 8f, center.Y, center.X + 8f, center.Y, markerPaint);
        canvas.DrawLine(center.X, center.Y - 8f, center.X, center.Y + 8f, markerPaint);
        canvas.DrawCircle(center, 4f, markerPaint);
    }

    /// <summary>
    /// Sizes a rounded label box to the wider of the two text lines plus 7 px padding on each side.
    /// It is placed 6 px above the box, kept at least 6 px from the top and left canvas edges, and
    /// moved below the box when that is impossible.
    /// </summary>
    private static void DrawLabel(
        SKCanvas canvas,
        SKRect bounds,
        string line1,
        string line2,
        SKColor borderColor,
        SKColor fillColor,
        SKColor textColor)
    {
        using var text_paint = new SKPaint
        {
            Color = textColor,
            IsAntialias = true,
            TextSize = 13f,
            Typeface = SKTypeface.Default,
            Style = SKPaintStyle.Fill
        };
        using var caption_paint = new SKPaint
        {
            Color = textColor.WithAlpha(210),
            IsAntialias = true,
            TextSize = 11f,
            Typeface = SKTypeface.Default,
            Style = SKPaintStyle.Fill
        };

        var line1_width = text_paint.MeasureText(line1);
        var line2_width = caption_paint.MeasureText(line2);
        var label_width = Math.Max(line1_width, line2_width) + 14f;
        var label_height = LabelHeight;
        // The upper limit is raised to at least 6 because Math.Clamp throws when min exceeds max.
        // Example: box Left 2, Right 100, label width 80 gives Clamp(2, 6, 20) = 6.
        var label_left = Math.Clamp(
            bounds.Left,
            6f,
            Math.Max(6f, bounds.Right - label_width));
        // Example: box Top 100 gives 100 − 37 − 6 = 57. Box Top 30 gives −13, which is raised to
        // 6.
        var label_top = Math.Max(6f, bounds.Top - label_height - 6f);

        // When the label has been pushed against the top margin and the box starts within 55 px of
        // the top, it moves to the box's bottom edge. Example: Top 30 qualifies.
        if (label_top <= 6f && bounds.Top < label_height + 18f)
        {
            label_top = Math.Min(bounds.Bottom + 6f, bounds.Bottom);
        }

        var label_bounds = new SKRect(label_left, label_top, label_left + label_width, label_top + label_height);

        using var label_fill = new SKPaint
        {
            Color = fillColor,
            IsAntialias = true,
            Style = SKPaintStyle.Fill
        };
        using var label_stroke = new SKPaint
        {
            Color = borderColor,
            IsAntialias = true,
            StrokeWidth = 1f,
            Style = SKPaintStyle.Stroke
        };

        canvas.DrawRoundRect(label_bounds, 3f, 3f, label_fill);
        canvas.DrawRoundRect(label_bounds, 3f, 3f, label_stroke);
        // Baselines sit 16 px and 30 px below the label top (5 + 13 − 2, then 5 + 13 + 3 + 11 −
        // 2), inside the 37 px height.
        canvas.DrawText(line1, label_bounds.Left + 7f, label_bounds.Top + 5f + text_paint.TextSize - 2f, text_paint);
        canvas.DrawText(line2, label_bounds.Left + 7f, label_bounds.Top + 5f + text_paint.TextSize + 3f + caption_paint.TextSize - 2f, caption_paint);
    }
}
