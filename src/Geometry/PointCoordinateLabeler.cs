/*
 * Builds coordinate annotations for points in a CAD drawing: one text line per included coordinate
 * (northing from Y, easting from X), with an optional rectangular frame, fill hatch and leader
 * back to the point, all tagged with shared XData. AddLabel labels one point at a text position
 * the caller picks. AddPolylineLabels labels every vertex of the given polylines and searches for
 * a text position for each vertex. Both paths build entities through CreateLabelEntities and add
 * them to the drawing as one undoable step. For polylines, a running list of occupied boxes lets
 * FindLeaderPlacement and ScorePlacement steer later labels away from existing text and from
 * labels placed earlier in the same call.
 */
using CadImport;
using Localization;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Enums;

namespace Geometry;

// 坐标标注生成
public sealed class PointCoordinateLabeler
{
    private readonly LabelFactory labelFactory = new LabelFactory();
    public const string CoordinateLabelKey = "CoordinateLabel";

    // 坐标标注文本生成器
    public int AddDefaultLabel(CadDrawing drawing, ScPoint point, ScPoint textPoint)
    {
        // Fixes every option value and hands off to AddLabel: manual mode, northing line before
        // easting line, fixed number format, the drawing's default text height and the current
        // text style name. The result is therefore the number of text lines created.
        return AddLabel(
            drawing,
            point,
            textPoint,
            new PointCoordinateLabelOptions(
                CoordinateLabelMode.Manual,
                PointCoordinateOrder.NorthingThenEasting,
                PointCoordinateNumberFormat.Fixed,
                2,
                StringTable.CNu(),
                string.Empty,
                StringTable.CachedText12517(),
                string.Empty,
                1000,
                2,
                LabelFactory.GetDefaultTextHeight(drawing),
                StringTable.dGH(),
                drawing.TextStyles.CurrentStyleName,
                PointCoordinateHorizontalAlignment.Auto,
                0,
                1.5,
                0,
                0,
                true,
                true,
                true,
                false,
                false,
                true,
                StringTable.bhG(),
                false,
                StringTable.bHx()));
    }

    // 创建坐标标注
    public int AddLabel(
        CadDrawing drawing,
        ScPoint point,
        ScPoint textPoint,
        PointCoordinateLabelOptions options)
    {
        // Only options are checked here; drawing is dereferenced further down without a guard.
        ArgumentNullException.ThrowIfNull(options, StringTable.bTJ());

        // A null leader end with applyOffset true means the text sits at textPoint shifted by the
        // option offsets, and the leader end is derived from the frame or text box.
        IReadOnlyList<ScEntity> entities = CreateLabelEntities(
            drawing,
            point,
            textPoint,
            options,
            null,
            true);
        // This is reached even when no lines were built and the list is empty.
        drawing.AddEntitiesWithUndo(entities, StringTable.dgq());
        // Counts only the text entities, so the caller gets the number of coordinate lines
        // written, not the frame, hatch or leader.
        return entities.OfType<ScDText>().Count();
    }

    // 创建多段线折线点坐标标注
    public int AddPolylineLabels(
        CadDrawing drawing,
        IEnumerable<ScPolyline> polylines,
        PointCoordinateLabelOptions options)
    {
        ArgumentNullException.ThrowIfNull(options, StringTable.bTJ());

        // Duplicates are dropped using the polyline's own equality, so a polyline passed twice is
        // labelled once and its segments are scored once.
        ScPolyline[] distinctPolylines = polylines.Distinct().ToArray();
        List<ScEntity> entities = [];
        // Seeds the occupied boxes from text already in the drawing and copies them into a list.
        // Boxes for labels created in this call are appended below, because those entities are not
        // in the drawing until the end.
        List<TextBounds> occupied = GetExistingTextBounds(drawing, options.TextHeight).ToList();
        // Resolved once for all vertices and used only to estimate widths during placement.
        // CreateLabelEntities resolves the style again for the real text.
        CadTextStyle textStyle = drawing.TextStyles.FindStyle(options.TextStyleName)
            ?? drawing.TextStyles.CurrentStyle;

        foreach (ScPolyline polyline in distinctPolylines)
        {
            for (int index = 0; index < polyline.Vertices.Count; index++)
            {
                ScPoint vertex = polyline.Vertices[index];
                // These lines are built again inside CreateLabelEntities. Here they only size the
                // candidate boxes and skip vertices for which neither coordinate is included.
                List<(string Text, bool IsNorthing)> lines = BuildLines(vertex, options);
                if (lines.Count == 0)
                {
                    continue;
                }

                // Every distinct polyline is passed in, so a label for one polyline is also kept
                // off the segments and vertices of the others.
                LeaderPlacement placement = FindLeaderPlacement(
                    polyline,
                    index,
                    distinctPolylines,
                    lines,
                    options,
                    textStyle,
                    occupied);
                // applyOffset is false because FindLeaderPlacement already added XOffset and
                // YOffset to the chosen text point. Adding them here would apply them twice.
                entities.AddRange(CreateLabelEntities(
                    drawing,
                    vertex,
                    placement.TextPoint,
                    options,
                    placement.LeaderEnd,
                    false));
                // Records the padded box of this label so later vertices in this call score it as
                // occupied.
                occupied.Add(placement.Bounds);
            }
        }

        // Skips the undo entry entirely when nothing was generated, for example when both
        // coordinates are excluded.
        if (entities.Count > 0)
        {
            drawing.AddEntitiesWithUndo(entities, StringTable.dgR());
        }

        // Counts text entities, so a polyline with 4 vertices and both coordinates included
        // returns 8.
        return entities.OfType<ScDText>().Count();
    }

