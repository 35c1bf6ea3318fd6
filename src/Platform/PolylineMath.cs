using System;
using System.Collections.Generic;

namespace Platform;

/// <summary>
/// Traverse helpers: builds coordinates from observations and computes the closing error and polygon area.
/// </summary>
public static class PolylineMath
{
    /// <summary>
    /// Simulates the traverse starting from the given point.
    /// Returns the computed traverse points (size = observations.Count + 1) with:
    ///   Point[0] = start point
    ///   Point[i] = position after first i observations.
    /// </summary>
    public static List<Point2D> Traverse(IReadOnlyList<Coordinate> observations, double startE, double startN)
    {
        // The list always holds the start point first, so an empty observation list still returns
        // one point and the result has observations.Count + 1 entries.
        var pts = new List<Point2D>(observations.Count + 1) { new Point2D(startE, startN) };
        double currE = startE;
        double currN = startN;

        for (int i = 0; i < observations.Count; i++)
        {
            var obs = observations[i];
            // The azimuth is the converted bearing plus obs.Altitude; any change here must match
            // the same line in the two rounded variants so all three traverses agree.
            double az = CoordinateConverter.ToRadians(obs.LatitudeHemisphere, obs.LatitudeDegrees, obs.LatitudeMinutes, obs.LongitudeHemisphere) + obs.Altitude;
            // The leg length is the sum of these two fields, not either one alone.
            double dist = obs.LatitudeRadians + obs.LongitudeRadians;
            // Azimuth is measured from north, so east takes the sine and north the cosine; a leg
            // at az = π/2 with dist 10 gives dE = 10, dN ≈ 0.
            double dE = dist * Math.Sin(az);
            double dN = dist * Math.Cos(az);
            // Errors accumulate here because each point builds on the unrounded previous one.
            currE += dE;
            currN += dN;
            pts.Add(new Point2D(currE, currN));
        }

        return pts;
    }

    /// <summary>
    /// Like <see cref="Traverse"/> but rounds the start point and each accumulated coordinate
    /// to 2 decimal places (midpoint away from zero) at every step.
    /// </summary>
    public static List<Point2D> TraverseRounded(IReadOnlyList<Coordinate> observations, double startE, double startN)
    {
        var pts = new List<Point2D>(observations.Count + 1);
        double currE = System.Math.Round(startE, 2, MidpointRounding.AwayFromZero);
        double currN = System.Math.Round(startN, 2, MidpointRounding.AwayFromZero);
        pts.Add(new Point2D(currE, currN));

        for (int i = 0; i < observations.Count; i++)
        {
            var obs = observations[i];
            double az = CoordinateConverter.ToRadians(obs.LatitudeHemisphere, obs.LatitudeDegrees, obs.LatitudeMinutes, obs.LongitudeHemisphere) + obs.Altitude;
            double dist = obs.LatitudeRadians + obs.LongitudeRadians;
            double dE = dist * Math.Sin(az);
            double dN = dist * Math.Cos(az);
            // Rounding the running total at each step, not only at the end, lets error build up
            // differently from Traverse; for example 0.004 added three times stays at 0.00 here
            // but reaches 0.012 unrounded.
            currE = System.Math.Round(currE + dE, 2, MidpointRounding.AwayFromZero);
            currN = System.Math.Round(currN + dN, 2, MidpointRounding.AwayFromZero);
            pts.Add(new Point2D(currE, currN));
        }

        return pts;
    }

    /// <summary>
    /// Like <see cref="Traverse"/> but rounds the accumulated coordinates to <paramref name="decimals"/> places
    /// (clamped to 0..15), using ToEven rounding.
    /// </summary>
    public static List<Point2D> TraverseRoundedTo(IReadOnlyList<Coordinate> observations, double startE, double startN, int decimals)
    {
        // Math.Round accepts only 0..15 digits and throws outside that range, so out-of-range
        // values are clamped instead.
        if (decimals < 0) decimals = 0;
        if (decimals > 15) decimals = 15;
        var pts = new List<Point2D>(observations.Count + 1);
        // ToEven differs from TraverseRounded at exact midpoints: 2.125 at 2 places goes to 2.12
        // here but 2.13 there, as far as the binary value allows.
        double currE = Math.Round(startE, decimals, MidpointRounding.ToEven);
        double currN = Math.Round(startN, decimals, MidpointRounding.ToEven);
        pts.Add(new Point2D(currE, currN));

        for (int i = 0; i < observations.Count; i++)
        {
            var obs = observations[i];
            double az = CoordinateConverter.ToRadians(obs.LatitudeHemisphere, obs.LatitudeDegrees, obs.LatitudeMinutes, obs.LongitudeHemisphere) + obs.Altitude;
            double dist = obs.LatitudeRadians + obs.LongitudeRadians;
            double dE = dist * Math.Sin(az);
            double dN = dist * Math.Cos(az);
            currE = Math.Round(currE + dE, decimals, MidpointRounding.ToEven);
            currN = Math.Round(currN + dN, decimals, MidpointRounding.ToEven);
            pts.Add(new Point2D(currE, currN));
        }

        return pts;
    }

    /// <summary>
    /// Returns a copy of the points with E and N rounded to 2 decimal places (midpoint away from zero).
    /// </summary>
    public static List<Point2D> RoundPoints(IReadOnlyList<Point2D> points)
    {
        var rounded = new List<Point2D>(points.Count);
        for (int i = 0; i < points.Count; i++)
        {
            var p = points[i];
            rounded.Add(new Point2D(
                Math.Round(p.East, 2, MidpointRounding.AwayFromZero),
                Math.Round(p.North, 2, MidpointRounding.AwayFromZero)));
        }
        return rounded;
    }

    /// <summary>
    /// Returns the closing error (E_error, N_error) as the difference between the last and the first point.
    /// </summary>
    public static (double, double) ClosingError(IReadOnlyList<Point2D> points)
    {
        // Fewer than two points has no leg, so the error is reported as zero rather than failing.
        if (points == null || points.Count < 2) return (0, 0);
        var first = points[0];
        var last = points[^1];
        return (last.East - first.East, last.North - first.North);
    }

    /// <summary>
    /// Returns the area of a polygon traversed by the ordered points using the shoelace formula (abs value).
    /// </summary>
    public static double PolygonArea(IReadOnlyList<Point2D> points)
    {
        if (points == null || points.Count < 3) return 0;
        double sum = 0;
        for (int i = 0; i < points.Count; i++)
        {
            var p1 = points[i];
            // The modulo wraps the last point back to the first, closing the polygon without the
            // caller repeating it.
            var p2 = points[(i + 1) % points.Count];
            sum += (p1.East * p2.North) - (p2.East * p1.North);
        }
        // Abs makes the result independent of winding; clockwise points give a negative sum. A 10
        // by 10 square gives a sum of ±200 and area 100.
        return Math.Abs(sum) / 2.0;
    }

    public readonly struct Point2D
    {
        private readonly double _east;
        private readonly double _north;

        public Point2D(double east, double north)
        {
            _east = east;
            _north = north;
        }

        public double East => _east;

        public double North => _north;
    }
}
