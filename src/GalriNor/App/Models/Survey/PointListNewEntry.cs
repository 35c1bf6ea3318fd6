namespace GalriNor.App.Models.Survey;

/// <summary>
/// Represents one manually entered survey point awaiting append to the current Survey Point List scope.
/// </summary>
public sealed record PointListNewEntry(
    string PointNumber,
    double Easting,
    double Northing,
    double Elevation,
    string Description,
    string PointGroup);
