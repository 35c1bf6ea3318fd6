/*
 * Maps colour indices to SkiaSharp colours and converts colours to and from hex text. Indices 1 to
 * 9 are fixed named colours. Higher indices are generated: 10 to 249 spread around the hue wheel
 * at fixed saturation and value, while 250 to 255 form a grey ramp. ParseColorIndex turns colour
 * names into indices, defaulting to 7.
 */
using Platform;
using SkiaSharp;

namespace Workflows;

public static class ColorPalette
{
    public static SKColor ColorForIndex(int aci)
    {
        // Out-of-range input is clamped first, so 0 maps to red (1) and 300 maps to the lightest
        // grey (255).
        int num = Math.Clamp(aci, 1, 255);
        return num switch
        {
            1 => SKColors.Red,
            2 => SKColors.Yellow,
            3 => SKColors.Lime,
            4 => SKColors.Cyan,
            5 => SKColors.Blue,
            6 => SKColors.Magenta,
            7 => SKColors.Black,
            8 => SKColors.Gray,
            9 => SKColors.LightGray,
            _ => ColorFromHueRange(num),
        };
    }

    public static string ToHexString(SKColor color)
    {
        // Red, green and blue are written as uppercase two-digit hex; alpha is dropped.
        return string.Format("#{0:X2}{1:X2}{2:X2}", (int)color.Red, (int)color.Green, (int)color.Blue);
    }

    public static bool TryParseHexColor(string? value, out SKColor color)
    {
        // Black is assigned before any check, so every failing return leaves color black.
        color = SKColors.Black;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }
        string text = value.Trim();
        if (text.StartsWith('#'))
        {
            text = text[1..];
        }
        if (text.Length != 6)
        {
            return false;
        }
        if (!int.TryParse(text, System.Globalization.NumberStyles.HexNumber, null, out var result))
        {
            return false;
        }
        // For example, "#FF8000" parses to 0xFF8000, giving red 255, green 128 and blue 0.
        color = new SKColor((byte)((result >> 16) & 0xFF), (byte)((result >> 8) & 0xFF), (byte)(result & 0xFF));
        return true;
    }

    public static int ParseColorIndex(string? colorText)
    {
        int num = LayerStandards.ColorNameToAci(colorText);
        if (num < 1 || num > 255)
        {
            // An unknown or out-of-range name falls back to index 7, which ColorForIndex renders
            // as black.
            return 7;
        }
        return num;
    }

    private static SKColor ColorFromHueRange(int aci)
    {
        // Each index step advances the hue by 1.5 degrees: index 10 gives 0 degrees and 130 gives
        // 180. For 250 and above, the wrapped hue does not matter because saturation is zero.
        float x = (aci - 10) % 240 * 1.5f;
        float hsv2 = ((aci >= 250) ? 0f : 0.72f);
        // The grey ramp runs from value 0.25 at index 250 to 0.85 at index 255.
        float v = ((aci >= 250) ? (0.25f + (float)(aci - 250) * 0.12f) : 0.88f);
        return HsvToColor(x, hsv2, v);
    }

    private static SKColor HsvToColor(float r, float hsv2, float v)
    {
        // This is the standard HSV split into chroma, a secondary component and an offset. For
        // index 10: chroma is 0.88 × 0.72 = 0.6336, the secondary is 0, and the offset is 0.2464.
        // That gives RGB of about (224, 62, 62).
        float num = v * hsv2;
        float num2 = num * (1f - MathF.Abs(r / 60f % 2f - 1f));
        float num3 = v - num;
        float x;
        float x2;
        float x3;
        if (r < 60f)
        {
            x = num;
            x2 = num2;
            x3 = 0f;
        }
        else if (r < 120f)
        {
            x = num2;
            x2 = num;
            x3 = 0f;
        }
        else if (r < 180f)
        {
            x = 0f;
            x2 = num;
            x3 = num2;
        }
        else if (r < 240f)
        {
            x = 0f;
            x2 = num2;
            x3 = num;
        }
        else if (r < 300f)
        {
            x = num2;
            x2 = 0f;
            x3 = num;
        }
        else
        {
            x = num;
            x2 = 0f;
            x3 = num2;
        }
        return new SKColor((byte)Math.Clamp((int)((x + num3) * 255f), 0, 255), (byte)Math.Clamp((int)((x2 + num3) * 255f), 0, 255), (byte)Math.Clamp((int)((x3 + num3) * 255f), 0, 255));
    }
}
