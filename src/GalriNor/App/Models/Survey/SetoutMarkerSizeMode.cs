/*
 * Lists how setout marker size is decided. PlotScale is the default.
 */
namespace GalriNor.App.Models.Survey;

public enum SetoutMarkerSizeMode
{
    PlotScale,
    Override,
    ActualSize
}
