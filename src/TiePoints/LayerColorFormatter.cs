/*
 * Turns a color name, optionally led by a number and a space, plus an opacity into an 8-digit KML
 * hex color. Known names map to fixed RGB values, and unknown or blank names fall back to blue.
 * The single-argument Format uses full opacity.
 */
namespace TiePoints;

public sealed class LayerColorFormatter
{
    public string Format(string colorName)
        => ToKmlColor(colorName, 1d);

    public string Format(string colorName, double opacity)
        => ToKmlColor(colorName, opacity);

    private static string ToKmlColor(string colorName, double opacity)
    {
        var rgb = NormalizeColorName(colorName) switch
        {
            "red" => (R: (byte)255, G: (byte)0, B: (byte)0),
            "yellow" => (R: (byte)255, G: (byte)255, B: (byte)0),
            "green" => (R: (byte)0, G: (byte)160, B: (byte)80),
            "cyan" => (R: (byte)0, G: (byte)180, B: (byte)180),
            "blue" => (R: (byte)0, G: (byte)0, B: (byte)255),
            "magenta" => (R: (byte)255, G: (byte)0, B: (byte)255),
            "white" => (R: (byte)255, G: (byte)255, B: (byte)255),
            "black" => (R: (byte)0, G: (byte)0, B: (byte)0),
            "gray" or "grey" => (R: (byte)128, G: (byte)128, B: (byte)128),
            _ => (R: (byte)0, G: (byte)0, B: (byte)255)
        };
        var red = rgb.R;
        var green = rgb.G;
        var blue = rgb.B;
        // Opacity is scaled to 0–255, rounded, and clamped, so out-of-range values stay valid. For
        // example, 0.5 gives Math.Round(127.5) = 128, which is hex 80.
        var alpha = (byte)Math.Clamp(Math.Round(opacity * 255d), 0d, 255d);
        // KML orders alpha, blue, green, red, so opaque red becomes FF0000FF.
        return $"{alpha:X2}{blue:X2}{green:X2}{red:X2}";
    }

    private static string NormalizeColorName(string colorName)
    {
        var name = string.IsNullOrWhiteSpace(colorName)
            ? string.Empty
            : colorName.Trim();
        var spaceIndex = name.IndexOf(' ');
        // A leading integer token is removed only if it sits before the first space, so "1 Red"
        // becomes "red". Blank input becomes empty and falls to the default.
        if (spaceIndex > 0 && int.TryParse(name[..spaceIndex], out _))
        {
            name = name[(spaceIndex + 1)..];
        }

        return name.ToLowerInvariant();
    }
}
