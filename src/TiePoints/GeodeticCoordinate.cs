namespace TiePoints;

/// <summary>
/// Geodetic coordinate in decimal degrees.
/// </summary>
/// <param name="Latitude">Latitude in decimal degrees.</param>
/// <param name="Longitude">Longitude in decimal degrees.</param>
public readonly record struct GeodeticCoordinate(double Latitude, double Longitude);
