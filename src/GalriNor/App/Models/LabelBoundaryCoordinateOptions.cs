/*
 * Options for labelling boundary coordinates. Each enum has only two or three distinct values, and
 * its other members are aliases of those.
 */
namespace GalriNor.App.Models;

public enum LabelBoundaryVertexSelectionMode
{
    Single,
    ScreenWindow,
    Specific = Single,
    All = ScreenWindow
}

public enum LabelBoundaryCoordinateOrder
{
    Ascending,
    Descending,
    EastingNorthing = Ascending,
    NorthingEasting = Descending,
    /// <summary>
    /// Aliases share values, so NorthingThenEasting, NorthingEasting and Descending are all equal,
    /// and a switch may list only one of them.
    /// </summary>
    NorthingThenEasting = Descending
}

public enum LabelBoundaryCoordinateContentMode
{
    PointNamesOnly,
    CoordinatesOnly,
    PointNamesAndCoordinates,
    Number = PointNamesOnly,
    VertexOnly = PointNamesOnly,
    Coordinates = CoordinatesOnly,
    Both = PointNamesAndCoordinates,
    VertexAndCoordinates = PointNamesAndCoordinates
}

public enum LabelBoundaryCoordinateSourceMode
{
    CurrentGeoZone,
    CurrentProjectionZone,
    Select = CurrentGeoZone,
    Pick = CurrentProjectionZone
}
