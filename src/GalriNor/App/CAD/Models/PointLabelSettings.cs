/*
 * Point label options whose defaults are text height 3, block size 5 and color index 7; Sanitized
 * returns a corrected copy.
 */
using System;

namespace GalriNor.App.CAD.Models;

public sealed class PointLabelSettings
{
    public double TextHeight { get; set; } = 3.0;

    public double BlockSize { get; set; } = 5.0;

    public int ColorIndex { get; set; } = 7;

    public bool LabelPointNumber { get; set; }

    public bool LabelElevation { get; set; }

    public bool LabelDescription { get; set; }

    public PointLabelSettings Sanitized()
    {
        // Leaves this instance unchanged; for example ColorIndex 0 becomes 1, 300 becomes 255, and
        // a BlockSize of -2 becomes 0.001.
        return new PointLabelSettings
        {
            TextHeight = Math.Max(TextHeight, 0.001),
            BlockSize = Math.Max(BlockSize, 0.001),
            ColorIndex = Math.Clamp(ColorIndex, 1, 255),
            LabelPointNumber = LabelPointNumber,
            LabelElevation = LabelElevation,
            LabelDescription = LabelDescription
        };
    }
}
