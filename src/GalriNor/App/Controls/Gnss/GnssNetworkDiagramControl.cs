/*
 * Draws a GNSS station network as an interactive diagram: stations become markers and baselines
 * become arrowed lines with distance, solution status and RMS labels. Each render lays the
 * stations out either at true-scale projected coordinates through MapViewFitter or evenly on a
 * circle, storing screen positions in nodePoints. While drawing edges it records each edge's label
 * rectangle and line segment. Pointer handlers hit-test against those cached positions and
 * rectangles from the latest full render to drive hover tooltips and to set SelectedStationName or
 * SelectedBaselineId. All colours come from optional brush properties with fallback chains ending
 * in Brushes.Transparent.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using BaselineProcessing;
using GalriNor.App.Models.Gnss;

namespace GalriNor.App.Controls.Gnss;

/// <summary>
/// Layout and hit-test caches are filled during Render and read by the pointer handlers, so hit
/// testing reflects what was last drawn rather than the current property values until the next
/// render.
/// </summary>
public sealed class GnssNetworkDiagramControl : Control
{
    /// <summary>
    /// Node hit tests use this plus 9, so a press within 17 pixels of a station's centre counts as
    /// a hit.
    /// </summary>
    private const double NodeHitRadius = 8;
    private readonly MapViewFitter mapViewFitter;
    /// <summary>
    /// Keys are station names compared case-insensitively, so "ab1" and "AB1" share one position
    /// and the later node in the list overwrites the earlier one.
    /// </summary>
    private readonly Dictionary<string, Point> nodePoints = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filled per edge in Render and keyed by BaselineId; if two edges share an id, the last one
    /// drawn wins for hit testing.
    /// </summary>
    private readonly Dictionary<string, Rect> edgeLabelRects = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Screen endpoints of each drawn baseline, used by HitEdge to test distance to the line as
    /// well as to its label.
    /// </summary>
    private readonly Dictionary<string, (Point From, Point To)> edgeSegments = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Empty string means nothing is hovered; set by OnPointerMoved and cleared by OnPointerExited.
    /// </summary>
    private string hoveredStationName = string.Empty;
    private string hoveredBaselineId = string.Empty;

    public static readonly StyledProperty<IReadOnlyList<GnssNetworkDiagramNode>?> NodesProperty =
        AvaloniaProperty.Register<GnssNetworkDiagramControl, IReadOnlyList<GnssNetworkDiagramNode>?>(nameof(Nodes));

    public static readonly StyledProperty<IReadOnlyList<GnssNetworkDiagramEdge>?> EdgesProperty =
        AvaloniaProperty.Register<GnssNetworkDiagramControl, IReadOnlyList<GnssNetworkDiagramEdge>?>(nameof(Edges));

    public static readonly StyledProperty<string> SelectedStationNameProperty =
        AvaloniaProperty.Register<GnssNetworkDiagramControl, string>(nameof(SelectedStationName), string.Empty);

    public static readonly StyledProperty<string> SelectedBaselineIdProperty =
        AvaloniaProperty.Register<GnssNetworkDiagramControl, string>(nameof(SelectedBaselineId), string.Empty);

    public static readonly StyledProperty<string> EmptyTextProperty =
        AvaloniaProperty.Register<GnssNetworkDiagramControl, string>(nameof(EmptyText), "Şebeke şeması için geçerli istasyon yok.");

    public static readonly StyledProperty<string> NetworkViewModeIdProperty =
        AvaloniaProperty.Register<GnssNetworkDiagramControl, string>(nameof(NetworkViewModeId), "TrueScaleCoordinate");

    /// <summary>
    /// Its value is never read in this class; changing it only triggers a new render through
    /// AffectsRender, and that render recomputes the fit.
    /// </summary>
    public static readonly StyledProperty<int> FitRequestTokenProperty =
        AvaloniaProperty.Register<GnssNetworkDiagramControl, int>(nameof(FitRequestToken));

    public static readonly StyledProperty<IBrush?> AccentBrushProperty =
        AvaloniaProperty.Register<GnssNetworkDiagramControl, IBrush?>(nameof(AccentBrush));

    public static readonly StyledProperty<IBrush?> SuccessBrushProperty =
        AvaloniaProperty.Register<GnssNetworkDiagramControl, IBrush?>(nameof(SuccessBrush));

    public static readonly StyledProperty<IBrush?> ComputedBrushProperty =
        AvaloniaProperty.Register<GnssNetworkDiagramControl, IBrush?>(nameof(ComputedBrush));

    public static readonly StyledProperty<IBrush?> WarningBrushProperty =
        AvaloniaProperty.Register<GnssNetworkDiagramControl, IBrush?>(nameof(WarningBrush));

    public static readonly StyledProperty<IBrush?> ErrorBrushProperty =
        AvaloniaProperty.Register<GnssNetworkDiagramControl, IBrush?>(nameof(ErrorBrush));

    public static readonly StyledProperty<IBrush?> GridBrushProperty =
        AvaloniaProperty.Register<GnssNetworkDiagramControl, IBrush?>(nameof(GridBrush));

    public static readonly StyledProperty<IBrush?> TextBrushProperty =
        AvaloniaProperty.Register<GnssNetworkDiagramControl, IBrush?>(nameof(TextBrush));

    public static readonly StyledProperty<IBrush?> MutedTextBrushProperty =
        AvaloniaProperty.Register<GnssNetworkDiagramControl, IBrush?>(nameof(MutedTextBrush));

    /// <summary>
    /// Registers every styled property with AffectsRender, so setting any of them schedules a
    /// redraw without an explicit InvalidateVisual call.
    /// </summary>
    static GnssNetworkDiagramControl()
    {
        AffectsRender<GnssNetworkDiagramControl>(
            NodesProperty,
            EdgesProperty,
            SelectedStationNameProperty,
            SelectedBaselineIdProperty,
            EmptyTextProperty,
            NetworkViewModeIdProperty,
            FitRequestTokenProperty,
            AccentBrushProperty,
            SuccessBrushProperty,
            ComputedBrushProperty,
            WarningBrushProperty,
            ErrorBrushProperty,
            GridBrushProperty,
            TextBrushProperty,
            MutedTextBrushProperty);
    }

    public GnssNetworkDiagramControl()
    {
        mapViewFitter = new MapViewFitter();
        // Clipping keeps true-scale stations that project outside the control from painting over
        // neighbouring UI.
        ClipToBounds = true;
        // Needed so the Focus() calls in OnPointerPressed can give this control keyboard focus.
        Focusable = true;
    }

    public IReadOnlyList<GnssNetworkDiagramNode>? Nodes
    {
        get => GetValue(NodesProperty);
        set => SetValue(NodesProperty, value);
    }

    public IReadOnlyList<GnssNetworkDiagramEdge>? Edges
    {
        get => GetValue(EdgesProperty);
        set => SetValue(EdgesProperty, value);
    }

    public string SelectedStationName
    {
        get => GetValue(SelectedStationNameProperty);
        set => SetValue(SelectedStationNameProperty, value);
    }

    public string SelectedBaselineId
    {
        get => GetValue(SelectedBaselineIdProperty);
        set => SetValue(SelectedBaselineIdProperty, value);
    }

    public string EmptyText
    {
        get => GetValue(EmptyTextProperty);
        set => SetValue(EmptyTextProperty, value);
    }

    public string NetworkViewModeId
    {
        get => GetValue(NetworkViewModeIdProperty);
        set => SetValue(NetworkViewModeIdProperty, value);
    }

    public int FitRequestToken
    {
        get => GetValue(FitRequestTokenProperty);
        set => SetValue(FitRequestTokenProperty, value);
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

    public IBrush? ComputedBrush
    {
        get => GetValue(ComputedBrushProperty);
        set => SetValue(ComputedBrushProperty, value);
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

    /// <summary>
    /// Runs in a fixed order: compute positions, clear edge caches, draw frame, grid and legend,
    /// then edges, then nodes so markers sit on top of lines and labels, then the optional
    /// large-extent notice.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        base.Render(context);

        var nodes = Nodes ?? Array.Empty<GnssNetworkDiagramNode>();
        var edges = Edges ?? Array.Empty<GnssNetworkDiagramEdge>();
        // The diagram area is the control minus 16 pixels on each side; a 52-pixel-wide control
        // gives a 20-pixel area, which the check below treats as too small.
        var diagramBounds = new Rect(Bounds.Size).Deflate(new Thickness(16));

        // With no nodes or too little space only EmptyText is drawn, and the caches keep whatever
        // the previous full render left in them.
        if (diagramBounds.Width <= 20 || diagramBounds.Height <= 20 || nodes.Count == 0)
        {
            DrawCentered(context, EmptyText, new Rect(Bounds.Size), MutedTextBrush);
            return;
        }

        var fit = ComputePositions(nodes, edges, diagramBounds);
        edgeLabelRects.Clear();
        edgeSegments.Clear();
        // A null GridBrush gives a transparent pen, so frame and grid lines vanish while layout
        // stays unchanged.
        var gridPen = new Pen(GridBrush ?? Brushes.Transparent);
        context.DrawRectangle(null, gridPen, diagramBounds, 2, 2);
        DrawGrid(context, diagramBounds, gridPen);
        DrawLegend(context, diagramBounds);

        foreach (var edge in edges)
        {
            // Edges whose endpoint names have no computed position are skipped entirely, so they
            // are neither drawn nor hit-testable.
            if (!nodePoints.TryGetValue(edge.FromStationName, out var from) ||
                !nodePoints.TryGetValue(edge.ToStationName, out var to))
            {
                continue;
            }

            var isSelected = edge.BaselineId.Equals(SelectedBaselineId, StringComparison.OrdinalIgnoreCase);
            var isHovered = edge.BaselineId.Equals(hoveredBaselineId, StringComparison.OrdinalIgnoreCase);
            var stationIsSelected = edge.FromStationName.Equals(SelectedStationName, StringComparison.OrdinalIgnoreCase)
                || edge.ToStationName.Equals(SelectedStationName, StringComparison.OrdinalIgnoreCase);
            var baseBrush = GetEdgeBrush(edge);
            // Width ranks emphasis: 3.25 when the edge itself is selected or hovered, 2.5 when it
            // touches the selected station, otherwise 1.75.
            var pen = new Pen(baseBrush, isSelected || isHovered ? 3.25 : stationIsSelected ? 2.5 : 1.75);
            context.DrawLine(pen, from, to);
            DrawEdgeArrow(context, from, to, baseBrush, pen.Thickness);
            // Endpoints closer than 6 pixels would make the line and arrow nearly invisible, so a
            // crosshair circle is added at the midpoint.
            if (Distance(from, to) < 6)
            {
                DrawMarker(context, from, to, baseBrush);
            }

            edgeSegments[edge.BaselineId] = (from, to);
            var midpoint = new Point((from.X + to.X) / 2, (from.Y + to.Y) / 2);
            // RMS uses three decimals and distance one decimal, both with invariant culture so the
            // decimal mark is always a dot; a missing RMS shows as "RMS=-".
            var rmsText = edge.Rms.HasValue ? $" RMS={edge.Rms.Value.ToString("0.000", CultureInfo.InvariantCulture)}" : " RMS=-";
            var labelText = $"{edge.DistanceMeters.ToString("0.0", CultureInfo.InvariantCulture)}m {edge.SolutionStatus}{rmsText}";
            var text = CreateText(labelText, TextBrush ?? baseBrush, 11);
            // The label box is centred on the segment midpoint with 6 pixels of horizontal and 4
            // of vertical padding around the measured text.
            var rect = new Rect(midpoint.X - (text.Width / 2) - 6, midpoint.Y - (text.Height / 2) - 4, text.Width + 12, text.Height + 8);
            // Filling with GridBrush masks the line beneath the label; the outline uses the edge
            // colour and thickens when selected or hovered.
            context.DrawRectangle(GridBrush ?? Brushes.Transparent, null, rect, 3, 3);
            context.DrawRectangle(null, new Pen(baseBrush, isSelected || isHovered ? 1.5 : 1), rect, 3, 3);
            context.DrawText(text, new Point(rect.Left + 6, rect.Top + 4));
            edgeLabelRects[edge.BaselineId] = rect;
        }

        foreach (var node in nodes)
        {
            if (!nodePoints.TryGetValue(node.StationName, out var point))
            {
                continue;
            }

            var stationIsSelected = node.StationName.Equals(SelectedStationName, StringComparison.OrdinalIgnoreCase);
            var stationIsHovered = node.StationName.Equals(hoveredStationName, StringComparison.OrdinalIgnoreCase);
            DrawNode(context, node, point, stationIsSelected, stationIsHovered);
        }

        // The notice is shown only in true-scale mode; in topology mode the fitter's result is
        // still computed but this flag is ignored.
        if (fit.IsLargeNetworkExtent && IsTrueScaleMode)
        {
            // This overload draws with the text's top-left corner at the given point, so the
            // notice starts 10 pixels in and 18 pixels above the diagram's bottom edge.
            DrawCentered(context, "Koordinatlar gerçek ölçekli gösterilmektedir. Ekran dışı istasyonlar için Fit View kullanın.", new Point(diagramBounds.Left + 10, diagramBounds.Bottom - 18), WarningBrush ?? MutedTextBrush, 10);
        }
    }

    /// <summary>
    /// Nodes take precedence over edges, so an edge is tested only when no station is within hit
    /// range.
    /// </summary>
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var point = e.GetPosition(this);
        var node = HitNode(point);
        var edge = node is null ? HitEdge(point) : null;
        var stationName = node?.StationName ?? string.Empty;
        var baselineId = edge?.BaselineId ?? string.Empty;
        // The tooltip and redraw are updated only when the hovered station or baseline actually
        // changes, avoiding a redraw on every mouse move.
        if (stationName != hoveredStationName || baselineId != hoveredBaselineId)
        {
            hoveredStationName = stationName;
            hoveredBaselineId = baselineId;
            ToolTip.SetTip(this, node is not null
                ? BuildNodeTooltip(node)
                : edge is not null
                    ? BuildEdgeTooltip(edge)
                    : null);
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Clears hover state so highlight rings and thick hover lines disappear once the pointer
    /// leaves.
    /// </summary>
    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        hoveredStationName = string.Empty;
        hoveredBaselineId = string.Empty;
        ToolTip.SetTip(this, null);
        InvalidateVisual();
    }

    /// <summary>
    /// A station click selects that station and clears any baseline selection; a baseline click
    /// sets the baseline but leaves the station selection unchanged. Clicking empty space changes
    /// nothing.
    /// </summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var point = e.GetPosition(this);
        var node = HitNode(point);
        if (node is not null)
        {
            Focus();
            SelectedStationName = node.StationName;
            SelectedBaselineId = string.Empty;
            e.Handled = true;
            InvalidateVisual();
            return;
        }

        var edge = HitEdge(point);
        if (edge is not null)
        {
            Focus();
            SelectedBaselineId = edge.BaselineId;
            e.Handled = true;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Clears nodePoints first so stations removed since the last render cannot still be hit or
    /// drawn.
    /// </summary>
    private GnssVisualFitBounds ComputePositions(
        IReadOnlyList<GnssNetworkDiagramNode> nodes,
        IReadOnlyList<GnssNetworkDiagramEdge> edges,
        Rect bounds)
    {
        nodePoints.Clear();
        if (IsTrueScaleMode)
        {
            return ComputeTrueScalePositions(nodes, edges, bounds);
        }

        return ComputeTopologyPositions(nodes, edges, bounds);
    }

    /// <summary>
    /// Positions are placed inside a further 16-pixel inset, 32 pixels from the control edge in
    /// total; ToScreenPoint returns coordinates relative to that inner area, so its top-left corner
    /// is added back.
    /// </summary>
    private GnssVisualFitBounds ComputeTrueScalePositions(
        IReadOnlyList<GnssNetworkDiagramNode> nodes,
        IReadOnlyList<GnssNetworkDiagramEdge> edges,
        Rect bounds)
    {
        var innerBounds = bounds.Deflate(new Thickness(16));
        var fit = mapViewFitter.FitBoundsToNetwork(nodes, edges, innerBounds.Width, innerBounds.Height);
        foreach (var node in nodes)
        {
            var (screenX, screenY) = MapViewFitter.ToScreenPoint(
                node.X,
                node.Y,
                fit,
                innerBounds.Width,
                innerBounds.Height);
            screenX += innerBounds.Left;
            screenY += innerBounds.Top;
            nodePoints[node.StationName] = new Point(screenX, screenY);
        }

        return fit;
    }

    /// <summary>
    /// Ignores the station coordinates and spaces stations evenly on a circle; the asymmetric
    /// padding leaves more room on the right, where station labels are drawn to the right of each
    /// marker.
    /// </summary>
    private GnssVisualFitBounds ComputeTopologyPositions(
        IReadOnlyList<GnssNetworkDiagramNode> nodes,
        IReadOnlyList<GnssNetworkDiagramEdge> edges,
        Rect bounds)
    {
        var paddedBounds = bounds.Deflate(new Thickness(70, 54, 110, 60));
        // Example: a 400 by 300 padded area gives a radius of 300 / 2.25, about 133 pixels; the
        // radius never drops below 30.
        var radius = Math.Max(30, Math.Min(paddedBounds.Width, paddedBounds.Height) / 2.25);
        var center = paddedBounds.Center;
        // Known control stations come first, then stations touching more baselines, then by name
        // ignoring case, so the first position on the circle goes to the most anchored station.
        var orderedNodes = nodes
            .OrderByDescending(node => node.IsKnownControl)
            .ThenByDescending(node => edges.Count(edge =>
                edge.FromStationName.Equals(node.StationName, StringComparison.OrdinalIgnoreCase) ||
                edge.ToStationName.Equals(node.StationName, StringComparison.OrdinalIgnoreCase)))
            .ThenBy(node => node.StationName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        for (var index = 0; index < orderedNodes.Count; index++)
        {
            // Starting at -π/2 puts the first station at the top; with y pointing down, steps run
            // clockwise. With 4 stations the angles are -90°, 0°, 90° and 180°: top, right,
            // bottom, left.
            var angle = -Math.PI / 2 + (Math.PI * 2 * index / Math.Max(1, orderedNodes.Count));
            var point = new Point(
                center.X + (Math.Cos(angle) * radius),
                center.Y + (Math.Sin(angle) * radius));
            nodePoints[orderedNodes[index].StationName] = point;
        }

        // The fit is computed only to satisfy the shared return type; Render reads its
        // large-extent flag only in true-scale mode.
        return mapViewFitter.FitBoundsToNetwork(nodes, edges, bounds.Width, bounds.Height);
    }

    /// <summary>
    /// Returns the first node in Nodes order within 17 pixels, so overlapping stations resolve to
    /// whichever is listed first.
    /// </summary>
    private GnssNetworkDiagramNode? HitNode(Point point)
    {
        foreach (var node in Nodes ?? Array.Empty<GnssNetworkDiagramNode>())
        {
            if (nodePoints.TryGetValue(node.StationName, out var nodePoint) &&
                Distance(point, nodePoint) <= NodeHitRadius + 9)
            {
                return node;
            }
        }

        return null;
    }

    /// <summary>
    /// An edge is hit when the point lies within its label box grown by 4 pixels or within 7 pixels
    /// of its line; the first matching edge in Edges order wins.
    /// </summary>
    private GnssNetworkDiagramEdge? HitEdge(Point point)
    {
        foreach (var edge in Edges ?? Array.Empty<GnssNetworkDiagramEdge>())
        {
            if (edgeLabelRects.TryGetValue(edge.BaselineId, out var labelRect) && labelRect.Inflate(4).Contains(point))
            {
                return edge;
            }

            if (edgeSegments.TryGetValue(edge.BaselineId, out var segment) && DistanceToSegment(point, segment.From, segment.To) <= 7)
            {
                return edge;
            }
        }

        return null;
    }

    /// <summary>
    /// Draws the three inner lines in each direction, dividing the area into a 4 by 4 grid.
    /// </summary>
    private void DrawGrid(DrawingContext context, Rect bounds, Pen pen)
    {
        for (var index = 1; index < 4; index++)
        {
            var x = bounds.Left + (bounds.Width * index / 4);
            var y = bounds.Top + (bounds.Height * index / 4);
            context.DrawLine(pen, new Point(x, bounds.Top), new Point(x, bounds.Bottom));
            context.DrawLine(pen, new Point(bounds.Left, y), new Point(bounds.Right, y));
        }
    }

    /// <summary>
    /// The three samples go through the node marker path: isKnownControl true gives a square,
    /// "ADJUSTED" gives a plain circle, and "HESAPLI" gives the double ring.
    /// </summary>
    private void DrawLegend(DrawingContext context, Rect bounds)
    {
        var legendDot = new Point(bounds.Left + 10, bounds.Top + 10);
        DrawMarker(context, new Point(legendDot.X, legendDot.Y), AccentBrush ?? SuccessBrush ?? Brushes.Transparent, string.Empty, true, "FIX", false, false);
        DrawCentered(context, "KONTROL", new Point(legendDot.X + 14, legendDot.Y - 7), MutedTextBrush, 9);
        DrawMarker(context, new Point(legendDot.X + 70, legendDot.Y), SuccessBrush ?? AccentBrush ?? Brushes.Transparent, string.Empty, false, "ADJUSTED", false, false);
        DrawCentered(context, "Vektör", new Point(legendDot.X + 84, legendDot.Y - 7), MutedTextBrush, 9);
        DrawMarker(context, new Point(legendDot.X + 148, legendDot.Y), AccentBrush ?? SuccessBrush ?? Brushes.Transparent, string.Empty, false, "HESAPLI", false, false);
        DrawCentered(context, "HESAPLI", new Point(legendDot.X + 162, legendDot.Y - 7), MutedTextBrush, 9);
    }

    /// <summary>
    /// The halo ring has a radius of 15 and is 3 pixels thick for the selected station or 2 when
    /// only hovered. The name is drawn at size 12 and the station type at size 9, both offset 13
    /// pixels right of the centre.
    /// </summary>
    private void DrawNode(DrawingContext context, GnssNetworkDiagramNode node, Point point, bool selected, bool hovered)
    {
        var brush = GetNodeBrush(node);
        if (selected || hovered)
        {
            context.DrawEllipse(null, new Pen(TextBrush ?? brush, selected ? 3 : 2), point, 15, 15);
        }

        DrawMarker(context, point, brush, node.StationType, node.IsKnownControl, node.CoordinateStatus, selected, hovered);
        DrawCentered(context, node.StationName, new Point(point.X + 13, point.Y - 12), TextBrush, 12);
        DrawCentered(context, node.StationType, new Point(point.X + 13, point.Y + 3), MutedTextBrush, 9);
    }

    /// <summary>
    /// Shape precedence: a known control, or a type containing "KONTROL", gives a 16-pixel square;
    /// otherwise "HESAPLI" in status or type gives a filled circle inside an outer ring of radius
    /// 12; anything else gives a plain circle of radius 8.
    /// </summary>
    private void DrawMarker(DrawingContext context, Point point, IBrush brush, string stationType, bool isKnownControl, string coordinateStatus, bool selected, bool hovered)
    {
        // The outline uses TextBrush when selected or hovered, otherwise GridBrush, and falls back
        // to the fill brush when either is null.
        var pen = new Pen(selected || hovered ? (TextBrush ?? brush) : (GridBrush ?? brush), selected ? 2 : 1.2);
        if (isKnownControl || stationType.Contains("KONTROL", StringComparison.OrdinalIgnoreCase))
        {
            var rect = new Rect(point.X - 8, point.Y - 8, 16, 16);
            context.DrawRectangle(brush, pen, rect, 2, 2);
            return;
        }

        if (coordinateStatus.Contains("HESAPLI", StringComparison.OrdinalIgnoreCase) || stationType.Contains("HESAPLI", StringComparison.OrdinalIgnoreCase))
        {
            context.DrawEllipse(brush, pen, point, 8, 8);
            context.DrawEllipse(null, pen, point, 12, 12);
            return;
        }

        context.DrawEllipse(brush, pen, point, 8, 8);
    }

    /// <summary>
    /// The arrow tip sits 66% of the way from start to end, marking direction. Its length is 8 plus
    /// the line thickness and each side spreads 0.48 of that length, so a 1.75 line gives a length
    /// of 9.75 and a half-width of about 4.68.
    /// </summary>
    private static void DrawEdgeArrow(DrawingContext context, Point start, Point end, IBrush brush, double lineThickness)
    {
        var delta = (Vector)(end - start);
        var length = Math.Sqrt((delta.X * delta.X) + (delta.Y * delta.Y));
        // Coincident endpoints would divide by zero when normalising the direction, so no arrow is
        // drawn.
        if (length <= 0.001)
        {
            return;
        }

        var direction = delta / length;
        var normal = new Vector(-direction.Y, direction.X);
        var tip = new Point(
            start.X + (delta.X * 0.66),
            start.Y + (delta.Y * 0.66));
        var arrowLength = 8 + lineThickness;
        var base1 = tip - (direction * arrowLength) + (normal * (arrowLength * 0.48));
        var base2 = tip - (direction * arrowLength) - (normal * (arrowLength * 0.48));
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(tip, true);
            ctx.LineTo(base1);
            ctx.LineTo(base2);
            ctx.EndFigure(true);
        }

        context.DrawGeometry(brush, null, geometry);
    }

    /// <summary>
    /// Crosshair in a circle of radius 5 at the segment midpoint, used in place of a visible line
    /// for very short edges.
    /// </summary>
    private static void DrawMarker(DrawingContext context, Point start, Point end, IBrush brush)
    {
        var midpoint = new Point((start.X + end.X) / 2, (start.Y + end.Y) / 2);
        var outline = new Pen(brush, 2);
        context.DrawEllipse(null, outline, midpoint, 5, 5);
        context.DrawLine(outline, new Point(midpoint.X - 5, midpoint.Y), new Point(midpoint.X + 5, midpoint.Y));
        context.DrawLine(outline, new Point(midpoint.X, midpoint.Y - 5), new Point(midpoint.X, midpoint.Y + 5));
    }

    /// <summary>
    /// Any mode id other than "TrueScaleCoordinate", ignoring case, selects the circular topology
    /// layout.
    /// </summary>
    private bool IsTrueScaleMode =>
        NetworkViewModeId.Equals("TrueScaleCoordinate", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Checks run in order and the first match wins: known control, then check point, then computed
    /// role or status containing "HESAPLI" or "ADJUSTED", then "PROBLEMLI"; a computed status
    /// therefore outranks a problem status.
    /// </summary>
    private IBrush GetNodeBrush(GnssNetworkDiagramNode node)
    {
        if (node.Role == GnssStationRole.KnownControl || node.IsKnownControl)
        {
            return AccentBrush ?? SuccessBrush ?? Brushes.Transparent;
        }

        if (node.Role == GnssStationRole.CheckPoint)
        {
            return WarningBrush ?? AccentBrush ?? Brushes.Transparent;
        }

        if (node.Role == GnssStationRole.ComputedControl ||
            node.CoordinateStatus.Contains("HESAPLI", StringComparison.OrdinalIgnoreCase) ||
            node.CoordinateStatus.Contains("ADJUSTED", StringComparison.OrdinalIgnoreCase))
        {
            return ComputedBrush ?? AccentBrush ?? SuccessBrush ?? Brushes.Transparent;
        }

        if (node.CoordinateStatus.Contains("PROBLEMLI", StringComparison.OrdinalIgnoreCase))
        {
            return ErrorBrush ?? WarningBrush ?? Brushes.Transparent;
        }

        return SuccessBrush ?? AccentBrush ?? Brushes.Transparent;
    }

    /// <summary>
    /// "FIX", "FLOAT" and "RTK" must match exactly, ignoring case, while any status beginning with
    /// "PROBLEMLI" takes the error colour; unknown statuses use the muted text colour.
    /// </summary>
    private IBrush GetEdgeBrush(GnssNetworkDiagramEdge edge)
    {
        if (edge.SolutionStatus.Equals("FIX", StringComparison.OrdinalIgnoreCase))
        {
            return SuccessBrush ?? AccentBrush ?? Brushes.Transparent;
        }

        if (edge.SolutionStatus.Equals("FLOAT", StringComparison.OrdinalIgnoreCase))
        {
            return WarningBrush ?? AccentBrush ?? Brushes.Transparent;
        }

        if (edge.SolutionStatus.Equals("RTK", StringComparison.OrdinalIgnoreCase))
        {
            return ErrorBrush ?? WarningBrush ?? Brushes.Transparent;
        }

        if (edge.SolutionStatus.StartsWith("PROBLEMLI", StringComparison.OrdinalIgnoreCase) ||
            edge.SolutionStatus.Equals("PROBLEMLI", StringComparison.OrdinalIgnoreCase))
        {
            return ErrorBrush ?? WarningBrush ?? Brushes.Transparent;
        }

        return MutedTextBrush ?? AccentBrush ?? Brushes.Transparent;
    }

    private static string BuildNodeTooltip(GnssNetworkDiagramNode node)
    {
        return $"{node.StationName}\n{node.StationType}\n{node.CoordinateStatus}";
    }

    private static string BuildEdgeTooltip(GnssNetworkDiagramEdge edge)
    {
        // The tooltip shows distance to three decimals instead of the label's one, and suffixes
        // RMS with "cm"; a missing RMS or ratio shows "-".
        var rms = edge.Rms.HasValue ? $"{edge.Rms.Value.ToString("0.000", CultureInfo.InvariantCulture)} cm" : "-";
        var ratio = edge.Ratio.HasValue ? edge.Ratio.Value.ToString("0.0", CultureInfo.InvariantCulture) : "-";
        return $"{edge.FromStationName}-{edge.ToStationName}\n{edge.DistanceMeters.ToString("0.000", CultureInfo.InvariantCulture)} m\nÇözüm {edge.SolutionStatus}\nRMS {rms}\nRatio {ratio}";
    }

    private static double Distance(Point a, Point b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }

    /// <summary>
    /// Projects the point onto the segment and clamps the projection to the endpoints. Example:
    /// segment (0,0) to (10,0) and point (15,3) give t = 1.5, clamped to 1, so the distance is
    /// measured to (10,0): about 5.83, within the 7-pixel edge hit range.
    /// </summary>
    private static double DistanceToSegment(Point point, Point start, Point end)
    {
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var lengthSquared = (dx * dx) + (dy * dy);
        // A zero-length segment has no direction, so the distance is taken to its single point.
        if (lengthSquared <= double.Epsilon)
        {
            return Distance(point, start);
        }

        var t = ((point.X - start.X) * dx + (point.Y - start.Y) * dy) / lengthSquared;
        t = Math.Clamp(t, 0, 1);
        var projection = new Point(start.X + (t * dx), start.Y + (t * dy));
        return Distance(point, projection);
    }

    /// <summary>
    /// Centres the text in the rectangle but clamps the origin at 0, so text wider than the control
    /// starts at the left edge instead of off-screen. A null brush or blank text draws nothing.
    /// </summary>
    private static void DrawCentered(DrawingContext context, string text, Rect bounds, IBrush? brush)
    {
        if (brush is null || string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        var formatted = CreateText(text, brush, 11);
        context.DrawText(
            formatted,
            new Point(
                Math.Max(0, bounds.Left + ((bounds.Width - formatted.Width) / 2)),
                Math.Max(0, bounds.Top + ((bounds.Height - formatted.Height) / 2))));
    }

    private static void DrawCentered(DrawingContext context, string text, Point point, IBrush? brush, double fontSize = 11)
    {
        if (brush is null || string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        context.DrawText(CreateText(text, brush, fontSize), point);
    }

    /// <summary>
    /// Shaping uses the current UI culture even though the numbers in the strings were formatted
    /// invariantly.
    /// </summary>
    private static FormattedText CreateText(string text, IBrush brush, double fontSize)
    {
        return new FormattedText(
            text,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            Typeface.Default,
            fontSize,
            brush);
    }
}
