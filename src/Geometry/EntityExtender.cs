/*
 * Reports and changes the length of lines and open polylines by moving one endpoint along its
 * current direction. A caller can show DescribeEntity's text before calling ExtendEntity, which
 * edits the entity in place and returns false with a message when the request can't be met. A
 * relative length is added to the current length and can be negative to shorten, while an absolute
 * length becomes the new total. The endpoint that moves is the one nearer the pick point.
 */
using System;
using GalriNor.App.CAD.Entities;

namespace Geometry;

internal static class EntityExtender
{
    /// <summary>연장 대상의 현재 길이를 문구로 만듭니다.</summary>
    public static string DescribeEntity(ScEntity entity) => entity switch
    {
        ScLine line => $"선분 길이 {ScPoint.Distance(line.Start, line.End):0.###}",
        ScPolyline polyline => $"폴리라인 길이 {GetLength(polyline):0.###}",
        _ => "연장할 수 없는 요소입니다.",
    };

    /// <summary>
    /// Routes by runtime type; any type other than a line or polyline is left untouched and gets a
    /// rejection message.
    /// </summary>
    public static bool ExtendEntity(ScEntity entity, ScPoint pickPoint, bool isAbsolute, float length, out string message)
    {
        switch (entity)
        {
            case ScLine line: return ExtendLine(line, pickPoint, isAbsolute, length, out message);
            case ScPolyline polyline: return ExtendPolyline(polyline, pickPoint, isAbsolute, length, out message);
            default: message = "연장할 수 없는 요소입니다."; return false;
        }
    }

    private static bool ExtendLine(ScLine line, ScPoint pickPoint, bool isAbsolute, float length, out string message)
    {
        float currentLength = ScPoint.Distance(line.Start, line.End);
        float targetLength = isAbsolute ? length : currentLength + length;
        // A line no longer than 0.01 has no usable direction, so it is rejected along with any
        // target at or below 0.01.
        if (targetLength <= 0.01f || currentLength <= 0.01f) { message = "연장 길이는 0보다 커야 합니다."; return false; }
        // Ties go to the end point because the comparison is strict. For example, with
        // (0,0)-(10,0), pick (9,1) and relative 5, the target is 15 and the end moves to (15,0).
        bool moveStart = ScPoint.Distance(pickPoint, line.Start) < ScPoint.Distance(pickPoint, line.End);
        var anchor = moveStart ? line.End : line.Start;
        var moving = moveStart ? line.Start : line.End;
        var newPoint = PointAlong(anchor, moving, targetLength);
        if (moveStart) line.SetStart(newPoint); else line.SetEnd(newPoint);
        message = $"선분 길이를 {targetLength:0.###}로 변경했습니다.";
        return true;
    }

    private static bool ExtendPolyline(ScPolyline polyline, ScPoint pickPoint, bool isAbsolute, float length, out string message)
    {
        if (polyline.IsClosed || polyline.Vertices.Count < 2) { message = "닫힌 폴리라인은 연장할 수 없습니다."; return false; }
        float currentLength = GetLength(polyline);
        float targetLength = isAbsolute ? length : currentLength + length;
        // The whole change is put on the single segment at the chosen end, so earlier vertices
        // never move.
        float delta = targetLength - currentLength;
        if (targetLength <= 0.01f) { message = "연장 길이는 0보다 커야 합니다."; return false; }
        float distanceToFirst = ScPoint.Distance(pickPoint, polyline.Vertices[0]);
        int endIndex = distanceToFirst < ScPoint.Distance(pickPoint, polyline.Vertices[^1]) ? 0 : polyline.Vertices.Count - 1;
        int neighborIndex = endIndex == 0 ? 1 : polyline.Vertices.Count - 2;
        var endPoint = polyline.Vertices[endIndex];
        var neighbor = polyline.Vertices[neighborIndex];
        // For example, with vertices (0,0),(10,0),(10,4) the length is 14; an absolute 20 gives a
        // delta of 6, and picking near (10,4) stretches the last segment from 4 to 10, moving that
        // vertex to (10,10). A shortening larger than that last segment gives a length at or below
        // 0.01 and is rejected.
        float newSegmentLength = ScPoint.Distance(endPoint, neighbor) + delta;
        if (newSegmentLength <= 0.01f) { message = "대상 방향 길이를 계산할 수 없습니다."; return false; }
        polyline.SetVertex(endIndex, PointAlong(neighbor, endPoint, newSegmentLength));
        message = $"폴리라인 길이를 {targetLength:0.###}로 변경했습니다.";
        return true;
    }

    private static ScPoint PointAlong(ScPoint from, ScPoint toward, float distance)
    {
        float dx = toward.X - from.X, dy = toward.Y - from.Y;
        float length = MathF.Sqrt(dx * dx + dy * dy);
        // When the two points are within 0.01 there is no direction, so the target point is
        // returned unchanged.
        if (length <= 0.01f) return toward;
        // Steps the given distance along the unit vector from the first point toward the second; Z
        // is always set to 0.
        return new ScPoint(from.X + dx / length * distance, from.Y + dy / length * distance, 0f);
    }

    private static float GetLength(ScPolyline polyline)
    {
        float total = 0f;
        // Sums only the segments that TryGetSegment yields.
        for (int i = 0; i < polyline.SegmentCount; i++)
            if (polyline.TryGetSegment(i, out var segmentStart, out var segmentEnd)) total += ScPoint.Distance(segmentStart, segmentEnd);
        return total;
    }
}