    // 坐标标注实体创建
    private IReadOnlyList<ScEntity> CreateLabelEntities(
        CadDrawing drawing,
        ScPoint point,
        ScPoint textPoint,
        PointCoordinateLabelOptions options,
        ScPoint? leaderEnd = null,
        bool applyOffset = true)
    {
        List<(string Text, bool IsNorthing)> lines = BuildLines(
            point,
            options);
        // Returns before the layer is ensured, so a label with no coordinate lines leaves the
        // drawing untouched.
        if (lines.Count == 0)
        {
            return [];
        }

        // Makes sure the target layer exists before any entity refers to it by name.
        LabelFactory.EnsureLayer(drawing, options.LayerName, StringTable.bhf(), false);
        CadTextStyle textStyle = drawing.TextStyles.FindStyle(options.TextStyleName)
            ?? drawing.TextStyles.CurrentStyle;
        // Alignment is chosen from textPoint before the offset is applied, so the offset never
        // flips which side of the point the text grows toward.
        TextAttachmentPoint attachment = ResolveAttachment(
            point,
            textPoint,
            options.HorizontalAlignment);
        // Shows the effect of applyOffset: with XOffset 1 and YOffset 2, text requested at (10,
        // 10) is inserted at (11, 12) when true and at (10, 10) when false.
        ScPoint insertion = applyOffset
            ? textPoint.Translate(
                options.XOffset,
                options.YOffset)
            : textPoint;
        // The box is computed at the final insertion point and is used both for the frame and,
        // when no frame is drawn, for the leader end.
        TextBounds textBounds = ComputeTextBounds(
            insertion,
            lines,
            attachment,
            options,
            textStyle);
        // A fresh GUID per label is written into the XData of each of its entities, so the frame,
        // fill, leader and text lines of one label can be found together.
        string groupId = Guid.NewGuid().ToString();
        List<ScEntity> entities = [];
        TextBounds? frameBounds = null;
        if (options.DrawBoundingBox)
        {
            // Padding is 0.4 of the text height with a floor of 0.02. For example, height 2.5
            // gives 1.0 and height 0.01 gives 0.02.
            double padding = Math.Max(
                options.TextHeight * 0.4,
                0.02);
            TextBounds paddedBounds = textBounds.Inflate(padding);
            frameBounds = paddedBounds;
            // The corner radius is 0.75 of the text height but never below 0.5. Height 2.5 gives
            // 1.875, and height 0.2 gives 0.5.
            double filletRadius = Math.Max(
                options.TextHeight * 0.75,
                0.5);
            // A blank frame colour falls back to the StringTable default colour.
            ScPolyline frame = RectanglePolylines.CreateRectanglePolyline(
                paddedBounds.Left,
                paddedBounds.Right,
                paddedBounds.Bottom,
                paddedBounds.Top,
                options.FilletBoundingBox,
                filletRadius,
                options.LayerName,
                string.IsNullOrWhiteSpace(options.BoundingBoxColor)
                    ? StringTable.bHx()
                    : options.BoundingBoxColor,
                drawing.CurrentLineTypeName,
                drawing.CurrentLineWeight);
            // A hatch needs an area, so it is only created when the frame has at least three
            // vertices. It is added before the frame, so the entity order is fill, frame, leader,
            // then text.
            if (options.FillBoundingBox && frame.Vertices.Count >= 3)
            {
                ScHatch fill = new(
                    frame.Vertices,
                    options.LayerName,
                    string.IsNullOrWhiteSpace(options.BoundingBoxFillColor)
                        ? StringTable.bHx()
                        : options.BoundingBoxFillColor,
                    drawing.CurrentLineTypeName,
                    drawing.CurrentLineWeight,
                    StringTable.bRU());
                fill.SetXData(CreateXData(
                    groupId,
                    StringTable.dgr(),
                    point));
                entities.Add(fill);
            }

            frame.SetXData(CreateXData(
                groupId,
                StringTable.dgS(),
                point));
            entities.Add(frame);
        }

        if (options.AddLeader)
        {
            // With a frame, the leader stops at the padded frame and any supplied leaderEnd is
            // ignored. Without a frame, a supplied leaderEnd wins; otherwise the nearest point on
            // the text box is used.
            ScPoint leaderTarget = frameBounds is { } bounds
                ? GetLeaderEnd(point, bounds)
                : leaderEnd
                    ?? GetLeaderEnd(
                        point,
                        textBounds);
            // The arrow size scales with plot scale and text height through ComputeTextScale.
            ScLeader leader = new(
                point,
                leaderTarget,
                ComputeArrowSize(options),
                options.LayerName,
                StringTable.bHx(),
                drawing.CurrentLineTypeName,
                drawing.CurrentLineWeight);
            leader.SetXData(CreateXData(
                groupId,
                StringTable.bJa(),
                point));
            entities.Add(leader);
        }

        for (int lineIndex = 0; lineIndex < lines.Count; lineIndex++)
        {
            // Each further line moves down by TextHeight × LineSpacingFactor from the insertion
            // point. With height 2.5 and factor 1.5, the second line sits 3.75 below the first.
            ScDText text = new(
                insertion.Translate(0, -(options.TextHeight * options.LineSpacingFactor * lineIndex)),
                lines[lineIndex].Text,
                (float)options.TextHeight,
                options.LayerName,
                StringTable.bHx(),
                drawing.CurrentLineTypeName,
                drawing.CurrentLineWeight,
                textStyle);
            text.SetAttachmentPoint(attachment);
            text.SetRotationDegrees((float)options.RotationDegrees);
            // The role string in XData tells a northing line from an easting line, so the two can
            // be told apart after creation.
            text.SetXData(CreateXData(
                groupId,
                lines[lineIndex].IsNorthing
                    ? StringTable.hZ()
                    : StringTable.hz(),
                point));
            entities.Add(text);
        }

        return entities;
    }

