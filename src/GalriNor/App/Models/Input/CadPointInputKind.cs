namespace GalriNor.App.Models.Input;

public enum CadPointInputKind
{
    PickOnDrawing,
    CoordinateEntry,
    SelectFromExistingPoints,
    RelativeCoordinateEntry,
    PolarCoordinateEntry,
    Cancel
}
