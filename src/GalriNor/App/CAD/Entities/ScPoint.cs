/*
 * An immutable point that stores each coordinate twice: as a float for SkiaSharp drawing and as a
 * double for geometry. The distance and transform methods read only the double fields and return
 * new points, so the float copies are always re-rounded from the doubles rather than building up
 * float error. Z is carried along but ignored by distance and drawing.
 */
using SkiaSharp;

namespace GalriNor.App.CAD.Entities;

public readonly record struct ScPoint : IEquatable<ScPoint>
{
    /// <summary>
    /// The double fields here are the widened floats, so they hold no more accuracy than X, Y and
    /// Z.
    /// </summary>
    public ScPoint(float x, float y, float z = 0)
    {
        X = x;
        Y = y;
        Z = z;
        PreciseX = x;
        PreciseY = y;
        PreciseZ = z;
    }

    /// <summary>
    /// Keeps the full doubles in the precise fields; X, Y and Z are their rounded float copies.
    /// </summary>
    public ScPoint(double x, double y, double z = 0)
    {
        X = (float)x;
        Y = (float)y;
        Z = (float)z;
        PreciseX = x;
        PreciseY = y;
        PreciseZ = z;
    }

    public float X { get; init; }

    public float Y { get; init; }

    public float Z { get; init; }

    public double PreciseX { get; init; }

    public double PreciseY { get; init; }

    public double PreciseZ { get; init; }

    public SKPoint ToSkPoint()
    {
        return new SKPoint(X, Y);
    }

    //! From SkiaSharp SKPoint to ScPoint
    public static ScPoint FromSkPoint(SKPoint p)
    {
        return new ScPoint(p.X, p.Y, 0);
    }

    //! Calculate the distance between two points (Float, 2D)
    public static float Distance(ScPoint p1, ScPoint p2)
    {
        // Computed in double and narrowed only at the end.
        return (float)PreciseDistance(p1, p2);
    }

    //! Calculate the distance between two points (Double, 2D)
    public static double PreciseDistance(ScPoint p1, ScPoint p2)
    {
        // Only X and Y count: (0,0,0) to (3,4,9) gives 5.
        var dx = p2.PreciseX - p1.PreciseX;
        var dy = p2.PreciseY - p1.PreciseY;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    public ScPoint Translate(float dx, float dy)
    {
        return Translate((double)dx, (double)dy);
    }

    public ScPoint Translate(double dx, double dy)
    {
        // Built from the double sums, so repeated moves do not compound float rounding.
        return new ScPoint(PreciseX + dx, PreciseY + dy, PreciseZ);
    }

    public ScPoint RotateAround(ScPoint center, float angleDegrees)
    {
        // Positive angles turn counterclockwise in a Y-up frame: (1,0) turned 90 degrees about the
        // origin gives about (0,1). Z is kept as it is.
        var radians = angleDegrees * Math.PI / 180.0;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);

        var dx = PreciseX - center.PreciseX;
        var dy = PreciseY - center.PreciseY;
        var x = center.PreciseX + dx * cos - dy * sin;
        var y = center.PreciseY + dx * sin + dy * cos;
        return new ScPoint(x, y, PreciseZ);
    }

    public ScPoint ScaleAround(ScPoint center, float factor)
    {
        return ScaleAround(center, (double)factor);
    }

    public ScPoint ScaleAround(ScPoint center, double factor)
    {
        var x = center.PreciseX + (PreciseX - center.PreciseX) * factor;
        var y = center.PreciseY + (PreciseY - center.PreciseY) * factor;
        // X and Y scale about the center, but Z is multiplied directly: factor 2 about (1,1) takes
        // (3,1,2) to (5,1,4).
        return new ScPoint(x, y, PreciseZ * factor);
    }

    public override string ToString()
    {
        // A Z within 1e-9 of zero counts as flat, so the text shows only X and Y, each to three
        // decimals.
        return !(Math.Abs(PreciseZ) <= 1e-9)
            ? $"{PreciseX:F3}, {PreciseY:F3}, {PreciseZ:F3}"
            : $"{PreciseX:F3}, {PreciseY:F3}";
    }
}
