/*
 * Draws a small compass face for the GNSS preamble. It trims a 10-pixel margin from the control
 * and draws a circle with crossing diameters and N/E labels. It then draws either the empty-state
 * text or an accent line ending in a dot. Each of the five styled properties triggers a redraw
 * when it changes, and a null brush skips whatever would be painted with it.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace GalriNor.App.Controls.Gnss;

/// <summary>
/// Строит компактный azimuth/compass-plot для GNSS-преамбулы.
/// Контрол не содержит нормативной логики: это отдельное визуальное средство полевой диагностики.
/// </summary>
public sealed class GnssCompassPlotControl : Control
{
    /// <summary>
    /// When false, Render shows EmptyText instead of the marker. When true, the marker is drawn
    /// only if AccentBrush is set.
    /// </summary>
    public static readonly StyledProperty<bool> HasDataProperty = AvaloniaProperty.Register<GnssCompassPlotControl, bool>(nameof(HasData));

    public static readonly StyledProperty<string> EmptyTextProperty = AvaloniaProperty.Register<GnssCompassPlotControl, string>(nameof(EmptyText), GnssPreambleUiTextFormatter.NoCompassText);

    public static readonly StyledProperty<IBrush?> AccentBrushProperty = AvaloniaProperty.Register<GnssCompassPlotControl, IBrush?>(nameof(AccentBrush));

    public static readonly StyledProperty<IBrush?> GridBrushProperty = AvaloniaProperty.Register<GnssCompassPlotControl, IBrush?>(nameof(GridBrush));

    public static readonly StyledProperty<IBrush?> MutedTextBrushProperty = AvaloniaProperty.Register<GnssCompassPlotControl, IBrush?>(nameof(MutedTextBrush));

    static GnssCompassPlotControl()
    {
        // Because every property is registered here, any change invalidates the visual and Render
        // runs again.
        AffectsRender<GnssCompassPlotControl>(HasDataProperty, EmptyTextProperty, AccentBrushProperty, GridBrushProperty, MutedTextBrushProperty);
    }

    public bool HasData
    {
        get => GetValue(HasDataProperty);
        set => SetValue(HasDataProperty, value);
    }

    public string EmptyText
    {
        get => GetValue(EmptyTextProperty);
        set => SetValue(EmptyTextProperty, value);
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
        var bounds = new Rect(Bounds.Size).Deflate(new Thickness(10));
        // If the usable width or height is 8 pixels or less, nothing is drawn, not even the grid
        // or labels.
        if (bounds.Width <= 8 || bounds.Height <= 8)
            return;

        var center = bounds.Center;
        // The radius is 38% of the shorter side, but at least 10 pixels. For a 200×150 control the
        // deflated area is 180×130, so the radius is 130 × 0.38 = 49.4.
        var radius = Math.Max(10, Math.Min(bounds.Width, bounds.Height) * 0.38);
        var gridPen = GridBrush is null ? null : new Pen(GridBrush, 1);
        if (gridPen is not null)
        {
            context.DrawEllipse(null, gridPen, center, radius, radius);
            context.DrawLine(gridPen, new Point(center.X, center.Y - radius), new Point(center.X, center.Y + radius));
            context.DrawLine(gridPen, new Point(center.X - radius, center.Y), new Point(center.X + radius, center.Y));
        }

        // The point is the text's top-left corner. North is placed 14 pixels above the circle's
        // top, and East starts 4 pixels right of its rim.
        DrawCenteredText(context, GnssPreambleUiTextFormatter.NorthCompactText, new Point(center.X - 4, center.Y - radius - 14), MutedTextBrush, 10);
        DrawCenteredText(context, GnssPreambleUiTextFormatter.EastCompactText, new Point(center.X + radius + 4, center.Y - 6), MutedTextBrush, 10);

        if (!HasData)
        {
            DrawCenteredText(context, EmptyText, bounds, MutedTextBrush);
            return;
        }

        if (AccentBrush is null)
            return;

        // The marker position depends only on the radius. With a radius of 49.4 it lands about
        // 27.7 pixels right of the centre and 20.7 pixels above it.
        var marker = new Point(center.X + (radius * 0.56), center.Y - (radius * 0.42));
        var accentPen = new Pen(AccentBrush, 2);
        context.DrawLine(accentPen, center, marker);
        context.DrawEllipse(AccentBrush, null, marker, 3.5, 3.5);
    }

    private static void DrawCenteredText(DrawingContext context, string text, Rect rect, IBrush? brush)
    {
        if (brush is null || string.IsNullOrWhiteSpace(text))
            return;

        var formatted = CreateText(text, brush, 11);
        // The offset goes negative when the text is larger than rect, and Math.Max clamps it to 0.
        // For example, rect.Left 10, width 180 and a text width of 220 give 10 + (−20) = −10,
        // which becomes 0.
        context.DrawText(formatted, new Point(Math.Max(0, rect.Left + ((rect.Width - formatted.Width) / 2.0)), Math.Max(0, rect.Top + ((rect.Height - formatted.Height) / 2.0))));
    }

    /// <summary>
    /// This overload uses point as the text's top-left corner and applies the caller's font size.
    /// </summary>
    private static void DrawCenteredText(DrawingContext context, string text, Point point, IBrush? brush, double size)
    {
        if (brush is null || string.IsNullOrWhiteSpace(text))
            return;

        context.DrawText(CreateText(text, brush, size), point);
    }

    private static FormattedText CreateText(string text, IBrush brush, double size)
    {
        // Text always uses the current culture, left-to-right flow and the default typeface, so
        // only the content, brush and size differ between calls.
        return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, size, brush);
    }
}
