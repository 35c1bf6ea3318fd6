/*
 * Backs a drawing-units dialog: it holds the user's choices as display strings and converts them
 * to and from CadDrawingUnitsSettings. The constructor fills the option lists and maps the
 * incoming settings to their display text. BuildSettings maps the current strings back, and each
 * parser falls back to a fixed value on text it does not recognise. Changing any length or angle
 * choice, or the clockwise flag, raises change notifications for the three sample properties,
 * whose getters rebuild the settings and format fixed values. The dialog ends through
 * RequestClose, which receives the built settings on accept and null on cancel.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CadImport;
using GalriNor.App.Helpers;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.ViewModels;

public sealed class DrawingUnitsDialogViewModel : ViewModelBase
{
    private string _selectedLengthType;
    private string _selectedLengthPrecision;
    private string _selectedAngleType;
    private string _selectedAnglePrecision;
    private bool _clockwiseAngles;
    private string _selectedInsertionScale;
    private string _selectedLightingUnits;
    /// <summary>
    /// Backing delegate for RequestClose, kept as a field so the commands can invoke it directly.
    /// While no handler is subscribed it is null, and both commands then do nothing.
    /// </summary>
    private Action<CadDrawingUnitsSettings?>? _requestClose;

    public DrawingUnitsDialogViewModel(CadDrawingUnitsSettings settings)
    {
        LengthTypes = new ObservableCollection<string>
        {
            "Scientific",
            "Decimal",
            "Engineering",
            "Architectural",
            "Fractional"
        };

        AngleTypes = new ObservableCollection<string>
        {
            "Decimal Degrees",
            "Degrees/Minutes/Seconds",
            "Gradians",
            "Radians",
            "Surveyor's Units"
        };

        // Nine options, "0" through "8", matching the range ParsePrecision clamps to.
        PrecisionOptions = new ObservableCollection<string>(Enumerable.Range(0, 9).Select(i => i.ToString()));

        InsertionScales = new ObservableCollection<string>
        {
            "Unitless",
            "Inches",
            "Feet",
            "Miles",
            "Millimeters",
            "Centimeters",
            "Decimeters",
            "Meters"
        };

        LightingUnitsOptions = new ObservableCollection<string>
        {
            "International",
            "American",
            "Generic"
        };

        // Precisions are clamped on the result of Clone rather than on settings itself. The
        // backing fields are then set directly, so no change notifications fire during
        // construction.
        var defaults = settings.Clone();
        defaults.ClampPrecisions();

        _selectedLengthType = ToDisplay(defaults.LengthType);
        _selectedLengthPrecision = defaults.LengthPrecision.ToString();
        _selectedAngleType = ToDisplay(defaults.AngleType);
        _selectedAnglePrecision = defaults.AnglePrecision.ToString();
        _clockwiseAngles = defaults.ClockwiseAngles;
        // Insertion scale and lighting units display the enum member name, so that name must
        // appear in the matching option list for a binding to select it.
        _selectedInsertionScale = ToDisplay(defaults.InsertionScale);
        _selectedLightingUnits = ToDisplay(defaults.LightingUnits);

        // Accept reads the current selections through BuildSettings at the moment the command
        // runs, not when the dialog opened.
        AcceptCommand = new RelayCommand(_ => _requestClose?.Invoke(BuildSettings()));
        CancelCommand = new RelayCommand(_ => _requestClose?.Invoke(null));
    }

    public event Action<CadDrawingUnitsSettings?>? RequestClose
    {
        // Custom accessors combine and remove handlers on the private field by hand, so each
        // subscriber receives the result.
        add => _requestClose = (Action<CadDrawingUnitsSettings?>?)Delegate.Combine(_requestClose, value);
        remove => _requestClose = (Action<CadDrawingUnitsSettings?>?)Delegate.Remove(_requestClose, value);
    }

    public ObservableCollection<string> LengthTypes { get; }

    public ObservableCollection<string> AngleTypes { get; }

    public ObservableCollection<string> PrecisionOptions { get; }

    public ObservableCollection<string> InsertionScales { get; }

    public ObservableCollection<string> LightingUnitsOptions { get; }

    public ICommand AcceptCommand { get; }

    public ICommand CancelCommand { get; }

    public string SelectedLengthType
    {
        get => _selectedLengthType;
        set
        {
            if (SetProperty(ref _selectedLengthType, value))
            {
                RefreshSamples();
            }
        }
    }

    public string SelectedLengthPrecision
    {
        get => _selectedLengthPrecision;
        set
        {
            if (SetProperty(ref _selectedLengthPrecision, value))
            {
                RefreshSamples();
            }
        }
    }

    public string SelectedAngleType
    {
        get => _selectedAngleType;
        set
        {
            if (SetProperty(ref _selectedAngleType, value))
            {
                RefreshSamples();
            }
        }
    }

    public string SelectedAnglePrecision
    {
        get => _selectedAnglePrecision;
        set
        {
            if (SetProperty(ref _selectedAnglePrecision, value))
            {
                RefreshSamples();
            }
        }
    }

    public bool ClockwiseAngles
    {
        get => _clockwiseAngles;
        set
        {
            if (SetProperty(ref _clockwiseAngles, value))
            {
                RefreshSamples();
            }
        }
    }

    public string SelectedInsertionScale
    {
        get => _selectedInsertionScale;
        // Unlike the length and angle choices, this setter and the lighting-units setter do not
        // refresh the samples.
        set => SetProperty(ref _selectedInsertionScale, value);
    }

    public string SelectedLightingUnits
    {
        get => _selectedLightingUnits;
        set => SetProperty(ref _selectedLightingUnits, value);
    }

    /// <summary>
    /// Each sample getter builds a fresh settings object on every read. It therefore shows the
    /// current selections only when the view re-reads it after RefreshSamples.
    /// </summary>
    public string LengthSample => new LengthFormatter(BuildSettings()).FormatLength(1234.56789);

    public string AngleSample => new AngleFormatter(BuildSettings()).FormatAngle(45.508333);

    public string CoordinateSample => new CoordinateFormatter(BuildSettings()).FormatPointWithZ(new ScPoint(1234.5679f, 9876.543f, 0f), 0);

    public CadDrawingUnitsSettings BuildSettings()
    {
        var result = new CadDrawingUnitsSettings
        {
            LengthType = ParseLengthType(SelectedLengthType),
            LengthPrecision = ParsePrecision(SelectedLengthPrecision),
            AngleType = ParseAngleType(SelectedAngleType),
            AnglePrecision = ParsePrecision(SelectedAnglePrecision),
            ClockwiseAngles = ClockwiseAngles,
            InsertionScale = ParseInsertionScale(SelectedInsertionScale),
            LightingUnits = ParseLightingUnits(SelectedLightingUnits)
        };

        // Clamping runs again after parsing, although ParsePrecision has already limited both
        // precisions to 0 through 8.
        result.ClampPrecisions();
        return result;
    }

    private void RefreshSamples()
    {
        OnPropertyChanged(nameof(LengthSample));
        OnPropertyChanged(nameof(AngleSample));
        OnPropertyChanged(nameof(CoordinateSample));
    }

    /// <summary>
    /// Text that is not an integer, including null, yields 4, and out-of-range numbers are clamped.
    /// For example, "12" gives 8 and "-3" gives 0.
    /// </summary>
    private static int ParsePrecision(string? value)
    {
        if (!int.TryParse(value, out var parsed))
        {
            return 4;
        }

        return Math.Clamp(parsed, 0, 8);
    }

    /// <summary>
    /// Unrecognised enum values display as Scientific, which ParseLengthType also uses as its
    /// fallback, so a display-then-parse round trip stays consistent.
    /// </summary>
    private static string ToDisplay(CadLengthType value) => value switch
    {
        CadLengthType.Scientific => "Scientific",
        CadLengthType.Decimal => "Decimal",
        CadLengthType.Engineering => "Engineering",
        CadLengthType.Architectural => "Architectural",
        CadLengthType.Fractional => "Fractional",
        _ => "Scientific"
    };

    private static string ToDisplay(CadAngleType value) => value switch
    {
        CadAngleType.DecimalDegrees => "Decimal Degrees",
        CadAngleType.DegreesMinutesSeconds => "Degrees/Minutes/Seconds",
        CadAngleType.Gradians => "Gradians",
        CadAngleType.Radians => "Radians",
        CadAngleType.SurveyorsUnits => "Surveyor's Units",
        _ => "Decimal Degrees"
    };

    private static string ToDisplay(CadInsertionScale value) => value.ToString();

    private static string ToDisplay(CadLightingUnits value) => value.ToString();

    /// <summary>
    /// Any string other than the four listed names, including null and "Scientific" itself, maps to
    /// Scientific.
    /// </summary>
    private static CadLengthType ParseLengthType(string? value) => value switch
    {
        "Decimal" => CadLengthType.Decimal,
        "Engineering" => CadLengthType.Engineering,
        "Architectural" => CadLengthType.Architectural,
        "Fractional" => CadLengthType.Fractional,
        _ => CadLengthType.Scientific
    };

    /// <summary>
    /// Null or unrecognised text, as well as "Decimal Degrees", maps to DecimalDegrees.
    /// </summary>
    private static CadAngleType ParseAngleType(string? value) => value switch
    {
        "Degrees/Minutes/Seconds" => CadAngleType.DegreesMinutesSeconds,
        "Gradians" => CadAngleType.Gradians,
        "Radians" => CadAngleType.Radians,
        "Surveyor's Units" => CadAngleType.SurveyorsUnits,
        _ => CadAngleType.DecimalDegrees
    };

    /// <summary>
    /// Enum.TryParse is case-sensitive here and also accepts numeric strings. Null or unknown text
    /// gives Meters, not the first entry of InsertionScales.
    /// </summary>
    private static CadInsertionScale ParseInsertionScale(string? value)
    {
        return Enum.TryParse<CadInsertionScale>(value, out var result)
            ? result
            : CadInsertionScale.Meters;
    }

    /// <summary>
    /// Null or unknown text falls back to International.
    /// </summary>
    private static CadLightingUnits ParseLightingUnits(string? value)
    {
        return Enum.TryParse<CadLightingUnits>(value, out var result)
            ? result
            : CadLightingUnits.International;
    }
}
