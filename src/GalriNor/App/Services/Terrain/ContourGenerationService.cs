/*
 * Picks contour spacing for a triangulated surface and traces contour polylines across it.
 * CreateOptions derives a minor interval from the surface's elevation range, and GenerateContours
 * walks every level from the lowest multiple of that interval up to the top elevation. For each
 * level it slices every triangle into at most one segment, chains touching segments into polylines
 * with SortSegments, and can pass each polyline through Smooth. Each chain becomes one contour,
 * flagged as major when its level is a whole multiple of the major interval.
 */
namespace GalriNor.App.Services.Terrain;

public sealed class ContourGenerationService
{
    /// <summary>
    /// The range is floored at 1 and split into about 40 steps, then rounded up to a 1, 2, 5 or 10
    /// step. For example, Z from 100 to 350 gives 6.25, rounded to 10, with a major interval of 50.
    /// </summary>
    public ContourGenerationOptions CreateOptions(TinSurface surface)
    {
        if (surface.Triangles.Count == 0)
        {
            return new ContourGenerationOptions();
        }

        var min = surface.Vertices.Min(v => v.Z);
        var max = surface.Vertices.Max(v => v.Z);
        var rawInterval = Math.Max(max - min, 1.0) / 40.0;
        var interval = NiceInterval(rawInterval);

        return new ContourGenerationOptions
        {
            MinorInterval = interval,
            MajorInterval = interval * 5.0,
            SmoothContours = true,
            IncludeLabels = true
        };
    }

    public List<TinContour> GenerateContours(TinSurface surface, ContourGenerationOptions options)
    {
        var contours = new List<TinContour>();
        if (surface.Triangles.Count == 0 || options.MinorInterval <= 0)
        {
            return contours;
        }

        var minZ = surface.Vertices.Min(v => v.Z);
        var maxZ = surface.Vertices.Max(v => v.Z);
        // The first level is the lowest multiple of the interval at or above the minimum, so minZ
        // 103.2 with interval 10 starts at 110.
        var start = Math.Ceiling(minZ / options.MinorInterval) * options.MinorInterval;

        // The 1e-9 slack keeps the top level when repeated addition leaves it just above maxZ.
        for (var elevation = start; elevation <= maxZ + 1e-9; elevation += options.MinorInterval)
        {
            var segments = new List<TinEdge>();
            foreach (var triangle in surface.Triangles)
            {
                if (TrySliceTriangle(triangle, elevation, out var segment))
                {
                    segments.Add(segment);
                }
            }

            // A level is major when dividing it by the major interval gives a whole number within
            // 1e-6. With a major interval of 50, level 150 gives 3 and is major, while 110 gives
            // 2.2 and is not.
            var isMajor = options.MajorInterval > 0 &&
                          Math.Abs(elevation / options.MajorInterval - Math.Round(elevation / options.MajorInterval)) < 1e-6;
            contours.AddRange(
                SortSegments(segments).Select(points =>
                    new TinContour
                    {
                        Elevation = elevation,
                        IsMajor = isMajor,
                        LayerName = isMajor ? options.MajorLayerName : options.MinorLayerName,
                        Points = options.SmoothContours ? Smooth(points, options.SmoothingLevel) : points
                    }));
        }

        return contours;
    }

    /// <summary>
    /// Returns a segment only when the triangle's edges give two distinct crossing points and they
    /// lie more than 1e-8 apart.
    /// </summary>
    private static bool TrySliceTriangle(TinTriangle triangle, double elevation, out TinEdge edge)
    {
        edge = default;
        var intersections = new List<TinPoint>();
        AddIfIntersects(triangle.VertexA, triangle.VertexB, elevation, intersections);
        AddIfIntersects(triangle.VertexB, triangle.VertexC, elevation, intersections);
        AddIfIntersects(triangle.VertexC, triangle.VertexA, elevation, intersections);

        // A vertex lying exactly on the level is reported by both of its edges, so points are
        // merged by XY rounded to 8 decimals.
        intersections = intersections
            .DistinctBy(p => $"{Math.Round(p.X, 8)}:{Math.Round(p.Y, 8)}")
            .ToList();

        if (intersections.Count < 2)
        {
            return false;
        }

        edge = new TinEdge(intersections[0], intersections[1]);
        return edge.Length > 1e-8;
    }

    /// <summary>
    /// Appends the point where this edge meets the level, with Z set to the level. Nothing is added
    /// if both ends sit on the level, if both lie strictly on the same side, or if the edge is
    /// flat.
    /// </summary>
    private static void AddIfIntersects(TinPoint start, TinPoint end, double elevation, List<TinPoint> result)
    {
        var d1 = start.Z - elevation;
        var d2 = end.Z - elevation;
        if (Math.Abs(d1) < 1e-9 && Math.Abs(d2) < 1e-9)
        {
            return;
        }
        if (d1 * d2 > 0)
        {
            return;
        }

        var dz = end.Z - start.Z;
        if (Math.Abs(dz) < 1e-12)
        {
            return;
        }

        var t = (elevation - start.Z) / dz;
        if (t is < -1e-9 or > 1.000000001)
        {
            return;
        }

        result.Add(new TinPoint(
            start.X + (end.X - start.X) * t,
            start.Y + (end.Y - start.Y) * t,
            elevation));
    }

