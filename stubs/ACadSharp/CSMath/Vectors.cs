// Stands in for the CSMath library (shipped with ACadSharp): the 2D and 3D vectors the drawing code uses.
namespace CSMath;

public readonly struct XY : IEquatable<XY>
{
    public static readonly XY Zero = new(0, 0);

    public XY(double x, double y)
    {
        X = x;
        Y = y;
    }

    public double X { get; }
    public double Y { get; }

    public bool Equals(XY other) => X.Equals(other.X) && Y.Equals(other.Y);
    public override bool Equals(object? obj) => obj is XY other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public override string ToString() => FormattableString.Invariant($"{X},{Y}");
    public static bool operator ==(XY a, XY b) => a.Equals(b);
    public static bool operator !=(XY a, XY b) => !a.Equals(b);
}

/// <summary>
/// Unlike the CSMath vectors, these stubs define no arithmetic operators.
/// </summary>
public readonly struct XYZ : IEquatable<XYZ>
{
    public static readonly XYZ Zero = new(0, 0, 0);
    public static readonly XYZ AxisZ = new(0, 0, 1);

    public XYZ(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public static XYZ Cross(XYZ a, XYZ b)
        => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    public bool Equals(XYZ other) => X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);
    public override bool Equals(object? obj) => obj is XYZ other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
    public static bool operator ==(XYZ a, XYZ b) => a.Equals(b);
    public static bool operator !=(XYZ a, XYZ b) => !a.Equals(b);
}
