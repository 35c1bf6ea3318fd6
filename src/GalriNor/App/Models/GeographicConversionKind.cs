/*
 * Lists the kinds of coordinate conversion. AmbiguousOrNone is first, so it is the default value.
 */
namespace GalriNor.App.Models;

public enum GeographicConversionKind
{
    AmbiguousOrNone,
    DmsText,
    Decimal,
    GeodeticXyz,
    GeographicToGeocentric,
    GeographicToGeographic,
    PhToWgs,
    WgsGeographicToGrid,
    WgsGridToGeographic,
    WgsToPh
}
