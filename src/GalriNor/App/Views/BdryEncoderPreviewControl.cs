/*
 * Draws a scaled preview of boundary segments: background and border, then each segment as a line,
 * then optional endpoint dots. Render finds the bounding box of all endpoints and one uniform
 * scale. The local Project function then maps eastings and northings into control coordinates with
 * north pointing up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.Views;

public sealed class BdryEncoderPreviewControl : Control
{
    public static readonly StyledProperty<IBrush?> BackgroundProperty =
        AvaloniaProperty.Register<BdryEncoderPreviewControl, IBrush?>(nameof(Background));

    public static readonly StyledProperty<IBrush?> BorderBrushProperty =
        AvaloniaProperty.Register<BdryEncoderPreviewControl, IBrush?>(nameof(BorderBrush));

    public static readonly StyledProperty<IBrush?> ParcelBrushProperty =
        AvaloniaProperty.Register<BdryEncoderPreviewControl, IBrush?>(nameof(ParcelBrush));

    public static readonly StyledProperty<IBrush?> TieLineBrushProperty =
        AvaloniaProperty.Register<BdryEncoderPreviewControl, IBrush?>(nameof(TieLineBrush));

    public static readonly StyledProperty<IBrush?> PointBrushProperty =
        AvaloniaProperty.Register<BdryEncoderPreviewControl, IBrush?>(nameof(PointBrush));

    public static readonly StyledProperty<IReadOnlyList<BdryEncoderPreviewSegment>?> PreviewSegmentsProperty =
        AvaloniaProperty.Register<BdryEncoderPreviewControl, IReadOnlyList<BdryEncoderPreviewSegment>?>(nameof(PreviewSegments));

    static BdryEncoderPreviewControl()
    {
        // Setting any listed property triggers a redraw; changing the same segment list in place
        // does not, since the property still holds the same object.
        AffectsRender<BdryEncoderPreviewControl>(
            BackgroundProperty,
            BorderBrushProperty,
            ParcelBrushProperty,
            TieLineBrushProperty,
            PointBrushProperty,
            PreviewSegmentsProperty);
    }

    public IBrush? Background
    {
        get => GetValue(BackgroundProperty);
        set => SetValue(BackgroundProperty, value);
    }

    public IBrush? BorderBrush
    {
        get => GetValue(BorderBrushProperty);
        set => SetValue(BorderBrushProperty, value);
    }

    public IBrush? ParcelBrush
    {
        get => GetValue(ParcelBrushProperty);
        set => SetValue(ParcelBrushProperty, value);
    }

    public IBrush? TieLineBrush
    {
        get => GetValue(TieLineBrushProperty);
        set => SetValue(TieLineBrushProperty, value);
    }

    public IBrush? PointBrush
    {
        get => GetValue(PointBrushProperty);
        set => SetValue(PointBrushProperty, value);
    }

    public IReadOnlyList<BdryEncoderPreviewSegment>? PreviewSegments
    {
        get => GetValue(PreviewSegmentsProperty);
        set => SetValue(PreviewSegmentsProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(Bounds.Size);
        if (Background is { } background)
        {
            context.FillRectangle(background, bounds);
        }

        if (BorderBrush is { } border)
        {
            // Deflating by half a unit keeps the 1-wide stroke inside the control instead of half
            // outside it.
            context.DrawRectangle(new Pen(border, 1), bounds.Deflate(0.5));
        }

        var segments = PreviewSegments ?? Array.Empty<BdryEncoderPreviewSegment>();
        // With no segments, only background and border are drawn, which also keeps Min and Max
        // below from throwing on an empty sequence.
        if (segments.Count == 0)
        {
            return;
        }

        var points = segments.SelectMany(static segment => new[] { segment.From, segment.To }).ToList();
        var minEasting = points.Min(static point => point.Easting);
        var maxEasting = points.Max(static point => point.Easting);
        var minNorthing = points.Min(static point => point.Northing);
        var maxNorthing = points.Max(static point => point.Northing);
        // Clamped to 1 so a flat extent cannot divide by zero; segments all at easting 500 give a
        // width of 1 rather than 0.
        var width = Math.Max(maxEasting - minEasting, 1d);
        var height = Math.Max(maxNorthing - minNorthing, 1d);

        const double padding = 20d;
        // Clamped to 1 so a control smaller than the 40 units of total padding still yields a
        // positive scale.
        var availableWidth = Math.Max(Bounds.Width - padding * 2, 1);
        var availableHeight = Math.Max(Bounds.Height - padding * 2, 1);
        // One scale for both axes keeps the shape undistorted: a 440 by 240 control with a 100 by
        // 50 extent has 400 by 200 available, so the scale is min(4, 4) = 4. The drawing is
        // anchored at the left and bottom padding, so leftover space falls to the right or above.
        var scale = Math.Min(availableWidth / width, availableHeight / height);

        var parcelPen = new Pen(ParcelBrush ?? BorderBrush, 2);
        // Tie lines are dashed and thinner, falling back to the parcel brush and then the border
        // brush.
        var tiePen = new Pen(TieLineBrush ?? ParcelBrush ?? BorderBrush, 1.5, DashStyle.Dash);

        foreach (var segment in segments)
        {
            context.DrawLine(segment.IsTieLine ? tiePen : parcelPen, Project(segment.From), Project(segment.To));
        }

        if (PointBrush is not { } pointBrush)
        {
            return;
        }

        // Distinct drops endpoints shared by neighbouring segments when BdryEncoderPoint equality
        // treats them as equal, so each vertex is drawn once.
        foreach (var point in points.Distinct())
        {
            var projected = Project(point);
            context.DrawEllipse(pointBrush, null, projected, 2.5, 2.5);
        }

        Point Project(BdryEncoderPoint point)
        {
            var x = padding + (point.Easting - minEasting) * scale;
            // Y is flipped because screen y grows downward; a point at minNorthing lands at
            // Bounds.Height - 20, the bottom padding edge.
            var y = Bounds.Height - padding - (point.Northing - minNorthing) * scale;
            return new Point(x, y);
        }
    }
}
