/*
 * Draws a framed timeline panel with a horizontal midline and three fixed labels. When HasData is
 * true, it adds eight rounded bars split between a top row and a middle row. Bar positions and
 * colours depend only on the plot size and the lane index. HasData only chooses between drawing
 * the bars and drawing the centred EmptyText. Every styled property is registered with
 * AffectsRender, so any change repaints the control.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace GalriNor.App.Controls.Gnss;

public sealed class GnssTimelineControl : Control {
    public static readonly StyledProperty<bool> HasDataProperty =
        AvaloniaProperty.Register<GnssTimelineControl, bool>(nameof(HasData));

    public static readonly StyledProperty<string> EmptyTextProperty =
        AvaloniaProperty.Register<GnssTimelineControl, string>(nameof(EmptyText), "—");

    public static readonly StyledProperty<IBrush?> AccentBrushProperty =
        AvaloniaProperty.Register<GnssTimelineControl, IBrush?>(nameof(AccentBrush));

    public static readonly StyledProperty<IBrush?> SecondaryBrushProperty =
        AvaloniaProperty.Register<GnssTimelineControl, IBrush?>(nameof(SecondaryBrush));

    public static readonly StyledProperty<IBrush?> GridBrushProperty =
        AvaloniaProperty.Register<GnssTimelineControl, IBrush?>(nameof(GridBrush));

    public static readonly StyledProperty<IBrush?> MutedTextBrushProperty =
        AvaloniaProperty.Register<GnssTimelineControl, IBrush?>(nameof(MutedTextBrush));

    static GnssTimelineControl() {
        AffectsRender<GnssTimelineControl>(HasDataProperty, EmptyTextProperty, AccentBrushProperty, SecondaryBrushProperty, GridBrushProperty, MutedTextBrushProperty);
    }

    public bool HasData {
        get => GetValue(HasDataProperty);
        set => SetValue(HasDataProperty, value);
    }

    public string EmptyText {
        get => GetValue(EmptyTextProperty);
        set => SetValue(EmptyTextProperty, value);
    }

    public IBrush? AccentBrush {
        get => GetValue(AccentBrushProperty);
        set => SetValue(AccentBrushProperty, value);
    }

    public IBrush? SecondaryBrush {
        get => GetValue(SecondaryBrushProperty);
        set => SetValue(SecondaryBrushProperty, value);
    }

    public IBrush? GridBrush {
        get => GetValue(GridBrushProperty);
        set => SetValue(GridBrushProperty, value);
    }

    public IBrush? MutedTextBrush {
        get => GetValue(MutedTextBrushProperty);
        set => SetValue(MutedTextBrushProperty, value);
    }

    public override void Render(DrawingContext context) {
        base.Render(context);
        // Margins of 10, 10, 10 and 20 px; the header label is drawn 1 px above the plot top,
        // inside the top margin.
        Rect plotRect = new Rect(Bounds.Size).Deflate(new Thickness(10, 10, 10, 20));
        // When the plot area is this small, nothing is drawn, including the frame and labels.
        if (plotRect.Width <= 8 || plotRect.Height <= 8) {
            return;
        }

        Pen? gridPen = GridBrush is null ? null : new Pen(GridBrush, 1);
        if (gridPen is not null) {
            context.DrawRectangle(null, gridPen, plotRect);
            context.DrawLine(gridPen, new Point(plotRect.Left, plotRect.Center.Y), new Point(plotRect.Right, plotRect.Center.Y));
        }

        // These labels are drawn whenever the plot is large enough, with or without data.
        DrawText(context, "FIX ↔ RESET 0-2-4-6-8-10-12 GGALCE", new Point(plotRect.Left, plotRect.Top - 1), MutedTextBrush, 10);
        DrawText(context, "POS", new Point(plotRect.Left, plotRect.Center.Y - 5), MutedTextBrush, 10);
        DrawText(context, "FLAG", new Point(plotRect.Left, plotRect.Bottom - 11), MutedTextBrush, 10);

        // HasData alone chooses between the bars and the centred EmptyText.
        if (!HasData) {
            DrawCenteredText(context, EmptyText, plotRect, MutedTextBrush);
            return;
        }

        IBrush? primaryBrush = AccentBrush;
        // SecondaryBrush falls back to AccentBrush, so the bars are skipped only when AccentBrush
        // is missing.
        IBrush? secondaryBrush = SecondaryBrush ?? AccentBrush;
        if (primaryBrush is null || secondaryBrush is null) {
            return;
        }

        // The width is split into eight equal lanes; for example, a width of 400 gives 50 px lanes
        // holding 46 px bars inset by 2 px on each side.
        const int lanes = 8;
        double laneWidth = plotRect.Width / lanes;
        for (int index = 0; index < lanes; index++) {
            // Indices 1, 4 and 7 use the secondary brush and sit 6 px above the centre line, so
            // their 10 px height straddles it. The other five use the primary brush and sit 8 px
            // below the top.
            bool onFixLane = index % 3 != 1;
            double y = onFixLane ? plotRect.Top + 8 : plotRect.Center.Y - 6;
            // The bar width is floored at 4 px so bars stay visible when lanes are narrower than 8
            // px; the 2, 2 radii round the corners.
            context.DrawRectangle(onFixLane ? primaryBrush : secondaryBrush, null, new Rect(
                plotRect.Left + index * laneWidth + 2,
                y,
                Math.Max(4, laneWidth - 4),
                10), 2, 2);
        }
    }

    /// <summary>
    /// Centres the text in 11 px type, and Max(0, …) keeps oversized text at the rect's left or top
    /// edge.
    /// </summary>
    private static void DrawCenteredText(DrawingContext context, string? text, Rect rect, IBrush? brush) {
        if (brush is null || string.IsNullOrWhiteSpace(text)) {
            return;
        }

        FormattedText formatted = CreateText(text, brush, 11);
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

    /// <summary>
    /// Text is laid out left to right in the default typeface using the current culture.
    /// </summary>
    private static FormattedText CreateText(string text, IBrush brush, double size) =>
        new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, size, brush);
}
