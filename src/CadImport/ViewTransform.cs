/*
 * Maps between screen pixels and document coordinates with one uniform scale and a pan. Screen X
 * equals world X times scale plus PanX, and screen Y equals PanY minus world Y times scale. State
 * is held in doubles and handed to the renderer as floats. Every setter screens out non-finite
 * values by keeping the previous pan or scale, and keeps the scale clamped to the minimum and
 * maximum zoom. The zoom methods rewrite the pan after changing the scale so that the world point
 * under a chosen screen point stays put.
 */
using System;
using SkiaSharp;
using GalriNor.App.CAD.Entities;

namespace CadImport;

/// <summary>
/// Coordinate math between screen space and document space for the whole-document view.
/// The view holds a uniform zoom scale and a screen-space pan. Screen Y grows downward while
/// document Y grows upward.
/// </summary>
public sealed class ViewTransform
{
    public const float MinimumZoomScale = 0.0000001f;
    public const float MaxZoomScale = 1_000_000_000f;
    public const float ZoomStep = 1.25f;

    private double _zoomScale = 1;
    private double _panX = 40;
    private double _panY = 40;

    /// <summary>
    /// When the double is out of float range or not finite, these report the startup values
    /// instead.
    /// </summary>
    public float ZoomScale { get { return ToNativeFloat(_zoomScale, 1); } }
    public float PanX { get { return ToNativeFloat(_panX, 40); } }
    public float PanY { get { return ToNativeFloat(_panY, 40); } }
    public double PreciseZoomScale { get { return _zoomScale; } }
    public double PrecisePanX { get { return _panX; } }
    public double PrecisePanY { get { return _panY; } }

    public ScPoint ScreenToWorld(SKPoint screenPoint)
    {
        return ScreenToWorld(screenPoint.X, screenPoint.Y);
    }

    public ScPoint ScreenToWorld(double screenX, double screenY)
    {
        double scale = SanitizeScale(_zoomScale, fallbackScale: 1);
        // Example: scale 2, pan (40, 40), screen (140, 20) gives world ((140 - 40) / 2, (40 - 20)
        // / 2) = (50, 10).
        return new ScPoint((screenX - _panX) / scale, (_panY - screenY) / scale, 0);
    }

    public (double X, double Y) WorldToScreenCoords(ScPoint point)
    {
        double scale = SanitizeScale(_zoomScale, fallbackScale: 1);
        return (point.PreciseX * scale + _panX, _panY - point.PreciseY * scale);
    }

    public SKPoint WorldToScreen(ScPoint point)
    {
        (double xPrecise, double yPrecise) = WorldToScreenCoords(point);
        // A coordinate outside float range collapses onto the current pan rather than becoming
        // infinite.
        return new SKPoint(
            ToNativeFloat(xPrecise, PanX),
            ToNativeFloat(yPrecise, PanY));
    }

    public SKRect GetVisibleWorldRect(float width, float height)
    {
        ScPoint topLeft = ScreenToWorld(new SKPoint(0, 0));
        ScPoint bottomRight = ScreenToWorld(new SKPoint(width, height));
        // Min and max are needed because the screen's top edge maps to the larger world Y.
        return new SKRect(
            MathF.Min(topLeft.X, bottomRight.X),
            MathF.Min(topLeft.Y, bottomRight.Y),
            MathF.Max(topLeft.X, bottomRight.X),
            MathF.Max(topLeft.Y, bottomRight.Y));
    }

    public void PanBy(float deltaX, float deltaY)
    {
        PanBy((double)deltaX, (double)deltaY);
    }

    public void PanBy(double deltaX, double deltaY)
    {
        // Compose translations in double precision. The renderer still receives floats, but a
        // large existing pan does not round away a small incremental pan.
        _panX = ApplyPanDelta(_panX, deltaX);
        _panY = ApplyPanDelta(_panY, deltaY);
    }

    public void SetView(float zoomScale, float panX, float panY)
    {
        SetView((double)zoomScale, panX, panY);
    }

    public void SetView(double zoomScale, double panX, double panY)
    {
        // A non-finite or non-positive scale keeps the current scale, and each pan axis
        // independently keeps its old value.
        _zoomScale = SanitizeScale(zoomScale, _zoomScale);
        _panX = double.IsFinite(panX) ? panX : _panX;
        _panY = double.IsFinite(panY) ? panY : _panY;
    }

