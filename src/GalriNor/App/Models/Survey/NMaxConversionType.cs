namespace GalriNor.App.Models.Survey;

public enum NMaxConversionType
{
    MapGridToMapGrid,
    MapGridToPlaneGrid,
    PlaneGridToMapGrid
}
