/*
 * Adds up polyline lengths, treating each segment as a straight chord or, when it has a bulge, as
 * a circular arc. SumPolylineLengths sends each polyline that has segments to PolylineLength,
 * which sums BulgeSegmentLength over the segments, and the total is also reported scaled by
 * FeetPerUnit.
 */
using System.Globalization;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Services;

namespace Platform;

/// <summary>
/// Sums polyline lengths in CAD drawing units and converts totals to feet.
/// </summary>
public sealed class PolylineLengthCalculator
{
    private const double FeetPerUnit = 3.28083989501312;
    private const double Epsilon = 1e-6;

    public SumPolylineLengthsResult SumPolylineLengths(IEnumerable<ScPolyline> polylines)
    {
        double total = 0;
        int count = 0;
        foreach (ScPolyline polyline in polylines)
        {
            if (polyline.SegmentCount > 0)
            {
                double length = PolylineLength(polyline);
                // A NaN or infinite length is left out of both the total and the count.
                if (!double.IsNaN(length) && !double.IsInfinity(length))
                {
                    total += length;
                    count++;
                }
            }
        }

        return new SumPolylineLengthsResult(total, total * FeetPerUnit, count);
    }

    public double PolylineLength(ScPolyline polyline)
    {
        double total = 0;
        for (int index = 0; index < polyline.SegmentCount; index++)
        {
            if (polyline.TryGetSegment(index, out ScPoint start, out ScPoint end))
            {
                total += BulgeSegmentLength(start, end, polyline.GetBulge(index));
            }
        }
        return total;
    }

    public string FormatLength(double length) => length.ToString(CultureInfo.CurrentCulture);

    public static double BulgeSegmentLength(ScPoint start, ScPoint end, float bulge)
    {
        double chord = ScPoint.PreciseDistance(start, end);
        // A zero-length chord or a bulge within Epsilon of zero counts as a straight segment.
        if (chord <= 0 || Math.Abs(bulge) <= Epsilon)
        {
            return chord;
        }

        // Bulge spans 4*arctan(bulge) as included angle between start and end points.
        double angle = 4 * Math.Atan((double)bulge);
        double halfSine = Math.Sin(Math.Abs(angle) / 2);
        if (Math.Abs(halfSine) <= Epsilon)
        {
            return chord;
        }

        // The radius is chord/(2*sin(|angle|/2)) and the arc length is radius times angle. For
        // example, bulge 1 gives angle π and halfSine 1, so a chord of 2 yields π ≈ 3.1416, which
        // is a half circle.
        return Math.Abs(chord / (2 * halfSine) * angle);
    }
}
