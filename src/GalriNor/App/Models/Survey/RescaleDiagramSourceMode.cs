/*
 * Lists where the objects for a diagram rescale are taken from.
 */
namespace GalriNor.App.Models.Survey;

public enum RescaleDiagramSourceMode
{
    ManualSelection,
    WholeDrawing,
    Viewport,
    CurrentSelection,
    BlocksOnLayer
}
