// Stands in for the ACadSharp library: an AutoCAD colour index (ACI) or a true colour.
namespace ACadSharp;

public readonly struct Color : IEquatable<Color>
{
    private const int TrueColorFlag = 1 << 30;
    private readonly int value;

    public Color(short index)
    {
        if (index < 0 || index > 256)
            throw new ArgumentOutOfRangeException(nameof(index), "A colour index runs from 0 (ByBlock) to 256 (ByLayer).");
        value = index;
    }

    public Color(byte r, byte g, byte b) => value = TrueColorFlag | (r << 16) | (g << 8) | b;

    public static Color ByLayer => new(256);
    public static Color ByBlock => new(0);

    public bool IsTrueColor => (value & TrueColorFlag) != 0;
    public bool IsByLayer => !IsTrueColor && value == 256;
    public bool IsByBlock => !IsTrueColor && value == 0;

    /// <summary>The colour index; -1 for a true colour.</summary>
    public short Index => IsTrueColor ? (short)-1 : (short)value;

    public byte R => IsTrueColor ? (byte)(value >> 16) : AciPalette.Rgb(Index).R;
    public byte G => IsTrueColor ? (byte)(value >> 8) : AciPalette.Rgb(Index).G;
    public byte B => IsTrueColor ? (byte)value : AciPalette.Rgb(Index).B;

    /// <summary>The 24-bit value written under group code 420.</summary>
    internal int TrueColor => value & 0xFFFFFF;

    internal static Color FromTrueColor(int rgb) => new((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    /// <summary>The nearest colour index 1 to 255 by RGB distance.</summary>
    public short GetApproxIndex()
    {
        if (!IsTrueColor)
            return Index;
        short best = 7;
        int bestDistance = int.MaxValue;
        for (short i = 1; i <= 255; i++)
        {
            var (r, g, b) = AciPalette.Rgb(i);
            int dr = r - R, dg = g - G, db = b - B;
            int distance = dr * dr + dg * dg + db * db;
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = i;
            }
        }

        return best;
    }

    public bool Equals(Color other) => value == other.value;
    public override bool Equals(object? obj) => obj is Color other && Equals(other);
    public override int GetHashCode() => value;
    public override string ToString() => IsTrueColor ? $"RGB({R},{G},{B})" : IsByLayer ? "ByLayer" : IsByBlock ? "ByBlock" : Index.ToString();
    public static bool operator ==(Color a, Color b) => a.Equals(b);
    public static bool operator !=(Color a, Color b) => !a.Equals(b);
}

/// <summary>
/// RGB values of the colour indexes: 1 to 9 fixed, 10 to 249 in 24 hues of ten shades, 250 to
/// 255 grey steps.
/// </summary>
internal static class AciPalette
{
    private static readonly (byte R, byte G, byte B)[] Fixed =
    [
        (0, 0, 0), (255, 0, 0), (255, 255, 0), (0, 255, 0), (0, 255, 255),
        (0, 0, 255), (255, 0, 255), (255, 255, 255), (128, 128, 128), (192, 192, 192)
    ];

    private static readonly double[] Values = [1.0, 0.65, 0.5, 0.3, 0.15];

    /// <summary>
    /// This stub computes palette colours from hue and shade steps, whereas ACadSharp looks each
    /// index up in a fixed RGB table.
    /// </summary>
    public static (byte R, byte G, byte B) Rgb(short index)
    {
        if (index is >= 0 and <= 9)
            return Fixed[index];
        if (index >= 250 && index <= 255)
        {
            byte grey = (byte)(51 + (index - 250) * 40.8);
            return (grey, grey, grey);
        }

        if (index < 10 || index > 249)
            return Fixed[7];

        double hue = (index / 10 - 1) * 15.0;
        int shade = index % 10;
        double v = Values[shade / 2];
        double s = shade % 2 == 0 ? 1.0 : 0.5;
        return FromHsv(hue, s, v);
    }

    private static (byte, byte, byte) FromHsv(double hue, double s, double v)
    {
        double c = v * s;
        double x = c * (1 - Math.Abs(hue / 60.0 % 2 - 1));
        double m = v - c;
        (double r, double g, double b) = (hue / 60.0) switch
        {
            < 1 => (c, x, 0.0),
            < 2 => (x, c, 0.0),
            < 3 => (0.0, c, x),
            < 4 => (0.0, x, c),
            < 5 => (x, 0.0, c),
            _ => (c, 0.0, x)
        };
        return ((byte)Math.Round((r + m) * 255), (byte)Math.Round((g + m) * 255), (byte)Math.Round((b + m) * 255));
    }
}