    // 坐标点位置格式化
    public string FormatPointText(ScPoint point)
    {
        // Unlike the label lines and XData, X and Y go through the default ToString here, so the
        // decimal separator follows the current culture.
        return $"{StringTable.byO()}{point.X.ToString()}{StringTable.dgs()}{point.Y.ToString()}";
    }

    /// <summary>
    /// Returns zero, one or two lines in the requested order. Each line is tagged with whether it
    /// is the northing (Y) line. An empty list means both coordinates are excluded, and callers
    /// rely on that to skip the point.
    /// </summary>
    private static List<(string Text, bool IsNorthing)> BuildLines(
        ScPoint point,
        PointCoordinateLabelOptions options)
    {
        List<(string Text, bool IsNorthing)> lines = [];
        if (options.CoordinateOrder == PointCoordinateOrder.NorthingThenEasting)
        {
            AddNorthingLine(lines, point, options);
            AddEastingLine(lines, point, options);
        }
        else
        {
            AddEastingLine(lines, point, options);
            AddNorthingLine(lines, point, options);
        }

        return lines;
    }

    private static void AddNorthingLine(
        List<(string Text, bool IsNorthing)> values,
        ScPoint point,
        PointCoordinateLabelOptions options)
    {
        if (options.IncludeNorthing)
        {
            // Northing is taken from the Y coordinate and wrapped in the configured prefix and
            // suffix.
            values.Add((options.NorthingPrefix + FormatCoordinate(point.PreciseY, options) + options.NorthingSuffix, true));
        }
    }

    private static void AddEastingLine(
        List<(string Text, bool IsNorthing)> values,
        ScPoint point,
        PointCoordinateLabelOptions options)
    {
        if (options.IncludeEasting)
        {
            // Easting is taken from the X coordinate.
            values.Add((options.EastingPrefix + FormatCoordinate(point.PreciseX, options) + options.EastingSuffix, false));
        }
    }

