/*
 * Draws the GPS position overlay in the drawing editor: an accuracy circle, a yellow heading wedge
 * and a selectable position icon. Draw projects the fix once and paints in that order, so the icon
 * ends up on top of the halo and the cone. The icon is chosen by normalising an id and comparing
 * it with a fixed set of values, with a pin as the fallback. Small factory methods build the
 * shared paints; the placeholder flag switches the accent colour and the theme flag switches the
 * backing disc and centre dot. ComputeHeadingCone is internal and returns the wedge geometry
 * separately from drawing it.
 */
using SkiaSharp;
using CadImport;
using Core;
using Localization;
using ParcelImport;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Rendering.CAD;

/// <summary>
/// Draws the lightweight GPS position and device-orientation overlay for the drawing editor.
/// </summary>
public sealed class LocationOverlayRenderer
{
    private const float HeadingConeOpacity = 255f;
    private const float HeadingConeFalloff = 220f;
    private const float HeadingConePeakOpacity = 0f;
    private const float HeadingConeApexOpacity = 160f;
    private const float HeadingConeRingOpacity = 80f;
    private const float FallbackHeadingConeRadius = 60f;

    /// <summary>
    /// A null fix draws nothing at all; otherwise the halo and cone are drawn before the icon.
    /// </summary>
    public void Draw(SKCanvas canvas, ViewTransform viewport, PositionFix? location, bool isDarkTheme, string? iconId)
    {
        if (location == null)
        {
            return;
        }

        var screen = viewport.WorldToScreen(location.WorldPoint);
        DrawAccuracyHalo(canvas, viewport, screen, location);
        DrawHeadingCone(canvas, viewport, location);
        DrawIcon(canvas, screen, isDarkTheme, location.IsPlaceholder, iconId);
    }

    private static void DrawIcon(
        SKCanvas canvas,
        SKPoint point,
        bool isDarkTheme,
        bool isPlaceholder,
        string? iconId)
    {
        // A null or whitespace id is replaced by a StringTable value. Any id is trimmed and
        // upper-cased before it is compared, and an id that matches no case falls through to the
        // location pin.
        var normalised_icon_id = (string.IsNullOrWhiteSpace(iconId) ? StringTable.Js() : iconId.Trim()).ToUpperInvariant();
        switch (normalised_icon_id)
        {
            case var value when value == StringTable.DRe():
                DrawPositionDotIcon(canvas, point, isDarkTheme, isPlaceholder);
                break;
            case var value when value == StringTable.DRF():
                DrawDeviceIcon(canvas, point, isDarkTheme, isPlaceholder);
                break;
            case var value when value == StringTable.DRf():
                DrawCaptureIcon(canvas, point, isDarkTheme, isPlaceholder);
                break;
            case var value when value == StringTable.DRG():
                DrawCrosshairsIcon(canvas, point, isDarkTheme, isPlaceholder);
                break;
            default:
                DrawLocationPinIcon(canvas, point, isDarkTheme, isPlaceholder);
                break;
        }
    }

    /// <summary>
    /// Draws nothing when accuracy is missing, zero or negative.
    /// </summary>
    private static void DrawAccuracyHalo(SKCanvas canvas, ViewTransform viewport, SKPoint screen, PositionFix location)
    {
        if (location.AccuracyWorldUnits is not { } accuracy || accuracy <= 0d)
        {
            return;
        }

        // The screen radius is the accuracy scaled by zoom, clamped to 4 to 160 px. For example, 5
        // units at zoom 10 gives 50 px, and at zoom 100 it gives 500, which is clamped to 160.
        var radius = (float)Math.Clamp(accuracy * viewport.ZoomScale, 4d, 160d);

        using var halo_fill_paint = new SKPaint
        {
            Color = new SKColor(24, 189, 179, 28),
            Style = SKPaintStyle.Fill,
            IsAntialias = true
        };
        using var halo_stroke_paint = new SKPaint
        {
            Color = new SKColor(24, 189, 179, 115),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1.25f,
            IsAntialias = true
        };

        // The translucent fill (alpha 28) is drawn first and the stronger outline (alpha 115) over
        // it, both centred on the projected fix.
        canvas.DrawCircle(screen, radius, halo_fill_paint);
        canvas.DrawCircle(screen, radius, halo_stroke_paint);
    }

