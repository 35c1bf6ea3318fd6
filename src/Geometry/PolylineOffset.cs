/*
 * Offsets a line or polyline by a distance toward the side of a picked point. For polylines, the
 * path runs: drop near-duplicate points, choose the segment nearest the picked point to fix the
 * side, offset every segment perpendicular by the same signed amount, then join neighbouring
 * offset segments at their line intersections. Joins that are not finite or lie too far from the
 * original corner fall back to the segment end. Results copy layer, color, line type, weight and
 * line-type scale; degenerate input yields null or, for a line, a clone.
 */
using System;
using System.Collections.Generic;
using Collections;
using GalriNor.App.CAD.Entities;

namespace Geometry;

internal static class PolylineOffset
{
    public static ScLine OffsetLine(ScLine line, float distance, ScPoint side)
    {
        // An orientation of exactly zero counts as positive, so a point on the line still picks
        // one side.
        var sideSign = GeometryOps.Orientation(side, line.Start, line.End) >= 0f ? 1f : -1f;
        var offset = distance * sideSign;
        var start = GeometryOps.OffsetPerpendicular(line.Start, line.Start, line.End, offset);
        var end = GeometryOps.OffsetPerpendicular(line.End, line.Start, line.End, offset);
        // If the offset endpoints land within 0.01 of each other, a clone of the original is
        // returned instead of a degenerate line.
        if (ScPoint.Distance(start, end) < 0.01f)
        {
            return (ScLine)line.Clone();
        }

        var offsetLine = new ScLine(start, end, line.LayerName, line.ColorName, line.LineTypeName, line.LineWeight);
        offsetLine.SetLineTypeScale(line.LineTypeScale);
        return offsetLine;
    }

    public static ScPolyline? OffsetPolyline(ScPolyline polyline, float distance, ScPoint side)
    {
        var isClosed = GeometryOps.IsPolygonClosed(polyline, 0.01f);
        var points = NormalizePoints(polyline.Vertices, isClosed);
        if (points.Count < 2)
        {
            return null;
        }

        // Only the nearest segment decides the side, and the same signed offset then applies to
        // every segment.
        var nearestIndex = FindNearestSegmentIndex(points, side);
        var nearestStart = points[nearestIndex];
        var nearestEnd = points[nearestIndex + 1];
        var sideSign = GeometryOps.Orientation(side, nearestStart, nearestEnd) >= 0f ? 1f : -1f;
        var offset = distance * sideSign;
        var segments = BuildOffsetSegments(polyline, points, offset);
        if (segments.Count == 0)
        {
            return null;
        }

        // The unsigned distance is passed because it only bounds how far a join may move from its
        // corner.
        var vertices = BuildOffsetVertices(points, segments, isClosed, distance);
        // Closed results end with a repeat of their first vertex, and that repeat is included in
        // these counts.
        var minimumVertexCount = isClosed ? 3 : 2;
        if (vertices.Count < minimumVertexCount)
        {
            return null;
        }

        var offsetPolyline = new ScPolyline(vertices, polyline.LayerName, polyline.ColorName, polyline.LineTypeName, polyline.LineWeight, isClosed, 0f, null, null);
        offsetPolyline.SetLineTypeScale(polyline.LineTypeScale);
        return offsetPolyline;
    }

    /// <summary>
    /// Keeps a point only if it is more than 0.01 from the last kept point, so
    /// (0,0),(0,0.005),(5,0) becomes (0,0),(5,0); closed input with over two points gets its first
    /// point appended when the last does not already match it.
    /// </summary>
    private static List<ScPoint> NormalizePoints(IReadOnlyList<ScPoint> points, bool isClosed)
    {
        var result = new List<ScPoint>();
        foreach (var point in points)
        {
            if (result.Count == 0 || ScPoint.Distance(result[result.Count - 1], point) > 0.01f)
            {
                result.Add(point);
            }
        }

        if (isClosed && result.Count > 2 && ScPoint.Distance(result[0], result[result.Count - 1]) > 0.01f)
        {
            result.Add(result[0]);
        }

        return result;
    }

