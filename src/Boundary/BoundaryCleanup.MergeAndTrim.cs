/*
 * Cleans boundary-related entities of a CAD drawing in separate passes, each of which reads
 * drawing.Entities, collects removals and additions, and then applies them. MergeCollinearLines
 * groups lines on the adjoining parcel line layer by direction and by distance from the origin,
 * then replaces each group with its merged spans. RemoveSplitBoundaries and TrimSectionGuides
 * delete, keep or clip entities against parcel outlines and a closed boundary polyline. The
 * clipping uses a Sutherland–Hodgman clipper built from GetSignedArea, IsOnInsideSide and
 * TryIntersectLines. CleanAdjoiningParcelOverlays breaks polylines on the adjoining layer into
 * segment lines and removes duplicates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CadImport;
using Geometry;
using Localization;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;

namespace Boundary;

public sealed partial class BoundaryCleanup
{
    /// <summary>
    /// Lines on the adjoining layer that share a folded angle and a perpendicular offset form one
    /// group. Their spans along the shared direction are unioned, and each disjoint span becomes
    /// one new line. The originals are removed only if at least one replacement was built.
    /// </summary>
    private static void MergeCollinearLines(CadDrawing drawing, float lineTypeScale)
    {
        var lines = drawing.Entities.OfType<ScLine>().Where(static line => IsOnLinesLayerMatch2(line)).ToList();
        // With zero or one line there is nothing to merge, so the drawing is left untouched.
        if (lines.Count <= 1)
        {
            return;
        }

        var buckets = new Dictionary<string, LineGroup>(StringComparer.Ordinal);
        foreach (var line in lines)
        {
            var dx = line.End.PreciseX - line.Start.PreciseX;
            var dy = line.End.PreciseY - line.Start.PreciseY;
            var length = Math.Sqrt(dx * dx + dy * dy);
            // Lines shorter than 0.001 join no group. They still stay in lines, so the removal
            // loop deletes them without a replacement.
            if (length < 0.001)
            {
                continue;
            }

            // Atan2 gives an angle in (-π, π], and the two folds map it into [0, π) so that a line
            // and its reverse get one key. For example, (1,0) to (0,0) gives π, which the second
            // fold turns into 0, the same as (0,0) to (1,0).
            var angle = Math.Atan2(dy / length, dx / length);
            if (angle < 0)
            {
                angle += Math.PI;
            }

            if (angle >= Math.PI)
            {
                angle -= Math.PI;
            }

            var dirX = Math.Cos(angle);
            var dirY = Math.Sin(angle);
            var normalX = -dirY;
            var normalY = dirX;
            // Offset is the signed distance of the line from the origin along the normal. For the
            // line y = 5, angle 0 gives normal (0, 1) and offset 5.
            var offset = normalX * line.Start.PreciseX + normalY * line.Start.PreciseY;
            // Rounding to 0.0001 rad and 0.001 units puts nearly collinear lines into one bucket.
            // Two values on either side of a rounding step still get different keys.
            var quantizedAngle = Math.Round(angle / 0.0001) * 0.0001;
            var quantizedOffset = Math.Round(offset / 0.001) * 0.001;
            var key = string.Format(CultureInfo.InvariantCulture, StringTable.LineGroupKeyFormat(), quantizedAngle, quantizedOffset);

            // The first line of a bucket becomes its template, which supplies Z values, color and
            // line type to every line merged from it.
            if (!buckets.TryGetValue(key, out var bucket))
            {
                bucket = new LineGroup(dirX, dirY, normalX, normalY, line);
                buckets[key] = bucket;
            }

            // The offsets are summed so that the merged line sits at the bucket's average offset.
            bucket.DistanceSum += offset;
            bucket.Count++;

            // Each endpoint is projected onto the direction, and the interval is stored low to
            // high whatever the drawing direction. For example, y = 5 drawn from (3,5) to (1,5)
            // gives (1, 3).
            var parameter0 = dirX * line.Start.PreciseX + dirY * line.Start.PreciseY;
            var parameter1 = dirX * line.End.PreciseX + dirY * line.End.PreciseY;
            bucket.Intervals.Add((Math.Min(parameter0, parameter1), Math.Max(parameter0, parameter1)));
        }

        if (buckets.Count == 0)
        {
            return;
        }

        var replacements = new List<ScLine>();
        foreach (var bucket in buckets.Values)
        {
            if (bucket.Intervals.Count == 0)
            {
                continue;
            }

            // Sorting by interval start lets one sweep union all overlaps.
            bucket.Intervals.Sort(static (left, right) => left.Item1.CompareTo(right.Item1));
            var distance = bucket.DistanceSum / Math.Max(1, bucket.Count);
            var normalScaledX = bucket.NormalX * distance;
            var normalScaledY = bucket.NormalY * distance;
            double mergedStart = bucket.Intervals[0].Item1;
            double mergedEnd = bucket.Intervals[0].Item2;

            for (var index = 1; index < bucket.Intervals.Count; index++)
            {
                var next = bucket.Intervals[index];
                // Intervals that overlap, or are at most 0.001 apart, are joined. For example, (0,
                // 2), (2.0005, 5) and (7, 8) give (0, 5) and (7, 8).
                if (next.Item1 <= mergedEnd + 0.001)
                {
                    if (next.Item2 > mergedEnd)
                    {
                        mergedEnd = next.Item2;
                    }
                }
                else
                {
                    // A larger gap closes the current span, which is emitted, and a new span
                    // starts at the next interval.
                    replacements.Add(BuildMergedLine(
                        bucket,
                        normalScaledX,
                        normalScaledY,
                        mergedStart,
                        mergedEnd,
                        lineTypeScale));
                    mergedStart = next.Item1;
                    mergedEnd = next.Item2;
                }
            }

            // The span still open after the sweep is emitted here, so each bucket yields at least
            // one line.
            replacements.Add(BuildMergedLine(
                bucket,
                normalScaledX,
                normalScaledY,
                mergedStart,
                mergedEnd,
                lineTypeScale));
        }

        if (replacements.Count == 0)
        {
            return;
        }

        foreach (var line in lines)
        {
            drawing.RemoveEntity(line);
        }

        foreach (var replacement in replacements)
        {
            drawing.AddEntityInternal(replacement);
        }
    }

    /// <summary>
    /// A point is rebuilt as the average distance along the normal plus the parameter along the
    /// direction. Because both are perpendicular unit vectors, this undoes the projection made when
    /// the line was bucketed. For example, normal (0,1), distance 5, direction (1,0) and parameter
    /// 3 give (3, 5).
    /// </summary>
    private static ScLine BuildMergedLine(
        LineGroup bucket,
        double normalScaledX,
        double normalScaledY,
        double parameterStart,
        double parameterEnd,
        float lineTypeScale)
    {
        var start = new ScPoint(
            normalScaledX + bucket.DirX * parameterStart,
            normalScaledY + bucket.DirY * parameterStart,
            bucket.Template.Start.PreciseZ);
        var end = new ScPoint(
            normalScaledX + bucket.DirX * parameterEnd,
            normalScaledY + bucket.DirY * parameterEnd,
            bucket.Template.End.PreciseZ);
        // The new line takes the survey point layer name and the template's color and line type,
        // with a weight of -1. Its line type scale is the caller's value, not the template's.
        var line = new ScLine(
            start,
            end,
            StringTable.SurveyPointLayerName(),
            bucket.Template.ColorName,
            bucket.Template.LineTypeName,
            -1f);
        line.SetLineTypeScale(lineTypeScale);
        // Any XData is replaced by an empty record under the adjoining guide application name.
        line.SetXData(LabelFactory.BuildXData(StringTable.AdjoiningGuideXDataAppName(), Array.Empty<CadXDataItem>()));
        return line;
    }

    /// <summary>
    /// The method first deletes work copies, meaning entities whose anchor point lies in an
    /// adjoining copy, then every other entity inside a parcel outline, and then empty polylines.
    /// The result reports four numbers: the entities tested against outlines, the distinct entities
    /// removed in the first two steps, the work copies, and the empty polylines.
    /// </summary>
    private static SplitBoundaryCleanupResult RemoveSplitBoundaries(CadDrawing drawing)
    {
        var parcelPolylines = drawing.Entities
            .OfType<ScPolyline>()
            .Where(static polyline => IsOnCglLayer(polyline))
            .ToList();

        // Without parcel outlines nothing is removed, work copies included, and all counts are
        // zero.
        if (parcelPolylines.Count == 0)
        {
            return new SplitBoundaryCleanupResult(0, 0, 0, 0);
        }

        var existingAdjoiningCopies = drawing.Entities
            .OfType<ScPolyline>()
            .Where(static polyline => IsOnCgLLayer(polyline))
            .ToList();

        var entitiesToRemove = new List<ScEntity>();
        int workCopiesRemoved = 0;

        // Entities are only collected here. Removal waits until both scans finish, so
        // drawing.Entities is not changed while it is being enumerated.
        foreach (var entity in drawing.Entities.Where(static e => IsOnBbiLayer(e)))
        {
            var point = GetAnchorPoint(entity);
            if (existingAdjoiningCopies.Any(polyline => IsPointInPolygon(point, polyline.Vertices)))
            {
                entitiesToRemove.Add(entity);
                workCopiesRemoved++;
            }
        }

        // Entities already marked are left out of the outline test. The Count of this snapshot is
        // the first value in the result.
        var candidateEntities = drawing.Entities
            .Where(entity => !entitiesToRemove.Contains(entity))
            .ToList();

        foreach (var entity in candidateEntities)
        {
            if (IsEntityInsidePolylines(entity, parcelPolylines))
            {
                entitiesToRemove.Add(entity);
            }
        }

        foreach (var entity in entitiesToRemove.Distinct().ToList())
        {
            drawing.RemoveEntity(entity);
        }

        var emptyPolylinesRemoved = RemoveEmptyPolylines(drawing);

        return new SplitBoundaryCleanupResult(
            candidateEntities.Count,
            entitiesToRemove.Distinct().Count(),
            workCopiesRemoved,
            emptyPolylinesRemoved);
    }

    /// <summary>
    /// Trims the drawing to the first closed polyline on the boundary layer. Each entity is tested
    /// in a fixed order, and the first test that matches decides its fate. Lines and numbered
    /// polylines are clipped in place, other polylines are replaced by their clipped pieces, and
    /// arcs and circles are trimmed by AdjoiningCleanup. Anything else is kept only if all its key
    /// points are inside.
    /// </summary>
    private static SectionGuideTrimResult TrimSectionGuides(CadDrawing drawing)
    {
        var boundary = drawing.Entities
            .OfType<ScPolyline>()
            .FirstOrDefault(static polyline => IsClosedCgeLayer(polyline));

        // With no closed boundary polyline the drawing is unchanged and every count is zero.
        if (boundary is null)
        {
            return new SectionGuideTrimResult(0, 0, 0, 0);
        }

        var entities = drawing.Entities.ToList();
        var entitiesToRemove = new List<ScEntity>();
        var replacements = new List<ScEntity>();
        int blockReferences = 0;
        int crossingsTrimmed = 0;
        int preservedCount = 0;

        foreach (var entity in entities)
        {
            // The boundary is not tested against itself and is counted as preserved.
            if (ReferenceEquals(entity, boundary))
            {
                preservedCount++;
                continue;
            }

            // Block references are kept wherever they lie and are counted both as block references
            // and as preserved.
            if (entity is ScBlockReference)
            {
                blockReferences++;
                preservedCount++;
                continue;
            }

            // Partial entities are kept and Off entities are removed. Any other placement falls
            // through to the trims by type below.
            var placement = ClassifyEntity(entity, boundary);
            if (placement == EntityPlacement.Partial)
            {
                preservedCount++;
                continue;
            }

            if (placement == EntityPlacement.Off)
            {
                entitiesToRemove.Add(entity);
                continue;
            }

            // If ClipLineToPolygon fails, a line matches none of the later type tests and reaches
            // the key-point check.
            if (entity is ScLine line && ClipLineToPolygon(line, boundary.Vertices, out var start, out var end))
            {
                line.SetStart(start);
                line.SetEnd(end);
                crossingsTrimmed++;
                continue;
            }

            // Alternate means the polyline was reshaped in place, Extended means nothing remained
            // so it is removed, and Default means it was left as it was.
            if (entity is ScPolyline numberedPolyline && TryParsePositiveNumber(numberedPolyline.LayerName, out _))
            {
                var mode = MergeClosedPolylines(numberedPolyline, boundary);
                if (mode == PolygonClipResult.Alternate)
                {
                    crossingsTrimmed++;
                }
                else if (mode == PolygonClipResult.Extended)
                {
                    entitiesToRemove.Add(entity);
                }
                else
                {
                    preservedCount++;
                }

                continue;
            }

            // The clipped pieces are added only after all removals have been applied.
            if (entity is ScPolyline polyline && ClipPolylineToPolygon(polyline, boundary.Vertices, out var clipped))
            {
                entitiesToRemove.Add(entity);
                replacements.AddRange(clipped);
                crossingsTrimmed++;
                continue;
            }

            if (entity is ScArc arc && AdjoiningCleanup.TrimArcToBoundary(arc, boundary))
            {
                crossingsTrimmed++;
                continue;
            }

            if (entity is ScCircle circle && AdjoiningCleanup.TrimCircleToArc(drawing, circle, boundary))
            {
                crossingsTrimmed++;
                continue;
            }

            // The fallback keeps an entity only if it has key points and all of them lie inside.
            // An entity with no key points is removed.
            var vertices = KeyPoints(entity);
            if (vertices.Count > 0 && vertices.All(point => IsPointInPolygon(point, boundary.Vertices)))
            {
                preservedCount++;
                continue;
            }

            entitiesToRemove.Add(entity);
        }

        foreach (var entity in entitiesToRemove.Distinct().ToList())
        {
            drawing.RemoveEntity(entity);
        }

        foreach (var replacement in replacements)
        {
            drawing.AddEntityInternal(replacement);
        }

        var deletedCount = entitiesToRemove.Distinct().ToList().Count;

        return new SectionGuideTrimResult(
            blockReferences,
            crossingsTrimmed,
            deletedCount,
            preservedCount);
    }

    /// <summary>
    /// Clips a closed polyline to a closed boundary, both with straight sides only, and writes the
    /// result back into the polyline. Repeated and closing points are dropped first, so that the
    /// clipper gets at least three distinct corners.
    /// </summary>
    private static PolygonClipResult MergeClosedPolylines(ScPolyline polyline, ScPolyline boundary)
    {
        if (!polyline.IsClosed || !boundary.IsClosed || !HasValidSegments(polyline) || !HasValidSegments(boundary))
        {
            return PolygonClipResult.Default;
        }

        var vertices = RemoveDuplicatePoints(polyline.Vertices, 1e-6);
        var clipPolygon = RemoveDuplicatePoints(boundary.Vertices, 1e-6);
        if (vertices.Count < 3 || clipPolygon.Count < 3)
        {
            return PolygonClipResult.Default;
        }

        var clipped = RemoveDuplicatePoints(ClipPolygon(vertices, clipPolygon), 1e-6);
        // Fewer than three points are left when the polyline lies outside the boundary or only
        // touches it, and the caller then removes it.
        if (clipped.Count < 3)
        {
            return PolygonClipResult.Extended;
        }

        // The clipped ring has no repeated closing point, so the polyline is marked closed to join
        // its last vertex back to its first.
        polyline.SetVertices(clipped);
        polyline.ApplyClosedState(true);
        return PolygonClipResult.Alternate;
    }

    /// <summary>
    /// Returns true when there are at least two vertices and IsSegmentStraight accepts every
    /// segment.
    /// </summary>
    private static bool HasValidSegments(ScPolyline polyline)
    {
        if (polyline.Vertices.Count < 2)
        {
            return false;
        }

        for (int index = 0; index < polyline.SegmentCount; index++)
        {
            if (!IsSegmentStraight(polyline, index))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Each point within tolerance of the last kept point is dropped, and then the last point is
    /// dropped if it matches the first. For example, A, A, B, C, A becomes A, B, C. Only neighbours
    /// are compared, so a repeat elsewhere in the ring stays.
    /// </summary>
    private static List<ScPoint> RemoveDuplicatePoints(IReadOnlyList<ScPoint> points, double tolerance)
    {
        var result = new List<ScPoint>();
        foreach (var point in points)
        {
            if (result.Count == 0 || ScPoint.Distance(result[^1], point) > tolerance)
            {
                result.Add(point);
            }
        }

        if (result.Count > 1 && ScPoint.Distance(result[0], result[^1]) <= tolerance)
        {
            result.RemoveAt(result.Count - 1);
        }

        return result;
    }

    /// <summary>
    /// The subject ring is cut against each clip edge in turn, and the output of one edge is the
    /// input of the next. An entering edge adds its crossing and current, an edge staying inside
    /// adds current, and an exiting edge adds only its crossing.
    /// </summary>
    private static List<ScPoint> ClipPolygon(List<ScPoint> subject, List<ScPoint> clipPolygon)
    {
        var vertices = subject.ToList();
        if (vertices.Count == 0 || clipPolygon.Count < 3)
        {
            return new List<ScPoint>();
        }

        // Which side of an edge counts as inside depends on the winding, so the winding is read
        // once from the sign of the area.
        var boundaryIsCounterClockwise = GetSignedArea(clipPolygon) >= 0d;
        for (int clipIndex = 0; clipIndex < clipPolygon.Count; clipIndex++)
        {
            var clipStart = clipPolygon[clipIndex];
            var clipEnd = clipPolygon[(clipIndex + 1) % clipPolygon.Count];
            var inputVertices = vertices.ToList();
            vertices.Clear();
            if (inputVertices.Count == 0)
            {
                break;
            }

            // Starting previous at the last vertex makes the closing edge part of each pass.
            var previous = inputVertices[^1];
            foreach (var current in inputVertices)
            {
                bool currentInside = IsOnInsideSide(current, clipStart, clipEnd, boundaryIsCounterClockwise);
                bool previousInside = IsOnInsideSide(previous, clipStart, clipEnd, boundaryIsCounterClockwise);

                if (currentInside)
                {
                    // Parallel edges give no crossing, and then only current is added.
                    if (!previousInside && TryIntersectLines(previous, current, clipStart, clipEnd, out var intersection))
                    {
                        vertices.Add(intersection);
                    }

                    vertices.Add(current);
                }
                else if (previousInside && TryIntersectLines(previous, current, clipStart, clipEnd, out var exit))
                {
                    vertices.Add(exit);
                }

                previous = current;
            }
        }

        return vertices;
    }

    /// <summary>
    /// This is the shoelace formula: the result is positive for counter-clockwise rings in a y-up
    /// plane, negative for clockwise ones, and 0 below three points. For example, (0,0), (1,0),
    /// (1,1), (0,1) sum to 2, which gives area 1.
    /// </summary>
    private static double GetSignedArea(IReadOnlyList<ScPoint> polygon)
    {
        if (polygon.Count < 3)
        {
            return 0d;
        }

        double sum = 0d;
        for (int index = 0; index < polygon.Count; index++)
        {
            var current = polygon[index];
            var next = polygon[(index + 1) % polygon.Count];
            sum += current.PreciseX * next.PreciseY - next.PreciseX * current.PreciseY;
        }

        return sum * 0.5d;
    }

    /// <summary>
    /// The cross product is positive when the point is left of the edge. Left is inside for a
    /// counter-clockwise boundary, and the 1e-9 slack counts points on the edge as inside. For
    /// example, edge (0,0) to (1,0) with point (0.5, 1) gives cross 1.
    /// </summary>
    private static bool IsOnInsideSide(ScPoint point, ScPoint edgeStart, ScPoint edgeEnd, bool counterClockwiseBoundary)
    {
        var cross = (edgeEnd.PreciseX - edgeStart.PreciseX) * (point.PreciseY - edgeStart.PreciseY)
            - (edgeEnd.PreciseY - edgeStart.PreciseY) * (point.PreciseX - edgeStart.PreciseX);

        return counterClockwiseBoundary ? cross >= -1e-9 : cross <= 1e-9;
    }

    /// <summary>
    /// Intersects the two infinite lines, so the point may lie beyond either segment. A denominator
    /// under 1e-12 returns false, and the result has Z 0. For example, (0,-1)-(0,1) and
    /// (-1,0)-(1,0) give denominator -4 and the point (0, 0).
    /// </summary>
    private static bool TryIntersectLines(ScPoint startA, ScPoint endA, ScPoint startB, ScPoint endB, out ScPoint intersection)
    {
        var x1 = startA.PreciseX;
        var y1 = startA.PreciseY;
        var x2 = endA.PreciseX;
        var y2 = endA.PreciseY;
        var x3 = startB.PreciseX;
        var y3 = startB.PreciseY;
        var x4 = endB.PreciseX;
        var y4 = endB.PreciseY;

        var denominator = (x1 - x2) * (y3 - y4) - (y1 - y2) * (x3 - x4);
        if (Math.Abs(denominator) < 1e-12)
        {
            intersection = default;
            return false;
        }

        var xy = x1 * y2 - y1 * x2;
        var zw = x3 * y4 - y3 * x4;
        var px = (xy * (x3 - x4) - (x1 - x2) * zw) / denominator;
        var py = (xy * (y3 - y4) - (y1 - y2) * zw) / denominator;

        intersection = new ScPoint(px, py, 0d);
        return true;
    }

    /// <summary>
    /// On the adjoining layer, circles, wipeouts and polylines that look like discretized circles
    /// are deleted, and every other polyline is replaced by its segment lines. Lines with matching
    /// coordinates are then reduced to one. The rest go through RemoveDuplicateLines,
    /// RemoveCoveredLines and RemoveLinesOnPolylines in that order.
    /// </summary>
    private static AdjoiningParcelLineOverlayCleanupResult CleanAdjoiningParcelOverlays(CadDrawing drawing)
    {
        var entitiesToRemove = new List<ScEntity>();
        var segmentLines = new List<ScLine>();
        int circlesRemoved = 0;
        int wipeoutsRemoved = 0;
        int discretizedCirclesRemoved = 0;
        int decomposedPolylineCount = 0;

        // Entities of other types, plain lines included, stay and are handled by the deduplication
        // below.
        foreach (var entity in drawing.Entities.Where(static e => IsOnLinesLayer(e)).ToList())
        {
            if (entity is ScCircle)
            {
                entitiesToRemove.Add(entity);
                circlesRemoved++;
                continue;
            }

            if (entity is ScWipeout)
            {
                entitiesToRemove.Add(entity);
                wipeoutsRemoved++;
                continue;
            }

            if (entity is not ScPolyline polyline)
            {
                continue;
            }

            if (IsDiscretizedCircle(polyline))
            {
                entitiesToRemove.Add(entity);
                discretizedCirclesRemoved++;
                continue;
            }

            // Segments are read while the polyline is still in the drawing and are added only
            // after all removals.
            foreach (var line in GetPolylineSegments(polyline))
            {
                segmentLines.Add(line);
            }

            entitiesToRemove.Add(entity);
            decomposedPolylineCount++;
        }

        foreach (var entity in entitiesToRemove.Distinct().ToList())
        {
            drawing.RemoveEntity(entity);
        }

        foreach (var line in segmentLines)
        {
            drawing.AddEntityInternal(line);
        }

        // The layer is queried again, so the new segment lines join the lines already there.
        var duplicateLines = drawing.Entities
            .OfType<ScLine>()
            .Where(static line => IsOnLinesLayerA(line))
            .ToList();

        var dedupedByCoordinates = new Dictionary<string, ScLine>(StringComparer.Ordinal);
        int exactDuplicateCount = 0;
        var exactDuplicatesToRemove = new List<ScLine>();
        foreach (var line in duplicateLines)
        {
            // The first line with a given key is kept, and each later line with that key is
            // removed.
            var key = MakeSegmentKey(line.Start, line.End, 0.001);
            if (dedupedByCoordinates.ContainsKey(key))
            {
                exactDuplicatesToRemove.Add(line);
                exactDuplicateCount++;
                continue;
            }

            dedupedByCoordinates[key] = line;
        }

        foreach (var line in exactDuplicatesToRemove)
        {
            drawing.RemoveEntity(line);
        }

        // Only lines still in the drawing are passed on, and the list is filtered again after each
        // stage.
        var remainingLines = dedupedByCoordinates.Values
            .Where(line => drawing.Entities.Contains(line))
            .ToList();

        var duplicateLinesRemoved = RemoveDuplicateLines(drawing, remainingLines);

        remainingLines = remainingLines
            .Where(line => drawing.Entities.Contains(line))
            .ToList();

        var coveredLinesRemoved = RemoveCoveredLines(drawing, remainingLines);

        // This stage is given only the drawing and reports three further counts.
        var linesOnPolylinesRemoved = RemoveLinesOnPolylines(drawing, out var lineCountA, out var lineCountB, out var lineCountC);

        return new AdjoiningParcelLineOverlayCleanupResult(
            circlesRemoved,
            wipeoutsRemoved,
            discretizedCirclesRemoved,
            decomposedPolylineCount,
            segmentLines.Count,
            exactDuplicateCount,
            duplicateLinesRemoved,
            coveredLinesRemoved,
            lineCountA,
            lineCountB,
            lineCountC,
            linesOnPolylinesRemoved);
    }

    /// <summary>
    /// A closed polyline with straight sides counts as a discretized circle when more than ten of
    /// its segments have about the same length. Buckets are 2 percent of the average length wide,
    /// and at least 0.001. For example, 36 segments of about 1.0 give a bucket size of 0.02, all of
    /// them round to 1.0, and the result is true.
    /// </summary>
    private static bool IsDiscretizedCircle(ScPolyline polyline)
    {
        if (!polyline.IsClosed || polyline.SegmentCount <= 10)
        {
            return false;
        }

        var lengths = new List<double>();
        for (var index = 0; index < polyline.SegmentCount; index++)
        {
            if (!IsSegmentStraight(polyline, index) || !polyline.TryGetSegment(index, out var start, out var end))
            {
                return false;
            }

            var length = ScPoint.PreciseDistance(start, end);
            if (length > 0.001)
            {
                lengths.Add(length);
            }
        }

        // Segments of 0.001 or less are skipped, so the count is checked again here.
        if (lengths.Count <= 10)
        {
            return false;
        }

        var averageLength = lengths.Sum() / lengths.Count;
        var lengthBucketSize = Math.Max(0.001, averageLength * 0.02);
        var lengthBuckets = new Dictionary<double, int>();
        foreach (var length in lengths)
        {
            var key = Math.Round(length / lengthBucketSize) * lengthBucketSize;
            lengthBuckets[key] = lengthBuckets.GetValueOrDefault(key) + 1;
        }

        return lengthBuckets.Values.DefaultIfEmpty(0).Max() > 10;
    }

    /// <summary>
    /// Yields lazily one line per readable segment longer than 1e-9. Each line carries the
    /// polyline's layer, color, line type, weight, scale and XData.
    /// </summary>
    private static IEnumerable<ScLine> GetPolylineSegments(ScPolyline polyline)
    {
        for (var index = 0; index < polyline.SegmentCount; index++)
        {
            if (!polyline.TryGetSegment(index, out var start, out var end))
            {
                continue;
            }

            if (ScPoint.PreciseDistance(start, end) <= 1e-9)
            {
                continue;
            }

            var line = new ScLine(
                start,
                end,
                polyline.LayerName,
                polyline.ColorName,
                polyline.LineTypeName,
                polyline.LineWeight);
            line.SetLineTypeScale(polyline.LineTypeScale);
            line.SetXData(polyline.XData);
            yield return line;
        }
    }

    /// <summary>
    /// The layer name is compared case-insensitively with ParcelLineAdjoin. IsOnLinesLayerA and
    /// IsOnLinesLayerMatch2 apply the same test.
    /// </summary>
    private static bool IsOnLinesLayer(ScEntity entity)
        => entity.LayerName.Equals(ParcelLineAdjoin, StringComparison.OrdinalIgnoreCase);

    private static bool IsOnLinesLayerA(ScLine line) => IsOnLinesLayer(line);

    private static bool IsOnLinesLayerMatch2(ScLine line) => IsOnLinesLayer(line);

    // The split boundaries are the parcel outlines on the parcel layer, the same polylines
    // RemoveMatchingPolylines deletes where they cross a right of way.
    private static bool IsOnCglLayer(ScPolyline polyline)
        => polyline.LayerName.Equals(StringTable.ParcelLayer(), StringComparison.OrdinalIgnoreCase);

    // The adjoining parcel copies are the polylines on the adjoining parcel line layer.
    private static bool IsOnCgLLayer(ScPolyline polyline) => IsOnLinesLayer(polyline);

    // Adjoining parcel numbers left inside an adjoining copy are the work copies counted in
    // AdjoiningParcelNoDeleted.
    private static bool IsOnBbiLayer(ScEntity entity)
        => entity.LayerName.Equals(AdjoiningParcelNoLayer, StringComparison.OrdinalIgnoreCase);

    // The closed outline on the boundary layer is the one the section guides are trimmed to.
    private static bool IsClosedCgeLayer(ScPolyline polyline)
        => polyline.IsClosed && polyline.LayerName.Equals(StringTable.Cge(), StringComparison.OrdinalIgnoreCase);
}
