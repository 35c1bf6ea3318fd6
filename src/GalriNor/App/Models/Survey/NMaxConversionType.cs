/*
 * Lists the conversion types for NMax. None is last, at value 6.
 */
namespace GalriNor.App.Models.Survey;

public enum NMaxConversionType
{
    MapGridToMapGrid,
    MapGridToPlaneGrid,
    PlaneGridToMapGrid,
    ConsolidationSubdivision,
    Subdivision,
    Parcel,
    None
}
