/*
 * Declares the TIN mesh types and dialog actions for generating a TIN surface.
 */
namespace GalriNor.App.Models.Survey;

public enum GenerateTinSurfaceMeshType
{
    Net,
    Standard,
    TinShade,
    Delaunay,
    Contour,
    ModifiedDelaunay
}

public enum GenerateTinSurfaceDialogAction
{
    Generate,
    Cancel,
    Ok
}
