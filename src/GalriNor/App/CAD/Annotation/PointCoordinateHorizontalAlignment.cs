/*
 * Three horizontal alignments for coordinate labels, with Auto as zero, the default.
 */
namespace GalriNor.App.CAD.Annotation;

public enum PointCoordinateHorizontalAlignment
{
    Auto,
    Left,
    Right
}