    public void FitToBounds(SKRect bounds, float viewWidth, float viewHeight, float margin = 40f)
    {
        if (!IsFinite(bounds) || bounds.Width <= 0 || bounds.Height <= 0 ||
            !float.IsFinite(viewWidth) || !float.IsFinite(viewHeight) ||
            viewWidth <= 0 || viewHeight <= 0)
        {
            return;
        }

        float safeWidth = MathF.Max(viewWidth - margin * 2, 1);
        float safeHeight = MathF.Max(viewHeight - margin * 2, 1);
        // Example: bounds 100 by 50, view 800 by 600, margin 40 leave 720 by 520, so zoom =
        // min(7.2, 10.4) = 7.2. Centre (50, 25) gives PanX = 400 - 360 = 40 and PanY = 300 + 180 =
        // 480, so the content spans screen Y 120 to 480.
        double zoom = MathF.Min(safeWidth / bounds.Width, safeHeight / bounds.Height);
        _zoomScale = SanitizeScale(zoom, _zoomScale);

        float centerX = (bounds.Left + bounds.Right) / 2f;
        float centerY = (bounds.Top + bounds.Bottom) / 2f;
        _panX = SanitizePan(viewWidth / 2d - centerX * _zoomScale, _panX);
        _panY = SanitizePan(viewHeight / 2d + centerY * _zoomScale, _panY);
    }

    public ScPoint ZoomAt(SKPoint screenPoint, double factor)
    {
        // The anchor is taken before the scale changes so the pan can be solved to keep it under
        // screenPoint.
        ScPoint worldAnchor = ScreenToWorld(screenPoint);
        // This overload treats factor as the new absolute scale. The pan is computed from the
        // clamped scale, so the anchor still holds at the zoom limits.
        _zoomScale = SanitizeScale(factor, _zoomScale);
        // Example: scale 1, pan (40, 40), cursor (140, 40) anchors world (100, 0); scale 2 gives
        // PanX = 140 - 200 = -60, and world 100 maps back to 100 times 2 - 60 = 140.
        _panX = SanitizePan(screenPoint.X - worldAnchor.PreciseX * _zoomScale, _panX);
        _panY = SanitizePan(screenPoint.Y + worldAnchor.PreciseY * _zoomScale, _panY);
        return worldAnchor;
    }

    public ScPoint ZoomAt(SKPoint screenPoint, float factor)
    {
        // Unlike the double overload, a float factor is relative: it multiplies the current scale.
        return ScaleZoomAt(screenPoint, (double)factor);
    }

    public ScPoint ScaleZoomAt(SKPoint screenPoint, double factor)
    {
        if (!double.IsFinite(factor) || factor <= 0)
        {
            // An unusable factor leaves the view unchanged and just reports the world point under
            // the cursor.
            return ScreenToWorld(screenPoint);
        }

        return ZoomAt(screenPoint, _zoomScale * factor);
    }

    public ScPoint ZoomByDirection(SKPoint screenPoint, float direction)
    {
        // 0.8 is the inverse of 1.25, so one step in and one step out return to the same scale up
        // to rounding. A direction of zero counts as zooming out.
        float factor = direction > 0f ? ZoomStep : 0.8f;
        // The float factor selects the relative overload.
        return ZoomAt(screenPoint, factor);
    }

    private static double ApplyPanDelta(double current, double candidate)
    {
        double next = current + candidate;
        return SanitizePan(next, current);
    }

    private static double SanitizePan(double candidate, double fallback)
    {
        return double.IsFinite(candidate) ? candidate : fallback;
    }

    private static float ToNativeFloat(double value, float fallback)
    {
        // Range-checked before casting so the renderer never receives an infinite float.
        return double.IsFinite(value) && value <= float.MaxValue && value >= float.MinValue
            ? (float)value
            : fallback;
    }

    private static float SanitizeScale(float candidate, float fallback)
    {
        float safeFallback = float.IsFinite(fallback) && fallback > 0 ? fallback : 1f;
        if (!float.IsFinite(candidate) || candidate <= 0)
        {
            return Math.Clamp(safeFallback, MinimumZoomScale, MaxZoomScale);
        }

        return Math.Clamp(candidate, MinimumZoomScale, MaxZoomScale);
    }

    private static double SanitizeScale(double candidate, double fallbackScale)
    {
        double safeFallback = double.IsFinite(fallbackScale) && fallbackScale > 0 ? fallbackScale : 1d;
        if (!double.IsFinite(candidate) || candidate <= 0)
        {
            return Math.Clamp(safeFallback, MinimumZoomScale, MaxZoomScale);
        }

        return Math.Clamp(candidate, MinimumZoomScale, MaxZoomScale);
    }

    private static bool IsFinite(SKRect rect)
    {
        return float.IsFinite(rect.Left) &&
               float.IsFinite(rect.Top) &&
               float.IsFinite(rect.Right) &&
               float.IsFinite(rect.Bottom);
    }
}
