/*
 * Closes an open polyline by spreading its closure gap over the vertices in proportion to the path
 * length travelled. Resample first measures every segment. It then shifts each later vertex by the
 * fraction of the total length reached at that vertex, so the last vertex lands on the first and
 * is removed. Closed input, fewer than three vertices, or a total length of zero returns null.
 */
using GalriNor.App.CAD.Entities;

namespace ParcelImport;

/// <summary>
/// 열린 폴리라인의 폐합 오차(끝점에서 시작점까지의 차이)를 누적 길이 비율에 따라
/// 각 정점에 배분해 닫힌 폴리라인을 만듭니다.
/// </summary>
public sealed class PolylineResampler
{
    public ScPolyline? Resample(ScPolyline outerBoundary)
    {
        // 열린 폴리라인만 대상으로 합니다.
        if (outerBoundary.IsClosed || outerBoundary.Vertices.Count < 3)
        {
            return null;
        }

        var vertices = new List<ScPoint> { outerBoundary.Vertices[0] };
        var from = outerBoundary.Vertices[0];
        var last = outerBoundary.Vertices[^1];
        // This is the gap vector from the last vertex to the first, and the last vertex receives
        // all of it.
        var alongX = from.X - last.X;
        var alongY = from.Y - last.Y;
        var totalLength = 0.0;
        var segmentLengths = new List<double>();
        for (var index = 0; index < outerBoundary.Vertices.Count - 1; index++)
        {
            var segLength = Distance(outerBoundary.Vertices[index], outerBoundary.Vertices[index + 1]);
            segmentLengths.Add(segLength);
            totalLength += segLength;
        }

        if (totalLength <= 0)
        {
            return null;
        }

        var runningFraction = 0.0;
        for (var index = 1; index < outerBoundary.Vertices.Count; index++)
        {
            // With segment lengths 3 and 1, the fractions are 0.75 and then 1.0, so the middle
            // vertex moves 75% of the gap.
            runningFraction += segmentLengths[index - 1] / totalLength;
            var point = outerBoundary.Vertices[index];
            vertices.Add(new ScPoint(
                (float)(point.X + (alongX * runningFraction)),
                (float)(point.Y + (alongY * runningFraction)),
                0f));
        }

        // Float rounding can leave the shifted last vertex slightly off the first, so a vertex
        // within 0.001 is treated as a duplicate.
        if (vertices.Count > 1 && Distance(vertices[0], vertices[^1]) <= 0.001)
        {
            vertices.RemoveAt(vertices.Count - 1);
        }

        return new ScPolyline(
            vertices,
            outerBoundary.LayerName,
            outerBoundary.ColorName,
            outerBoundary.LineTypeName,
            outerBoundary.LineWeight,
            isClosed: true);
    }

    private static double Distance(ScPoint a, ScPoint b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }
}
