using GalriNor.App.CAD.Entities;
using GalriNor.App.Models.Survey;

namespace Alignment;

/// <summary>
/// A vertex of a parcel polyline collected for the parcel-to-monument alignment. PointNumber runs
/// over all collected vertices; Index is the 1-based vertex position within its polyline.
/// </summary>
public sealed class ParcelVertexItem
{
    public ParcelVertexItem(int pointNumber, string prefix, int index, ScPoint vertex)
    {
        PointNumber = pointNumber;
        Prefix = prefix;
        Index = index;
        Point = vertex;
    }

    public int PointNumber { get; }

    public string Prefix { get; }

    public int Index { get; }

    /// <summary>
    /// The vertex position as collected; an applied alignment does not move it.
    /// </summary>
    public ScPoint Point { get; private set; }

    public PrecisePoint2d Point2d => new(Point.PreciseX, Point.PreciseY);

    public string DisplayName => Prefix + PointNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public void UpdatePoint(ScPoint point) => Point = point;

    public override string ToString() => DisplayName;
}
