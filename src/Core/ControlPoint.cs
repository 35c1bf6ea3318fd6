namespace Core;

/// <summary>
/// Represents a GNSS control-station row with grid and geographic coordinates.
/// </summary>
public sealed record class ControlPoint(
    string PointNumber,
    double Easting,
    double Northing,
    double Elevation,
    string Description,
    SubscriptionStatus Kind,
    string Status,
    double? Rms,
    string Solution,
    int Epochs,
    double Latitude,
    double Longitude,
    double EllipsoidalHeight,
    GalriNor.App.Models.Gnss.GnssStationRole Role,
    GalriNor.App.Models.Gnss.GnssCoordinateSource CoordinateSource,
    GalriNor.App.Models.Gnss.GnssManualCoordinateType ManualCoordinateType,
    string CoordinateStatus);