    private static void DrawLocationPinIcon(SKCanvas canvas, SKPoint point, bool isDarkTheme, bool isPlaceholder)
    {
        // Like the other icons, this one first draws a backing disc, dark or light depending on
        // the theme, so the shape stays readable over any drawing.
        using var outer_ring_paint = CreateOuterRingPaint(isDarkTheme);
        using var accent_paint = CreateAccentPaint(isPlaceholder);
        using var outline_paint = new SKPaint
        {
            Color = SKColors.White,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1.4f,
            IsAntialias = true
        };

        canvas.DrawCircle(point, 11f, outer_ring_paint);

        // Teardrop outline: the top is at −12, two cubic sides meet at (±6, +4), and the tip is at
        // +13 below the fix point.
        using var pin_path = new SKPath();
        pin_path.MoveTo(point.X, point.Y - 12f);
        pin_path.CubicTo(point.X + 9f, point.Y - 11f, point.X + 11f, point.Y - 3f, point.X + 6f, point.Y + 4f);
        pin_path.LineTo(point.X, point.Y + 13f);
        pin_path.LineTo(point.X - 6f, point.Y + 4f);
        pin_path.CubicTo(point.X - 11f, point.Y - 3f, point.X - 9f, point.Y - 11f, point.X, point.Y - 12f);
        pin_path.Close();

        canvas.DrawPath(pin_path, accent_paint);
        canvas.DrawPath(pin_path, outline_paint);

        using var center_paint = CreateCenterPaint(isDarkTheme);
        canvas.DrawCircle(point, 3.5f, center_paint);
    }

    /// <summary>
    /// A figure built from a head circle and four white strokes, centred on the fix.
    /// </summary>
    private static void DrawPositionDotIcon(SKCanvas canvas, SKPoint point, bool isDarkTheme, bool isPlaceholder)
    {
        using var outer_ring_paint = CreateOuterRingPaint(isDarkTheme);
        using var accent_paint = CreateAccentPaint(isPlaceholder);
        using var core_paint = CreateStrokePaint(1.6f);
        using var center_paint = CreateCenterPaint(isDarkTheme);

        canvas.DrawCircle(point, 13f, outer_ring_paint);
        canvas.DrawCircle(new SKPoint(point.X, point.Y - 7f), 4.2f, accent_paint);
        canvas.DrawCircle(new SKPoint(point.X, point.Y - 7f), 4.2f, core_paint);
        canvas.DrawLine(point.X, point.Y - 2f, point.X, point.Y + 8f, core_paint);
        canvas.DrawLine(point.X - 7f, point.Y + 1f, point.X + 7f, point.Y + 1f, core_paint);
        canvas.DrawLine(point.X, point.Y + 8f, point.X - 6f, point.Y + 14f, core_paint);
        canvas.DrawLine(point.X, point.Y + 8f, point.X + 6f, point.Y + 14f, core_paint);
        canvas.DrawCircle(point, 2.4f, center_paint);
    }

    /// <summary>
    /// A vehicle-like outline: a rounded body, a trapezoid top and two wheel dots.
    /// </summary>
    private static void DrawDeviceIcon(SKCanvas canvas, SKPoint point, bool isDarkTheme, bool isPlaceholder)
    {
        using var outer_ring_paint = CreateOuterRingPaint(isDarkTheme);
        using var accent_paint = CreateAccentPaint(isPlaceholder);
        using var core_paint = CreateStrokePaint(1.4f);
        using var center_paint = CreateCenterPaint(isDarkTheme);

        canvas.DrawCircle(point, 14f, outer_ring_paint);

        var body_rect = new SKRect(point.X - 12f, point.Y - 5f, point.X + 12f, point.Y + 7f);
        canvas.DrawRoundRect(body_rect, 3f, 3f, accent_paint);
        canvas.DrawRoundRect(body_rect, 3f, 3f, core_paint);

        using var top_path = new SKPath();
        top_path.MoveTo(point.X - 7f, point.Y - 5f);
        top_path.LineTo(point.X - 3f, point.Y - 10f);
        top_path.LineTo(point.X + 6f, point.Y - 10f);
        top_path.LineTo(point.X + 10f, point.Y - 5f);
        top_path.Close();

        canvas.DrawPath(top_path, accent_paint);
        canvas.DrawPath(top_path, core_paint);

        canvas.DrawCircle(new SKPoint(point.X - 7f, point.Y + 8f), 2.8f, center_paint);
        canvas.DrawCircle(new SKPoint(point.X + 7f, point.Y + 8f), 2.8f, center_paint);
    }

