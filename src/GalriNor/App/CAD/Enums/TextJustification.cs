/*
 * Three text placement enums with twelve attachment points, six horizontal and five vertical
 * justifications; each starts at zero with Left or Baseline.
 */
namespace GalriNor.App.CAD.Enums;

public enum TextAttachmentPoint
{
    Left,
    Center,
    Right,
    TopLeft,
    TopCenter,
    TopRight,
    MiddleLeft,
    MiddleCenter,
    MiddleRight,
    BottomLeft,
    BottomCenter,
    BottomRight
}

public enum TextHorizontalJustification
{
    Left,
    Center,
    Right,
    Aligned,
    Middle,
    Fit
}

public enum TextVerticalJustification
{
    Baseline,
    Bottom,
    Middle,
    Top,
    AtBasePoint
}
