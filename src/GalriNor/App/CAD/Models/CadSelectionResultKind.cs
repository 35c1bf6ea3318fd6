namespace GalriNor.App.CAD.Models;

/// <summary>
/// Ways a selection ended, from None at zero to Last at twelve, with Cancelled at eight.
/// </summary>
public enum CadSelectionResultKind
{
    None = 0,
    Picked = 1,
    Window = 2,
    Crossing = 3,
    Fence = 4,
    WindowPolygon = 5,
    CrossingPolygon = 6,
    All = 7,
    Cancelled = 8,
    BoxLeftToRight = 9,
    BoxRightToLeft = 10,
    Previous = 11,
    Last = 12,
}
