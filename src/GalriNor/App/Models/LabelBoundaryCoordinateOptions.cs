namespace GalriNor.App.Models;

public enum LabelBoundaryVertexSelectionMode
{
    Single,
    ScreenWindow
}

public enum LabelBoundaryCoordinateOrder
{
    Ascending,
    Descending
}

public enum LabelBoundaryCoordinateContentMode
{
    PointNamesOnly,
    CoordinatesOnly,
    PointNamesAndCoordinates
}

public enum LabelBoundaryCoordinateSourceMode
{
    CurrentGeoZone,
    CurrentProjectionZone
}
