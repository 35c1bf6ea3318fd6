/*
 * Lists the ways to choose the start point of a polyline drawn by direction.
 */
namespace GalriNor.App.Models;

public enum PolylineByDirectionStartMethod
{
    PickPoint,
    Coordinates,
    LastPoint,
    TiePoint,
    KeyIn,
    PickOnScreen,
    State
}
