/*
 * Samples a TIN surface into cross-section profiles: a straight line between two points, a
 * multi-segment baseline, or perpendicular sections at stations along a baseline. Every sample is
 * passed to the shared ElevationTrackingService, and samples that fall off the surface are
 * dropped. Profiles can therefore have gaps, while Distance still measures true position along the
 * line. BuildCrossSections finds each station with TryGetPointAtDistance, then reuses
 * BuildStraightProfile across the baseline's normal. All distances are measured in XY only.
 */
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Services.Terrain;

public sealed class CrossSectionService
{
    /// <summary>
    /// One instance, reused for every sample of every profile this service builds.
    /// </summary>
    private readonly ElevationTrackingService _elevationService = new();

    /// <summary>
    /// Generate a cross-section profile along a single baseline between two picked points.
    /// </summary>
    public SectionProfile BuildStraightProfile(
        TinSurface surface,
        TinPoint start,
        TinPoint end,
        double sampleInterval,
        double verticalExaggeration = 1.0,
        string? sectionName = null)
    {
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var totalLength = Math.Sqrt(dx * dx + dy * dy);

        var profile = new SectionProfile
        {
            SurfaceName = surface.Name,
            StartPoint = start,
            EndPoint = end,
            TotalLength = totalLength,
            SectionName = string.IsNullOrWhiteSpace(sectionName) ? $"Section {DateTime.Now:HH\\:mm\\:ss}" : sectionName,
            VerticalExaggeration = verticalExaggeration <= 0 ? 1.0 : verticalExaggeration
        };

        // A line shorter than 0.001 returns the profile with no points, and UpdateElevationBounds
        // is not called.
        if (totalLength < 0.001)
        {
            return profile;
        }

        // A non-positive interval defaults to a fiftieth of the length, with a minimum of 1: a
        // 200-unit line samples every 4 units, a 20-unit line every 1.
        sampleInterval = sampleInterval <= 0 ? Math.Max(totalLength / 50.0, 1.0) : sampleInterval;
        var sampleCount = (int)(totalLength / sampleInterval) + 1;

        var unitX = dx / totalLength;
        var unitY = dy / totalLength;

        // The loop runs one step past the last whole interval and clamps t to the length, so the
        // end point is always sampled. Example: length 10 with interval 3 gives sampleCount 4 and
        // t = 0, 3, 6, 9, 10.
        for (var i = 0; i <= sampleCount; i++)
        {
            var t = Math.Min(i * sampleInterval, totalLength);
            var x = start.X + unitX * t;
            var y = start.Y + unitY * t;
            if (_elevationService.TryGetElevation(surface, x, y, out var z))
            {
                profile.Points.Add(new SectionPoint
                {
                    Distance = t,
                    Elevation = z,
                    WorldPoint = new TinPoint(x, y, z)
                });
            }
        }

        profile.UpdateElevationBounds();
        return profile;
    }

    /// <summary>
    /// Cross-section along a multi-point baseline polyline. Each segment is sampled independently
    /// and distances accumulate across segments.
    /// </summary>
    public SectionProfile BuildPolylineProfile(
        TinSurface surface,
        IReadOnlyList<TinPoint> baseline,
        double sampleInterval,
        double verticalExaggeration = 1.0,
        string? sectionName = null)
    {
        var profile = new SectionProfile
        {
            SurfaceName = surface.Name,
            SectionName = string.IsNullOrWhiteSpace(sectionName) ? $"Section {DateTime.Now:HH\\:mm\\:ss}" : sectionName,
            VerticalExaggeration = verticalExaggeration <= 0 ? 1.0 : verticalExaggeration
        };

        // With fewer than two baseline points, the profile gets no points, and its start and end
        // points are never assigned.
        if (baseline.Count < 2)
        {
            return profile;
        }

        profile.StartPoint = baseline[0];
        profile.EndPoint = baseline[baseline.Count - 1];

        var cumulativeDistance = 0.0;
        for (var segment = 0; segment < baseline.Count - 1; segment++)
        {
            var segmentStart = baseline[segment];
            var segmentEnd = baseline[segment + 1];
            var dx = segmentEnd.X - segmentStart.X;
            var dy = segmentEnd.Y - segmentStart.Y;
            var segmentLength = Math.Sqrt(dx * dx + dy * dy);

            if (segmentLength < 0.001)
            {
                continue;
            }

            var effectiveInterval = sampleInterval <= 0 ? Math.Max(segmentLength / 50.0, 1.0) : sampleInterval;
            // The count is rounded up and the last t is clamped to the segment length, so each
            // segment's end is always sampled, even when the segment is shorter than the interval.
            var sampleCount = (int)Math.Ceiling(segmentLength / effectiveInterval);
            // Later segments skip i = 0, because that point is the previous segment's end, which
            // has already been sampled.
            var startAtOne = segment != 0;

            var unitX = dx / segmentLength;
            var unitY = dy / segmentLength;

            for (var i = startAtOne ? 1 : 0; i <= sampleCount; i++)
            {
                var t = Math.Min(i * effectiveInterval, segmentLength);
                var x = segmentStart.X + unitX * t;
                var y = segmentStart.Y + unitY * t;
                if (_elevationService.TryGetElevation(surface, x, y, out var z))
                {
                    profile.Points.Add(new SectionPoint
                    {
                        Distance = cumulativeDistance + t,
                        Elevation = z,
                        WorldPoint = new TinPoint(x, y, z)
                    });
                }
            }

            // Only segments that reach this point add to the running distance, so segments shorter
            // than 0.001 contribute nothing to Distance or TotalLength.
            cumulativeDistance += segmentLength;
        }

        profile.TotalLength = cumulativeDistance;
        profile.UpdateElevationBounds();
        return profile;
    }

