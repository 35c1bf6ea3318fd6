/*
 * Draws a series of residual values as a zoomable, pannable line plot inside an inset frame, with
 * a centered message when there is nothing to show. Render reads the styled properties together
 * with the private zoom and pan state and converts each sample to screen coordinates through Map.
 * The wheel handler changes the zoom, and the press, move and release handlers together run a
 * pointer drag that adds to the pan. All three handlers only change that shared state and request
 * a redraw, leaving the drawing to Render.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace GalriNor.App.Controls.Gnss;

public sealed class GnssResidualPlotControl : Control
{
    /// <summary>
    /// The zoom factor is multiplied against offsets from the plot center and is clamped to this
    /// range, so a zoom of 1 shows the whole series across the plot width.
    /// </summary>
    private const double MinZoom = 1d;
    private const double MaxZoom = 50d;

    private double _zoom = MinZoom;
    /// <summary>
    /// Pan offsets are in screen pixels and are added after zoom is applied, so the same drag moves
    /// the trace by the same distance at any zoom level.
    /// </summary>
    private double _panX;
    private double _panY;
    /// <summary>
    /// True only between a qualifying left-button press and the next release; _dragStart then holds
    /// the last pointer position seen.
    /// </summary>
    private bool _dragging;
    private Point _dragStart;

    public static readonly StyledProperty<bool> HasDataProperty =
        AvaloniaProperty.Register<GnssResidualPlotControl, bool>(nameof(HasData));

    public static readonly StyledProperty<string> AxisLabelProperty =
        AvaloniaProperty.Register<GnssResidualPlotControl, string>(nameof(AxisLabel), "mm");

    public static readonly StyledProperty<string> EmptyTextProperty =
        AvaloniaProperty.Register<GnssResidualPlotControl, string>(nameof(EmptyText), "No residual data.");

    public static readonly StyledProperty<IReadOnlyList<double>?> ValuesProperty =
        AvaloniaProperty.Register<GnssResidualPlotControl, IReadOnlyList<double>?>(nameof(Values));

    public static readonly StyledProperty<IBrush?> AccentBrushProperty =
        AvaloniaProperty.Register<GnssResidualPlotControl, IBrush?>(nameof(AccentBrush));

    public static readonly StyledProperty<IBrush?> GridBrushProperty =
        AvaloniaProperty.Register<GnssResidualPlotControl, IBrush?>(nameof(GridBrush));

    public static readonly StyledProperty<IBrush?> MutedTextBrushProperty =
        AvaloniaProperty.Register<GnssResidualPlotControl, IBrush?>(nameof(MutedTextBrush));

    /// <summary>
    /// Registering every styled property with AffectsRender makes any change to data, labels or
    /// brushes invalidate the visual.
    /// </summary>
    static GnssResidualPlotControl()
    {
        AffectsRender<GnssResidualPlotControl>(
            HasDataProperty,
            AxisLabelProperty,
            EmptyTextProperty,
            ValuesProperty,
            AccentBrushProperty,
            GridBrushProperty,
            MutedTextBrushProperty);
    }

    public bool HasData
    {
        get => GetValue(HasDataProperty);
        set => SetValue(HasDataProperty, value);
    }

    public string AxisLabel
    {
        get => GetValue(AxisLabelProperty);
        set => SetValue(AxisLabelProperty, value);
    }

    public string EmptyText
    {
        get => GetValue(EmptyTextProperty);
        set => SetValue(EmptyTextProperty, value);
    }

    public IReadOnlyList<double>? Values
    {
        get => GetValue(ValuesProperty);
        set => SetValue(ValuesProperty, value);
    }

    public IBrush? AccentBrush
    {
        get => GetValue(AccentBrushProperty);
        set => SetValue(AccentBrushProperty, value);
    }

    public IBrush? GridBrush
    {
        get => GetValue(GridBrushProperty);
        set => SetValue(GridBrushProperty, value);
    }

    public IBrush? MutedTextBrush
    {
        get => GetValue(MutedTextBrushProperty);
        set => SetValue(MutedTextBrushProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        // The larger bottom inset leaves room for the "epoch" label beneath the frame; plots 8
        // pixels or less in either direction are not drawn.
        var plot = new Rect(Bounds.Size).Deflate(new Thickness(12, 10, 12, 22));
        if (plot.Width <= 8 || plot.Height <= 8)
        {
            return;
        }

        var gridPen = GridBrush is null ? null : new Pen(GridBrush, 1);
        if (gridPen is not null)
        {
            context.DrawRectangle(null!, gridPen, plot);
            context.DrawLine(gridPen, new Point(plot.Left, plot.Center.Y), new Point(plot.Right, plot.Center.Y));
            context.DrawLine(gridPen, new Point(plot.Left + plot.Width * 0.5, plot.Top), new Point(plot.Left + plot.Width * 0.5, plot.Bottom));
        }

        // Axis labels are drawn before the data check, so they appear even while the empty message
        // is shown.
        DrawText(context, AxisLabel, new Point(plot.Left + 2, plot.Top + 2), MutedTextBrush, 10);
        DrawText(context, "epoch", new Point(plot.Right - 34, plot.Bottom + 4), MutedTextBrush, 10);

        // A null Values list is treated the same as an empty one.
        var values = Values ?? [];
        if (!HasData || values.Count == 0)
        {
            DrawText(context, EmptyText, plot, MutedTextBrush);
            return;
        }

        if (AccentBrush is null)
        {
            return;
        }

        // Scaling uses the largest absolute value, with a floor of 0.001 so an all-zero series
        // does not divide by zero.
        var maximum = Math.Max(0.001, values.Max(v => Math.Abs(v)));
        if (values.Count == 1)
        {
            // A single sample is drawn as a dot at the plot center, ignoring zoom and pan.
            context.DrawEllipse(AccentBrush, null, new Point(plot.Center.X, plot.Center.Y), 2.5, 2.5);
            return;
        }

        var pen = new Pen(AccentBrush, 1.6);
        // Clipping keeps a zoomed or panned trace from drawing outside the frame.
        using (context.PushClip(plot))
        {
            var previous = Map(values[0], 0, values.Count, maximum, plot, _zoom, _panX, _panY);
            for (int i = 1; i < values.Count; i++)
            {
                var current = Map(values[i], i, values.Count, maximum, plot, _zoom, _panX, _panY);
                context.DrawLine(pen, previous, current);
                previous = current;
            }
        }
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        if (!HasData || Values is null || Values.Count == 0)
        {
            return;
        }
        // Each wheel step scales zoom by 1.2 or by its inverse, so three steps in from 1 give
        // 1.728; a zero vertical delta counts as zooming out.
        _zoom = Math.Clamp(_zoom * (e.Delta.Y > 0 ? 1.2 : 1.0 / 1.2), MinZoom, MaxZoom);
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!HasData || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }
        Focus();
        _dragging = true;
        _dragStart = e.GetPosition(this);
        // Capturing the pointer keeps move events arriving even when the drag leaves the control.
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (!_dragging)
        {
            return;
        }
        var p = e.GetPosition(this);
        // Pan grows by the distance since the previous move event, not since the press, because
        // _dragStart is reset on each move.
        _panX += p.X - _dragStart.X;
        _panY += p.Y - _dragStart.Y;
        _dragStart = p;
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        _dragging = false;
        e.Pointer.Capture(null);
    }

    private void ResetView()
    {
        _zoom = 1.0;
        _panX = 0;
        _panY = 0;
        InvalidateVisual();
    }

    /// <summary>
    /// The index is spread evenly across the plot width and centered before zooming: with a width
    /// of 200 and five samples, index 0 maps to -100 and index 4 to +100. A value equal to maximum
    /// sits 45% of the plot height above center at zoom 1.
    /// </summary>
    private static Point Map(double value, int index, int count, double maximum, Rect plot, double zoom, double panX, double panY)
    {
        var offsetX = plot.Width * index / Math.Max(1, count - 1.0) - plot.Width / 2;
        var x = plot.Center.X + offsetX * zoom + panX;
        var y = plot.Center.Y - value / maximum * (plot.Height * 0.45) * zoom + panY;
        return new Point(x, y);
    }

    /// <summary>
    /// Centers the text in the rectangle at size 11, clamping each coordinate to at least 0 so
    /// oversized text does not start off the control.
    /// </summary>
    private static void DrawText(DrawingContext context, string text, Rect rect, IBrush? brush)
    {
        if (brush is null || string.IsNullOrWhiteSpace(text)) return;
        var formatted = CreateText(text, brush, 11);
        context.DrawText(formatted, new Point(Math.Max(0, rect.Left + (rect.Width - formatted.Width) / 2), Math.Max(0, rect.Top + (rect.Height - formatted.Height) / 2)));
    }

    private static void DrawText(DrawingContext context, string text, Point point, IBrush? brush, double size)
    {
        if (brush is null || string.IsNullOrWhiteSpace(text)) return;
        context.DrawText(CreateText(text, brush, size), point);
    }

    private static FormattedText CreateText(string text, IBrush brush, double size)
        => new(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, size, brush);

    private void OnResetViewTapped(object? sender, TappedEventArgs e)
    {
        ResetView();
        e.Handled = true;
    }
}
