namespace GalriNor.App.Models.Survey;

public enum GenerateTinSurfaceMeshType
{
    Net,
    Standard,
    TinShade
}

public enum GenerateTinSurfaceDialogAction
{
    Generate,
    Cancel
}