    /// <summary>
    /// Generate parallel cross-sections perpendicular to a baseline polyline at regular stations.
    /// </summary>
    public List<SectionProfile> BuildCrossSections(
        TinSurface surface,
        IReadOnlyList<TinPoint> baseline,
        double stationInterval,
        double offsetEachSide,
        double sampleInterval,
        double verticalExaggeration = 1.0)
    {
        var sections = new List<SectionProfile>();
        if (baseline.Count < 2)
        {
            return sections;
        }

        var totalLength = ComputePolylineLength(baseline);
        if (totalLength < 0.001)
        {
            return sections;
        }

        // SortedSet keeps stations in order and drops duplicates, so 0 and the end are never
        // repeated. Example: length 25 with interval 10 gives 0, 10, 20, 25; a non-positive
        // interval gives only 0 and the end.
        var stations = new SortedSet<double>();
        stations.Add(0.0);

        stationInterval = stationInterval <= 0 ? totalLength : stationInterval;
        for (var s = stationInterval; s < totalLength; s += stationInterval)
        {
            stations.Add(s);
        }
        stations.Add(totalLength);

        foreach (var station in stations)
        {
            if (!TryGetPointAtDistance(baseline, station, out var stationPoint, out var tangentX, out var tangentY))
            {
                continue;
            }

            // The tangent from TryGetPointAtDistance is a raw segment vector, so it is normalised
            // here; the normal is that unit vector turned 90° counterclockwise.
            var tangentLength = Math.Sqrt(tangentX * tangentX + tangentY * tangentY);
            if (tangentLength < 1e-9)
            {
                continue;
            }

            tangentX /= tangentLength;
            tangentY /= tangentLength;

            var normalX = -tangentY;
            var normalY = tangentX;

            // The section runs from the station minus offset·normal to the station plus
            // offset·normal, so its length is twice offsetEachSide. Z is set to 0 because only XY
            // is sampled.
            var leftEnd = new TinPoint(
                stationPoint.X - normalX * offsetEachSide,
                stationPoint.Y - normalY * offsetEachSide,
                0d);
            var rightEnd = new TinPoint(
                stationPoint.X + normalX * offsetEachSide,
                stationPoint.Y + normalY * offsetEachSide,
                0d);

            var section = BuildStraightProfile(
                surface,
                leftEnd,
                rightEnd,
                sampleInterval,
                verticalExaggeration,
                $"Station {station:0.000}");

            // Sections that never touch the surface are left out, so the result can hold fewer
            // sections than there are stations.
            if (section.Points.Count == 0)
            {
                continue;
            }

            section.StationNumber = station;
            foreach (var point in section.Points)
            {
                // Distance starts at 0 at the first end, so subtracting offsetEachSide centres it
                // on the baseline: with offset 20, distance 0 becomes -20 and distance 20 becomes
                // 0.
                point.Offset = point.Distance - offsetEachSide;
            }

            sections.Add(section);
        }

        return sections;
    }

    public static double ComputePolylineLength(IReadOnlyList<TinPoint> points)
    {
        var length = 0.0;
        for (var i = 0; i < points.Count - 1; i++)
        {
            length += DistanceXY(points[i], points[i + 1]);
        }

        return length;
    }

    /// <summary>
    /// Returns the point at a distance along the polyline and the direction of the segment holding
    /// it. Negative distances are treated as 0. The final segment, when not degenerate, takes any
    /// remaining distance with t clamped to 1, so distances past the end return the last point.
    /// </summary>
    public static bool TryGetPointAtDistance(
        IReadOnlyList<TinPoint> points,
        double distance,
        out TinPoint stationPoint,
        out double tangentX,
        out double tangentY)
    {
        stationPoint = default;
        tangentX = 0;
        tangentY = 0;

        if (points.Count < 2)
        {
            return false;
        }

        var target = Math.Max(0, distance);
        for (var i = 0; i < points.Count - 1; i++)
        {
            var a = points[i];
            var b = points[i + 1];
            var segmentLength = DistanceXY(a, b);
            if (segmentLength < 0.001)
            {
                continue;
            }

            // A distance that lands exactly on a vertex resolves on the incoming segment with t =
            // 1. Example: for (0,0),(10,0),(10,10), distance 10 gives (10,0) with tangent (10,0),
            // and distance 25 gives (10,10) with tangent (0,10).
            if (target <= segmentLength || i == points.Count - 2)
            {
                var t = Math.Clamp(target / segmentLength, 0, 1);
                // Unlike the contour label helper, this also interpolates Z.
                stationPoint = new TinPoint(
                    a.X + (b.X - a.X) * t,
                    a.Y + (b.Y - a.Y) * t,
                    a.Z + (b.Z - a.Z) * t);
                tangentX = b.X - a.X;
                tangentY = b.Y - a.Y;
                return true;
            }

            target -= segmentLength;
        }

        return false;
    }

    private static double DistanceXY(TinPoint a, TinPoint b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
