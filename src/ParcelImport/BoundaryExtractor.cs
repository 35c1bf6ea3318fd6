/*
 * Turns loose CAD lines and polyline segments into closed boundary loops, and picks the largest
 * loop as a lot polygon. BuildLoops flattens the entities into one shared segment list.
 * TryBuildLoop then repeatedly takes segments from that list, chaining end to end within a snap
 * tolerance until the walk returns to its starting point. Loops that have too few points, too
 * little area, or that duplicate an earlier loop's area and centroid are dropped. The remaining
 * loops are sorted by area, largest first, and BuildLotPolygon builds with a 0.001 tolerance.
 */
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models.Parcel;

namespace ParcelImport;

public sealed class BoundaryExtractor
{
    private readonly BearingMath _bearingMath = new();

    public IReadOnlyList<BoundaryLoop> BuildLoops(
        IEnumerable<ScEntity> entities,
        double snapTolerance)
    {
        // Each line adds one segment, and each polyline adds every segment that TryGetSegment
        // yields; other entity types are ignored.
        var segments = new List<CourseSegment>();
        foreach (var entity in entities)
        {
            switch (entity)
            {
                case ScLine line:
                    segments.Add(new CourseSegment(line.Start, line.End));
                    break;

                case ScPolyline polyline:
                    for (var i = 0; i < polyline.SegmentCount; i++)
                    {
                        if (polyline.TryGetSegment(i, out var s, out var e))
                        {
                            segments.Add(new CourseSegment(s, e));
                        }
                    }

                    break;
            }
        }

        var loops = new List<BoundaryLoop>();
        // Each TryBuildLoop call removes at least its seed segment, so the loop always advances.
        // The first walk that fails stops extraction, and any segments still in the list are left
        // unused.
        while (segments.Count > 0)
        {
            if (!TryBuildLoop(segments, snapTolerance, out var points))
            {
                break;
            }

            // The area is taken as absolute, so the walk direction does not matter; loops with an
            // area of 0.01 or less are discarded.
            var area = Math.Abs(_bearingMath.ComputeSignedArea(points));
            if (points.Count >= 3 && area > 0.01 && !HasMatchingLoop(loops, points, area))
            {
                loops.Add(new BoundaryLoop(points, area));
            }
        }

        return loops.OrderByDescending(l => l.Area).ToList();
    }

    public ScPolyline? BuildLotPolygon(
        IEnumerable<ScEntity> entities,
        string layer = "LotPolygon")
    {
        var loops = BuildLoops(entities, 0.001);
        // BuildLoops already returns loops largest first, so this picks its first loop.
        var outer = loops.OrderByDescending(l => l.Area).FirstOrDefault();
        return outer is null
            ? null
            : new ScPolyline(outer.Points, layer, "ByLayer", "ByLayer", -1f, isClosed: true);
    }

    /// <summary>
    /// 순서가 뒤섞인 선분들을 끝점 허용오차 안에서 이어, 첫 선분의 시작점으로 돌아오는
    /// 폐곡선을 만듭니다.
    /// </summary>
    private static bool TryBuildLoop(
        List<CourseSegment> segments,
        double tolerance,
        out List<ScPoint> points)
    {
        points = new List<ScPoint>();
        if (segments.Count == 0)
        {
            return false;
        }

        // The seed segment is removed before the search so that it cannot be matched to itself.
        var first = segments[0];
        segments.RemoveAt(0);
        points.Add(first.Start);
        points.Add(first.End);

        // The walk succeeds once its current end comes back within tolerance of the seed's start
        // point.
        var outsidePoint = first.Start;
        var from = first.Start;
        var to = first.End;
        // The walk is capped at the segment count plus ten steps, so a chain that never closes
        // ends in false.
        var iteration = segments.Count + 10;

        while (iteration-- > 0)
        {
            var backtracked = Distance(to, outsidePoint) <= tolerance;
            if (backtracked)
            {
                // The final point repeats the start, so it is dropped: a walk A, B, C, D, A
                // returns A, B, C, D.
                points.RemoveAt(points.Count - 1);
                return points.Count >= 3;
            }

            var chosenIndex = -1;
            var chosenIsEnd = false;
            var chosenAngle = double.NegativeInfinity;

            for (var i = 0; i < segments.Count; i++)
            {
                var candidate = segments[i];
                // A segment can attach at either of its ends, because the direction of the input
                // segments is arbitrary.
                var attachStart = Distance(candidate.Start, to) <= tolerance;
                var attachEnd = Distance(candidate.End, to) <= tolerance;
                if (!attachStart && !attachEnd)
                {
                    continue;
                }

                var other = attachStart ? candidate.End : candidate.Start;
                // The candidate with the largest angle wins. Heading east, a turn north scores π/2
                // and a turn south scores 3π/2, so the sharpest right turn is taken.
                var angle = SignedAngle(from, to, other);
                if (chosenIndex < 0 || angle > chosenAngle)
                {
                    chosenIndex = i;
                    chosenIsEnd = attachEnd;
                    chosenAngle = angle;
                }
            }

            // No remaining segment touches the current end. The walk fails, and the segments it
            // has already used are not put back in the list.
            if (chosenIndex < 0)
            {
                return false;
            }

            var chosen = segments[chosenIndex];
            segments.RemoveAt(chosenIndex);
            from = to;
            to = chosenIsEnd ? chosen.Start : chosen.End;
            points.Add(to);
        }

        return false;
    }

    private static bool HasMatchingLoop(
        IEnumerable<BoundaryLoop> loops,
        IReadOnlyList<ScPoint> points,
        double area)
    {
        // A loop counts as a duplicate only when its area and its centroid each lie within 0.001
        // of an existing loop's.
        var centroid = Centroid(points);
        foreach (var loop in loops)
        {
            if (Math.Abs(loop.Area - area) > 0.001)
            {
                continue;
            }

            if (Distance(Centroid(loop.Points), centroid) <= 0.001)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// This is the plain average of the vertices rather than the area centroid, narrowed to float
    /// with Z set to 0.
    /// </summary>
    private static ScPoint Centroid(IReadOnlyList<ScPoint> points) =>
        new((float)points.Average(p => p.X), (float)points.Average(p => p.Y), 0f);

    /// <summary>
    /// 점 a→b 진행 방향에서 다음 선분 b→c까지의 부호 있는 각을 0..2π로 반환합니다.
    /// </summary>
    private static double SignedAngle(ScPoint a, ScPoint b, ScPoint c)
    {
        var dx1 = b.X - a.X;
        var dy1 = b.Y - a.Y;
        var dx2 = c.X - b.X;
        var dy2 = c.Y - b.Y;
        // Atan2 of the cross and dot products gives the turn in the range -π..π, and negative
        // values are shifted up by 2π.
        var angle = Math.Atan2(dx1 * dy2 - dy1 * dx2, dx1 * dx2 + dy1 * dy2);
        return angle < 0 ? angle + (Math.PI * 2.0) : angle;
    }

    private static double Distance(ScPoint a, ScPoint b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }

    private readonly record struct CourseSegment(ScPoint Start, ScPoint End);
}
