/*
 * Carries the choices made in the paste surface dialog to whatever handles the result.
 */
namespace GalriNor.App.ViewModels
{
    public sealed record PasteSurfaceDialogResult(
        PasteSurfaceMeshInfo TargetMesh,
        PasteSurfaceMeshInfo SourceMesh,
        string NewTinName,
        string NewLayerName,
        bool CreateWireframe);
}
