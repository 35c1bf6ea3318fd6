/*
 * Splits the open lines and polylines that the selected line or polyline crosses, so each crossed
 * entity becomes separate pieces at the crossing points. BreakAtIntersections scans a snapshot of
 * the drawing's entities and, for each visible candidate, computes fragments by intersecting its
 * segments with the selected entity's segments. Nothing in the drawing changes until every
 * candidate has been checked. Then one undo checkpoint is recorded, each crossed entity is swapped
 * for its fragments, and everything is selected. Crossings at an endpoint or vertex of the entity
 * being split, and parallel or overlapping segments, produce no break.
 */
using Avalonia;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Services;

namespace CadImport;

public static class IntersectionBreaker
{
    /// <summary>
    /// Absolute tolerance used both for the cross-product denominator and for point distances in
    /// drawing units.
    /// </summary>
    private const double ParameterEpsilon = 1e-6;
    /// <summary>
    /// Tolerance on the 0..1 segment parameter, used for endpoint exclusion and for deduplicating
    /// hits.
    /// </summary>
    private const double NarrowParameterEpsilon = 1e-8;

    /// <summary>
    /// The selected entity itself is never split; it only acts as the cutter for every other line
    /// or polyline.
    /// </summary>
    public static BreakAtIntersectionsResult BreakAtIntersections(CadDrawing document, ScEntity selectedEntity)
    {
        if (selectedEntity is not ScLine and not ScPolyline)
        {
            return new BreakAtIntersectionsResult(0, 0, CadLanguageService.T("Cad.Command.Option.Break.Unsupported"), null);
        }

        // Gathers every result first, so the document is only changed once all intersections are
        // known.
        List<(ScEntity Entity, IReadOnlyList<ScEntity> Fragments)> changes = [];
        foreach (ScEntity otherEntity in document.Entities.ToList())
        {
            // IsBreakable also limits candidates to visible entities inside the last rendered
            // view, when such a view exists.
            if (ReferenceEquals(otherEntity, selectedEntity) || otherEntity is not (ScLine or ScPolyline) || !IsBreakable(document, otherEntity))
            {
                continue;
            }

            IReadOnlyList<ScEntity> fragments = otherEntity switch
            {
                ScLine otherLine => BreakLineEntity(otherLine, selectedEntity),
                ScPolyline otherPolyline => BreakPolylineEntity(otherPolyline, selectedEntity),
                _ => []
            };

            // A single fragment means no real split, so that entity is left untouched.
            if (fragments.Count > 1)
            {
                changes.Add((otherEntity, fragments));
            }
        }

        if (changes.Count == 0)
        {
            return new BreakAtIntersectionsResult(0, 0, CadLanguageService.T("Cad.Command.Option.Break.NoIntersection"), null);
        }

        // The checkpoint is taken only when there is something to change and before the first
        // removal.
        document.RecordUndoCheckpoint();
        int removedCount = 0;
        foreach ((ScEntity entity, IReadOnlyList<ScEntity> fragments) in changes)
        {
            document.RemoveEntity(entity);
            foreach (ScEntity fragment in fragments)
            {
                document.AddEntityInternal(fragment);
                // Despite its name, this counts fragments added, and it is reported as the created
                // fragment count.
                removedCount++;
            }
        }

        // Selects every entity in the drawing, including the new fragments.
        document.Selection.SetSelection(document.Entities, null);
        document.MarkDirty();

        int touchedEntityCount = changes.Count;
        int createdFragmentCount = removedCount;
        return new BreakAtIntersectionsResult(
            touchedEntityCount,
            createdFragmentCount,
            CadLanguageService.Format("Cad.Command.Option.Break.Done", changes.Count, removedCount),
            null);
    }

    /// <summary>
    /// Hidden entities are never split. With no recorded view bounds, every visible entity
    /// qualifies; otherwise it must overlap them.
    /// </summary>
    private static bool IsBreakable(CadDrawing document, ScEntity entity)
    {
        if (!document.IsEntityVisible(entity))
        {
            return false;
        }

        return document.LastRenderedWorldViewBounds is not { } viewBounds || entity.OverlapsRect(viewBounds);
    }

