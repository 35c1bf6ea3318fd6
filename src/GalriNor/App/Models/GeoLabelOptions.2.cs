namespace GalriNor.App.Models;

public enum GeoLabelContentMode
{
    CoordinatesOnly,
    NamesOnly,
    NamesAndCoordinates,
    Both,
    LatitudeOnly,
    LongitudeOnly
}

public enum GeoLabelCoordinateFormat
{
    DegreesMinutesSeconds,
    Decimal,
    DecimalDegrees,
    Dms
}

public enum GeoLabelTargetCoordinateSystem
{
    CurrentGeoZone,
    Other,
    Prs92,
    Wgs84
}

public enum GeoLabelDrawingCoordinateSystem
{
    Plane,
    Grid
}
