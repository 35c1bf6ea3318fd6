/*
 * Lists the sources from which a points command can create points.
 */
namespace GalriNor.App.Models;

public enum CreatePointsMode
{
    ManualEntry,
    InteractivePicking,
    SelectFromExistingPoints,
    TinSurfaceElevations,
    PolylineElevations,
    ExistingEntitiesSelection,
    NodPoints
}
