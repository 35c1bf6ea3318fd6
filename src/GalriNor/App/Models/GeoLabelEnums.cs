/*
 * Options for geographic labels: the content shown, the coordinate format, the target system and
 * the drawing's own system.
 */
namespace GalriNor.App.Models;

public enum GeoLabelContentMode
{
    CoordinatesOnly,
    NamesOnly,
    NamesAndCoordinates,
    Both,
    LatitudeOnly,
    LongitudeOnly,
    MultilineLabel
}

public enum GeoLabelCoordinateFormat
{
    DegreesMinutesSeconds,
    Decimal,
    DecimalDegrees,
    Dms,
    Mga
}

public enum GeoLabelTargetCoordinateSystem
{
    CurrentGeoZone,
    Other,
    Prs92,
    Wgs84,
    Gauss,
    /// <summary>
    /// Mga94Grid is value 5 here but 3 in the drawing enum, so a cast between the two enums does
    /// not map one Mga94Grid to the other.
    /// </summary>
    Mga94Grid
}

public enum GeoLabelDrawingCoordinateSystem
{
    Plane,
    Grid,
    LatitudeLongitude,
    Mga94Grid
}