    /// <summary>
    /// A vertical stroke with cross bars at −9 and +13, plus a filled circle at the fix.
    /// </summary>
    private static void DrawCaptureIcon(SKCanvas canvas, SKPoint point, bool isDarkTheme, bool isPlaceholder)
    {
        using var outer_ring_paint = CreateOuterRingPaint(isDarkTheme);
        using var accent_paint = CreateAccentPaint(isPlaceholder);
        using var core_paint = CreateStrokePaint(1.5f);

        canvas.DrawCircle(point, 12f, outer_ring_paint);
        canvas.DrawLine(point.X, point.Y - 14f, point.X, point.Y + 13f, core_paint);
        canvas.DrawLine(point.X - 8f, point.Y - 9f, point.X + 8f, point.Y - 9f, core_paint);
        canvas.DrawLine(point.X - 6f, point.Y + 13f, point.X + 6f, point.Y + 13f, core_paint);
        canvas.DrawCircle(point, 4f, accent_paint);
        canvas.DrawCircle(point, 4f, core_paint);
    }

    /// <summary>
    /// Two rings and four tick lines leaving a gap of 7 px around the centre, all drawn with the
    /// stroked accent paint.
    /// </summary>
    private static void DrawCrosshairsIcon(SKCanvas canvas, SKPoint point, bool isDarkTheme, bool isPlaceholder)
    {
        using var outer_ring_paint = CreateOuterRingPaint(isDarkTheme);
        using var accent_ring_paint = CreateAccentRingPaint(isPlaceholder, 2f);
        using var center_paint = CreateCenterPaint(isDarkTheme);

        canvas.DrawCircle(point, 13f, outer_ring_paint);
        canvas.DrawCircle(point, 10f, accent_ring_paint);
        canvas.DrawCircle(point, 4f, accent_ring_paint);
        canvas.DrawLine(point.X - 15f, point.Y, point.X - 7f, point.Y, accent_ring_paint);
        canvas.DrawLine(point.X + 7f, point.Y, point.X + 15f, point.Y, accent_ring_paint);
        canvas.DrawLine(point.X, point.Y - 15f, point.X, point.Y - 7f, accent_ring_paint);
        canvas.DrawLine(point.X, point.Y + 7f, point.X, point.Y + 15f, accent_ring_paint);
        canvas.DrawCircle(point, 2.4f, center_paint);
    }

    /// <summary>
    /// Backing disc: translucent black on the dark theme, translucent white on the light theme.
    /// </summary>
    private static SKPaint CreateOuterRingPaint(bool isDarkTheme)
    {
        return new SKPaint
        {
            Color = isDarkTheme
                ? new SKColor(0, 0, 0, 185)
                : new SKColor(255, 255, 255, 205),
            Style = SKPaintStyle.Fill,
            IsAntialias = true
        };
    }

    /// <summary>
    /// A placeholder fix uses a lighter green fill, so it can be told apart from a real fix.
    /// </summary>
    private static SKPaint CreateAccentPaint(bool isPlaceholder)
    {
        return new SKPaint
        {
            Color = isPlaceholder
                ? new SKColor(85, 229, 157)
                : new SKColor(24, 189, 179),
            Style = SKPaintStyle.Fill,
            IsAntialias = true
        };
    }

    /// <summary>
    /// Same colours as CreateAccentPaint, but stroked with round caps and joins.
    /// </summary>
    private static SKPaint CreateAccentRingPaint(bool isPlaceholder, float strokeWidth)
    {
        return new SKPaint
        {
            Color = isPlaceholder
                ? new SKColor(85, 229, 157)
                : new SKColor(24, 189, 179),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = strokeWidth,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
            IsAntialias = true
        };
    }

    private static SKPaint CreateStrokePaint(float strokeWidth)
    {
        return new SKPaint
        {
            Color = SKColors.White,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = strokeWidth,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
            IsAntialias = true
        };
    }

