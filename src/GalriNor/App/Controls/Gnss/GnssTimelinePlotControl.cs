/*
 * Draws GNSS epoch solutions as a horizontal strip of small bars in three bands, one per solution
 * status tier. Styled properties supply the epochs, an empty-state message and the brushes, and a
 * change to any of them redraws the control. Wheel input scales a private zoom factor, and a
 * left-button drag shifts a private pan offset; Render reads both on the next redraw. An epoch's
 * horizontal position comes only from its index in the list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using GalriNor.App.Models.Gnss;

namespace GalriNor.App.Controls.Gnss;

public sealed class GnssTimelinePlotControl : Control
{
    /// <summary>
    /// Bounds for the wheel clamp; MinZoom is also the reset value, where every epoch fits the plot
    /// width.
    /// </summary>
    private const double MinZoom = 1.0;
    private const double MaxZoom = 50.0;

    public static readonly StyledProperty<bool> HasDataProperty =
        AvaloniaProperty.Register<GnssTimelinePlotControl, bool>(nameof(HasData));

    public static readonly StyledProperty<string> EmptyTextProperty =
        AvaloniaProperty.Register<GnssTimelinePlotControl, string>(nameof(EmptyText), "No data loaded");

    public static readonly StyledProperty<IReadOnlyList<GnssEpochSolution>> EpochsProperty =
        AvaloniaProperty.Register<GnssTimelinePlotControl, IReadOnlyList<GnssEpochSolution>>(nameof(Epochs));

    public static readonly StyledProperty<IBrush?> AccentBrushProperty =
        AvaloniaProperty.Register<GnssTimelinePlotControl, IBrush?>(nameof(AccentBrush));

    public static readonly StyledProperty<IBrush?> FloatBrushProperty =
        AvaloniaProperty.Register<GnssTimelinePlotControl, IBrush?>(nameof(FloatBrush));

    public static readonly StyledProperty<IBrush?> SingleBrushProperty =
        AvaloniaProperty.Register<GnssTimelinePlotControl, IBrush?>(nameof(SingleBrush));

    public static readonly StyledProperty<IBrush?> GridBrushProperty =
        AvaloniaProperty.Register<GnssTimelinePlotControl, IBrush?>(nameof(GridBrush));

    public static readonly StyledProperty<IBrush?> MutedTextBrushProperty =
        AvaloniaProperty.Register<GnssTimelinePlotControl, IBrush?>(nameof(MutedTextBrush));

    private double _zoomLevel = MinZoom;
    /// <summary>
    /// Pixel shift added to every bar's x. It sums drag deltas with no limit, and the clip in
    /// Render hides bars moved outside the plot.
    /// </summary>
    private double _panOffset;
    private bool _isDragging;
    private Point _lastDragPoint;

    static GnssTimelinePlotControl()
    {
        // Zoom and pan are plain fields, not properties, so their handlers call InvalidateVisual
        // themselves.
        AffectsRender<GnssTimelinePlotControl>(
            HasDataProperty, EmptyTextProperty, EpochsProperty,
            AccentBrushProperty, FloatBrushProperty, SingleBrushProperty,
            GridBrushProperty, MutedTextBrushProperty);
    }

    public bool HasData { get => GetValue(HasDataProperty); set => SetValue(HasDataProperty, value); }
    public string EmptyText { get => GetValue(EmptyTextProperty); set => SetValue(EmptyTextProperty, value); }
    public IReadOnlyList<GnssEpochSolution> Epochs { get => GetValue(EpochsProperty); set => SetValue(EpochsProperty, value); }
    public IBrush? AccentBrush { get => GetValue(AccentBrushProperty); set => SetValue(AccentBrushProperty, value); }
    public IBrush? FloatBrush { get => GetValue(FloatBrushProperty); set => SetValue(FloatBrushProperty, value); }
    public IBrush? SingleBrush { get => GetValue(SingleBrushProperty); set => SetValue(SingleBrushProperty, value); }
    public IBrush? GridBrush { get => GetValue(GridBrushProperty); set => SetValue(GridBrushProperty, value); }
    public IBrush? MutedTextBrush { get => GetValue(MutedTextBrushProperty); set => SetValue(MutedTextBrushProperty, value); }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // Insets are 12 px on the left, top and right and 18 px at the bottom. A 400x100 control
        // gives a 376x70 plot area.
        var plotRect = new Rect(Bounds.Size).Deflate(new Thickness(12, 12, 12, 18));
        // Below 9 px in either dimension nothing is drawn, not even the empty text.
        if (plotRect.Width <= 8 || plotRect.Height <= 8) return;

        var gridPen = GridBrush is not null ? new Pen(GridBrush) : null;
        if (gridPen is not null)
        {
            context.DrawRectangle(null, gridPen, plotRect);
            context.DrawLine(gridPen,
                new Point(plotRect.Left, plotRect.Top + plotRect.Height / 3),
                new Point(plotRect.Right, plotRect.Top + plotRect.Height / 3));
            context.DrawLine(gridPen,
                new Point(plotRect.Left, plotRect.Top + plotRect.Height * 2 / 3),
                new Point(plotRect.Right, plotRect.Top + plotRect.Height * 2 / 3));
        }

        // Band labels come before the empty check, so they show even without data. They are
        // skipped when MutedTextBrush is null.
        DrawText(context, "Fixed", new Point(plotRect.Left + 4, plotRect.Top + 4), MutedTextBrush, 10);
        DrawText(context, "Float", new Point(plotRect.Left + 4, plotRect.Top + plotRect.Height / 3 + 4), MutedTextBrush, 10);
        DrawText(context, "Single", new Point(plotRect.Left + 4, plotRect.Top + plotRect.Height * 2 / 3 + 4), MutedTextBrush, 10);

        // A null Epochs list is treated as empty.
        var epochs = Epochs ?? [];
        if (!HasData || epochs.Count == 0)
        {
            DrawText(context, EmptyText, plotRect, MutedTextBrush);
            return;
        }

        // Missing brushes fall back in a chain: single uses float, float uses accent, and accent
        // uses transparent.
        var accent = AccentBrush ?? Brushes.Transparent;
        var floatBrush = FloatBrush ?? accent;
        var singleBrush = SingleBrush ?? floatBrush;

        // Each epoch gets an equal slot. With 376 px, 100 epochs and zoom 2, each slot is 7.52 px
        // and the strip spans 752 px, so at pan 0 only the first half is visible.
        var spacing = plotRect.Width * _zoomLevel / epochs.Count;
        // The clip stays active until the method returns.
        using var clip = context.PushClip(plotRect);
        for (var i = 0; i < epochs.Count; i++)
        {
            var epoch = epochs[i];
            var tier = GetStatusTier(epoch.SolutionStatus);
            // Each bar sits 8 px below the top of its band and is 10 px tall.
            var y = tier switch { 1 => plotRect.Top + plotRect.Height / 3 + 8, 2 => plotRect.Top + plotRect.Height * 2 / 3 + 8, _ => plotRect.Top + 8 };
            var tierBrush = tier switch { 1 => floatBrush, 2 => singleBrush, _ => accent };
            var x = plotRect.Left + i * spacing + _panOffset;
            // Bars are never narrower than 1 px. For example, 1000 epochs in 376 px give 0.376 px
            // spacing, so the 1 px bars overlap.
            var width = Math.Max(1.0, spacing);
            context.DrawRectangle(tierBrush, null, new Rect(x, y, width, 10), 1.5, 1.5);
        }
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        if (!HasData || Epochs is not { Count: > 0 }) return;
        // Each wheel event multiplies or divides the zoom by 1.2. A delta of zero counts as
        // zooming out. Scaling starts from the plot's left edge plus the pan offset, not from the
        // cursor.
        _zoomLevel = Math.Clamp(_zoomLevel * (e.Delta.Y > 0 ? 1.2 : 1.0 / 1.2), MinZoom, MaxZoom);
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Only the left button starts a drag. Capturing the pointer keeps move and release events
        // coming when the cursor leaves the control.
        if (!HasData || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        Focus();
        _isDragging = true;
        _lastDragPoint = e.GetPosition(this);
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (!_isDragging) return;
        var cur = e.GetPosition(this);
        // Only horizontal movement pans; vertical motion is ignored.
        _panOffset += cur.X - _lastDragPoint.X;
        _lastDragPoint = cur;
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Any release ends the drag and frees the capture, whichever button was released.
        _isDragging = false;
        e.Pointer.Capture(null);
    }

    private void OnResetZoomPanTapped(object? _, TappedEventArgs e)
    {
        ResetZoomAndPan();
        e.Handled = true;
    }

    /// <summary>
    /// Restores zoom 1 and pan 0, the state in which the whole list fits the plot width.
    /// </summary>
    private void ResetZoomAndPan()
    {
        _zoomLevel = MinZoom;
        _panOffset = 0.0;
        InvalidateVisual();
    }

    /// <summary>
    /// Matching ignores case; any other status, including an empty one, gives tier 2.
    /// </summary>
    private static int GetStatusTier(string status) =>
        status.Equals("FIXED", StringComparison.OrdinalIgnoreCase) ? 0 :
        status.Equals("FLOAT", StringComparison.OrdinalIgnoreCase) ? 1 : 2;

    /// <summary>
    /// Centers 11 pt text in the rectangle and clamps the origin to non-negative coordinates, so
    /// text wider than the area starts at 0.
    /// </summary>
    private static void DrawText(DrawingContext c, string text, Rect r, IBrush? brush)
    {
        if (brush is null || string.IsNullOrWhiteSpace(text)) return;
        var ft = MakeText(text, brush, 11);
        c.DrawText(ft, new Point(Math.Max(0, r.Left + (r.Width - ft.Width) / 2), Math.Max(0, r.Top + (r.Height - ft.Height) / 2)));
    }

    private static void DrawText(DrawingContext c, string text, Point o, IBrush? brush, double size)
    {
        if (brush is null || string.IsNullOrWhiteSpace(text)) return;
        c.DrawText(MakeText(text, brush, size), o);
    }

    /// <summary>
    /// Uses the current culture, left-to-right flow and the default typeface.
    /// </summary>
    private static FormattedText MakeText(string text, IBrush brush, double size) =>
        new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, size, brush);
}