    /// <summary>
    /// Greedily grows one chain at a time from the first leftover segment, attaching segments at
    /// either end by XY match. A pass repeats until it attaches nothing. A closed ring ends with a
    /// copy of its first point.
    /// </summary>
    private static List<List<TinPoint>> SortSegments(List<TinEdge> edges)
    {
        var result = new List<List<TinPoint>>();
        var remaining = edges.ToList();
        while (remaining.Count > 0)
        {
            var first = remaining[0];
            remaining.RemoveAt(0);
            var points = new List<TinPoint> { first.Start, first.End };
            bool added;
            do
            {
                added = false;
                // Walking backwards lets RemoveAt(i) drop a matched segment without skipping the
                // next one.
                for (var i = remaining.Count - 1; i >= 0; i--)
                {
                    var edge = remaining[i];
                    if (SamePoint(points[^1], edge.Start))
                    {
                        points.Add(edge.End);
                    }
                    else if (SamePoint(points[^1], edge.End))
                    {
                        points.Add(edge.Start);
                    }
                    else if (SamePoint(points[0], edge.End))
                    {
                        points.Insert(0, edge.Start);
                    }
                    else if (SamePoint(points[0], edge.Start))
                    {
                        points.Insert(0, edge.End);
                    }
                    else
                    {
                        continue;
                    }

                    remaining.RemoveAt(i);
                    added = true;
                }
            } while (added);

            if (points.Count >= 2)
            {
                result.Add(points);
            }
        }

        return result;
    }

    /// <summary>
    /// Endpoints are always kept. Each inner vertex is compared with its original neighbours, not
    /// with already smoothed points. Levels 1 and 2 never move a vertex, and from level 3 up a
    /// gentle turn is replaced by the centroid of the three points, keeping the middle Z. For
    /// example, at level 5 the threshold is 130 degrees, so a 30 degree turn is averaged.
    /// </summary>
    private static List<TinPoint> Smooth(List<TinPoint> points, int level)
    {
        if (points.Count <= 3 || level <= 0)
        {
            return points;
        }

        // The threshold angle shrinks with level: level 1 gives 170 degrees, and level
        // 10 gives 80 degrees. Turns at or above the threshold keep the vertex as is.
        var strength = (180.0 - Math.Clamp(level, 0, 10) * 10.0) * Math.PI / 180.0;
        var result = new List<TinPoint> { points[0] };
        for (var i = 1; i < points.Count - 1; i++)
        {
            var a = points[i - 1];
            var b = points[i];
            var c = points[i + 1];
            var v1x = b.X - a.X;
            var v1y = b.Y - a.Y;
            var v2x = c.X - b.X;
            var v2y = c.Y - b.Y;
            var l1 = Math.Sqrt(v1x * v1x + v1y * v1y);
            var l2 = Math.Sqrt(v2x * v2x + v2y * v2y);
            if (l1 <= 1e-6 || l2 <= 1e-6)
            {
                result.Add(b);
                continue;
            }

            var cos = Math.Clamp((v1x * v2x + v1y * v2y) / (l1 * l2), -1, 1);
            // The deflection is the angle between the incoming and outgoing directions, so 0 means
            // straight on.
            var deflection = Math.Acos(cos);
            if (deflection >= strength)
            {
                result.Add(b);
            }
            else if (level >= 3)
            {
                result.Add(new TinPoint((a.X + b.X + c.X) / 3.0, (a.Y + b.Y + c.Y) / 3.0, b.Z));
            }
            else
            {
                result.Add(b);
            }
        }
        result.Add(points[^1]);
        return result.Count >= 2 ? result : points;
    }

    /// <summary>
    /// Compares X and Y only, within 1e-6, and ignores Z.
    /// </summary>
    private static bool SamePoint(TinPoint left, TinPoint right)
        => Math.Abs(left.X - right.X) <= 1e-6 && Math.Abs(left.Y - right.Y) <= 1e-6;

    /// <summary>
    /// Scales raw into the range 1 to 10 by a power of ten and rounds it up to 1, 2, 5 or 10. For
    /// example, 0.025 uses power 0.01 and scaled value 2.5, which gives 5 and a result of 0.05.
    /// </summary>
    private static double NiceInterval(double raw)
    {
        var power = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        var scaled = raw / power;
        int nice = scaled <= 1 ? 1 : scaled <= 2 ? 2 : scaled <= 5 ? 5 : 10;
        return nice * power;
    }
}
