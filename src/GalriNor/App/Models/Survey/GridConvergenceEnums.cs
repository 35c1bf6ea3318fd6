/*
 * Declares the datum, rotation direction and drawing coordinate system choices for grid
 * convergence.
 */
namespace GalriNor.App.Models.Survey;

public enum GridConvergenceDatum
{
    Prs92,
    Luzon1911
}

public enum GridConvergenceRotationDirection
{
    TrueToGridNorth,
    GridToTrueNorth
}

public enum GridConvergenceDrawingCoordinateSystem
{
    Grid,
    Plane
}
