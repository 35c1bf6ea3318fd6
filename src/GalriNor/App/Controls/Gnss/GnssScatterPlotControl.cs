/*
 * Draws a two-dimensional scatter of points inside a framed grid with a centre cross, and lets the
 * user zoom with the wheel and pan by dragging with the left button. Render scales each point by
 * the largest absolute X and Y in the current list. It then applies the shared scale and pixel
 * offsets that the pointer handlers change before calling InvalidateVisual. Every styled property
 * is registered with AffectsRender, so changing the data or a brush repaints the control. Without
 * data, the centred EmptyText is drawn instead of points.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using GalriNor.App.Models.Gnss;

namespace GalriNor.App.Controls.Gnss;

public sealed class GnssScatterPlotControl : Control {
    /// <summary>
    /// Bounds for the zoom factor; 1.0 is the fit-to-data view, so the wheel can never zoom out
    /// past it.
    /// </summary>
    private const double MinScale = 1.0;
    private const double MaxScale = 50.0;

    /// <summary>
    /// Multiplier applied after each point is scaled to the data range; only the wheel handler and
    /// ResetView change it.
    /// </summary>
    private double scale = MinScale;

    /// <summary>
    /// Pan offsets in pixels, added after scaling, so a 10 px drag moves every point 10 px at any
    /// zoom level.
    /// </summary>
    private double offsetX;

    private double offsetY;

    /// <summary>
    /// True from a left press until any release; OnPointerMoved ignores movement otherwise.
    /// </summary>
    private bool isPanning;

    /// <summary>
    /// Position at the previous pointer event, so each move adds only the change since then.
    /// </summary>
    private Point lastPointerPosition;

    public static readonly StyledProperty<bool> HasDataProperty =
        AvaloniaProperty.Register<GnssScatterPlotControl, bool>(nameof(HasData));

    public static readonly StyledProperty<string> EmptyTextProperty =
        AvaloniaProperty.Register<GnssScatterPlotControl, string>(nameof(EmptyText), "—");

    public static readonly StyledProperty<IReadOnlyList<GnssPlotPoint>?> PointsProperty =
        AvaloniaProperty.Register<GnssScatterPlotControl, IReadOnlyList<GnssPlotPoint>?>(nameof(Points));

    public static readonly StyledProperty<IBrush?> AccentBrushProperty =
        AvaloniaProperty.Register<GnssScatterPlotControl, IBrush?>(nameof(AccentBrush));

    public static readonly StyledProperty<IBrush?> GridBrushProperty =
        AvaloniaProperty.Register<GnssScatterPlotControl, IBrush?>(nameof(GridBrush));

    public static readonly StyledProperty<IBrush?> TextBrushProperty =
        AvaloniaProperty.Register<GnssScatterPlotControl, IBrush?>(nameof(TextBrush));

    public static readonly StyledProperty<IBrush?> MutedTextBrushProperty =
        AvaloniaProperty.Register<GnssScatterPlotControl, IBrush?>(nameof(MutedTextBrush));

    /// <summary>
    /// AffectsRender makes any change to these properties invalidate the visual so that Render runs
    /// again.
    /// </summary>
    static GnssScatterPlotControl() {
        AffectsRender<GnssScatterPlotControl>(HasDataProperty, EmptyTextProperty, PointsProperty, AccentBrushProperty, GridBrushProperty, TextBrushProperty, MutedTextBrushProperty);
    }

    public bool HasData {
        get => GetValue(HasDataProperty);
        set => SetValue(HasDataProperty, value);
    }

    public string EmptyText {
        get => GetValue(EmptyTextProperty);
        set => SetValue(EmptyTextProperty, value);
    }

    public IReadOnlyList<GnssPlotPoint>? Points {
        get => GetValue(PointsProperty);
        set => SetValue(PointsProperty, value);
    }

    public IBrush? AccentBrush {
        get => GetValue(AccentBrushProperty);
        set => SetValue(AccentBrushProperty, value);
    }

    public IBrush? GridBrush {
        get => GetValue(GridBrushProperty);
        set => SetValue(GridBrushProperty, value);
    }

    public IBrush? TextBrush {
        get => GetValue(TextBrushProperty);
        set => SetValue(TextBrushProperty, value);
    }

    public IBrush? MutedTextBrush {
        get => GetValue(MutedTextBrushProperty);
        set => SetValue(MutedTextBrushProperty, value);
    }

    public override void Render(DrawingContext context) {
        base.Render(context);
        // Margins of 10, 8, 10 and 18 px; the larger bottom margin leaves room for the "Y +" label
        // drawn 2 px below the plot.
        Rect plotRect = new Rect(Bounds.Size).Deflate(new Thickness(10, 8, 10, 18));
        // When the plot area is this small, nothing is drawn at all, not even the frame.
        if (plotRect.Width <= 8 || plotRect.Height <= 8) {
            return;
        }

        // The frame and centre cross are drawn only when a grid brush is set.
        Pen? gridPen = GridBrush is null ? null : new Pen(GridBrush, 1);
        if (gridPen is not null) {
            context.DrawRectangle(null, gridPen, plotRect);
            context.DrawLine(gridPen, new Point(plotRect.Center.X, plotRect.Top), new Point(plotRect.Center.X, plotRect.Bottom));
            context.DrawLine(gridPen, new Point(plotRect.Left, plotRect.Center.Y), new Point(plotRect.Right, plotRect.Center.Y));
        }

        DrawText(context, "Y +", new Point(plotRect.Right - 8d, plotRect.Bottom + 2d), MutedTextBrush, 10d);
        DrawText(context, "X →", new Point(plotRect.Left + 2d, plotRect.Top + 2d), MutedTextBrush, 10d);

        // A null list counts as empty, so the single check below covers both cases.
        IReadOnlyList<GnssPlotPoint> points = Points ?? Array.Empty<GnssPlotPoint>();
        if (!HasData || points.Count == 0) {
            DrawCenteredText(context, EmptyText, plotRect, MutedTextBrush);
            return;
        }

        // Without an accent brush, the frame and labels stay but no points are drawn.
        if (AccentBrush is null) {
            return;
        }

        // The 0.001 floor keeps the division below finite when every coordinate is zero, and such
        // points then draw at the centre.
        double maxAbsX = Math.Max(0.001, points.Max(p => Math.Abs(p.X)));
        double maxAbsY = Math.Max(0.001, points.Max(p => Math.Abs(p.Y)));
        using DrawingContext.PushedState _ = context.PushClip(plotRect);
        foreach (GnssPlotPoint point in points) {
            // A point at the largest |X| lands 45% of the plot width from the centre at scale 1;
            // for example, width 200 puts it at centre + 90. Scale stretches that distance and
            // offsetX shifts the result.
            double x = plotRect.Center.X + point.X / maxAbsX * (plotRect.Width * 0.45) * scale + offsetX;
            // Subtracted because screen Y grows downward, so positive Y values plot above the
            // centre.
            double y = plotRect.Center.Y - point.Y / maxAbsY * (plotRect.Height * 0.45) * scale + offsetY;
            context.DrawEllipse(AccentBrush, null, new Point(x, y), 2.1, 2.1);
        }
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e) {
        base.OnPointerWheelChanged(e);
        if (!HasData || Points is not { Count: > 0 }) {
            return;
        }

        // Each notch multiplies or divides by 1.2. Starting from 1.0, the 22nd upward notch
        // (1.2^22 ≈ 55) is clamped to 50, and zooming out stops at 1.0.
        scale = Math.Clamp(scale * (e.Delta.Y > 0 ? 1.2 : 1d / 1.2), MinScale, MaxScale);
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e) {
        base.OnPointerPressed(e);
        // Panning starts only on a left press while HasData is true; unlike the wheel handler,
        // this does not check Points.
        if (!HasData || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) {
            return;
        }

        _ = Focus();
        isPanning = true;
        lastPointerPosition = e.GetPosition(this);
        // Capturing the pointer keeps move and release events arriving even when it leaves the
        // control during a drag.
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e) {
        base.OnPointerMoved(e);
        if (!isPanning) {
            return;
        }

        Point position = e.GetPosition(this);
        offsetX += position.X - lastPointerPosition.X;
        offsetY += position.Y - lastPointerPosition.Y;
        lastPointerPosition = position;
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e) {
        base.OnPointerReleased(e);
        // Clears panning and releases capture on every release, whichever button is let go.
        isPanning = false;
        e.Pointer.Capture(null);
    }

    /// <summary>
    /// Restores the initial fit-to-data view and repaints.
    /// </summary>
    private void ResetView() {
        scale = MinScale;
        offsetX = 0;
        offsetY = 0;
        InvalidateVisual();
    }

    private static void DrawCenteredText(DrawingContext context, string? text, Rect rect, IBrush? brush) {
        if (brush is null || string.IsNullOrWhiteSpace(text)) {
            return;
        }

        FormattedText formatted = CreateText(text, brush, 11);
        // Max(0, …) pins text that is wider or taller than the rect to its left or top edge rather
        // than letting it go to negative coordinates.
        context.DrawText(formatted, new Point(
            Math.Max(0, rect.Left + (rect.Width - formatted.Width) / 2),
            Math.Max(0, rect.Top + (rect.Height - formatted.Height) / 2)));
    }

    private static void DrawText(DrawingContext context, string? text, Point point, IBrush? brush, double size) {
        if (brush is null || string.IsNullOrWhiteSpace(text)) {
            return;
        }

        context.DrawText(CreateText(text, brush, size), point);
    }

    private static FormattedText CreateText(string text, IBrush brush, double size) =>
        new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, size, brush);

    /// <summary>
    /// Resets zoom and pan on a tap and marks the event handled.
    /// </summary>
    private void OnResetViewTapped(object? sender, Avalonia.Input.TappedEventArgs e) {
        ResetView();
        e.Handled = true;
    }
}
