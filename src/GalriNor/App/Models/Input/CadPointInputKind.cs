/*
 * Lists the ways a CAD point prompt can be answered, including the cancel, keyword and invalid
 * outcomes.
 */
namespace GalriNor.App.Models.Input;

public enum CadPointInputKind
{
    PickOnDrawing,
    CoordinateEntry,
    SelectFromExistingPoints,
    RelativeCoordinateEntry,
    PolarCoordinateEntry,
    Cancel,
    Absolute,
    Distance,
    Double,
    Enter,
    Invalid,
    Keyword,
    None,
    Relative
}
