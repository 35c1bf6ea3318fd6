namespace GalriNor.App.Models;

public enum LabelBoundaryVertexSelectionMode
{
    Single,
    ScreenWindow,
    All,
    Specific
}

public enum LabelBoundaryCoordinateOrder
{
    Ascending,
    Descending,
    EastingNorthing,
    NorthingEasting
}

public enum LabelBoundaryCoordinateContentMode
{
    PointNamesOnly,
    CoordinatesOnly,
    PointNamesAndCoordinates,
    Coordinates,
    Number,
    Both
}

public enum LabelBoundaryCoordinateSourceMode
{
    CurrentGeoZone,
    CurrentProjectionZone,
    Select,
    Pick
}
