/*
 * Avalonia binding converters. They pick a brush from a boolean or from a CAD color string,
 * multiply several numbers, compare an enum with a string parameter and back, and cut a path down
 * to its file name. None of them stores state between calls. The color converter reads the
 * application's current theme on each call, so a theme change shows only when the binding is
 * evaluated again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Styling;
using Localization;

namespace GalriNor.App.Helpers;

/// <summary>
/// Maps a boolean property to configured brush values; converter remains stateless after binding setup.
/// </summary>
public sealed class BoolBrushConverter : IValueConverter
{
    public IBrush? TrueBrush { get; set; }
    public IBrush? FalseBrush { get; set; }

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only a boxed boolean true selects TrueBrush; false, null or any other value, even the
        // string "true", selects FalseBrush.
        IBrush? result = value is true ? TrueBrush : FalseBrush;
        // An unset brush returns UnsetValue, so the binding uses its fallback or the property's
        // default rather than a null brush.
        return result ?? AvaloniaProperty.UnsetValue;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// Maps AutoCAD indexed colors to Avalonia brushes and supports theme-aware black display.
/// </summary>
public sealed class CadColorBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        string raw = value?.ToString() ?? string.Empty;
        // The parameter marks the current-layer case, compared without regard to case against a
        // localized string.
        bool isCurrentLayer = string.Equals(parameter?.ToString(), StringTable.dia(), StringComparison.OrdinalIgnoreCase);
        bool isLightTheme = Application.Current?.ActualThemeVariant == ThemeVariant.Light;
        // Black is drawn as white only for the current layer on a non-light theme, so it stays
        // visible on a dark background.
        bool treatBlackAsVisible = isCurrentLayer && !isLightTheme;
        // An index is read only when the trimmed text has a space after a non-empty prefix: "3 x"
        // parses 3 and gives Lime, while a bare "3" has no space and falls through to the name
        // match below.
        int indexSeparator = raw.Trim().IndexOf(' ');
        if (indexSeparator > 0 && int.TryParse(raw.Trim()[..indexSeparator], NumberStyles.Integer, CultureInfo.InvariantCulture, out int indexedColor))
        {
            return CreateIndexedBrush(indexedColor, isCurrentLayer, treatBlackAsVisible);
        }

        // Named colors match exactly and with case; any unmatched text, including an empty string,
        // gives White.
        return raw switch
        {
            var _ when raw == StringTable.cGO() => Brushes.Transparent,
            var _ when raw == StringTable.bHx() => Brushes.Transparent,
            var _ when raw == StringTable.bHw() => Brushes.Transparent,
            var _ when raw == StringTable.bOn() => Brushes.Red,
            var _ when raw == StringTable.bhe() => Brushes.Red,
            var _ when raw == StringTable.ChC() => Brushes.Red,
            var _ when raw == StringTable.bhF() => Brushes.Yellow,
            var _ when raw == StringTable.bvm() => Brushes.Yellow,
            var _ when raw == StringTable.bhf() => Brushes.LimeGreen,
            var _ when raw == StringTable.brH() => Brushes.LimeGreen,
            var _ when raw == StringTable.bhG() => Brushes.Cyan,
            var _ when raw == StringTable.bOO() => Brushes.Cyan,
            var _ when raw == StringTable.bhg() => Brushes.DodgerBlue,
            var _ when raw == StringTable.bvN() => Brushes.DodgerBlue,
            var _ when raw == StringTable.bhH() => Brushes.Magenta,
            var _ when raw == StringTable.bvn() => Brushes.Magenta,
            var _ when raw == StringTable.bHV() => Brushes.White,
            var _ when raw == StringTable.bvO() => Brushes.White,
            var _ when raw == StringTable.bhh() => Brushes.Gray,
            var _ when raw == StringTable.bvo() => Brushes.Gray,
            var _ when raw == StringTable.bhI() => Brushes.LightGray,
            var _ when raw == StringTable.bvP() => Brushes.LightGray,
            var _ when raw == StringTable.CHW() => treatBlackAsVisible ? Brushes.White : Brushes.Black,
            _ => Brushes.White
        };
    }

    /// <summary>
    /// Brushes cannot be mapped back to color text, so reverse binding throws.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();

    private static IBrush CreateIndexedBrush(int colorIndex, bool isCurrentLayer, bool treatBlackAsVisible)
    {
        // The sign is dropped first, so -5 maps like 5 to Blue. 0 and values above 255 reach the
        // default, which like index 7 gives White except on the current layer in a light theme,
        // where it gives Black.
        return Math.Abs(colorIndex) switch
        {
            1 => Brushes.Red,
            2 => Brushes.Yellow,
            3 => Brushes.Lime,
            4 => Brushes.Cyan,
            5 => Brushes.Blue,
            6 => Brushes.Magenta,
            7 => (!isCurrentLayer || treatBlackAsVisible) ? Brushes.White : Brushes.Black,
            8 => Brushes.Gray,
            9 => Brushes.LightGray,
            >= 10 and <= 19 => Brushes.Red,
            >= 20 and <= 29 => Brushes.Orange,
            >= 30 and <= 49 => Brushes.Yellow,
            >= 50 and <= 79 => Brushes.Lime,
            >= 80 and <= 129 => Brushes.Green,
            >= 130 and <= 169 => Brushes.Cyan,
            >= 170 and <= 199 => Brushes.Blue,
            >= 200 and <= 239 => Brushes.Magenta,
            >= 240 and <= 249 => Brushes.Gray,
            >= 250 and <= 255 => Brushes.LightGray,
            _ => (!isCurrentLayer || treatBlackAsVisible) ? Brushes.White : Brushes.Black
        };
    }
}

/// <summary>
/// Multiplies two double values for cartographic grid scale labels.
/// </summary>
public sealed class DoubleProductConverter : IMultiValueConverter
{
    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        // Starts at 1, so an empty list or one whose values all fail to parse returns 1.
        double product = 1;
        foreach (object? value in values)
        {
            // Null inputs, as from unresolved bindings, are skipped rather than turning the
            // product into zero.
            if (value is null)
                continue;

            // Each value is formatted and parsed with the same culture, so decimal separators
            // round-trip: 2.5 and 4 give 10. Values that are not IConvertible or that fail to
            // parse are skipped.
            if (value is IConvertible convertible && double.TryParse(convertible.ToString(culture), NumberStyles.Float, culture, out double parsed))
            {
                product *= parsed;
            }
        }

        return product;
    }
}

/// <summary>
/// Compares an enum-like value against a string parameter for use in XAML control state bindings.
/// </summary>
public sealed class EnumEqualsConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Compares the text forms without regard to case, so an enum value Metric matches the
        // parameter "metric"; a null value or null parameter gives false.
        return value is not null && parameter is not null && string.Equals(value.ToString(), parameter.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A false or null value leaves the source unchanged, so only a true value writes back the
        // parameter's enum.
        if (value is not true || parameter is null)
        {
            return BindingOperations.DoNothing;
        }

        Type enumType = Nullable.GetUnderlyingType(targetType) ?? targetType;
        // Enum.Parse throws if the parameter names no member; a target type that is not an enum
        // gets null.
        return enumType.IsEnum ? Enum.Parse(enumType, parameter.ToString() ?? string.Empty, ignoreCase: true) : null!;
    }
}

public sealed class FileNameConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        string path = value as string ?? string.Empty;
        // Null, a value that is not a string, and blank text all give an empty string; otherwise
        // the part after the last directory separator is kept.
        return string.IsNullOrWhiteSpace(path) ? string.Empty : System.IO.Path.GetFileName(path);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Returns the edited text as it is, without rebuilding the full path.
        return value as string ?? string.Empty;
    }
}
