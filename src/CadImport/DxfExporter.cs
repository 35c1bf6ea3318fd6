using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;
using Platform;

namespace CadImport;

/// <summary>
/// DXF group-code conversions shared by the text DXF reader and writers: text justification
/// codes 72/73, MText attachment code 71, colour numbers and line weight code 370.
/// </summary>
public sealed partial class DxfExporter
{
    /// <summary>
    /// Group 72: 0 left, 1 center, 2 right, 3 aligned, 4 middle, 5 fit; anything else is left.
    /// </summary>
    public static TextHorizontalJustification HorizontalJustificationFromCode(int code) => code switch
    {
        1 => TextHorizontalJustification.Center,
        2 => TextHorizontalJustification.Right,
        3 => TextHorizontalJustification.Aligned,
        4 => TextHorizontalJustification.Middle,
        5 => TextHorizontalJustification.Fit,
        _ => TextHorizontalJustification.Left
    };

    /// <summary>
    /// Group 73: 0 baseline, 1 bottom, 2 middle, 3 top; anything else is baseline.
    /// </summary>
    public static TextVerticalJustification VerticalJustificationFromCode(int code) => code switch
    {
        1 => TextVerticalJustification.Bottom,
        2 => TextVerticalJustification.Middle,
        3 => TextVerticalJustification.Top,
        _ => TextVerticalJustification.Baseline
    };

    /// <summary>
    /// MText group 71: 1 to 9 run top-left to bottom-right row by row; anything else is top-left.
    /// </summary>
    public static TextAttachmentPoint AttachmentPointFromCode(int code) => code switch
    {
        2 => TextAttachmentPoint.TopCenter,
        3 => TextAttachmentPoint.TopRight,
        4 => TextAttachmentPoint.MiddleLeft,
        5 => TextAttachmentPoint.MiddleCenter,
        6 => TextAttachmentPoint.MiddleRight,
        7 => TextAttachmentPoint.BottomLeft,
        8 => TextAttachmentPoint.BottomCenter,
        9 => TextAttachmentPoint.BottomRight,
        _ => TextAttachmentPoint.TopLeft
    };

    public static string ColorIndexToName(int colorIndex) => LayerStandards.ColorAciToName(colorIndex);

    /// <summary>
    /// Group 370 holds hundredths of a millimetre or -1 by layer, -2 by block, -3 default, the
    /// same scale the drawing model keeps.
    /// </summary>
    public static float CodeToLineWeight(int code) => CadLineWeight.Normalize(code);
}