    /// <summary>
    /// Splits the given line, the first argument, at the points where the second entity crosses it.
    /// The result is empty when nothing crosses it.
    /// </summary>
    private static IReadOnlyList<ScEntity> BreakLineEntity(ScLine selectedLine, ScEntity otherEntity)
    {
        List<double> parameters = [];
        foreach ((ScPoint otherStart, ScPoint otherEnd) in EnumerateSegments(otherEntity))
        {
            // Only hits strictly inside this line count, so a crossing at its own start or end
            // does not split it.
            if (!TrySegmentIntersection(selectedLine.Start, selectedLine.End, otherStart, otherEnd, out ScPoint _, out double selectedParameter, out double otherParameter)
                || !IsInteriorBreakParameter(selectedParameter)
                || !IsParameterOnSegment(otherParameter))
            {
                continue;
            }

            AddUniqueParameter(parameters, selectedParameter);
        }

        if (parameters.Count == 0)
        {
            return [];
        }

        // Sorting along the line lets consecutive break points form the pieces in order from Start
        // to End.
        parameters.Sort();
        List<ScPoint> breakPoints = [selectedLine.Start];
        breakPoints.AddRange(parameters.Select(parameter => Interpolate(selectedLine.Start, selectedLine.End, parameter)));
        breakPoints.Add(selectedLine.End);

        List<ScEntity> fragments = [];
        // Skips zero-length pieces. For example, hits at 0.25 and 0.75 on a line give three
        // pieces.
        for (int index = 0; index < breakPoints.Count - 1; index++)
        {
            if (!AreClose(breakPoints[index], breakPoints[index + 1]))
            {
                fragments.Add(CreateLineFragment(selectedLine, breakPoints[index], breakPoints[index + 1]));
            }
        }

        return fragments;
    }

    /// <summary>
    /// Closed or empty polylines are never split. Otherwise the hits are collected per segment and
    /// the vertices are walked to cut pieces at each hit.
    /// </summary>
    private static IReadOnlyList<ScEntity> BreakPolylineEntity(ScPolyline selectedPolyline, ScEntity otherEntity)
    {
        if (selectedPolyline.IsClosed || selectedPolyline.SegmentCount == 0)
        {
            return [];
        }

        List<IntersectionHit> intersections = [];
        for (int segmentIndex = 0; segmentIndex < selectedPolyline.SegmentCount; segmentIndex++)
        {
            if (!selectedPolyline.TryGetSegment(segmentIndex, out ScPoint selectedStart, out ScPoint selectedEnd))
            {
                continue;
            }

            foreach ((ScPoint otherStart, ScPoint otherEnd) in EnumerateSegments(otherEntity))
            {
                if (!TrySegmentIntersection(selectedStart, selectedEnd, otherStart, otherEnd, out ScPoint breakPoint, out double selectedParameter, out double otherParameter)
                    || !IsInteriorBreakParameter(selectedParameter)
                    || !IsParameterOnSegment(otherParameter)
                    || intersections.Any(existing => existing.SegmentIndex == segmentIndex
                        && Math.Abs(existing.Parameter - selectedParameter) <= NarrowParameterEpsilon))
                {
                    continue;
                }

                intersections.Add(new IntersectionHit(segmentIndex, selectedParameter, breakPoint));
            }
        }

        if (intersections.Count == 0)
        {
            return [];
        }

        // Ordering by segment, then by parameter, puts the hits in the order met when walking from
        // the first vertex.
        intersections = intersections
            .OrderBy(intersection => intersection.SegmentIndex)
            .ThenBy(intersection => intersection.Parameter)
            .ToList();

        List<ScEntity> fragments = [];
        List<ScPoint> currentFragment = [selectedPolyline.Vertices[0]];

        for (int segmentIndex = 0; segmentIndex < selectedPolyline.SegmentCount; segmentIndex++)
        {
            // Consumes the hits from the front. Each one closes the current piece and starts the
            // next at the same point.
            while (intersections.Count > 0 && intersections[0].SegmentIndex == segmentIndex)
            {
                ScPoint breakPoint = intersections[0].Point;
                AddPoint(currentFragment, breakPoint);
                AddCompletedPolylineFragment(selectedPolyline, currentFragment, fragments);
                currentFragment = [breakPoint];
                intersections.RemoveAt(0);
            }

            // Assumes the vertex after each segment index exists, as it does for the open
            // polylines reaching this loop.
            AddPoint(currentFragment, selectedPolyline.Vertices[segmentIndex + 1]);
        }

        AddCompletedPolylineFragment(selectedPolyline, currentFragment, fragments);

        // An empty result tells the caller that the polyline stays as it is.
        return fragments.Count <= 1 ? [] : fragments;
    }

    /// <summary>
    /// Gives a line as one segment and a polyline as its retrievable segments. Any other entity
    /// gives none.
    /// </summary>
    private static IEnumerable<(ScPoint Start, ScPoint End)> EnumerateSegments(ScEntity entity)
    {
        if (entity is ScLine line)
        {
            yield return (line.Start, line.End);
            yield break;
        }

        if (entity is not ScPolyline polyline)
        {
            yield break;
        }

        for (int segmentIndex = 0; segmentIndex < polyline.SegmentCount; segmentIndex++)
        {
            if (polyline.TryGetSegment(segmentIndex, out ScPoint start, out ScPoint end))
            {
                yield return (start, end);
            }
        }
    }

