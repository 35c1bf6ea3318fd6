using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Services.Terrain;

/// <summary>
/// A TIN vertex: X = Easting, Y = Northing, Z = Elevation.
/// </summary>
public readonly record struct TinPoint(double X, double Y, double Z)
{
    /// <summary>
    /// Moves the point in plan; the elevation is kept.
    /// </summary>
    public TinPoint Translate(double dx, double dy) => new(X + dx, Y + dy, Z);

    public ScPoint ToScPoint() => new(X, Y, Z);

}
