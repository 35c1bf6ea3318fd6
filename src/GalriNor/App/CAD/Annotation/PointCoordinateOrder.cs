/*
 * Sets which coordinate comes first; NorthingThenEasting is zero, the default value.
 */
namespace GalriNor.App.CAD.Annotation;

public enum PointCoordinateOrder
{
    NorthingThenEasting,
    EastingThenNorthing
}