    /// <summary>
    /// Solves start + t·delta for both segments with 2D cross products. For (0,0)-(2,0) and
    /// (1,-1)-(1,1): denominator 4, both parameters 0.5, point (1,0).
    /// </summary>
    private static bool TrySegmentIntersection(
        ScPoint firstStart,
        ScPoint firstEnd,
        ScPoint secondStart,
        ScPoint secondEnd,
        out ScPoint point,
        out double firstParameter,
        out double secondParameter)
    {
        point = default;
        firstParameter = 0;
        secondParameter = 0;

        double firstDeltaX = firstEnd.PreciseX - firstStart.PreciseX;
        double firstDeltaY = firstEnd.PreciseY - firstStart.PreciseY;
        double secondDeltaX = secondEnd.PreciseX - secondStart.PreciseX;
        double secondDeltaY = secondEnd.PreciseY - secondStart.PreciseY;
        double denominator = Cross(firstDeltaX, firstDeltaY, secondDeltaX, secondDeltaY);
        // Parallel or collinear segments have a near-zero denominator and are reported as not
        // crossing. Because this bound is absolute, very short segments that are almost parallel
        // are rejected too.
        if (Math.Abs(denominator) <= ParameterEpsilon)
        {
            return false;
        }

        double startDeltaX = secondStart.PreciseX - firstStart.PreciseX;
        double startDeltaY = secondStart.PreciseY - firstStart.PreciseY;
        firstParameter = Cross(startDeltaX, startDeltaY, secondDeltaX, secondDeltaY) / denominator;
        secondParameter = Cross(startDeltaX, startDeltaY, firstDeltaX, firstDeltaY) / denominator;

        // Allows a tiny overshoot past either end, so crossings at endpoints still count here
        // before the interior check.
        if (!IsParameterOnSegment(firstParameter) || !IsParameterOnSegment(secondParameter))
        {
            return false;
        }

        point = Interpolate(firstStart, firstEnd, firstParameter);
        return true;
    }

    /// <summary>
    /// Excludes the ends, so a cut never happens at an existing endpoint.
    /// </summary>
    private static bool IsInteriorBreakParameter(double parameter)
    {
        return parameter > NarrowParameterEpsilon && parameter < 1.0 - NarrowParameterEpsilon;
    }

    private static bool IsParameterOnSegment(double parameter)
    {
        return parameter >= -NarrowParameterEpsilon && parameter <= 1.0 + NarrowParameterEpsilon;
    }

    private static void AddUniqueParameter(List<double> parameters, double parameter)
    {
        if (!parameters.Any(existing => Math.Abs(existing - parameter) <= NarrowParameterEpsilon))
        {
            parameters.Add(parameter);
        }
    }

    /// <summary>
    /// Ignores a point that nearly coincides with the last one, which avoids zero-length segments
    /// when a hit lies next to a vertex.
    /// </summary>
    private static void AddPoint(List<ScPoint> points, ScPoint point)
    {
        if (points.Count == 0 || !AreClose(points[^1], point))
        {
            points.Add(point);
        }
    }

    private static void AddCompletedPolylineFragment(ScPolyline source, IReadOnlyList<ScPoint> points, List<ScEntity> fragments)
    {
        // Drops pieces with fewer than two points, as well as pieces whose ends coincide.
        if (points.Count < 2 || AreClose(points[0], points[^1]))
        {
            return;
        }

        // The new piece copies layer, color, line type, weight and width from the source and is
        // always open.
        ScPolyline fragment = new(
            points,
            source.LayerName,
            source.ColorName,
            source.LineTypeName,
            source.LineWeight,
            false,
            source.ConstantWidth,
            null,
            null);
        fragment.SetLineTypeScale(source.LineTypeScale);
        // The linetype scale and XData are carried over so the pieces keep the source's settings.
        fragment.SetXData(source.XData);
        fragments.Add(fragment);
    }

    private static ScLine CreateLineFragment(ScLine source, ScPoint start, ScPoint end)
    {
        ScLine fragment = new(start, end, source.LayerName, source.ColorName, source.LineTypeName, source.LineWeight);
        fragment.SetLineTypeScale(source.LineTypeScale);
        fragment.SetXData(source.XData);
        return fragment;
    }

    private static ScPoint Interpolate(ScPoint start, ScPoint end, double parameter)
    {
        // Z is always set to zero, so any elevation on the source points is not kept.
        return new ScPoint(
            start.PreciseX + ((end.PreciseX - start.PreciseX) * parameter),
            start.PreciseY + ((end.PreciseY - start.PreciseY) * parameter),
            0d);
    }

    private static bool AreClose(ScPoint left, ScPoint right)
    {
        return ScPoint.PreciseDistance(left, right) <= ParameterEpsilon;
    }

    private static double Cross(double firstX, double firstY, double secondX, double secondY)
    {
        return (firstX * secondY) - (firstY * secondX);
    }

    /// <summary>
    /// One crossing on a polyline: the index of the segment it lies on, its parameter along that
    /// segment, and the point itself.
    /// </summary>
    private sealed record IntersectionHit(int SegmentIndex, double Parameter, ScPoint Point);
}
