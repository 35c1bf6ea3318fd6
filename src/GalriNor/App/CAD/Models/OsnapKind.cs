/*
 * Twelve object-snap kinds, numbered explicitly from Endpoint at zero to Point at eleven.
 */
namespace GalriNor.App.CAD.Models;

public enum OsnapKind
{
    Endpoint = 0,
    Midpoint = 1,
    Center = 2,
    Node = 3,
    Quadrant = 4,
    Intersection = 5,
    Perpendicular = 6,
    Nearest = 7,
    Tangent = 8,
    Grid = 9,
    Insertion = 10,
    Point = 11
}
