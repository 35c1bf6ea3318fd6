/*
 * Wraps one PlotStyle entry as an editable row, reading and writing the entry's fields directly,
 * so every edit changes the shared PlotStyle object at once. The single OutputColor string holds
 * "UseObject", "NotApplicable" or a "#" hex value. OutputColorMode and CustomColorText translate
 * it for the UI, and each notifies the other because they share the field. Screening and
 * lineweight text parse with the invariant culture, ignore unreadable input and clamp what they
 * store. The preview brush and the default custom color both come from the palette color for the
 * entry's AciColor index.
 */
using System;
using System.Globalization;
using Avalonia.Media;
using SkiaSharp;
using Workflows;

namespace GalriNor.App.ViewModels;

public sealed class PlotStyleColorViewModel : ViewModelBase
{
    private const string ColorUseObject = "UseObject";
    private const string ColorNotApplicable = "NotApplicable";

    private readonly PlotStyle _entry;

    public PlotStyleColorViewModel(PlotStyle entry)
    {
        _entry = entry;
    }

    public PlotStyle Style => _entry;
    public string Name => $"Color {_entry.AciColor}";
    public string Description => string.IsNullOrWhiteSpace(_entry.Description) ? Name : _entry.Description;

    public IBrush PreviewBrush
    {
        get
        {
            // The brush is rebuilt on every read, fully opaque, using only the palette color's
            // red, green and blue.
            SKColor color = ColorPalette.ColorForIndex(_entry.AciColor);
            return new SolidColorBrush(Color.FromRgb(color.Red, color.Green, color.Blue), 1.0);
        }
    }

    public string OutputColorMode
    {
        // Any value other than the two keywords, such as a stored hex string, reads as "Custom".
        get => _entry.OutputColor.Equals(ColorUseObject, StringComparison.OrdinalIgnoreCase)
            ? "Use object color"
            : _entry.OutputColor.Equals(ColorNotApplicable, StringComparison.OrdinalIgnoreCase)
                ? "Off"
                : "Custom";
        set
        {
            // Choosing "Custom" stores CustomColorText, which is the stored hex value or else the
            // palette color in hex, so switching from Off yields the entry's own color;
            // unrecognised mode strings map to UseObject.
            string resolved = value switch
            {
                "Off" => ColorNotApplicable,
                "Custom" => string.IsNullOrWhiteSpace(CustomColorText) ? ColorPalette.ToHexString(ColorPalette.ColorForIndex(_entry.AciColor)) : CustomColorText,
                _ => ColorUseObject
            };
            // Case-insensitive comparison means re-selecting the current mode raises no
            // notifications.
            if (!_entry.OutputColor.Equals(resolved, StringComparison.OrdinalIgnoreCase))
            {
                _entry.OutputColor = resolved;
                OnPropertyChanged(nameof(CustomColorText));
                OnPropertyChanged(nameof(OutputColorMode));
            }
        }
    }

    public string CustomColorText
    {
        // Without a stored hex value the palette color is shown, so the editor starts from the
        // entry's own color.
        get => _entry.OutputColor.StartsWith('#')
            ? _entry.OutputColor
            : ColorPalette.ToHexString(ColorPalette.ColorForIndex(_entry.AciColor));
        set
        {
            // Text that is not a valid hex color is ignored without notification, keeping the
            // previous value.
            if (!ColorPalette.TryParseHexColor(value, out SKColor parsed))
            {
                return;
            }

            // Round-tripping through the palette formatter gives stored values one form; storing
            // it also flips OutputColorMode to "Custom", hence both notifications.
            string normalized = ColorPalette.ToHexString(parsed);
            if (!_entry.OutputColor.Equals(normalized, StringComparison.OrdinalIgnoreCase))
            {
                _entry.OutputColor = normalized;
                OnPropertyChanged(nameof(OutputColorMode));
                OnPropertyChanged(nameof(CustomColorText));
            }
        }
    }

    public bool Dither
    {
        get => _entry.Dither;
        set
        {
            // Setters from here on write straight through to the entry and notify only when the
            // value differs.
            if (_entry.Dither != value)
            {
                _entry.Dither = value;
                OnPropertyChanged();
            }
        }
    }

    public bool Grayscale
    {
        get => _entry.Grayscale;
        set
        {
            if (_entry.Grayscale != value)
            {
                _entry.Grayscale = value;
                OnPropertyChanged();
            }
        }
    }

    public string PenNumber
    {
        get => _entry.PenNumber;
        set
        {
            if (_entry.PenNumber != value)
            {
                _entry.PenNumber = value;
                OnPropertyChanged();
            }
        }
    }

    public string VirtualPenNumber
    {
        get => _entry.VirtualPenNumber;
        set
        {
            if (_entry.VirtualPenNumber != value)
            {
                _entry.VirtualPenNumber = value;
                OnPropertyChanged();
            }
        }
    }

    public string ScreeningText
    {
        get => _entry.Screening.ToString(CultureInfo.InvariantCulture);
        set
        {
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
            {
                // Out-of-range input is clamped, e.g. "150" stores 100 and "-5" stores 0; the
                // notification fires even if the stored value did not change.
                _entry.Screening = Math.Clamp(parsed, 0, 100);
                OnPropertyChanged();
            }
        }
    }

    public string Linetype
    {
        get => _entry.Linetype;
        set
        {
            if (_entry.Linetype != value)
            {
                _entry.Linetype = value;
                OnPropertyChanged();
            }
        }
    }

    public bool Adaptive
    {
        get => _entry.Adaptive;
        set
        {
            if (_entry.Adaptive != value)
            {
                _entry.Adaptive = value;
                OnPropertyChanged();
            }
        }
    }

    public string LineweightText
    {
        // Shows two decimals, so a stored 0.254 displays as "0.25 mm" while the entry keeps 0.254.
        get => string.Create(CultureInfo.InvariantCulture, $"{_entry.LineweightMm:0.00} mm");
        set
        {
            // Matches the lineweight editor's parsing: "mm" is removed in any case, the rest is
            // trimmed and parsed invariantly, and negatives are stored as 0, e.g. "-0.3 mm"
            // becomes 0.00 mm.
            string normalized = value.Replace("mm", string.Empty, StringComparison.OrdinalIgnoreCase).Trim();
            if (double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
            {
                _entry.LineweightMm = Math.Max(0.0, parsed);
                OnPropertyChanged();
            }
        }
    }

    public string LineEndStyle
    {
        get => _entry.LineEndStyle;
        set
        {
            if (_entry.LineEndStyle != value)
            {
                _entry.LineEndStyle = value;
                OnPropertyChanged();
            }
        }
    }

    public string LineJoinStyle
    {
        get => _entry.LineJoinStyle;
        set
        {
            if (_entry.LineJoinStyle != value)
            {
                _entry.LineJoinStyle = value;
                OnPropertyChanged();
            }
        }
    }

    public string FillStyle
    {
        get => _entry.FillStyle;
        set
        {
            if (_entry.FillStyle != value)
            {
                _entry.FillStyle = value;
                OnPropertyChanged();
            }
        }
    }
}
