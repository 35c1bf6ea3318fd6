/*
 * Two number formats for point coordinates; Fixed is first, with value zero.
 */
namespace GalriNor.App.CAD.Annotation;

public enum PointCoordinateNumberFormat
{
    Fixed,
    Number
}
