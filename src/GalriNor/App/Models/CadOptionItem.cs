/*
 * Holds one named option with a color, preview text and stroke thickness; ToString returns Name,
 * so displays that use ToString show the name.
 */
namespace GalriNor.App.Models;

public sealed class CadOptionItem
{
    public CadOptionItem(string name, string? colorName = null, string? previewText = null, double strokeThickness = 1.0)
    {
        Name = name;
        // A null color or preview text falls back to the name, so new CadOptionItem("Red") gives
        // ColorName and PreviewText "Red".
        ColorName = colorName ?? name;
        PreviewText = previewText ?? name;
        StrokeThickness = strokeThickness;
    }

    public string Name { get; }

    public string ColorName { get; }

    public string PreviewText { get; }

    public double StrokeThickness { get; }

    public override string ToString()
    {
        return Name;
    }
}
