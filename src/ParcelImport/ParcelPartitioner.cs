/*
 * Splits a closed polygon into lots of requested areas. PartitionPolygon checks the polygon, then
 * routes to an equal-area path or a simple path; both reduce the request to a list of lot areas
 * that CutByAreas turns into cuts by parallel lines, or to one fan cut from the first vertex. Cut
 * positions are found by bisecting along an axis taken from the first edge, and each lot is the
 * polygon clipped to the band between two positions. Outcomes travel back as an out message plus a
 * lot list, where an empty list means failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models;
using GalriNor.App.Services.Parcel;

namespace ParcelImport;

/// <summary>
/// Performs local closed-polygon area partitioning for selected parcel/CAD data.
/// </summary>
public sealed class ParcelPartitioner
{
    /// <summary>
    /// Used only for ComputeSignedArea; every caller takes Math.Abs, so vertex winding order does
    /// not affect any area check.
    /// </summary>
    private readonly BearingMath _areaCalculator = new();

    public ParcelSubdivisionResult PartitionPolygon(ScPolyline selectedPolygon, ParcelPartitionOptions options)
    {
        // Open polylines and shapes with fewer than three vertices are rejected before any area
        // work.
        if (!selectedPolygon.IsClosed || selectedPolygon.Vertices.Count < 3)
        {
            return ParcelSubdivisionResult.Failure("选中实体必须是闭合多边形，不能使用开口线。");
        }

        // The 0.001 threshold matches the one AddLot uses to discard degenerate lots.
        var originalArea = Math.Abs(_areaCalculator.ComputeSignedArea(selectedPolygon.Vertices));
        if (originalArea <= 0.001)
        {
            return ParcelSubdivisionResult.Failure("原宗地实体面积过小，无法进行“面积划分”。");
        }

        var lots = options.Mode == PartitionMode.Distribute
            ? DivideInEqualArea(selectedPolygon, options, originalArea, out var message)
            : DivideSimple(selectedPolygon, options, originalArea, out message);

        // Success depends only on whether lots came back; the message is whatever the chosen path
        // set.
        return lots.Count > 0
            ? new ParcelSubdivisionResult(true, message, lots)
            : ParcelSubdivisionResult.Failure(message);
    }

    /// <summary>
    /// Fans the polygon into triangles from vertex 0: n vertices give at most n-2 triangles, e.g. a
    /// pentagon asked for 5 parts yields (0,1,2), (0,2,3), (0,3,4). Only the first actualCount
    /// triangles are returned, so fewer parts than n-2 cover only part of the polygon.
    /// </summary>
    public IReadOnlyList<ScPolyline> SplitIntoTriangles(ScPolyline selectedPolygon, int numberOfParts)
    {
        if (!selectedPolygon.IsClosed || selectedPolygon.Vertices.Count < 3 || numberOfParts < 2)
        {
            return Array.Empty<ScPolyline>();
        }

        var sourceVertices = selectedPolygon.Vertices;
        var start = sourceVertices[0];
        var splitPointCount = sourceVertices.Count - 2;
        var actualCount = Math.Min(numberOfParts, splitPointCount);
        var lots = new List<ScPolyline>(actualCount);
        for (var i = 0; i < actualCount; i++)
        {
            var split1 = i + 1;
            var split2 = i + 2;
            lots.Add(new ScPolyline(new[] { start, sourceVertices[split1], sourceVertices[split2] },
                "#337EB3", "#337EB3", "#337EB3", -1, true, 0f));
        }

        return lots;
    }

    /// <summary>
    /// Only an area-mode offset with a positive TargetArea produces lots on the Offset branch.
    /// Adjust uses AdjustmentArea and needs AdjustArea set; any other operation uses TargetArea.
    /// The band cut outside the Offset branch always measures perpendicular to the first edge and
    /// ignores ComplexDirection.
    /// </summary>
    private IReadOnlyList<ScPolyline> DivideSimple(ScPolyline polygon, ParcelPartitionOptions options, double originalArea, out string message)
    {
        message = string.Empty;
        if (options.SimpleOperation == PartitionSimpleOperation.Offset)
        {
            if (options.OffsetMode == PartitionOffsetMode.Area && options.TargetArea > 0)
            {
                // A one-element area list gives one cut and so two lots.
                var areaLots = CutByAreas(polygon.Vertices, [options.TargetArea], GetCutDirection(polygon, options.ComplexDirection), out message);
                if (areaLots.Count > 0)
                {
                    // The success message places the lot count between two table strings.
                    message = $"{StringTable.bKQ()}{areaLots.Count}{StringTable.cLn()}";
                }

                return areaLots;
            }

            message = StringTable.cLm();
            return Array.Empty<ScPolyline>();
        }

        if (options.SimpleOperation == PartitionSimpleOperation.Adjust && !options.AdjustArea)
        {
            message = StringTable.cLN();
            return Array.Empty<ScPolyline>();
        }

        var targetArea = options.SimpleOperation == PartitionSimpleOperation.Adjust ? options.AdjustmentArea : options.TargetArea;
        if (!ValidateArea(targetArea, originalArea, out message))
        {
            return Array.Empty<ScPolyline>();
        }

        var lots = options.CutMethod == PartitionCutMethod.FromVertex
            ? CutFromVertex(polygon.Vertices, targetArea, out message)
            : CutByAreas(polygon.Vertices, [targetArea], GetCutDirection(polygon, PartitionComplexDirection.Perpendicular), out message);
        if (lots.Count > 0)
        {
            message = $"{StringTable.bKQ()}{lots.Count}{StringTable.cLn()}";
        }

        return lots;
    }

    private IReadOnlyList<ScPolyline> DivideInEqualArea(ScPolyline polygon, ParcelPartitionOptions options, double originalArea, out string message)
    {
        message = string.Empty;
        var areas = new List<double>();
        if (options.ComplexMethod == PartitionComplexMethod.ByCount)
        {
            if (options.NumberOfPortions < 2)
            {
                message = StringTable.cLO();
                return Array.Empty<ScPolyline>();
            }

            // n portions need only n-1 cuts; the last lot takes what remains. E.g. area 100 in 4
            // parts gives [25, 25, 25], cut at cumulative 25, 50 and 75.
            var portionArea = originalArea / options.NumberOfPortions;
            for (var i = 0; i < options.NumberOfPortions - 1; i++)
            {
                areas.Add(portionArea);
            }
        }
        else
        {
            if (!ValidateArea(options.AreaPerPortion, originalArea, out message))
            {
                return Array.Empty<ScPolyline>();
            }

            // E.g. area 100 with 30 per portion gives count 3.
            var count = (int)Math.Floor(originalArea / options.AreaPerPortion);
            if (count < 1)
            {
                message = StringTable.cLo();
                return Array.Empty<ScPolyline>();
            }

            // Spreads the whole area evenly over count lots: 100 / 3 = 33.33 twice, leaving a
            // third lot of 33.33.
            if (options.DistributeRemainder && count >= 2)
            {
                var portionArea = originalArea / count;
                for (var i = 0; i < count - 1; i++)
                {
                    areas.Add(portionArea);
                }
            }
            else
            {
                for (var i = 0; i < count; i++)
                {
                    areas.Add(options.AreaPerPortion);
                }

                // Full-size portions leave a smaller last lot, e.g. 30, 30, 30 on 100 gives a
                // fourth lot of 10. When they fill the area exactly (4 × 25 on 100) the last entry
                // is dropped, because CutByAreas rejects a sum equal to the total area.
                if (areas.Sum() >= originalArea - 0.001 && areas.Count > 0)
                {
                    areas.RemoveAt(areas.Count - 1);
                }
            }
        }

        var lots = CutByAreas(polygon.Vertices, areas, GetCutDirection(polygon, options.ComplexDirection), out message);
        if (lots.Count > 0)
        {
            message = $"{StringTable.bKQ()}{lots.Count}{StringTable.cLn()}";
        }

        return lots;
    }

    private IReadOnlyList<ScPolyline> CutByOffset(ScPolyline polygon, double offset, PartitionComplexDirection complexDirection, out string message)
    {
        message = string.Empty;
        if (offset <= 0)
        {
            message = StringTable.cLP();
            return Array.Empty<ScPolyline>();
        }

        var direction = GetCutDirection(polygon, complexDirection);
        var (min, max) = GetProjectionRange(polygon.Vertices, direction);
        var cut = min + offset;
        if (cut <= min || cut >= max)
        {
            message = StringTable.cLp();
            return Array.Empty<ScPolyline>();
        }

        var lots = new List<ScPolyline>();
        AddLot(lots, ClipBand(polygon.Vertices, direction, min, cut));
        AddLot(lots, ClipBand(polygon.Vertices, direction, cut, max));
        if (lots.Count < 2)
        {
            message = StringTable.cLQ();
            return Array.Empty<ScPolyline>();
        }

        message = $"{StringTable.bKQ()}{lots.Count}{StringTable.cLn()}";
        return lots;
    }

    /// <summary>
    /// Areas are consecutive lot sizes turned into running totals; each cut position is bisected
    /// independently from min. E.g. [25, 25, 25] on area 100 gives targets 25, 50, 75 and bands
    /// [min,c1], [c1,c2], [c2,c3], [c3,max].
    /// </summary>
    private IReadOnlyList<ScPolyline> CutByAreas(IReadOnlyList<ScPoint> vertices, IReadOnlyList<double> areas, ScPoint direction, out string message)
    {
        message = string.Empty;
        var totalArea = Math.Abs(_areaCalculator.ComputeSignedArea(vertices));
        if (areas.Count == 0)
        {
            message = StringTable.cLq();
            return Array.Empty<ScPolyline>();
        }

        // A sum equal to the total would leave the last band with no area.
        if (areas.Sum() >= totalArea)
        {
            message = StringTable.cLR();
            return Array.Empty<ScPolyline>();
        }

        var (min, max) = GetProjectionRange(vertices, direction);
        var cuts = new List<double>();
        var cumulativeArea = 0.0;
        foreach (var area in areas)
        {
            cumulativeArea += area;
            // After the sum check this mainly catches non-positive running totals, such as a first
            // entry of 0.
            if (!ValidateArea(cumulativeArea, totalArea, out message))
            {
                return Array.Empty<ScPolyline>();
            }

            cuts.Add(FindCutPosition(vertices, direction, min, max, cumulativeArea));
        }

        var lots = new List<ScPolyline>();
        var previous = min;
        foreach (var cut in cuts)
        {
            AddLot(lots, ClipBand(vertices, direction, previous, cut));
            previous = cut;
        }

        AddLot(lots, ClipBand(vertices, direction, previous, max));
        // AddLot drops degenerate bands, so the result can have fewer than areas.Count + 1 lots;
        // only fewer than two is treated as failure.
        if (lots.Count < 2)
        {
            message = StringTable.cLr();
            return Array.Empty<ScPolyline>();
        }

        return lots;
    }

    /// <summary>
    /// Walks the fan triangles (v0, vi, vi+1), adding up their areas until the target falls inside
    /// one, then places the cut point on edge vi→vi+1. Triangle area grows linearly along that
    /// edge, so the fraction t gives the remaining area exactly. E.g. triangles 40 and 30 with
    /// target 55: t = (55 - 40) / 30 = 0.5, the midpoint of edge v2→v3.
    /// </summary>
    private IReadOnlyList<ScPolyline> CutFromVertex(IReadOnlyList<ScPoint> vertices, double targetArea, out string message)
    {
        message = string.Empty;
        var totalArea = Math.Abs(_areaCalculator.ComputeSignedArea(vertices));
        if (!ValidateArea(targetArea, totalArea, out message))
        {
            return Array.Empty<ScPolyline>();
        }

        var origin = vertices[0];
        var accumulatedArea = 0.0;
        for (var i = 1; i < vertices.Count - 1; i++)
        {
            var first = vertices[i];
            var second = vertices[i + 1];
            var triangleArea = Math.Abs(_areaCalculator.ComputeSignedArea([origin, first, second]));
            // Collinear triangles are skipped, which also keeps the t division away from a
            // near-zero divisor.
            if (triangleArea <= 1e-6)
            {
                continue;
            }

            if (accumulatedArea + triangleArea >= targetArea)
            {
                var t = Math.Clamp((targetArea - accumulatedArea) / triangleArea, 0, 1);
                var cutPoint = new ScPoint((float)(first.X + (second.X - first.X) * t), (float)(first.Y + (second.Y - first.Y) * t), 0f);
                // Skip(1).Take(i) yields v1..vi, so the first part is v0, v1..vi, cut point, and
                // the second is v0, cut point, vi+1..vn-1.
                List<ScPoint> firstPart = [origin, .. vertices.Skip(1).Take(i), cutPoint];
                List<ScPoint> secondPart = [origin, cutPoint, .. vertices.Skip(i + 1)];
                var lots = new List<ScPolyline>();
                AddLot(lots, firstPart);
                AddLot(lots, secondPart);
                if (lots.Count < 2)
                {
                    message = StringTable.cLS();
                    return Array.Empty<ScPolyline>();
                }

                return lots;
            }

            accumulatedArea += triangleArea;
        }

        // Reached only when the fan triangle areas never add up to the target.
        message = StringTable.cLs();
        return Array.Empty<ScPolyline>();
    }

    /// <summary>
    /// Bisects the position along the axis: the area clipped from min up to a position grows as the
    /// position moves toward max. 80 halvings shrink the interval by 2^80, far below float
    /// coordinate precision, and the midpoint of the final interval is returned.
    /// </summary>
    private double FindCutPosition(IReadOnlyList<ScPoint> vertices, ScPoint direction, double min, double max, double targetArea)
    {
        var low = min;
        var high = max;
        for (var i = 0; i < 80; i++)
        {
            var middle = (low + high) / 2;
            if (Math.Abs(_areaCalculator.ComputeSignedArea(ClipBand(vertices, direction, min, middle))) < targetArea)
            {
                low = middle;
            }
            else
            {
                high = middle;
            }
        }

        return (low + high) / 2;
    }

    private IReadOnlyList<ScPoint> ClipBand(IReadOnlyList<ScPoint> vertices, ScPoint direction, double from, double to)
    {
        // Keeps the part whose projection lies between from and to by clipping against two
        // half-planes, then removes the near-duplicate points that clipping leaves at the band
        // edges.
        return RemoveDuplicatePoints(ClipHalfPlane(ClipHalfPlane(vertices, direction, from, true), direction, to, false));
    }

    /// <summary>
    /// Single-boundary polygon clipping: walks each edge previous→current, starting with the
    /// closing edge last→first, and emits the crossing point when the edge changes side, then
    /// current if it is inside. Output keeps the input order.
    /// </summary>
    private static IReadOnlyList<ScPoint> ClipHalfPlane(IReadOnlyList<ScPoint> vertices, ScPoint direction, double limit, bool keepAbove)
    {
        if (vertices.Count == 0)
        {
            return Array.Empty<ScPoint>();
        }

        var result = new List<ScPoint>();
        var previous = vertices[vertices.Count - 1];
        var previousValue = Project(previous, direction);
        var previousInside = IsInside(previousValue, limit, keepAbove);
        foreach (var current in vertices)
        {
            var currentValue = Project(current, direction);
            var currentInside = IsInside(currentValue, limit, keepAbove);
            if (currentInside != previousInside)
            {
                var delta = currentValue - previousValue;
                if (Math.Abs(delta) > 1e-9)
                {
                    // Fraction along the edge where the projection reaches limit, e.g. values 2
                    // and 6 with limit 3 give t = 0.25.
                    var t = (limit - previousValue) / delta;
                    result.Add(new ScPoint((float)(previous.X + (current.X - previous.X) * t), (float)(previous.Y + (current.Y - previous.Y) * t), 0f));
                }
            }

            if (currentInside)
            {
                result.Add(current);
            }

            previous = current;
            previousValue = currentValue;
            previousInside = currentInside;
        }

        return result;
    }

    private static bool IsInside(double value, double limit, bool keepAbove)
    {
        // The 1e-6 tolerance counts points on the limit as inside, so a vertex lying exactly on a
        // cut belongs to both neighbouring bands.
        return keepAbove ? value >= limit - 1e-6 : value <= limit + 1e-6;
    }

    /// <summary>
    /// Drops consecutive points within 0.001 of each other, plus a final point that repeats the
    /// first, since lots are built as closed polylines.
    /// </summary>
    private static IReadOnlyList<ScPoint> RemoveDuplicatePoints(IReadOnlyList<ScPoint> points)
    {
        var result = new List<ScPoint>();
        foreach (var point in points)
        {
            if (result.Count == 0 || ScPoint.Distance(result[result.Count - 1], point) > 0.001f)
            {
                result.Add(point);
            }
        }

        if (result.Count > 1 && ScPoint.Distance(result[0], result[result.Count - 1]) <= 0.001f)
        {
            result.RemoveAt(result.Count - 1);
        }

        return result;
    }

    private void AddLot(List<ScPolyline> lots, IReadOnlyList<ScPoint> points)
    {
        var cleaned = RemoveDuplicatePoints(points);
        // Degenerate lots are silently ignored; callers detect them through the lot count.
        if (cleaned.Count < 3 || Math.Abs(_areaCalculator.ComputeSignedArea(cleaned)) <= 0.001)
        {
            return;
        }

        lots.Add(new ScPolyline(cleaned, "#337EB3", "#337EB3", "#337EB3", -1, true, 0f));
    }

    /// <summary>
    /// Accepts only areas strictly between 0 and totalArea; each bound has its own message.
    /// </summary>
    private static bool ValidateArea(double area, double totalArea, out string message)
    {
        message = string.Empty;
        if (area <= 0)
        {
            message = StringTable.cLT();
            return false;
        }

        if (area >= totalArea)
        {
            message = StringTable.cLR();
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns a unit axis from the first segment: along the edge for Parallel, otherwise rotated
    /// 90° counter-clockwise as (-dy, dx). Positions are measured along this vector, so cut lines
    /// run at right angles to it. E.g. edge (0,0)→(3,4) gives (0.6, 0.8) or (-0.8, 0.6). A missing
    /// or zero-length segment falls back to +X.
    /// </summary>
    private static ScPoint GetCutDirection(ScPolyline polygon, PartitionComplexDirection complexDirection)
    {
        if (!polygon.TryGetSegment(0, out var start, out var end))
        {
            return new ScPoint(1f, 0f, 0f);
        }

        double dx = end.X - start.X;
        double dy = end.Y - start.Y;
        var length = Math.Sqrt(dx * dx + dy * dy);
        if (length <= 0)
        {
            return new ScPoint(1f, 0f, 0f);
        }

        if (complexDirection != PartitionComplexDirection.Parallel)
        {
            return new ScPoint((float)(-dy / length), (float)(dx / length), 0f);
        }

        return new ScPoint((float)(dx / length), (float)(dy / length), 0f);
    }

    private static (double Min, double Max) GetProjectionRange(IReadOnlyList<ScPoint> points, ScPoint direction)
    {
        // An empty point list returns (+∞, -∞).
        var min = double.PositiveInfinity;
        var max = double.NegativeInfinity;
        foreach (var point in points)
        {
            var value = Project(point, direction);
            min = Math.Min(min, value);
            max = Math.Max(max, value);
        }

        return (min, max);
    }

    /// <summary>
    /// Dot product; with a unit direction this is the signed distance along the axis.
    /// </summary>
    private static double Project(ScPoint point, ScPoint direction)
    {
        return point.X * direction.X + point.Y * direction.Y;
    }
}
