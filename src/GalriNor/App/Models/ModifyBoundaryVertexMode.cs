/*
 * Lists the scopes to which a boundary vertex change applies.
 */
namespace GalriNor.App.Models;

public enum ModifyBoundaryVertexMode
{
    Single,
    All,
    AllPointsInSelectedPointLayers,
    SelectedPoint,
    Move,
    Multiple
}
