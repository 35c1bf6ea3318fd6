using System;
using System.Collections.Generic;

namespace Platform;

/// <summary>
/// Checks rebuilt traverse points against the stored observations and the stored area.
/// </summary>
public static class TraverseValidator
{
    public static bool MatchesLegs(IReadOnlyList<PolylineMath.Point2D>? points, IReadOnlyList<Coordinate>? observations, int distancePrecision, int decimalPrecision)
    {
        if (points == null || observations == null) return false;
        // A traverse of n observations always yields n + 1 points; any other count cannot be
        // paired leg by leg.
        if (points.Count != observations.Count + 1) return false;

        // Clamp both precisions to the range supported by Math.Round
        if (decimalPrecision < 0) decimalPrecision = 0;
        if (decimalPrecision > 15) decimalPrecision = 15;
        if (distancePrecision < 0) distancePrecision = 0;
        if (distancePrecision > 15) distancePrecision = 15;

        // Each leg segment (p[i] → p[i+1]) must be consistent with the observation i.
        for (int i = 0; i < observations.Count; i++)
        {
            PolylineMath.Point2D p1 = points[i];
            PolylineMath.Point2D p2 = points[i + 1];
            // Each end is rounded before subtracting, so the delta matches what the stored,
            // rounded coordinates show.
            double dE = Math.Round(p2.East, decimalPrecision, MidpointRounding.ToEven) - Math.Round(p1.East, decimalPrecision, MidpointRounding.ToEven);
            double dN = Math.Round(p2.North, decimalPrecision, MidpointRounding.ToEven) - Math.Round(p1.North, decimalPrecision, MidpointRounding.ToEven);
            double dist = Math.Round(Math.Sqrt((dE * dE) + (dN * dN)), distancePrecision, MidpointRounding.ToEven);

            // The deltas are turned back into a quadrant bearing so it can be compared field by
            // field with the observation.
            var dir = CoordinateConverter.ToDegreesMinutes(dE, dN);
            var obs = observations[i];

            // Bearing mismatch: the observation's stored bearing does not resolve to this Δ quadrant.
            if (dir.Item1 != char.ToUpperInvariant(obs.LatitudeHemisphere)) return false;
            if (dir.Item4 != char.ToUpperInvariant(obs.LongitudeHemisphere)) return false;
            if (dir.Item2 != obs.LatitudeDegrees) return false;
            if (dir.Item3 != obs.LatitudeMinutes) return false;

            // Leg length must match the stored value at distancePrecision rounding.
            double dRoundedOrig = Math.Round(obs.LatitudeRadians, distancePrecision, MidpointRounding.ToEven);
            // The 1e-9 tolerance absorbs floating-point noise left after both values are rounded
            // to the same precision.
            if (Math.Abs(dist - dRoundedOrig) > 1e-9) return false;
        }

        return true;
    }

    /// <summary>
    /// Computes the area of the closed loop (the last point repeats the first and is left out)
    /// and compares it, rounded to a whole number, with the expected area.
    /// </summary>
    public static bool AreaMatchesRounded(IReadOnlyList<PolylineMath.Point2D>? points, int expectedArea)
    {
        // A closed ring of three corners needs four points, because the last one repeats the
        // first.
        if (points == null || points.Count < 4) return false;
        // The repeated closing point is dropped; PolygonArea already wraps back to the first
        // point.
        var ring = new PolylineMath.Point2D[points.Count - 1];
        for (int i = 0; i < points.Count - 1; i++)
        {
            ring[i] = points[i];
        }
        // The area is rounded away from zero to a whole number, so 12.5 becomes 13 before it is
        // compared.
        return (int)Math.Round(PolylineMath.PolygonArea(ring), 0, MidpointRounding.AwayFromZero) == expectedArea;
    }
}