    /// <summary>
    /// The centre dot is black on the dark theme and white on the light theme.
    /// </summary>
    private static SKPaint CreateCenterPaint(bool isDarkTheme)
    {
        return new SKPaint
        {
            Color = isDarkTheme ? SKColors.Black : SKColors.White,
            Style = SKPaintStyle.Fill,
            IsAntialias = true
        };
    }

    /// <summary>
    /// Fills the wedge from ComputeHeadingCone with a radial gradient. Draws nothing when no
    /// heading is available.
    /// </summary>
    private static void DrawHeadingCone(SKCanvas canvas, ViewTransform viewport, PositionFix location)
    {
        var cone_geometry = ComputeHeadingCone(viewport, location);
        if (cone_geometry == null)
        {
            return;
        }

        var (origin, first_corner, second_corner, coneRadius) = cone_geometry.Value;
        using var cone_path = new SKPath();
        cone_path.MoveTo(origin);
        cone_path.LineTo(first_corner);
        cone_path.LineTo(second_corner);
        cone_path.Close();

        var heading_yellow = new SKColor(255, 220, 0, (byte)HeadingConeApexOpacity);
        // The gradient is centred on the fix and runs from alpha 160 yellow to fully transparent
        // at the returned radius, so the wedge fades towards its far edge.
        using var shader = SKShader.CreateRadialGradient(
            origin,
            (float)coneRadius,
            new[]{
                heading_yellow,
                heading_yellow.WithAlpha(0)},
            new[]{0f, 1f},
            SKShaderTileMode.Clamp);

        using var fill_paint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            IsAntialias = true,
            Shader = shader
        };

        canvas.DrawPath(cone_path, fill_paint);
    }

    /// <summary>
    /// Returns null without a heading. Otherwise it returns the screen positions of the fix and the
    /// two far corners of a 60° wedge, with a fixed 80 for the gradient radius.
    /// </summary>
    internal static (SKPoint Origin, SKPoint First, SKPoint Second, double Radius)? ComputeHeadingCone(
        ViewTransform viewport,
        PositionFix location)
    {
        if (location.HeadingDegrees is not { } heading_degrees)
        {
            return null;
        }

        // The zoom is floored at 1e-7 so the division below cannot divide by zero.
        var zoomScale = Math.Max(viewport.PreciseZoomScale, 1e-7f);
        // The world length is 80 divided by zoom, so zooming in shortens the wedge in world units.
        // For example, zoom 2 gives 40 units.
        var coneRadius = 80d / zoomScale;
        // π/6 is a 30° half-angle, so the full wedge spans 60°.
        var half_angle = Math.PI / 6;

        var direction = HeadingSmoother.HeadingToVector(heading_degrees);
        // Rotating by +half and −half gives edges placed symmetrically about the heading, so the
        // wedge shape does not depend on the rotation's direction sign.
        var edge_direction = RotateClockwise(direction, half_angle);
        var edge_direction_mirror = RotateClockwise(direction, -half_angle);

        var world_point = location.WorldPoint;
        // The far corners lie coneRadius world units along each edge direction, at the fix's own
        // Z.
        var world_edge = new ScPoint(
            world_point.PreciseX + (edge_direction.PreciseX * coneRadius),
            world_point.PreciseY + (edge_direction.PreciseY * coneRadius),
            world_point.PreciseZ);

        var world_edge_mirror = new ScPoint(
            world_point.PreciseX + (edge_direction_mirror.PreciseX * coneRadius),
            world_point.PreciseY + (edge_direction_mirror.PreciseY * coneRadius),
            world_point.PreciseZ);

        return (
            viewport.WorldToScreen(world_point),
            viewport.WorldToScreen(world_edge),
            viewport.WorldToScreen(world_edge_mirror),
            80d);
    }

    /// <summary>
    /// Applies the 2-D rotation matrix [cos −sin; sin cos] to X and Y. The Z of the result is
    /// always 0.
    /// </summary>
    private static ScPoint RotateClockwise(ScPoint value, double angleRad)
    {
        var cos = Math.Cos(angleRad);
        var sin = Math.Sin(angleRad);
        return new ScPoint(
            (value.PreciseX * cos) - (value.PreciseY * sin),
            (value.PreciseX * sin) + (value.PreciseY * cos),
            0.0);
    }
}
