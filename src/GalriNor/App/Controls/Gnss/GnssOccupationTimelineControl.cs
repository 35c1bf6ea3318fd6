/*
 * Draws GNSS station occupations as a Gantt-style timeline. There is one row per entry in Rows,
 * with a label column on the left, an hour-ruled header on top, and a coloured bar spanning each
 * row's start and end times. Render and GetRowAtPointer share the same layout constants and the
 * same 10-pixel inset, so the row index under the pointer matches the row drawn there. Hover state
 * lives in a private field and selection lives in SelectedStationName. Pointer handlers update
 * these and request a redraw, and Render reads both to highlight rows.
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

public sealed class GnssOccupationTimelineControl : Control
{
    public static readonly StyledProperty<IReadOnlyList<GnssOccupationTimelineRow>> RowsProperty =
        AvaloniaProperty.Register<GnssOccupationTimelineControl, IReadOnlyList<GnssOccupationTimelineRow>>(nameof(Rows));

    public static readonly StyledProperty<string> SelectedStationNameProperty =
        AvaloniaProperty.Register<GnssOccupationTimelineControl, string>(nameof(SelectedStationName), string.Empty);

    public static readonly StyledProperty<string> EmptyTextProperty =
        AvaloniaProperty.Register<GnssOccupationTimelineControl, string>(nameof(EmptyText), "暂无可绘制占点。");

    public static readonly StyledProperty<IBrush?> AccentBrushProperty =
        AvaloniaProperty.Register<GnssOccupationTimelineControl, IBrush?>(nameof(AccentBrush));

    public static readonly StyledProperty<IBrush?> SuccessBrushProperty =
        AvaloniaProperty.Register<GnssOccupationTimelineControl, IBrush?>(nameof(SuccessBrush));

    public static readonly StyledProperty<IBrush?> WarningBrushProperty =
        AvaloniaProperty.Register<GnssOccupationTimelineControl, IBrush?>(nameof(WarningBrush));

    public static readonly StyledProperty<IBrush?> ErrorBrushProperty =
        AvaloniaProperty.Register<GnssOccupationTimelineControl, IBrush?>(nameof(ErrorBrush));

    public static readonly StyledProperty<IBrush?> GridBrushProperty =
        AvaloniaProperty.Register<GnssOccupationTimelineControl, IBrush?>(nameof(GridBrush));

    public static readonly StyledProperty<IBrush?> TextBrushProperty =
        AvaloniaProperty.Register<GnssOccupationTimelineControl, IBrush?>(nameof(TextBrush));

    public static readonly StyledProperty<IBrush?> MutedTextBrushProperty =
        AvaloniaProperty.Register<GnssOccupationTimelineControl, IBrush?>(nameof(MutedTextBrush));

    /// <summary>
    /// Layout constants are shared by Render and GetRowAtPointer. Changing RowHeight or
    /// HeaderHeight changes both the drawing and the hit-testing together.
    /// </summary>
    private const double LabelWidth = 118;
    private const double HeaderHeight = 34;
    private const double RowHeight = 36;
    private const double BarHeight = 14;
    /// <summary>
    /// This is a plain field rather than a styled property, so changes to it do not trigger
    /// AffectsRender. The pointer handlers therefore call InvalidateVisual themselves.
    /// </summary>
    private string _hoveredStationName = string.Empty;

    static GnssOccupationTimelineControl()
    {
        // Registering these properties makes any change to them invalidate the visual, so Render
        // runs again without an explicit call.
        AffectsRender<GnssOccupationTimelineControl>(RowsProperty, SelectedStationNameProperty, EmptyTextProperty,
            AccentBrushProperty, SuccessBrushProperty, WarningBrushProperty, ErrorBrushProperty,
            GridBrushProperty, TextBrushProperty, MutedTextBrushProperty);
    }

    public GnssOccupationTimelineControl()
    {
        // Clipping keeps clamped labels and bars that run past the last visible row from painting
        // outside the control. Focusable lets OnPointerPressed take keyboard focus when a row is
        // clicked.
        ClipToBounds = true;
        Focusable = true;
    }

    public IReadOnlyList<GnssOccupationTimelineRow> Rows
    {
        get => GetValue(RowsProperty);
        set => SetValue(RowsProperty, value);
    }

    public string SelectedStationName
    {
        get => GetValue(SelectedStationNameProperty);
        set => SetValue(SelectedStationNameProperty, value);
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

    public IBrush? SuccessBrush
    {
        get => GetValue(SuccessBrushProperty);
        set => SetValue(SuccessBrushProperty, value);
    }

    public IBrush? WarningBrush
    {
        get => GetValue(WarningBrushProperty);
        set => SetValue(WarningBrushProperty, value);
    }

    public IBrush? ErrorBrush
    {
        get => GetValue(ErrorBrushProperty);
        set => SetValue(ErrorBrushProperty, value);
    }

    public IBrush? GridBrush
    {
        get => GetValue(GridBrushProperty);
        set => SetValue(GridBrushProperty, value);
    }

    public IBrush? TextBrush
    {
        get => GetValue(TextBrushProperty);
        set => SetValue(TextBrushProperty, value);
    }

    public IBrush? MutedTextBrush
    {
        get => GetValue(MutedTextBrushProperty);
        set => SetValue(MutedTextBrushProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        // The 10-pixel inset on every side means a control smaller than 40 pixels in either
        // dimension falls into the empty-text branch below.
        var bounds = new Rect(Bounds.Size).Deflate(new Thickness(10));
        var rows = Rows ?? Array.Empty<GnssOccupationTimelineRow>();
        if (bounds.Width <= 20 || bounds.Height <= 20 || rows.Count == 0)
        {
            DrawCenteredText(context, EmptyText, new Rect(Bounds.Size), MutedTextBrush);
            return;
        }

        // The axis starts at the earliest start and ends at the latest end, rounded out to whole
        // hours. For example, rows spanning 08:20 to 10:05 give an axis from 08:00 to 11:00, which
        // is 10800 seconds.
        var start = rows.Min(row => row.StartTime);
        var end = rows.Max(row => row.EndTime);
        var startHour = FloorToHour(start);
        var endHour = CeilingToHour(end);
        // The minimum of 1 second prevents division by zero in the x-position formulas when the
        // rounded span is empty.
        var totalSeconds = Math.Max(1, (endHour - startHour).TotalSeconds);

        var timelineRect = new Rect(
            bounds.Left + LabelWidth,
            bounds.Top + HeaderHeight,
            Math.Max(10, bounds.Width - LabelWidth),
            Math.Max(10, bounds.Height - HeaderHeight));
        var headerRect = new Rect(bounds.Left, bounds.Top, bounds.Width, HeaderHeight);
        var gridPen = new Pen(GridBrush ?? Brushes.Transparent, 1);
        var textPen = new Pen(MutedTextBrush ?? GridBrush ?? Brushes.Transparent, 1);

        context.DrawRectangle(GridBrush ?? Brushes.Transparent, null, headerRect, 2, 2);
        context.DrawLine(textPen, new Point(timelineRect.Left, bounds.Top), new Point(timelineRect.Left, timelineRect.Bottom));
        context.DrawLine(textPen, new Point(bounds.Left, timelineRect.Top), new Point(bounds.Right, timelineRect.Top));
        DrawText(context, "站点", new Point(bounds.Left + 2, bounds.Top + 9), TextBrush, 11);

        // One gridline and label is drawn per hour, including both ends. For the 08:00 to 11:00
        // example that gives four markers, with 09:00 drawn at one third of the timeline width.
        foreach (var marker in EnumerateHours(startHour, endHour))
        {
            var x = timelineRect.Left + (marker - startHour).TotalSeconds / totalSeconds * timelineRect.Width;
            context.DrawLine(gridPen, new Point(x, bounds.Top + 18), new Point(x, timelineRect.Bottom));
            DrawText(context, marker.ToString("HH:mm", CultureInfo.InvariantCulture), new Point(x + 3, bounds.Top + 7), MutedTextBrush, 10);
        }

        // Rows are laid out top to bottom in list order. Drawing stops once a row would start
        // below the timeline area, so later rows are not painted.
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            var y = timelineRect.Top + i * RowHeight;
            if (y > timelineRect.Bottom)
            {
                break;
            }

            var rowRect = new Rect(bounds.Left, y, bounds.Width, RowHeight);
            // Station names are matched case-insensitively, so every row whose name matches the
            // selection or hover name is highlighted, not just the first one.
            var isSelected = row.StationName.Equals(SelectedStationName, StringComparison.OrdinalIgnoreCase);
            var isHovered = row.StationName.Equals(_hoveredStationName, StringComparison.OrdinalIgnoreCase);
            if (isSelected || isHovered)
            {
                // A selected row uses the accent brush, falling back to the grid brush. A row that
                // is only hovered always uses the grid brush.
                context.DrawRectangle(isSelected ? AccentBrush ?? GridBrush ?? Brushes.Transparent : GridBrush ?? Brushes.Transparent, null, rowRect, 2, 2);
            }

            context.DrawLine(gridPen, new Point(bounds.Left, y + RowHeight), new Point(bounds.Right, y + RowHeight));
            DrawStationLabel(context, row, new Point(bounds.Left + 5, y + RowHeight / 2));
            DrawText(context, row.StationName, new Point(bounds.Left + 18, y + 5), isSelected ? TextBrush : TextBrush ?? MutedTextBrush, 12);
            DrawText(context, row.StationType, new Point(bounds.Left + 18, y + 20), MutedTextBrush, 9);

            var left = timelineRect.Left + (row.StartTime - startHour).TotalSeconds / totalSeconds * timelineRect.Width;
            var right = timelineRect.Left + (row.EndTime - startHour).TotalSeconds / totalSeconds * timelineRect.Width;
            // The 5-pixel minimum width keeps zero-length or very short occupations visible as a
            // small bar.
            var barRect = new Rect(left, y + 11, Math.Max(5, right - left), BarHeight);
            var fill = GetRowBrush(row);
            context.DrawRectangle(fill, null, barRect, 3, 3);
            // The outline is one pixel outside the bar. It is thicker for the selected row and
            // uses the text brush when the row is selected or hovered.
            context.DrawRectangle(null, new Pen(isSelected || isHovered ? TextBrush ?? fill : GridBrush ?? fill, isSelected ? 2 : 1), barRect.Inflate(new Thickness(1)), 4, 4);

            // DurationSeconds is shown in hh:mm:ss form, with two trailing spaces.
            var durationText = TimeSpan.FromSeconds(row.DurationSeconds).ToString("hh\\:mm\\:ss", CultureInfo.InvariantCulture) + "  ";
            var formatted = CreateFormattedText(durationText, TextBrush ?? MutedTextBrush ?? fill, 10);
            // The duration label sits inside the bar when the bar is at least 10 pixels wider than
            // the text. Otherwise it goes to the right of the bar, clamped so its left edge is no
            // further right than the timeline's right edge minus the text width.
            var textPoint = barRect.Width > formatted.Width + 10
                ? new Point(barRect.Left + 5, barRect.Top - 1)
                : new Point(Math.Min(barRect.Right + 5, timelineRect.Right - formatted.Width), barRect.Top - 1);
            context.DrawText(formatted, textPoint);
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var row = GetRowAtPointer(e.GetPosition(this));
        var nextStationName = row?.StationName ?? string.Empty;
        // Only a change of hovered name replaces the tooltip and redraws. Moving within the same
        // row does neither, which avoids a redraw on every pointer move.
        if (!nextStationName.Equals(_hoveredStationName, StringComparison.Ordinal))
        {
            _hoveredStationName = nextStationName;
            ToolTip.SetTip(this, row?.Tooltip);
            InvalidateVisual();
        }
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        // Leaving the control clears both the hover highlight and the tooltip.
        _hoveredStationName = string.Empty;
        ToolTip.SetTip(this, null);
        InvalidateVisual();
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var row = GetRowAtPointer(e.GetPosition(this));
        // Clicks in the header, in the margin, or below the last row leave the selection unchanged
        // and the event unhandled.
        if (row is null)
        {
            return;
        }

        Focus();
        SelectedStationName = row.StationName;
        e.Handled = true;
        InvalidateVisual();
    }

    /// <summary>
    /// The pointer maps to a row by integer division of its height below the header. For example,
    /// with a 10-pixel inset and a 34-pixel header, y = 120 gives floor(76 / 36) = 2, which is the
    /// third row. Null is returned outside the inset's horizontal range, above the timeline, or
    /// past the last row.
    /// </summary>
    private GnssOccupationTimelineRow? GetRowAtPointer(Point point)
    {
        var rows = Rows ?? Array.Empty<GnssOccupationTimelineRow>();
        var bounds = new Rect(Bounds.Size).Deflate(new Thickness(10));
        var timelineTop = bounds.Top + HeaderHeight;
        if (point.X < bounds.Left || point.X > bounds.Right || point.Y < timelineTop)
        {
            return null;
        }

        var index = (int)Math.Floor((point.Y - timelineTop) / RowHeight);
        if (index < 0 || index >= rows.Count)
        {
            return null;
        }

        return rows[index];
    }

    /// <summary>
    /// Known control stations are marked with a small square and other stations with a circle, both
    /// filled with the row's status colour.
    /// </summary>
    private void DrawStationLabel(DrawingContext context, GnssOccupationTimelineRow row, Point center)
    {
        var brush = GetRowBrush(row);
        if (!row.IsKnownControl)
        {
            context.DrawEllipse(brush, null, center, 4.5, 4.5);
            return;
        }

        var rect = new Rect(center.X - 5, center.Y - 5, 10, 10);
        context.DrawRectangle(brush, null, rect, 1, 1);
    }

    /// <summary>
    /// Known control stations take the accent colour regardless of overlap status. For other rows,
    /// OverlapStatus is checked case-insensitively for the first marker text (success colour), then
    /// the second (warning colour), and anything else gets the error colour. Each choice falls back
    /// through other brushes and finally to transparent.
    /// </summary>
    private IBrush GetRowBrush(GnssOccupationTimelineRow row)
    {
        if (row.IsKnownControl)
        {
            return AccentBrush ?? SuccessBrush ?? Brushes.Transparent;
        }

        if (row.OverlapStatus.Contains("全覆盖", StringComparison.OrdinalIgnoreCase))
        {
            return SuccessBrush ?? AccentBrush ?? Brushes.Transparent;
        }

        if (row.OverlapStatus.Contains("部分覆盖", StringComparison.OrdinalIgnoreCase))
        {
            return WarningBrush ?? AccentBrush ?? Brushes.Transparent;
        }

        return ErrorBrush ?? WarningBrush ?? AccentBrush ?? Brushes.Transparent;
    }

    /// <summary>
    /// Steps hour by hour from start up to and including end. Because both arguments come from
    /// FloorToHour and CeilingToHour, every yielded value is a whole hour.
    /// </summary>
    private static IEnumerable<DateTimeOffset> EnumerateHours(DateTimeOffset start, DateTimeOffset end)
    {
        for (var hour = start; hour <= end; hour = hour.AddHours(1))
        {
            yield return hour;
        }
    }

    /// <summary>
    /// Drops minutes, seconds and sub-second parts while keeping the original offset.
    /// </summary>
    private static DateTimeOffset FloorToHour(DateTimeOffset value) =>
        new(value.Year, value.Month, value.Day, value.Hour, 0, 0, value.Offset);

    /// <summary>
    /// Returns the value unchanged only when it is already exactly on the hour. For example,
    /// 10:00:00 stays as it is, while 10:00:00.5 becomes 11:00.
    /// </summary>
    private static DateTimeOffset CeilingToHour(DateTimeOffset value)
    {
        var floor = FloorToHour(value);
        return floor == value ? floor : floor.AddHours(1);
    }

    private static void DrawCenteredText(DrawingContext context, string text, Rect rect, IBrush? brush)
    {
        // Drawing is skipped when there is no brush or the text is blank. This is how unset
        // brushes silently suppress labels.
        if (brush is null || string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        var formatted = CreateFormattedText(text, brush, 11);
        // Centres the text in the rectangle, but clamps it to non-negative coordinates so text
        // wider than the control starts at the left or top edge instead of going off-screen.
        context.DrawText(formatted, new Point(
            Math.Max(0, rect.Left + (rect.Width - formatted.Width) / 2),
            Math.Max(0, rect.Top + (rect.Height - formatted.Height) / 2)));
    }

    private static void DrawText(DrawingContext context, string text, Point point, IBrush? brush, double fontSize)
    {
        if (brush is null || string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        context.DrawText(CreateFormattedText(text, brush, fontSize), point);
    }

    /// <summary>
    /// Uses the current culture and default typeface for every label in the control.
    /// </summary>
    private static FormattedText CreateFormattedText(string text, IBrush brush, double fontSize) =>
        new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, fontSize, brush);
}