    private static List<ScLine> BuildOffsetSegments(ScPolyline polyline, IReadOnlyList<ScPoint> points, float offset)
    {
        var segments = new List<ScLine>();
        var segmentCount = points.Count - 1;
        for (var i = 0; i < segmentCount; i++)
        {
            var start = points[i];
            var end = points[i + 1];
            // Segments of 0.01 or less are skipped rather than offset.
            if (ScPoint.Distance(start, end) <= 0.01f)
            {
                continue;
            }

            var offsetStart = GeometryOps.OffsetPerpendicular(start, start, end, offset);
            var offsetEnd = GeometryOps.OffsetPerpendicular(end, start, end, offset);
            segments.Add(new ScLine(offsetStart, offsetEnd, polyline.LayerName, polyline.ColorName, polyline.LineTypeName, polyline.LineWeight));
        }

        return segments;
    }

    /// <summary>
    /// Open results start at the first segment's offset start and end at the last segment's offset
    /// end; each corner between segments i and i+1 uses original point i+1 as its reference, and
    /// closed results add the join of the last and first segments at point 0, then repeat the first
    /// vertex.
    /// </summary>
    private static List<ScPoint> BuildOffsetVertices(
        IReadOnlyList<ScPoint> originalPoints,
        IReadOnlyList<ScLine> offsetSegments,
        bool isClosed,
        float distance)
    {
        var vertices = new List<ScPoint>();
        if (!isClosed)
        {
            vertices.Add(offsetSegments[0].Start);
        }

        for (var i = 0; i < offsetSegments.Count - 1; i++)
        {
            var middle = originalPoints[i + 1];
            var intersected = TryIntersectSegments(offsetSegments[i], offsetSegments[i + 1], middle, distance, out var intersection);
            AddVertex(vertices, intersected ? intersection : offsetSegments[i].End);
        }

        if (isClosed)
        {
            var intersected = TryIntersectSegments(
                offsetSegments[offsetSegments.Count - 1],
                offsetSegments[0],
                originalPoints[0],
                distance,
                out var intersection);
            AddVertex(vertices, intersected ? intersection : offsetSegments[offsetSegments.Count - 1].End);
            if (vertices.Count > 0)
            {
                vertices.Add(vertices[0]);
            }
        }
        else
        {
            AddVertex(vertices, offsetSegments[offsetSegments.Count - 1].End);
        }

        return vertices;
    }

    /// <summary>
    /// Strict less-than keeps the earliest segment when distances tie.
    /// </summary>
    private static int FindNearestSegmentIndex(IReadOnlyList<ScPoint> points, ScPoint point)
    {
        var nearestIndex = 0;
        var nearestDistance = float.MaxValue;
        for (var i = 0; i < points.Count - 1; i++)
        {
            var distance = GeometryOps.DistanceToSegment(point, points[i], points[i + 1]);
            if (distance < nearestDistance)
            {
                nearestDistance = distance;
                nearestIndex = i;
            }
        }

        return nearestIndex;
    }

    /// <summary>
    /// A join is kept only within max(distance × 12, 0.01) of the original corner, so distance 0.5
    /// rejects intersections farther than 6 away, such as those from nearly parallel segments.
    /// </summary>
    private static bool TryIntersectSegments(
        ScLine first,
        ScLine second,
        ScPoint referencePoint,
        float distance,
        out ScPoint intersection)
    {
        if (!GeometryOps.TryGetLineIntersection(
                first.Start,
                first.End,
                second.Start,
                second.End,
                out intersection))
        {
            return false;
        }

        return IsFinitePoint(intersection)
            && ScPoint.Distance(referencePoint, intersection) <= MathF.Max(distance * 12f, 0.01f);
    }

    /// <summary>
    /// Skips non-finite points and points within 0.01 of the last added vertex.
    /// </summary>
    private static void AddVertex(List<ScPoint> vertices, ScPoint point)
    {
        if (!IsFinitePoint(point))
        {
            return;
        }

        if (vertices.Count == 0 || ScPoint.Distance(vertices[vertices.Count - 1], point) > 0.01f)
        {
            vertices.Add(point);
        }
    }

    private static bool IsFinitePoint(ScPoint point)
    {
        return float.IsFinite(point.X) && float.IsFinite(point.Y);
    }
}
