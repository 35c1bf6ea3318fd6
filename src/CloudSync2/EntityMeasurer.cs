/*
 * Computes area, perimeter and axis-aligned bounds for CAD entities, treating polyline segments
 * with a non-zero bulge as circular arcs. For measurement, closed polylines combine the
 * straight-edge polygon area with a signed circular-segment correction per arc. Circles use closed
 * formulas, and region, hatch and wipeout boundaries are measured as straight-edged polygons. For
 * bounds, polyline arcs are sampled into points finely enough that the chord deviates from the arc
 * by at most a small fixed sagitta, and arcs contribute their endpoints plus any axis extremes
 * their sweep crosses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Collections;
using Localization;
using GalriNor.App.CAD.Entities;

namespace CloudSync2;

public sealed class EntityMeasurer
{
    /// <summary>
    /// Shared tolerance for treating a bulge, chord, radius, sine denominator or tangent as zero.
    /// </summary>
    private const double BulgeEpsilon = 1e-6;
    /// <summary>
    /// Lower and upper bounds on the angular step between arc samples, so very large or very small
    /// radii still give a bounded sample spacing.
    /// </summary>
    private const double MinimumArcSampleStepRadians = 0.004363323129985824;
    private const double MaximumArcSampleStepRadians = Math.PI / 36.0;
    /// <summary>
    /// Sample counts are clamped to this range whatever the sweep and radius give.
    /// </summary>
    private const int MinimumArcSampleCount = 8;
    private const int MaximumArcSampleCount = 720;

    /// <summary>
    /// Open polylines and unsupported entity types fall through to the default case, which leaves
    /// the zero measurement and returns false with a message.
    /// </summary>
    public bool TryMeasure(ScEntity entity, out AreaPerimeter measurement, out string errorMessage)
    {
        measurement = new AreaPerimeter(0.0, 0.0);
        errorMessage = string.Empty;

        switch (entity)
        {
            case ScPolyline { IsClosed: true } polyline:
                measurement = new AreaPerimeter(PolygonArea(polyline), PolylineLength(polyline));
                return true;

            case ScCircle circle:
                {
                    var circleArea = Math.PI * circle.Radius * circle.Radius;
                    var circlePerimeter = 2.0 * Math.PI * circle.Radius;
                    measurement = new AreaPerimeter(circleArea, circlePerimeter);
                    return true;
                }

            case ScRegion region:
                // Region, hatch and wipeout boundaries are measured as straight edges only; the
                // perimeter is the sum of the closing edge lengths, not a shoelace area.
                measurement = new AreaPerimeter(Math.Abs(GeometryOps.SignedArea(region.Vertices)), ShoelaceSum(region.Vertices, true));
                return true;

            case ScHatch hatch:
                measurement = new AreaPerimeter(Math.Abs(GeometryOps.SignedArea(hatch.BoundaryVertices)), ShoelaceSum(hatch.BoundaryVertices, true));
                return true;

            case ScWipeout wipeout:
                {
                    measurement = new AreaPerimeter(Math.Abs(GeometryOps.SignedArea(wipeout.BoundaryVertices)), ShoelaceSum(wipeout.BoundaryVertices, true));
                    return true;
                }
            default:
                errorMessage = StringTable.GetString16613();
                return false;
        }
    }

    /// <summary>
    /// A bulge is the tangent of a quarter of the arc's included angle, so a segment with bulge 1
    /// is a semicircle: a chord of 2 gives radius 1 and length pi.
    /// </summary>
    public double PolylineLength(ScPolyline polyline)
    {
        var totalLength = 0.0;

        for (var index = 0; index < polyline.SegmentCount; index++)
        {
            // Segments the polyline cannot resolve add nothing to the total.
            if (!polyline.TryGetSegment(index, out var start, out var end))
            {
                continue;
            }

            var bulge = polyline.GetBulge(index);
            totalLength += Math.Abs(bulge) <= BulgeEpsilon ? ScPoint.PreciseDistance(start, end) : GetArcLength(start, end, bulge);
        }

        return totalLength;
    }

    public double PolygonArea(ScPolyline polyline)
    {
        if (!polyline.IsClosed || polyline.Vertices.Count < 3)
        {
            return 0.0;
        }

        return Math.Abs(SignedPolygonArea(polyline));
    }

    /// <summary>
    /// The straight-edge polygon area is corrected per bulged segment by the area between chord and
    /// arc, signed by the bulge, so an outward bulge on one winding grows the area and on the other
    /// shrinks it.
    /// </summary>
    public double SignedPolygonArea(ScPolyline polyline)
    {
        if (!polyline.IsClosed || polyline.Vertices.Count < 3)
        {
            return 0.0;
        }

        var area = GeometryOps.SignedArea(polyline.Vertices);
        for (var index = 0; index < polyline.SegmentCount; index++)
        {
            var bulge = polyline.GetBulge(index);
            if (Math.Abs(bulge) <= BulgeEpsilon)
            {
                continue;
            }

            if (!polyline.TryGetSegment(index, out var start, out var end))
            {
                continue;
            }

            area += CircularSegmentSignedArea(start, end, bulge);
        }

        return area;
    }

    /// <summary>
    /// Despite the name, this sums Euclidean edge lengths; with closed set, the modulo index adds
    /// the edge from the last point back to the first.
    /// </summary>
    public double ShoelaceSum(IReadOnlyList<ScPoint> points, bool closed)
    {
        if (points.Count < 2)
        {
            return 0.0;
        }

        var sum = 0.0;
        var segmentCount = closed ? points.Count : points.Count - 1;
        for (var index = 0; index < segmentCount; index++)
        {
            sum += ScPoint.PreciseDistance(points[index], points[(index + 1) % points.Count]);
        }

        return sum;
    }

    /// <summary>
    /// Each case collects points whose extremes equal the entity's extent; a circle only needs two
    /// opposite corners of its square.
    /// </summary>
    public bool TryGetBounds(ScEntity entity, out BoundingBox bounds)
    {
        List<ScPoint> points;

        switch (entity)
        {
            case ScLine line:
                points = [line.Start, line.End];
                break;
            case ScPolyline polyline:
                points = GetCurveAwarePolylinePoints(polyline).ToList();
                break;
            case ScCircle circle:
                points =
                [
                    new ScPoint(circle.Center.PreciseX - circle.Radius, circle.Center.PreciseY - circle.Radius),
                    new ScPoint(circle.Center.PreciseX + circle.Radius, circle.Center.PreciseY + circle.Radius)
                ];
                break;
            case ScArc arc:
                {
                    // The arc's two ends and each axis direction its sweep passes bound the arc.
                    var fromDegrees = Math.Min(arc.StartAngleDegrees, arc.StartAngleDegrees + (double)arc.SweepAngleDegrees);
                    var toDegrees = Math.Max(arc.StartAngleDegrees, arc.StartAngleDegrees + (double)arc.SweepAngleDegrees);
                    var angles = new List<double> { fromDegrees, toDegrees };
                    // Example: start 30 and sweep 100 give 30 to 130; the loop starts at
                    // ceil(30/90)*90 = 90 and stops before 180, so the points are at 30, 130 and
                    // 90 degrees.
                    for (var axisDegrees = Math.Ceiling(fromDegrees / 90.0) * 90.0; axisDegrees < toDegrees; axisDegrees += 90.0)
                    {
                        angles.Add(axisDegrees);
                    }

                    points = angles.Select(degrees => new ScPoint(
                        arc.Center.PreciseX + arc.Radius * Math.Cos(degrees * Math.PI / 180.0),
                        arc.Center.PreciseY + arc.Radius * Math.Sin(degrees * Math.PI / 180.0))).ToList();
                    break;
                }
            case ScRegion region:
                points = region.Vertices.ToList();
                break;
            case ScHatch hatch:
                points = hatch.BoundaryVertices.ToList();
                break;
            case ScWipeout wipeout:
                points = wipeout.BoundaryVertices.ToList();
                break;
            default:
                points = [];
                break;
        }

        // Unsupported types and empty vertex lists fall back to the entity's own bounds, and fail
        // only when those are empty too.
        if (points.Count == 0)
        {
            var knownBounds = entity.GetBounds();
            if (knownBounds.IsEmpty)
            {
                bounds = default;
                return false;
            }

            bounds = new BoundingBox(knownBounds.Left, knownBounds.Top, knownBounds.Right, knownBounds.Bottom);
            return true;
        }

        var minX = points[0].PreciseX;
        var minY = points[0].PreciseY;
        var maxX = points[0].PreciseX;
        var maxY = points[0].PreciseY;
        foreach (var point in points.Skip(1))
        {
            minX = Math.Min(minX, point.PreciseX);
            minY = Math.Min(minY, point.PreciseY);
            maxX = Math.Max(maxX, point.PreciseX);
            maxY = Math.Max(maxY, point.PreciseY);
        }

        bounds = new BoundingBox(minX, minY, maxX, maxY);
        return true;
    }

    private IEnumerable<ScPoint> GetCurveAwarePolylinePoints(ScPolyline polyline)
    {
        // With no segments, the raw vertices are used as they are.
        if (polyline.SegmentCount == 0)
        {
            return polyline.Vertices;
        }

        var points = new List<ScPoint>();
        for (var index = 0; index < polyline.SegmentCount; index++)
        {
            if (!polyline.TryGetSegment(index, out var start, out var end))
            {
                continue;
            }

            IReadOnlyList<ScPoint> sampled = Math.Abs(polyline.GetBulge(index)) <= BulgeEpsilon
                ? [start, end]
                : SampleArc(start, end, polyline.GetBulge(index));

            // Each segment's first point equals the previous segment's last, so only the very
            // first start point is kept and later segments skip their first sample.
            if (points.Count == 0)
            {
                points.Add(sampled[0]);
            }

            points.AddRange(sampled.Skip(1));
        }

        return points;
    }

    /// <summary>
    /// Theta is the signed included angle (4 atan(bulge)); when the radius collapses, the chord
    /// length is used instead of an arc length.
    /// </summary>
    private static double GetArcLength(ScPoint start, ScPoint end, double bulge)
    {
        var chord = ScPoint.PreciseDistance(start, end);
        var theta = 4.0 * Math.Atan(bulge);
        var radius = GetArcRadius(chord, theta);

        return radius <= BulgeEpsilon ? chord : Math.Abs(radius * theta);
    }

    /// <summary>
    /// Area between chord and arc is r squared (theta - sin theta) / 2; sin is odd, so the result
    /// carries theta's sign. Example: a semicircle of radius 1 gives (pi - 0) / 2 = pi/2.
    /// </summary>
    private static double CircularSegmentSignedArea(ScPoint start, ScPoint end, double bulge)
    {
        var chord = ScPoint.PreciseDistance(start, end);
        var theta = 4.0 * Math.Atan(bulge);
        var radius = GetArcRadius(chord, theta);

        if (radius <= BulgeEpsilon)
        {
            return 0.0;
        }

        return 0.5 * radius * radius * (theta - Math.Sin(theta));
    }

    /// <summary>
    /// Radius from chord and half-angle: chord = 2 r sin(|theta|/2). A zero return signals a
    /// degenerate arc to the callers.
    /// </summary>
    private static double GetArcRadius(double chord, double theta)
    {
        var denominator = Math.Sin(Math.Abs(theta) / 2.0);
        if (chord <= BulgeEpsilon || Math.Abs(denominator) <= BulgeEpsilon)
        {
            return 0.0;
        }

        return chord / (2.0 * denominator);
    }

    /// <summary>
    /// Builds the arc centre from the chord midpoint, offset along the left-hand unit normal by
    /// chord / (2 tan(theta/2)); the sign of theta puts the centre on the correct side. For a
    /// semicircle, the offset is near zero and the centre is the midpoint.
    /// </summary>
    private static IReadOnlyList<ScPoint> SampleArc(ScPoint start, ScPoint end, double bulge)
    {
        var dx = end.PreciseX - start.PreciseX;
        var dy = end.PreciseY - start.PreciseY;
        var chord = Math.Sqrt(dx * dx + dy * dy);
        if (chord <= BulgeEpsilon)
        {
            return [start, end];
        }

        var theta = 4.0 * Math.Atan(bulge);
        var tan = Math.Tan(theta / 2.0);
        // A near-zero tangent means a huge bulge with theta close to a full turn, where the centre
        // offset would blow up, so the chord is returned.
        if (Math.Abs(tan) <= BulgeEpsilon)
        {
            return [start, end];
        }

        var midX = (start.PreciseX + end.PreciseX) / 2.0;
        var midY = (start.PreciseY + end.PreciseY) / 2.0;
        var perpX = -dy / chord;
        var perpY = dx / chord;
        var centerOffset = chord / (2.0 * tan);

        var center = new ScPoint(midX + (perpX * centerOffset), midY + (perpY * centerOffset));
        var radius = ScPoint.PreciseDistance(center, start);
        var startAngle = Math.Atan2(start.PreciseY - center.PreciseY, start.PreciseX - center.PreciseX);
        var sampleCount = GetArcSampleCount(Math.Abs(theta), radius);
        var points = new List<ScPoint>(sampleCount + 1) { start };

        for (var index = 1; index <= sampleCount; index++)
        {
            // The last sample is the exact end point, so rounding in the angle sum cannot leave a
            // gap to the next segment.
            if (index == sampleCount)
            {
                points.Add(end);
                continue;
            }

            var angle = startAngle + (theta * index / sampleCount);
            points.Add(new ScPoint(
                center.PreciseX + (Math.Cos(angle) * radius),
                center.PreciseY + (Math.Sin(angle) * radius)));
        }

        return points;
    }

    /// <summary>
    /// The chord of a step deviates from the arc by r(1 - cos(step/2)), so solving for a sagitta of
    /// 0.01 gives step = 2 acos(1 - 0.01/r). Example: r = 100 gives a step of about 0.0283, so a
    /// semicircle needs ceil(3.1416/0.0283) = 112 samples; r = 1 gives about 0.283, which is
    /// clamped to pi/36, giving 36 samples.
    /// </summary>
    private static int GetArcSampleCount(double absoluteSweepRadians, double radius)
    {
        if (radius <= BulgeEpsilon || absoluteSweepRadians <= BulgeEpsilon)
        {
            return MinimumArcSampleCount;
        }

        const double maximumSagitta = 0.01;
        // For radii at or below the sagitta, the formula has no meaning, so the coarsest step is
        // used.
        var idealStep = radius > maximumSagitta
            ? 2.0 * Math.Acos(Math.Clamp(1.0 - (maximumSagitta / radius), -1.0, 1.0))
            : MaximumArcSampleStepRadians;
        var step = Math.Min(MaximumArcSampleStepRadians, Math.Max(idealStep, MinimumArcSampleStepRadians));
        var sampleCount = (int)Math.Ceiling(absoluteSweepRadians / step);
        return Math.Clamp(sampleCount, MinimumArcSampleCount, MaximumArcSampleCount);
    }
}
