/*
 * Lists the corner treatment parameter modes. Segments is an alias that shares the value of
 * Segment.
 */
namespace GalriNor.App.Models;

public enum CornerTreatmentParameterMode
{
    AutoAdjust,
    Manual,
    Radius,
    Segment,
    Segments = Segment
}
