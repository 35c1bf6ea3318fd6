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
    NorthingEasting,
    NorthingThenEasting
}

public enum LabelBoundaryCoordinateContentMode
{
    PointNamesOnly,
    CoordinatesOnly,
    PointNamesAndCoordinates,
    Coordinates,
    Number,
    Both,
    VertexAndCoordinates,
    VertexOnly
}

public enum LabelBoundaryCoordinateSourceMode
{
    CurrentGeoZone,
    CurrentProjectionZone,
    Select,
    Pick
}
