/*
 * Splits lines and open polylines into new entities, either in two at a clicked point or by
 * cutting out the span between two picked points. Picks are projected onto the geometry as
 * parameters from 0 to 1 along a line or segment, and cut points are rebuilt by linear
 * interpolation. The source entity is never modified; the pieces are fresh copies that keep its
 * layer, color, line type, weight, scale, XData and width, and the caller decides what to do with
 * them. A null result means the request was rejected, with the reason in the message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalriNor.App.CAD.Entities;

namespace Geometry;

internal static class EntitySplitter
{
    /// <summary>클릭점에서 가장 가까운 지점을 한 번에 파단합니다.</summary>
    public static IReadOnlyList<ScEntity>? SplitAtPoint(ScEntity entity, ScPoint clickPoint, out string message)
    {
        float t;
        ScPoint splitPoint;
        switch (entity)
        {
            case ScLine line:
                t = ProjectParameter(line.Start, line.End, clickPoint);
                // A parameter within 0.01 of either end would leave a piece of almost no length,
                // so such picks are refused.
                if (t <= 0.01f || t >= 0.99f) { message = "교차점이 필요합니다."; return null; }
                // For example, line (0,0)-(10,0) clicked at (4,3) projects to t = 0.4 and splits
                // at (4,0) into (0,0)-(4,0) and (4,0)-(10,0).
                splitPoint = Lerp(line.Start, line.End, t);
                message = "선분을 파단했습니다.";
                return new[] { CopyLine(line, line.Start, splitPoint), CopyLine(line, splitPoint, line.End) };
            case ScPolyline polyline:
                return SplitPolylineAtPoint(polyline, clickPoint, out message);
            default:
                message = "파단할 수 없는 요소입니다."; return null;
        }
    }

    /// <summary>두 점 사이 구간을 잘라내고 남은 부분을 반환합니다.</summary>
    public static IReadOnlyList<ScEntity>? SplitBetweenPoints(ScEntity entity, ScPoint firstPoint, ScPoint secondPoint, out string message)
    {
        switch (entity)
        {
            case ScLine line:
            {
                float firstT = ProjectParameter(line.Start, line.End, firstPoint), secondT = ProjectParameter(line.Start, line.End, secondPoint);
                if (MathF.Abs(firstT - secondT) <= 0.01f) { message = "기준점/대상점이 동일합니다."; return null; }
                var startT = Math.Clamp(MathF.Min(firstT, secondT), 0f, 1f);
                var endT = Math.Clamp(MathF.Max(firstT, secondT), 0f, 1f);
                var pieces = new List<ScEntity>();
                // A piece is kept only if it is more than 0.01 in parameter from the line's end.
                // For example, on (0,0)-(10,0), picks at x=3 and x=7 keep (0,0)-(3,0) and
                // (7,0)-(10,0).
                if (startT > 0.01f) pieces.Add(CopyLine(line, line.Start, Lerp(line.Start, line.End, startT)));
                if (endT < 0.99f) pieces.Add(CopyLine(line, Lerp(line.Start, line.End, endT), line.End));
                // Removing the whole line returns an empty list rather than null, so callers must
                // handle both outcomes.
                message = pieces.Count == 0 ? "남는 영역이 없어 파단 결과가 없습니다." : "선분 구간을 파단했습니다.";
                return pieces;
            }
            case ScPolyline polyline: return SplitPolylineBetweenPoints(polyline, firstPoint, secondPoint, out message);
            case ScCircle or ScArc: message = "원/호 구간 파단은 아직 지원되지 않습니다."; return null;
            default: message = "파단할 수 없는 요소입니다."; return null;
        }
    }

    /// <summary>열린 폴리라인을 한 점에서 두 개로 파단합니다.</summary>
    private static IReadOnlyList<ScEntity>? SplitPolylineAtPoint(ScPolyline polyline, ScPoint clickPoint, out string message)
    {
        if (polyline.IsClosed) { message = "닫힌 폴리라인은 여러 위치 구간 파단이 아직 지원되지 않습니다."; return null; }
        if (!TryFindNearestSegment(polyline, clickPoint, out int segmentIndex, out float t))
        {
            message = "선택한 폴리라인 선분을 찾지 못했습니다.";
            return null;
        }
        // Only the very start of the first segment and the very end of the last are refused; a
        // pick at an interior vertex still splits there.
        if (segmentIndex == 0 && t <= 0.01f || segmentIndex == polyline.SegmentCount - 1 && t >= 0.99f) { message = "교차점이 필요합니다."; return null; }
        polyline.TryGetSegment(segmentIndex, out var segmentStart, out var segmentEnd);
        var splitPoint = Lerp(segmentStart, segmentEnd, t);
        // Segment i runs from vertex i to vertex i+1, so the first piece takes vertices 0 through
        // segmentIndex and the second starts at the shared split point.
        var firstPoints = new List<ScPoint>(); firstPoints.AddRange(polyline.Vertices.Take(segmentIndex + 1)); firstPoints.Add(splitPoint);
        var secondPoints = new List<ScPoint> { splitPoint }; secondPoints.AddRange(polyline.Vertices.Skip(segmentIndex + 1));
        message = "폴리라인을 파단했습니다.";
        return new[] { CopyPolyline(polyline, firstPoints, false), CopyPolyline(polyline, secondPoints, false) };
    }

    private static IReadOnlyList<ScEntity>? SplitPolylineBetweenPoints(ScPolyline polyline, ScPoint firstPoint, ScPoint secondPoint, out string message)
    {
        if (polyline.IsClosed) { message = "닫힌 폴리라인은 여러 위치 구간 파단이 아직 지원되지 않습니다."; return null; }
        if (!TryFindNearestSegment(polyline, firstPoint, out int firstIndex, out float firstT) || !TryFindNearestSegment(polyline, secondPoint, out int secondIndex, out float secondT))
        {
            message = "선택한 폴리라인 선분을 찾지 못했습니다.";
            return null;
        }
        // Index plus parameter gives one position ordered along the polyline; for example, a
        // quarter of the way along segment 2 is 2.25, which lets picks on different segments be
        // compared.
        float firstPosition = firstIndex + firstT, secondPosition = secondIndex + secondT;
        if (MathF.Abs(firstPosition - secondPosition) <= 0.01f) { message = "기준점/대상점이 동일합니다."; return null; }
        // Swapping puts the earlier cut first so the head and tail below are built in vertex
        // order.
        if (firstPosition > secondPosition) { (secondIndex, firstIndex) = (firstIndex, secondIndex); (secondT, firstT) = (firstT, secondT); }
        polyline.TryGetSegment(firstIndex, out var firstSegmentStart, out var firstSegmentEnd);
        polyline.TryGetSegment(secondIndex, out var secondSegmentStart, out var secondSegmentEnd);
        var firstCut = Lerp(firstSegmentStart, firstSegmentEnd, firstT);
        var secondCut = Lerp(secondSegmentStart, secondSegmentEnd, secondT);
        var pieces = new List<ScEntity>();
        var headPoints = new List<ScPoint>(); headPoints.AddRange(polyline.Vertices.Take(firstIndex + 1)); headPoints.Add(firstCut);
        // A piece is dropped when its first and last points lie within 0.01 of each other, which
        // also drops the head when the first cut sits on the start vertex.
        if (headPoints.Count >= 2 && ScPoint.Distance(headPoints[0], headPoints[^1]) > 0.01f) pieces.Add(CopyPolyline(polyline, headPoints, false));
        var tailPoints = new List<ScPoint> { secondCut }; tailPoints.AddRange(polyline.Vertices.Skip(secondIndex + 1));
        if (tailPoints.Count >= 2 && ScPoint.Distance(tailPoints[0], tailPoints[^1]) > 0.01f) pieces.Add(CopyPolyline(polyline, tailPoints, false));
        message = pieces.Count == 0 ? "남는 영역이 없어 파단 결과가 없습니다." : "폴리라인 구간을 파단했습니다.";
        return pieces;
    }

    private static bool TryFindNearestSegment(ScPolyline polyline, ScPoint point, out int segmentIndex, out float t)
    {
        // Starts with index -1 so that a polyline with no retrievable segment returns false.
        segmentIndex = -1; t = 0f; float bestDistance = float.PositiveInfinity;
        for (int i = 0; i < polyline.SegmentCount; i++)
            if (polyline.TryGetSegment(i, out var segmentStart, out var segmentEnd))
            {
                float candidateT = ProjectParameter(segmentStart, segmentEnd, point);
                float distance = ScPoint.Distance(Lerp(segmentStart, segmentEnd, candidateT), point);
                // The strict comparison keeps the earlier segment when two are equally close, as
                // at a shared vertex.
                if (distance < bestDistance) { bestDistance = distance; segmentIndex = i; t = candidateT; }
            }
        return segmentIndex >= 0;
    }

    /// <summary>
    /// Divides the dot product of the point offset and the segment vector by the squared length,
    /// clamping the result to 0..1; a zero-length segment gives 0.
    /// </summary>
    public static float ProjectParameter(ScPoint start, ScPoint end, ScPoint point)
    {
        var dx = end.X - start.X; var dy = end.Y - start.Y;
        var lengthSquared = dx * dx + dy * dy;
        if (lengthSquared <= 0) return 0f;
        return Math.Clamp(((point.X - start.X) * dx + (point.Y - start.Y) * dy) / lengthSquared, 0f, 1f);
    }

    private static ScPoint Lerp(ScPoint start, ScPoint end, float t)
        => new(start.X + (end.X - start.X) * t, start.Y + (end.Y - start.Y) * t, 0f);

    private static ScLine CopyLine(ScLine source, ScPoint start, ScPoint end)
    {
        var copy = new ScLine(start, end, source.LayerName, source.ColorName, source.LineTypeName, source.LineWeight);
        copy.SetLineTypeScale(source.LineTypeScale);
        copy.SetXData(source.XData);
        return copy;
    }

    private static ScPolyline CopyPolyline(ScPolyline source, IEnumerable<ScPoint> points, bool isClosed)
    {
        // The closed flag comes from the argument rather than the source, so the pieces here are
        // always open.
        var copy = new ScPolyline(points, source.LayerName, source.ColorName, source.LineTypeName, source.LineWeight, isClosed, source.ConstantWidth);
        copy.SetLineTypeScale(source.LineTypeScale);
        copy.SetXData(source.XData);
        return copy;
    }
}
