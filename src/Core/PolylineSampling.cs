/*
 * Places evenly spaced points along a line or polyline, by fixed spacing or by slice count. Both
 * entry points measure the total length first, then turn each distance along the shape into a
 * point by walking segments and interpolating inside the one that holds it. Other entity types
 * measure zero, so they yield no points.
 */
using GalriNor.App.CAD.Entities;

namespace Core;

internal static class PolylineSampling
{
    public static IReadOnlyList<ScPoint> SamplePointsByDistance(ScEntity entity, float spacingMeters)
    {
        float length = EntityLength(entity);
        if (spacingMeters <= 0.01f || length <= spacingMeters) return Array.Empty<ScPoint>();
        var points = new List<ScPoint>();
        // Endpoints are excluded: length 10 with spacing 3 gives offsets 3, 6 and 9, since 9 <
        // 9.99; the 0.01 margin drops a point landing on the end.
        for (float offset = spacingMeters; offset < length - 0.01f; offset += spacingMeters)
        {
            if (TryPointAtOffset(entity, offset, out ScPoint point)) points.Add(point);
        }

        return points;
    }

    public static IReadOnlyList<ScPoint> SamplePointsByCount(ScEntity entity, int sliceCount)
    {
        float length = EntityLength(entity);
        if (sliceCount < 2 || length <= 0.01f) return Array.Empty<ScPoint>();
        var points = new List<ScPoint>();
        // Yields sliceCount - 1 interior points: length 8 in 4 slices gives offsets 2, 4 and 6.
        for (int index = 1; index < sliceCount; index++)
        {
            if (TryPointAtOffset(entity, length * index / sliceCount, out ScPoint point)) points.Add(point);
        }

        return points;
    }

    private static float EntityLength(ScEntity entity)
    {
        if (entity is ScLine line) return ScPoint.Distance(line.Start, line.End);
        if (entity is ScPolyline polyline) return Length(polyline);
        return 0;
    }

    private static float Length(ScPolyline polyline)
    {
        float length = 0;
        for (int index = 0; index < polyline.SegmentCount; index++)
        {
            // Segments that TryGetSegment rejects add no length, matching how TryPointAtOffset
            // skips them.
            if (polyline.TryGetSegment(index, out ScPoint start, out ScPoint end)) length += ScPoint.Distance(start, end);
        }

        return length;
    }

    private static bool TryPointAtOffset(ScEntity entity, float offset, out ScPoint point)
    {
        point = default;
        if (entity is ScLine line)
        {
            point = Interpolate(line.Start, line.End, offset);
            return true;
        }

        if (entity is not ScPolyline polyline) return false;
        float remaining = offset;
        for (int index = 0; index < polyline.SegmentCount; index++)
        {
            if (!polyline.TryGetSegment(index, out ScPoint start, out ScPoint end)) continue;
            float len = ScPoint.Distance(start, end);
            // Strict comparison puts an offset equal to the running length at the end of the
            // current segment instead of the next one's start.
            if (remaining > len)
            {
                remaining -= len;
                continue;
            }

            point = Interpolate(start, end, remaining);
            return true;
        }

        return false;
    }

    private static ScPoint Interpolate(ScPoint a, ScPoint b, float distance)
    {
        float length = ScPoint.Distance(a, b);
        // A near-zero segment returns its start and avoids dividing by zero; results always have Z
        // set to 0.
        if (length <= 0.01f) return a;
        float factor = distance / length;
        return new ScPoint(a.X + (b.X - a.X) * factor, a.Y + (b.Y - a.Y) * factor, 0f);
    }
}
