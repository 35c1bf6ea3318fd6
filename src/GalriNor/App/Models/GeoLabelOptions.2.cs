namespace GalriNor.App.Models;

public enum GeoLabelContentMode
{
    CoordinatesOnly,
    NamesOnly,
    NamesAndCoordinates
}

public enum GeoLabelCoordinateFormat
{
    DegreesMinutesSeconds,
    Decimal
}

public enum GeoLabelTargetCoordinateSystem
{
    CurrentGeoZone,
    Other
}

public enum GeoLabelDrawingCoordinateSystem
{
    Plane,
    Grid
}
