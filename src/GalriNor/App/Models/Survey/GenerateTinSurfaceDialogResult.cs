/*
 * Immutable dialog outcome in which the point group, TIN name and layer name may be null.
 */
namespace GalriNor.App.Models.Survey;

public sealed record GenerateTinSurfaceDialogResult(
    GenerateTinSurfaceDialogAction Action,
    bool UseManualSelection,
    string? SelectedPointGroup,
    GenerateTinSurfaceMeshType MeshType,
    string? TinName,
    string? LayerName);
