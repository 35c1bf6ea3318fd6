/*
 * Immutable value holding a distance, an azimuth and a source text, with value equality over all
 * three members and a deconstructor for positional use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Subdivision;

public readonly struct PolarMeasurement : IEquatable<PolarMeasurement>
{
    public PolarMeasurement(double distance, double azimuth, string source)
    {
        Distance = distance;
        Azimuth = azimuth;
        Source = source;
    }

    public double Distance { get; init; }

    public double Azimuth { get; init; }

    public string Source { get; init; }

    /// <summary>
    /// Builds text from a fixed type label and the three values, each written right after its own
    /// fixed label; PrintMembers always returns true, so a space always precedes the closing brace.
    /// </summary>
    public override string ToString()
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append("DmsDegrees");
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Degrees");
        // The doubles are formatted with the current culture here.
        builder.Append(Distance.ToString());
        builder.Append(", ");
        builder.Append("Minutes");
        builder.Append(Azimuth.ToString());
        builder.Append(", ");
        builder.Append("Seconds");
        builder.Append((object)Source);
        return true;
    }

    public static bool operator !=(PolarMeasurement left, PolarMeasurement right)
    {
        return !(left == right);
    }

    public static bool operator ==(PolarMeasurement left, PolarMeasurement right)
    {
        return left.Equals(right);
    }

    /// <summary>
    /// Mixes the three member hashes with a constant multiplier; the int arithmetic wraps on
    /// overflow in the default unchecked context, and a null Source hashes as 0.
    /// </summary>
    public override int GetHashCode()
    {
        return (EqualityComparer<double>.Default.GetHashCode(Distance) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(Azimuth)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Source);
    }

    public override bool Equals(object? obj)
    {
        // A boxed PolarMeasurement is unboxed and compared by value; null or any other type gives
        // false.
        if (obj is PolarMeasurement)
        {
            return Equals((PolarMeasurement)obj);
        }
        return false;
    }

    public bool Equals(PolarMeasurement other)
    {
        // The default double comparer counts NaN as equal to NaN, and Source is compared
        // ordinally, so case matters.
        return EqualityComparer<double>.Default.Equals(Distance, other.Distance) && EqualityComparer<double>.Default.Equals(Azimuth, other.Azimuth) && EqualityComparer<string>.Default.Equals(Source, other.Source);
    }

    public void Deconstruct(out double distance, out double azimuth, out string source)
    {
        distance = Distance;
        azimuth = Azimuth;
        source = Source;
    }
}
