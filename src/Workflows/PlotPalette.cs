using SkiaSharp;

namespace Workflows;

/// <summary>
/// The colours PlotRenderer draws the plot preview with: the workspace around the sheet, the
/// sheet, its shadow and border, the printable-area guide and the annotation text.
/// </summary>
public sealed record PlotPalette(
    SKColor WorkspaceColor,
    SKColor PaperColor,
    SKColor PaperShadowColor,
    SKColor PaperBorderColor,
    SKColor PrintableGuideColor,
    SKColor AnnotationColor)
{
    public static PlotPalette Default { get; } = new(
        new SKColor(0x3C, 0x3C, 0x3C),
        SKColors.White,
        new SKColor(0, 0, 0, 0x60),
        new SKColor(0x80, 0x80, 0x80),
        new SKColor(0x4A, 0x90, 0xE2),
        new SKColor(0x40, 0x40, 0x40));
}
