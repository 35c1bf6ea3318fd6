using System.Globalization;

namespace GalriNor.App.Services.Terrain;

/// <summary>
/// An edge between two TIN vertices. Keys and matches ignore the direction, so a triangle's edge
/// A-B meets its neighbour's B-A.
/// </summary>
public readonly record struct TinEdge(TinPoint Start, TinPoint End)
{
    /// <summary>
    /// Plan (XY) length; Z is ignored.
    /// </summary>
    public double Length => Math.Sqrt((End.X - Start.X) * (End.X - Start.X) + (End.Y - Start.Y) * (End.Y - Start.Y));

    /// <summary>
    /// True when both ends lie within the tolerance (per axis, X, Y and Z) of the other edge's
    /// ends, in either direction.
    /// </summary>
    public bool Matches(TinEdge other, double tolerance)
        => (Near(Start, other.Start, tolerance) && Near(End, other.End, tolerance)) ||
           (Near(Start, other.End, tolerance) && Near(End, other.Start, tolerance));

    /// <summary>
    /// Key of both end points rounded to the given decimals, the smaller key first.
    /// </summary>
    public string ToKey(int decimals)
    {
        var start = PointKey(Start, decimals);
        var end = PointKey(End, decimals);
        return string.CompareOrdinal(start, end) <= 0 ? start + "~" + end : end + "~" + start;
    }

    private static string PointKey(TinPoint point, int decimals)
        => string.Create(CultureInfo.InvariantCulture, $"{Math.Round(point.X, decimals)}|{Math.Round(point.Y, decimals)}|{Math.Round(point.Z, decimals)}");

    private static bool Near(TinPoint first, TinPoint second, double tolerance)
        => Math.Abs(first.X - second.X) <= tolerance &&
           Math.Abs(first.Y - second.Y) <= tolerance &&
           Math.Abs(first.Z - second.Z) <= tolerance;
}
