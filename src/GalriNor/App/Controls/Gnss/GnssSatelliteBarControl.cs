/*
 * Draws four vertical bars for the GPS, GLONASS, Galileo and BeiDou counts, each scaled against
 * the largest of the four, with a localized label below each bar. Render does all the work from
 * the styled properties, and any change to one of them triggers a redraw. When no count is
 * positive it shows the empty message, but it still lays out the four slots and their labels. The
 * control keeps no state of its own and has no input handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace GalriNor.App.Controls.Gnss;

public sealed class GnssSatelliteBarControl : Control
{
    public static readonly StyledProperty<double> GpsCountProperty =
        AvaloniaProperty.Register<GnssSatelliteBarControl, double>(nameof(GpsCount));

    public static readonly StyledProperty<double> GlonassCountProperty =
        AvaloniaProperty.Register<GnssSatelliteBarControl, double>(nameof(GlonassCount));

    public static readonly StyledProperty<double> GalileoCountProperty =
        AvaloniaProperty.Register<GnssSatelliteBarControl, double>(nameof(GalileoCount));

    public static readonly StyledProperty<double> BeidouCountProperty =
        AvaloniaProperty.Register<GnssSatelliteBarControl, double>(nameof(BeidouCount));

    public static readonly StyledProperty<string> EmptyTextProperty =
        AvaloniaProperty.Register<GnssSatelliteBarControl, string>(nameof(EmptyText), "No SVN counts.");

    public static readonly StyledProperty<IBrush?> AccentBrushProperty =
        AvaloniaProperty.Register<GnssSatelliteBarControl, IBrush?>(nameof(AccentBrush));

    public static readonly StyledProperty<IBrush?> GridBrushProperty =
        AvaloniaProperty.Register<GnssSatelliteBarControl, IBrush?>(nameof(GridBrush));

    public static readonly StyledProperty<IBrush?> MutedTextBrushProperty =
        AvaloniaProperty.Register<GnssSatelliteBarControl, IBrush?>(nameof(MutedTextBrush));

    static GnssSatelliteBarControl()
    {
        // Listing every styled property here means a change to any count, text or brush redraws
        // the control.
        AffectsRender<GnssSatelliteBarControl>(
            GpsCountProperty,
            GlonassCountProperty,
            GalileoCountProperty,
            BeidouCountProperty,
            EmptyTextProperty,
            AccentBrushProperty,
            GridBrushProperty,
            MutedTextBrushProperty);
    }

    public double GpsCount
    {
        get => GetValue(GpsCountProperty);
        set => SetValue(GpsCountProperty, value);
    }

    public double GlonassCount
    {
        get => GetValue(GlonassCountProperty);
        set => SetValue(GlonassCountProperty, value);
    }

    public double GalileoCount
    {
        get => GetValue(GalileoCountProperty);
        set => SetValue(GalileoCountProperty, value);
    }

    public double BeidouCount
    {
        get => GetValue(BeidouCountProperty);
        set => SetValue(BeidouCountProperty, value);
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

        var plot = new Rect(Bounds.Size).Deflate(new Thickness(12, 10, 12, 22));
        if (plot.Width <= 8 || plot.Height <= 8) return;

        // The order of values and labels must match, since both arrays are indexed by the same
        // slot number.
        var values = new[] { GpsCount, GlonassCount, GalileoCount, BeidouCount };
        var labels = new[] { CombinedTextResources.Get(CombinedTextKey.CommonGpsCode), CombinedTextResources.Get(CombinedTextKey.GnssGlonass), CombinedTextResources.Get(CombinedTextKey.CommonGalileo), CombinedTextResources.Get(CombinedTextKey.GnssBeidou) };
        var maximum = values.Max();
        var gridPen = GridBrush is null ? null : new Pen(GridBrush, 1);
        if (gridPen is not null)
        {
            // Only the frame and a horizontal midline are drawn here, with no vertical center
            // line.
            context.DrawRectangle(null!, gridPen, plot);
            context.DrawLine(gridPen, new Point(plot.Left, plot.Top + plot.Height / 2), new Point(plot.Right, plot.Top + plot.Height / 2));
        }

        // The empty message overlays the plot, and the loop below still runs, so labels stay
        // visible while each bar height is forced to 0.
        if (maximum <= 0)
        {
            DrawText(context, EmptyText, plot, MutedTextBrush);
        }

        // Each of the four counts gets an equal slot. With a plot width of 200, a slot is 50 wide,
        // a bar is 25 wide, and it starts 12.5 into its slot.
        var slot = plot.Width / values.Length;
        for (int i = 0; i < values.Length; i++)
        {
            var barWidth = Math.Max(10, slot * 0.5);
            // Heights are proportional to the largest count and clamped to the plot height, with a
            // 2 pixel minimum. With counts 10, 5, 0 and 20, the bars take half, a quarter, 2
            // pixels and the full height.
            var barHeight = maximum <= 0 ? 0 : Math.Max(2, plot.Height * Math.Clamp(values[i] / maximum, 0, 1));
            var x = plot.Left + i * slot + (slot - barWidth) / 2;
            var y = plot.Bottom - barHeight;
            if (barHeight > 0 && AccentBrush is not null)
            {
                context.DrawRectangle(AccentBrush, null, new Rect(x, y, barWidth, barHeight), 2, 2);
            }
            // Labels are left-aligned within each slot, 3 pixels in and 5 pixels below the frame.
            DrawText(context, labels[i], new Point(plot.Left + i * slot + 3, plot.Bottom + 5), MutedTextBrush, 10);
        }
    }

    /// <summary>
    /// Centers the text in the rectangle at size 11, clamping each coordinate to at least 0 so text
    /// wider than the rectangle does not start off the control.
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
}
