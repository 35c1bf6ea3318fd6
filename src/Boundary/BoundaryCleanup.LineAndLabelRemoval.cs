/*
 * Removes redundant line entities, re-creates numbered cluster labels, deletes survey layers and
 * tests where entities lie relative to polylines, all by changing the passed CadDrawing in place.
 * The line passes group lines by their carrier line, by being covered by a longer line, or by
 * lying on frame, boundary or irrigation-area polylines. Each removal pass collects entities into
 * a list or set first and only then calls RemoveEntity, so the drawing's entity collection is
 * never changed while it is being scanned. Most methods return a count or a small result record of
 * what was removed, added or deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CadImport;
using Geometry;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;

namespace Boundary;

public sealed partial class BoundaryCleanup
{
    /// <summary>
    /// Finds lines that lie on the same infinite line and overlap each other, and removes all but
    /// the shortest of each overlapping set of different lengths. Lines no longer in the drawing,
    /// or shorter than 0.001, are skipped.
    /// </summary>
    private static int RemoveDuplicateLines(CadDrawing drawing, IReadOnlyList<ScLine> lines)
    {
        // Keys are built from the rounded angle and the rounded perpendicular offset, so every
        // line on the same carrier line falls into one group regardless of its direction.
        Dictionary<string, List<LineInterval>> groups = new Dictionary<string, List<LineInterval>>(StringComparer.Ordinal);
        foreach (ScLine line in lines)
        {
            if (drawing.Entities.Contains(line))
            {
                double dx = line.End.PreciseX - line.Start.PreciseX;
                double dy = line.End.PreciseY - line.Start.PreciseY;
                double length = Math.Sqrt(dx * dx + dy * dy);
                if (length < 0.001)
                {
                    continue;
                }
                double dirX = dx / length;
                // The angle is folded into [0, π) so that reversed lines match. For example,
                // (0,0)→(10,0) gives atan2(0, 1) = 0, and (10,5)→(0,5) gives atan2(0, -1) = π,
                // which the second check turns into 0.
                double angle = Math.Atan2(dy / length, dirX);
                if (angle < 0.0)
                {
                    angle += Math.PI;
                }
                if (angle >= Math.PI)
                {
                    angle -= Math.PI;
                }
                double cos = Math.Cos(angle);
                double sin = Math.Sin(angle);
                double normalX = -sin;
                double normalY = cos;
                // The offset is the signed distance of the carrier line from the origin along the
                // unit normal (-sin, cos). For the second example line above it is 5. Projections
                // onto (cos, sin) give the line's interval along the carrier, here [0, 10] for
                // both lines.
                double offset = normalX * line.Start.PreciseX + normalY * line.Start.PreciseY;
                double startProjection = cos * line.Start.PreciseX + sin * line.Start.PreciseY;
                double endProjection = cos * line.End.PreciseX + sin * line.End.PreciseY;
                // Angles snap to multiples of 0.0001 radians and offsets to multiples of 0.02
                // drawing units. For example, an offset of 5.013 gives 5.013 / 0.02 = 250.65,
                // which rounds to 251, so the key uses 5.02. Lines whose values fall just either
                // side of a rounding boundary land in different groups and are never compared.
                double roundedAngle = Math.Round(angle / 0.0001) * 0.0001;
                double roundedOffset = Math.Round(offset / 0.02) * 0.02;
                string key = roundedAngle.ToString() + StringTable.Bbd() + roundedOffset.ToString();
                if (!groups.TryGetValue(key, out var group))
                {
                    group = new List<LineInterval>();
                    groups[key] = group;
                }
                group.Add(new LineInterval(line, length, Math.Min(startProjection, endProjection), Math.Max(startProjection, endProjection)));
            }
        }
        HashSet<ScLine> toRemove = new HashSet<ScLine>();
        foreach (List<LineInterval> group in groups.Values)
        {
            // Sorting by interval start only orders the scan. The inner loop still checks every
            // later interval, because overlap is tested directly rather than by stopping at the
            // first gap.
            group.Sort((LineInterval p, LineInterval q) => p.IntervalStart.CompareTo(q.IntervalStart));
            for (int i = 0; i < group.Count; i++)
            {
                LineInterval current = group[i];
                if (toRemove.Contains(current.Line))
                {
                    continue;
                }
                for (int j = i + 1; j < group.Count; j++)
                {
                    LineInterval other = group[j];
                    // Only the strictly longer line (by more than 0.001) of an overlapping pair is
                    // removed. Equal-length duplicates are never removed here.
                    if (toRemove.Contains(other.Line) || Math.Abs(other.Length - current.Length) <= 0.001)
                    {
                        continue;
                    }
                    double overlapStart = Math.Max(other.IntervalStart, current.IntervalStart);
                    double overlapEnd = Math.Min(other.IntervalEnd, current.IntervalEnd);
                    if (overlapEnd - overlapStart > 0.001)
                    {
                        if (other.Length > current.Length)
                        {
                            toRemove.Add(other.Line);
                        }
                        else
                        {
                            // Once the current line is marked for removal it can no longer cause
                            // other lines to be removed, so the scan moves on to the next line.
                            toRemove.Add(current.Line);
                            break;
                        }
                    }
                }
            }
        }
        foreach (ScLine line in toRemove)
        {
            drawing.RemoveEntity(line);
        }
        return toRemove.Count;
    }

    /// <summary>
    /// Removes each line whose midpoint lies within 0.03 of a parallel line that is at least as
    /// long, give or take 0.001. Every ordered pair is compared, so the cost grows with the square
    /// of the number of lines.
    /// </summary>
    private static int RemoveCoveredLines(CadDrawing drawing, IReadOnlyList<ScLine> lines)
    {
        HashSet<ScLine> toRemove = new HashSet<ScLine>();
        for (int i = 0; i < lines.Count; i++)
        {
            ScLine line = lines[i];
            if (!drawing.Entities.Contains(line) || toRemove.Contains(line))
            {
                continue;
            }
            for (int j = 0; j < lines.Count; j++)
            {
                if (i == j)
                {
                    continue;
                }
                ScLine other = lines[j];
                if (drawing.Entities.Contains(other) && !toRemove.Contains(other))
                {
                    double lineLength = ScPoint.PreciseDistance(line.Start, line.End);
                    double otherLength = ScPoint.PreciseDistance(other.Start, other.End);
                    // For two identical lines, the one with the lower index is removed first. The
                    // other then survives, because a line already in toRemove is skipped as a
                    // cover.
                    if (lineLength <= otherLength + 0.001 && AreLinesParallel(line, other))
                    {
                        ScPoint midpoint = new ScPoint((line.Start.PreciseX + line.End.PreciseX) * 0.5, (line.Start.PreciseY + line.End.PreciseY) * 0.5, (line.Start.PreciseZ + line.End.PreciseZ) * 0.5);
                        if (IsPointOnSegment(midpoint, other.Start, other.End, 0.03))
                        {
                            toRemove.Add(line);
                            break;
                        }
                    }
                }
            }
        }
        foreach (ScLine line in toRemove)
        {
            drawing.RemoveEntity(line);
        }
        return toRemove.Count;
    }

    /// <summary>
    /// Removes survey-measurement lines that run along a straight segment of any IPA frame,
    /// lot-region boundary or farm-irrigation-area polyline.
    /// </summary>
    private static int RemoveLinesOnPolylines(CadDrawing drawing, out int frameLineCount, out int boundaryLineCount, out int areaLineCount)
    {
        frameLineCount = 0;
        boundaryLineCount = 0;
        areaLineCount = 0;
        List<ScPolyline> frames = (from polyline in drawing.Entities.OfType<ScPolyline>()
                                   where polyline.IsIpaFrame
                                   select polyline).ToList();
        List<ScPolyline> boundaries = (from polyline in drawing.Entities.OfType<ScPolyline>()
                                       where polyline.IsLotRegionBoundary
                                       select polyline).ToList();
        List<ScPolyline> areas = (from polyline in drawing.Entities.OfType<ScPolyline>()
                                  where polyline.IsFarmIrrigationArea
                                  select polyline).ToList();
        List<ScLine> candidates = (from line in drawing.Entities.OfType<ScLine>()
                                   where line.IsSurveyMeasurement
                                   select line).ToList();
        HashSet<ScLine> toRemove = new HashSet<ScLine>();
        foreach (ScLine line in candidates)
        {
            bool onFrame = frames.Any((ScPolyline frame) => IsLineOnPolyline(line, frame));
            bool onBoundary = boundaries.Any((ScPolyline boundary) => IsLineOnPolyline(line, boundary));
            bool onArea = areas.Any((ScPolyline boundary) => IsLineOnPolyline(line, boundary));
            // A line lying on several kinds of polyline is counted in each matching out counter
            // but removed once, so the three counts can add up to more than the returned total.
            if (onFrame || onBoundary || onArea)
            {
                toRemove.Add(line);
                if (onFrame)
                {
                    frameLineCount++;
                }
                if (onBoundary)
                {
                    boundaryLineCount++;
                }
                if (onArea)
                {
                    areaLineCount++;
                }
            }
        }
        foreach (ScLine line in toRemove)
        {
            drawing.RemoveEntity(line);
        }
        return toRemove.Count;
    }

    /// <summary>
    /// A line counts as lying on the polyline when it overlaps one straight segment within an angle
    /// tolerance of 0.01, an offset tolerance of 0.03, and by more than 20% of the line's own
    /// length. For example, a 10-unit line needs more than 2 units of shared extent. The 0.001
    /// floor keeps the minimum above zero for very short lines.
    /// </summary>
    private static bool IsLineOnPolyline(ScLine line, ScPolyline polyline)
    {
        double lineLength = ScPoint.PreciseDistance(line.Start, line.End);
        double minOverlap = Math.Max(0.001, lineLength * 0.2);
        for (int index = 0; index < polyline.SegmentCount; index++)
        {
            // Segments that IsSegmentStraight rejects are skipped entirely, so a line along such a
            // segment is never matched through it.
            if (!IsSegmentStraight(polyline, index))
            {
                continue;
            }
            if (polyline.TryGetSegment(index, out var segmentStart, out var segmentEnd) && AreSegmentsOverlapping(line.Start, line.End, segmentStart, segmentEnd, 0.01, 0.03, minOverlap))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Tests two segments for being nearly collinear and sharing more than minOverlap of length.
    /// The direction and normal both come from the first segment, and the second segment's offset
    /// is measured from its start point only, so the parallel check before it is required.
    /// </summary>
    private static bool AreSegmentsOverlapping(ScPoint start1, ScPoint end1, ScPoint start2, ScPoint end2, double angleTolerance, double offsetTolerance, double minOverlap)
    {
        if (!AreDirectionsParallel(start1, end1, start2, end2, angleTolerance))
        {
            return false;
        }
        double dx = end1.PreciseX - start1.PreciseX;
        double dy = end1.PreciseY - start1.PreciseY;
        double length = Math.Sqrt(dx * dx + dy * dy);
        if (length <= 0.001)
        {
            return false;
        }
        double dirX = dx / length;
        double dirY = dy / length;
        double normalX = -dirY;
        double normalY = dirX;
        double offset1 = normalX * start1.PreciseX + normalY * start1.PreciseY;
        double offset2 = normalX * start2.PreciseX + normalY * start2.PreciseY;
        // Example: for the first segment (0,0)→(10,0) and the second (4,0.02)→(20,0.02), the
        // offsets differ by 0.02, which is within 0.03. Their projected intervals [0,10] and
        // [4,20] share 6 units.
        if (Math.Abs(offset1 - offset2) > offsetTolerance)
        {
            return false;
        }
        double projStart1 = dirX * start1.PreciseX + dirY * start1.PreciseY;
        double projEnd1 = dirX * end1.PreciseX + dirY * end1.PreciseY;
        double projStart2 = dirX * start2.PreciseX + dirY * start2.PreciseY;
        double projEnd2 = dirX * end2.PreciseX + dirY * end2.PreciseY;
        double overlapEnd = Math.Min(Math.Max(projStart1, projEnd1), Math.Max(projStart2, projEnd2));
        return overlapEnd - Math.Max(Math.Min(projStart1, projEnd1), Math.Min(projStart2, projEnd2)) > minOverlap;
    }

    /// <summary>
    /// Replaces the cluster-label texts with new centred MText labels, one on each polyline whose
    /// layer name parses as a positive number. A polyline is skipped when that number equals the
    /// number taken from the drawing path, unless that number is zero or less. It then removes
    /// texts outside the farm irrigation area.
    /// </summary>
    private static ClusterLabelResult AddClusterLabels(CadDrawing drawing, string drawingPath)
    {
        int fileNumber = ExtractFileNumber(drawingPath);
        LabelFactory.EnsureLayer(drawing, StringTable.CgM(), StringTable.bHV(), false);
        // The style named by CgS is looked up through A, and B is used only when A returns null.
        // Font name and style are then set on whichever object comes back.
        CadTextStyle textStyle = drawing.TextStyles.A(StringTable.CgS()) ?? drawing.TextStyles.B(StringTable.CgS());
        textStyle.FontName = StringTable.bif();
        textStyle.FontStyle = StringTable.bih();
        // The height is measured before RemoveLabelTexts runs, so the old cluster labels are still
        // in the drawing at that point.
        double textHeight = GetMedianTextHeight(drawing);
        int removedLabels = RemoveLabelTexts(drawing);
        int addedLabels = 0;
        // The polylines are copied to a list first because AddEntityInternal adds to the same
        // entity collection inside the loop.
        foreach (ScPolyline item in drawing.Entities.OfType<ScPolyline>().ToList())
        {
            if (TryParsePositiveNumber(item.LayerName, out var clusterNumber) && (fileNumber <= 0 || clusterNumber != fileNumber))
            {
                var anchor = Centroid(item.Vertices);
                var label = FormatIndexedLabel(clusterNumber);
                float height = (float)textHeight;
                // Each label's rectangle is 20 times its text height. For example, a height of 2.5
                // gives a width of 50. The label sits at the centroid of the polyline's vertices,
                // with a MiddleCenter attachment.
                float rectangleWidth = (float)(textHeight * 20.0);
                ScMText mText = new ScMText(anchor, label, height, rectangleWidth, StringTable.CgM(), StringTable.bHx(), StringTable.bHv(), -1f, textStyle);
                mText.SetAttachmentPoint(TextAttachmentPoint.MiddleCenter);
                drawing.AddEntityInternal(mText);
                addedLabels++;
            }
        }
        int removedOutside = RemoveTextsNearPolyline(drawing);
        return new ClusterLabelResult(removedLabels, addedLabels, removedOutside, textHeight);
    }

    /// <summary>
    /// Deletes every layer whose name IsSurveyLayerName accepts, together with every entity on
    /// those layers. Entity layer names are matched without regard to case.
    /// </summary>
    private static ClusterLayerDeleteResult DeleteClusterLayers(CadDrawing drawing)
    {
        List<string> clusterLayers = drawing.Layers.Layers.Where((CadLayer layer) => IsSurveyLayerName(layer.Name)).Select((CadLayer layer) => layer.Name).ToList();
        if (clusterLayers.Count == 0)
        {
            return new ClusterLayerDeleteResult(0, 0);
        }
        HashSet<string> layerNames = new HashSet<string>(clusterLayers, StringComparer.OrdinalIgnoreCase);
        List<ScEntity> entities = drawing.Entities.Where((ScEntity entity) => layerNames.Contains(entity.LayerName)).ToList();
        foreach (ScEntity item in entities)
        {
            drawing.RemoveEntity(item);
        }
        // If the current layer is about to be deleted, the drawing first switches to the layer
        // named by StringTable.n().
        if (layerNames.Contains(drawing.CurrentLayerName))
        {
            drawing.SetCurrentLayer(StringTable.n());
        }
        int deletedLayers = 0;
        foreach (string layerName in clusterLayers)
        {
            CadLayer cadLayer = drawing.Layers.A(layerName);
            if (cadLayer != null)
            {
                // Each layer is unfrozen, switched on and unlocked before Layers.B is called, and
                // only calls where B returns true are counted as deleted.
                cadLayer.IsFrozen = false;
                cadLayer.IsOn = true;
                cadLayer.IsLocked = false;
            }
            if (drawing.Layers.B(layerName))
            {
                deletedLayers++;
            }
        }
        return new ClusterLayerDeleteResult(entities.Count, deletedLayers);
    }

    /// <summary>
    /// Removes every text flagged IsClusterLabel. The query is turned into a list before any
    /// removal takes place.
    /// </summary>
    private static int RemoveLabelTexts(CadDrawing drawing)
    {
        IEnumerable<ScText> source = from scText in drawing.Entities.OfType<ScText>()
                                     where scText.IsClusterLabel
                                     select scText;
        List<ScText> texts = source.ToList().ToList();
        foreach (ScText text in texts)
        {
            drawing.RemoveEntity(text);
        }
        return texts.Count;
    }

    /// <summary>
    /// Uses only the first farm-irrigation-area polyline found and removes each text whose
    /// insertion point is not inside its vertices. Returns 0 when the drawing has no such polyline.
    /// </summary>
    private static int RemoveTextsNearPolyline(CadDrawing drawing)
    {
        ScPolyline polyline = drawing.Entities.OfType<ScPolyline>().FirstOrDefault((ScPolyline entity) => entity.IsFarmIrrigationArea);
        if (polyline == null)
        {
            return 0;
        }
        List<ScText> texts = drawing.Entities.OfType<ScText>().Where((ScText text) => !IsPointInPolygon(text.InsertionPoint, polyline.Vertices)).ToList();
        foreach (ScText text in texts)
        {
            drawing.RemoveEntity(text);
        }
        return texts.Count;
    }

    /// <summary>
    /// Returns false when there are no polylines, and true when the entity is itself one of them.
    /// Otherwise it returns true when a representative point of the entity lies outside every
    /// polyline. Polylines test each vertex, lines test either endpoint, and other known types test
    /// their single anchor point.
    /// </summary>
    private static bool IsEntityInsidePolylines(ScEntity entity, IReadOnlyList<ScPolyline> polylines)
    {
        if (polylines.Count == 0)
        {
            return false;
        }
        if (polylines.Any((ScPolyline polyline) => ReferenceEquals(polyline, entity)))
        {
            return true;
        }
        if (entity is ScPolyline scPolyline)
        {
            return scPolyline.Vertices.Any((ScPoint vertex) => !IsPointInPolygon(vertex, polylines));
        }
        if (entity is ScLine scLine)
        {
            return !IsPointInPolygon(scLine.Start, polylines) || !IsPointInPolygon(scLine.End, polylines);
        }
        if (entity is ScText scText)
        {
            return !IsPointInPolygon(scText.InsertionPoint, polylines);
        }
        if (entity is ScCircle circle)
        {
            return !IsPointInPolygon(circle.Center, polylines);
        }
        if (entity is ScBlockReference blockReference)
        {
            return !IsPointInPolygon(blockReference.InsertionPoint, polylines);
        }
        if (entity is ScPointEntity pointEntity)
        {
            return !IsPointInPolygon(pointEntity.Position, polylines);
        }
        return !IsPointInPolygon(GetAnchorPoint(entity), polylines);
    }

    /// <summary>
    /// True when the point is inside at least one polyline's vertex polygon.
    /// </summary>
    private static bool IsPointInPolygon(ScPoint point, IReadOnlyList<ScPolyline> polylines)
    {
        return polylines.Any((ScPolyline polyline) => IsPointInPolygon(point, polyline.Vertices));
    }

    /// <summary>
    /// Removes every polyline flagged IsTextBoundary and returns how many were removed.
    /// </summary>
    private static int RemoveEmptyPolylines(CadDrawing drawing)
    {
        IEnumerable<ScPolyline> source = from scPolyline in drawing.Entities.OfType<ScPolyline>()
                                         where scPolyline.IsTextBoundary
                                         select scPolyline;
        List<ScPolyline> polylines = source.ToList().ToList();
        foreach (ScPolyline polyline in polylines)
        {
            drawing.RemoveEntity(polyline);
        }
        return polylines.Count;
    }

    /// <summary>
    /// Maps the share of key points inside the polygon, plus any edge contact, to a placement. All
    /// points inside with no contact gives Partial, and none inside with no contact gives Off. Any
    /// mix of inside and outside points, any contact, or an entity with no key points gives Full.
    /// </summary>
    private static EntityPlacement ClassifyEntity(ScEntity entity, ScPolyline polyline)
    {
        List<ScPoint> points = KeyPoints(entity);
        if (points.Count == 0)
        {
            return EntityPlacement.Full;
        }
        int insideCount = points.Count((ScPoint point) => IsPointInPolygon(point, polyline.Vertices));
        bool intersects = DoSegmentsIntersect(entity, polyline);
        if (insideCount == points.Count && !intersects)
        {
            return EntityPlacement.Partial;
        }
        if (insideCount == 0 && !intersects)
        {
            return EntityPlacement.Off;
        }
        return EntityPlacement.Full;
    }

    /// <summary>
    /// Compares every segment of the entity with every segment of the polyline using a touch
    /// tolerance of 0.001, and stops at the first contact.
    /// </summary>
    private static bool DoSegmentsIntersect(ScEntity entity, ScPolyline polyline)
    {
        List<(ScPoint, ScPoint)> entitySegments = GetSegments(entity);
        List<(ScPoint, ScPoint)> polylineSegments = GetSegments(polyline);
        foreach (var (start, end) in entitySegments)
        {
            foreach (var (segmentStart, segmentEnd) in polylineSegments)
            {
                if (SegmentsTouch(start, end, segmentStart, segmentEnd, 0.001))
                {
                    return true;
                }
            }
        }
        return false;
    }
}