    private static string FormatCoordinate(double value, PointCoordinateLabelOptions options)
    {
        // Formatting uses the invariant culture so the decimal separator does not depend on the
        // machine's locale.
        return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private static CadXData CreateXData(
        string groupId,
        string role,
        ScPoint point)
    {
        // The XData holds four strings in a fixed order: role, prefixed group id, prefixed X and
        // prefixed Y. The numbers use the invariant culture so they can be read back the same on
        // any machine.
        return LabelFactory.BuildXData(
            StringTable.dgT(),
            [
                CadXDataItem.FromString(role),
                CadXDataItem.FromString(StringTable.dGI() + groupId),
                CadXDataItem.FromString(StringTable.bSG() + point.PreciseX.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                CadXDataItem.FromString(StringTable.bSg() + point.PreciseY.ToString(System.Globalization.CultureInfo.InvariantCulture))
            ]);
    }

    public static float ComputeTextScale(double plotScale, double textHeight)
    {
        // The result is the larger of a plot-scale term and a text-height term, with a floor of
        // 0.001. For plot scale 1000 and height 2.5: scaled = 1.5 and fromHeight = 1.875, so it
        // returns 1.875.
        double scaled = plotScale * 1.5 / 1000.0;
        double fromHeight = textHeight * 0.75;
        return (float)Math.Max(0.001, Math.Max(scaled, fromHeight));
    }

    private static float ComputeArrowSize(PointCoordinateLabelOptions options)
    {
        return ComputeTextScale(options.PlotScale, options.TextHeight);
    }

    private static TextAttachmentPoint ResolveAttachment(
        ScPoint point,
        ScPoint textPoint,
        PointCoordinateHorizontalAlignment alignment)
    {
        // Any alignment other than Left or Right acts as automatic. Text to the right of the point
        // is left-attached, so it grows away from the point; equal X counts as not to the right
        // and gives BottomRight.
        bool leftAligned = alignment switch
        {
            PointCoordinateHorizontalAlignment.Left => true,
            PointCoordinateHorizontalAlignment.Right => false,
            _ => textPoint.PreciseX > point.PreciseX
        };
        return leftAligned
            ? TextAttachmentPoint.BottomLeft
            : TextAttachmentPoint.BottomRight;
    }

    private static IEnumerable<TextBounds> GetExistingTextBounds(CadDrawing drawing, double textHeight)
    {
        // Each existing text box is grown by a quarter of the new text height, floored at 0.01, so
        // new labels keep a gap from it. Height 2.5 gives a margin of 0.625.
        double margin = Math.Max(
            textHeight * 0.25,
            0.01);
        // The sequence is lazy; AddPolylineLabels materialises it once with ToList.
        foreach (ScText text in drawing.Entities.OfType<ScText>())
        {
            SkiaSharp.SKRect bounds = ((ScEntity)text).GetCachedBounds();
            // Text without usable cached bounds is ignored rather than treated as a zero-size box.
            if (bounds.IsEmpty)
            {
                continue;
            }

            // SKRect's Top is passed as Bottom and its Bottom as Top, which keeps Bottom ≤ Top for
            // a non-empty SKRect, where Top is the smaller value.
            yield return new TextBounds(
                bounds.Left,
                bounds.Right,
                bounds.Top,
                bounds.Bottom).Inflate(margin);
        }
    }

    /// <summary>
    /// TextPoint already includes the option offsets. Bounds is the padded box that gets scored and
    /// recorded as occupied.
    /// </summary>
    private readonly record struct LeaderPlacement(
        ScPoint TextPoint,
        ScPoint LeaderEnd,
        TextBounds Bounds);

    /// <summary>
    /// Axis-aligned box in drawing units. Every method assumes Left ≤ Right and Bottom ≤ Top.
    /// </summary>
    private readonly record struct TextBounds(
        double Left,
        double Right,
        double Bottom,
        double Top)
    {
        /// <summary>
        /// Builds the tightest axis-aligned box around the points. Min and Max throw on an empty
        /// list, so callers always pass four rotated corners.
        /// </summary>
        public static TextBounds FromPoints(IReadOnlyList<ScPoint> points)
        {
            return new TextBounds(
                points.Min(point => point.PreciseX),
                points.Max(point => point.PreciseX),
                points.Min(point => point.PreciseY),
                points.Max(point => point.PreciseY));
        }

        public TextBounds Inflate(double amount)
        {
            return new TextBounds(
                Left - amount,
                Right + amount,
                Bottom - amount,
                Top + amount);
        }

        public bool Contains(ScPoint point)
        {
            return point.PreciseX >= Left
                && point.PreciseX <= Right
                && point.PreciseY >= Bottom
                && point.PreciseY <= Top;
        }

        public bool Intersects(TextBounds other)
        {
            // Edges that only touch count as intersecting, so two boxes sharing an edge still
            // overlap for scoring even though OverlapArea returns 0.
            return Left <= other.Right
                && Right >= other.Left
                && Bottom <= other.Top
                && Top >= other.Bottom;
        }

        public double OverlapArea(TextBounds other)
        {
            // Width and height are clamped at 0, so separate boxes give 0. Boxes 0..10 and 6..12
            // in X, both 0..4 in Y, give 4 × 4 = 16.
            double width = Math.Max(
                0,
                Math.Min(
                    Right,
                    other.Right)
                    - Math.Max(
                        Left,
                        other.Left));
            double height = Math.Max(
                0,
                Math.Min(
                    Top,
                    other.Top)
                    - Math.Max(
                        Bottom,
                        other.Bottom));
            return width * height;
        }

        public bool IntersectsSegment(ScPoint start, ScPoint end)
        {
            // An endpoint inside the box counts as a hit. This also covers a segment lying wholly
            // inside, which crosses no edge.
            if (Contains(start) || Contains(end))
            {
                return true;
            }

            // Tests the segment against each of the four box edges in turn.
            ScPoint bottomLeft = new(Left, Bottom, 0);
            ScPoint bottomRight = new(Right, Bottom, 0);
            ScPoint topLeft = new(Left, Top, 0);
            ScPoint topRight = new(Right, Top, 0);
            return SegmentsIntersect(
                    start,
                    end,
                    bottomLeft,
                    bottomRight)
                || SegmentsIntersect(
                    start,
                    end,
                    bottomRight,
                    topRight)
                || SegmentsIntersect(
                    start,
                    end,
                    topRight,
                    topLeft)
                || SegmentsIntersect(
                    start,
                    end,
                    topLeft,
                    bottomLeft);
        }

        private static bool SegmentsIntersect(
            ScPoint firstStart,
            ScPoint firstEnd,
            ScPoint secondStart,
            ScPoint secondEnd)
        {
            // Standard orientation test: each cross product gives the side of one segment's line
            // on which an endpoint of the other segment lies.
            double crossStart = Cross(
                firstStart,
                firstEnd,
                secondStart);
            double crossEnd = Cross(
                firstStart,
                firstEnd,
                secondEnd);
            double crossFirstStart = Cross(
                secondStart,
                secondEnd,
                firstStart);
            double crossFirstEnd = Cross(
                secondStart,
                secondEnd,
                firstEnd);
            // The next four checks treat an endpoint within 1e-9 of the other segment's line and
            // inside its extent as a hit. This catches touching and collinear overlaps that the
            // sign test below would miss.
            if (Math.Abs(crossStart) <= 1E-09 && IsWithinSegmentBounds(
                firstStart,
                firstEnd,
                secondStart))
            {
                return true;
            }

            if (Math.Abs(crossEnd) <= 1E-09 && IsWithinSegmentBounds(
                firstStart,
                firstEnd,
                secondEnd))
            {
                return true;
            }

            if (Math.Abs(crossFirstStart) <= 1E-09 && IsWithinSegmentBounds(
                secondStart,
                secondEnd,
                firstStart))
            {
                return true;
            }

            if (Math.Abs(crossFirstEnd) <= 1E-09 && IsWithinSegmentBounds(
                secondStart,
                secondEnd,
                firstEnd))
            {
                return true;
            }

            // Otherwise the segments cross only if each segment's endpoints lie strictly on
            // opposite sides of the other's line.
            return crossStart > 0 != crossEnd > 0
                && crossFirstStart > 0 != crossFirstEnd > 0;
        }

        private static double Cross(
            ScPoint origin,
            ScPoint first,
            ScPoint second)
        {
            // Z component of (first − origin) × (second − origin). It is positive when second lies
            // counter-clockwise of the origin→first direction and near zero when the three points
            // are collinear.
            return (first.PreciseX - origin.PreciseX) * (second.PreciseY - origin.PreciseY)
                - (first.PreciseY - origin.PreciseY) * (second.PreciseX - origin.PreciseX);
        }

        private static bool IsWithinSegmentBounds(
            ScPoint start,
            ScPoint end,
            ScPoint point)
        {
            // Bounding-box check with a 1e-9 tolerance. It is only meaningful once the point is
            // known to be collinear with the segment.
            return point.PreciseX >= Math.Min(start.PreciseX, end.PreciseX) - 1E-09
                && point.PreciseX <= Math.Max(start.PreciseX, end.PreciseX) + 1E-09
                && point.PreciseY >= Math.Min(start.PreciseY, end.PreciseY) - 1E-09
                && point.PreciseY <= Math.Max(start.PreciseY, end.PreciseY) + 1E-09;
        }
    }

    private static LeaderPlacement FindLeaderPlacement(
        ScPolyline polyline,
        int vertexIndex,
        IReadOnlyList<ScPolyline> polylines,
        IReadOnlyList<(string Text, bool IsNorthing)> lines,
        PointCoordinateLabelOptions options,
        CadTextStyle textStyle,
        IReadOnlyList<TextBounds> occupied)
    {
        ScPoint vertex = polyline.Vertices[vertexIndex];
        (double X, double Y) direction = GetOutwardDirection(
            polyline,
            vertexIndex);
        // Each candidate angle is measured from this base direction. A zero direction gives
        // Atan2(0, 0) = 0, which points along +X.
        double baseAngle = Math.Atan2(direction.Y, direction.X);
        double textWidth = EstimateTextWidth(
            lines,
            options,
            textStyle);
        // The first ring lies at least five text heights out, or further for wide labels. Height
        // 2.5 and width 20 give max(12.5, 7) = 12.5.
        double baseDistance = Math.Max(
            options.TextHeight * 5,
            textWidth * 0.35);
        // Four rings at growing distances. With base 12.5 they are 12.5, 18.125, 26.25 and 37.5.
        double[] distances = [baseDistance, baseDistance * 1.45, baseDistance * 2.1, baseDistance * 3.0];
        // Eight directions: the base angle, ±36°, ±90°, ±144° and directly opposite. Together with
        // the rings that gives 32 candidates.
        double[] angleOffsets =
        [
            0.0,
            0.2 * Math.PI,
            -0.2 * Math.PI,
            0.5 * Math.PI,
            -0.5 * Math.PI,
            0.8 * Math.PI,
            -0.8 * Math.PI,
            Math.PI
        ];
        LeaderPlacement? best = null;
        double bestScore = double.MaxValue;
        // Distances form the outer loop and only a strictly lower score replaces the best. On a
        // tie, the nearer ring and the earlier angle in the list win.
        foreach (double distance in distances)
        {
            foreach (double angleOffset in angleOffsets)
            {
                double angle = baseAngle + angleOffset;
                // The option offsets are added to each candidate here, which is why
                // CreateLabelEntities is later called with applyOffset false.
                ScPoint candidate =
                    new(vertex.PreciseX + (Math.Cos(angle) * distance) + options.XOffset,
                        vertex.PreciseY + (Math.Sin(angle) * distance) + options.YOffset,
                        0);
                TextAttachmentPoint attachment = ResolveAttachment(
                    vertex,
                    candidate,
                    options.HorizontalAlignment);
                TextBounds textBounds = ComputeTextBounds(
                    candidate,
                    lines,
                    attachment,
                    options,
                    textStyle);
                // Scoring uses a box padded by 0.45 text heights, floored at 0.02. This padded box
                // is also what gets stored as occupied.
                TextBounds paddedBounds = textBounds.Inflate(Math.Max(
                    options.TextHeight * 0.45,
                    0.02));
                // The leader end is taken against the unpadded text box.
                ScPoint leaderEnd = GetLeaderEnd(
                    vertex,
                    textBounds);
                double score = ScorePlacement(
                    vertex,
                    candidate,
                    paddedBounds,
                    angleOffset,
                    distance,
                    polylines,
                    occupied);
                if (score >= bestScore)
                {
                    continue;
                }

                bestScore = score;
                best = new LeaderPlacement(
                    candidate,
                    leaderEnd,
                    paddedBounds);
            }
        }

        // best is empty only when no candidate scored below double.MaxValue.
        if (best.HasValue)
        {
            return best.GetValueOrDefault();
        }

        // The fallback sits diagonally up-right at baseDistance on both axes, without the option
        // offsets, and its bounds are not padded.
        ScPoint fallback = vertex.Translate(
            baseDistance,
            baseDistance);
        TextAttachmentPoint fallbackAttachment = ResolveAttachment(
            vertex,
            fallback,
            options.HorizontalAlignment);
        TextBounds fallbackBounds = ComputeTextBounds(
            fallback,
            lines,
            fallbackAttachment,
            options,
            textStyle);
        return new LeaderPlacement(
            fallback,
            GetLeaderEnd(
                vertex,
                fallbackBounds),
            fallbackBounds);
    }

    private static double ScorePlacement(
        ScPoint vertex,
        ScPoint candidate,
        TextBounds bounds,
        double angleOffset,
        double distance,
        IReadOnlyList<ScPolyline> polylines,
        IReadOnlyList<TextBounds> occupied)
    {
        // Lower is better. The base cost is 12 per radian of turn away from the outward direction
        // plus 0.2 per unit of distance. For example, offset 0.2π at distance 12.5 costs about
        // 7.54 + 2.5 = 10.04.
        double score = (Math.Abs(angleOffset) * 12) + (distance * 0.2);
        foreach (TextBounds other in occupied)
        {
            if (bounds.Intersects(other))
            {
                // Each occupied box touched adds 5000 plus the overlap area. Overlap with other
                // labels therefore dominates every other term.
                score += 5000 + bounds.OverlapArea(other);
            }
        }

        foreach (ScPolyline polyline in polylines)
        {
            for (int segmentIndex = 0; segmentIndex < polyline.SegmentCount; segmentIndex++)
            {
                // Each segment of any labelled polyline that crosses or enters the box adds 1200.
                // Segments that TryGetSegment cannot return are skipped.
                if (polyline.TryGetSegment(
                    segmentIndex,
                    out ScPoint segmentStart,
                    out ScPoint segmentEnd)
                    && bounds.IntersectsSegment(segmentStart, segmentEnd))
                {
                    score += 1200;
                }
            }

            foreach (ScPoint other in polyline.Vertices)
            {
                // Each vertex inside the box adds 900. Points within 1e-7 of the labelled vertex,
                // including the vertex itself and duplicates of it, are skipped here because the
                // next check handles them.
                if (ScPoint.PreciseDistance(vertex, other) > 0.0000001 && bounds.Contains(other))
                {
                    score += 900;
                }
            }
        }

        // Covering the labelled point itself costs 3000, more than a segment or vertex hit.
        if (bounds.Contains(vertex))
        {
            score += 3000;
        }

        double deltaX = candidate.PreciseX - vertex.PreciseX;
        double deltaY = candidate.PreciseY - vertex.PreciseY;
        // Small tie-breakers: text below the vertex costs 8 and text to the left costs 3, so among
        // equal candidates above and to the right is preferred.
        if (deltaY < 0)
        {
            score += 8;
        }

        if (deltaX < 0)
        {
            score += 3;
        }

        return score;
    }

    private static (double X, double Y) GetOutwardDirection(ScPolyline polyline, int vertexIndex)
    {
        ScPoint vertex = polyline.Vertices[vertexIndex];
        // For a closed polyline with three or more vertices, the direction points from the plain
        // average of its vertices to this vertex. If the vertex coincides with that average, the
        // result is (0, 0).
        if (polyline.IsClosed && polyline.Vertices.Count > 2)
        {
            double centerX = polyline.Vertices.Average(point => point.PreciseX);
            double centerY = polyline.Vertices.Average(point => point.PreciseY);
            return Normalize(
                vertex.PreciseX - centerX,
                vertex.PreciseY - centerY);
        }

        // For open polylines, and closed ones with two vertices or fewer, the left-hand normals of
        // the incoming and outgoing directions are added. For example, going east then north gives
        // normals (0, 1) and (−1, 0), which combine to (−0.707, 0.707).
        if (TryGetAdjacentDirections(
            polyline,
            vertexIndex,
            out (double X, double Y) previous,
            out (double X, double Y) next))
        {
            (double X, double Y) previousNormal = Normalize(
                -previous.Y,
                previous.X);
            (double X, double Y) nextNormal = Normalize(
                -next.Y,
                next.X);
            (double X, double Y) combined = Normalize(
                previousNormal.X + nextNormal.X,
                previousNormal.Y + nextNormal.Y);
            // Opposite normals, as when the path doubles straight back, cancel to zero and fall
            // through to the default.
            if (!IsZero(combined))
            {
                return combined;
            }
        }

        // The default direction is up-right at 45°.
        return Normalize(
            1,
            1);
    }

    private static bool TryGetAdjacentDirections(
        ScPolyline polyline,
        int vertexIndex,
        out (double X, double Y) previous,
        out (double X, double Y) next)
    {
        previous = default;
        next = default;
        if (polyline.Vertices.Count < 2)
        {
            return false;
        }

        ScPoint current = polyline.Vertices[vertexIndex];
        // At the ends of an open polyline the missing neighbour is the vertex itself, so that
        // direction is zero and only the other neighbour's normal counts. Closed polylines wrap
        // around to the last or first vertex.
        ScPoint before = vertexIndex > 0
            ? polyline.Vertices[vertexIndex - 1]
            : polyline.IsClosed
                ? polyline.Vertices[^1]
                : current;
        ScPoint after = vertexIndex < polyline.Vertices.Count - 1
            ? polyline.Vertices[vertexIndex + 1]
            : polyline.IsClosed
                ? polyline.Vertices[0]
                : current;
        previous = Normalize(
            current.PreciseX - before.PreciseX,
            current.PreciseY - before.PreciseY);
        next = Normalize(
            after.PreciseX - current.PreciseX,
            after.PreciseY - current.PreciseY);
        // Fails when there are fewer than two vertices or when both neighbours coincide with the
        // current vertex.
        return !IsZero(previous) || !IsZero(next);
    }

    private static (double X, double Y) Normalize(double x, double y)
    {
        double length = Math.Sqrt((x * x) + (y * y));
        // Vectors of length 1e-9 or less become (0, 0) instead of dividing by a near-zero length.
        return length <= 0.000000001
            ? (0, 0)
            : (x / length, y / length);
    }

    private static bool IsZero((double X, double Y) vector)
    {
        return Math.Abs(vector.X) <= 0.000000001
            && Math.Abs(vector.Y) <= 0.000000001;
    }

    private static TextBounds ComputeTextBounds(
        ScPoint anchor,
        IReadOnlyList<(string Text, bool IsNorthing)> lines,
        TextAttachmentPoint attachment,
        PointCoordinateLabelOptions options,
        CadTextStyle textStyle)
    {
        double width = EstimateTextWidth(lines, options, textStyle);
        // Spacing is floored at one text height, so the box never assumes lines overlap.
        double lineSpacing = Math.Max(
            options.TextHeight * options.LineSpacingFactor,
            options.TextHeight);
        // Height is 1.15 text heights plus one spacing for each extra line. Height 2.5, factor 1.5
        // and two lines give 2.875 + 3.75 = 6.625.
        double height = (options.TextHeight * 1.15)
            + (Math.Max(lines.Count, 1) - 1) * lineSpacing;
        // Right-attached text extends left from the anchor and left-attached text extends right.
        // Both extend mostly downward, with the top only 0.35 text heights above the anchor.
        double left = attachment == TextAttachmentPoint.BottomRight
            ? anchor.PreciseX - width
            : anchor.PreciseX;
        double right = left + width;
        double bottom = anchor.PreciseY - height;
        double top = anchor.PreciseY + (options.TextHeight * 0.35);
        // Rotations within 0.0001° are treated as none, and the unrotated box is returned.
        if (Math.Abs(options.RotationDegrees) <= 0.0001)
        {
            return new TextBounds(
                left,
                right,
                bottom,
                top);
        }

        double radians = options.RotationDegrees * Math.PI / 180.0;
        double cosine = Math.Cos(radians);
        double sine = Math.Sin(radians);
        // The four corners are rotated about the anchor and the axis-aligned box around them is
        // returned, so rotated labels get a larger, conservative box.
        return TextBounds.FromPoints([
            Rotate(
                left,
                bottom),
            Rotate(
                left,
                top),
            Rotate(
                right,
                bottom),
            Rotate(
                right,
                top)
        ]);

        ScPoint Rotate(double x, double y)
        {
            double deltaX = x - anchor.PreciseX;
            double deltaY = y - anchor.PreciseY;
            return new ScPoint(
                anchor.PreciseX + (deltaX * cosine) - (deltaY * sine),
                anchor.PreciseY + (deltaX * sine) + (deltaY * cosine),
                0);
        }
    }

    private static double EstimateTextWidth(
        IReadOnlyList<(string Text, bool IsNorthing)> lines,
        PointCoordinateLabelOptions options,
        CadTextStyle textStyle)
    {
        double widthFactor = Math.Max(
            textStyle.WidthFactor,
            0.01f);
        // Width is estimated as longest line length × height × 0.62 × style width factor, never
        // less than one text height. For 12 characters, height 2.5 and factor 1: 18.6. Max throws
        // on an empty list, which both callers avoid by checking the line count first.
        return Math.Max(lines.Max(line => line.Text.Length) * options.TextHeight * 0.62 * widthFactor, options.TextHeight);
    }

    private static ScPoint GetLeaderEnd(ScPoint point, TextBounds bounds)
    {
        // For a point outside the box, clamping gives the nearest point on the box. For example,
        // point (5, 5) and box X 0..10, Y 0..4 give (5, 4).
        double x = Math.Clamp(
            point.PreciseX,
            bounds.Left,
            bounds.Right);
        double y = Math.Clamp(
            point.PreciseY,
            bounds.Bottom,
            bounds.Top);
        // Clamping leaves an inside point unchanged, so the end is moved to the nearest edge
        // instead. Ties go to left, then right, then bottom, then top.
        if (bounds.Contains(point))
        {
            double toLeft = Math.Abs(point.PreciseX - bounds.Left);
            double toRight = Math.Abs(point.PreciseX - bounds.Right);
            double toBottom = Math.Abs(point.PreciseY - bounds.Bottom);
            double toTop = Math.Abs(point.PreciseY - bounds.Top);
            double nearest = Math.Min(
                Math.Min(toLeft, toRight),
                Math.Min(toBottom, toTop));
            // For example, (1, 2) inside X 0..10, Y 0..4 has distances 1, 9, 2 and 2, so the end
            // becomes (0, 2).
            if (nearest == toLeft)
            {
                x = bounds.Left;
            }
            else if (nearest == toRight)
            {
                x = bounds.Right;
            }
            else if (nearest == toBottom)
            {
                y = bounds.Bottom;
            }
            else
            {
                y = bounds.Top;
            }
        }

        return new ScPoint(
            x,
            y,
            0);
    }
}
