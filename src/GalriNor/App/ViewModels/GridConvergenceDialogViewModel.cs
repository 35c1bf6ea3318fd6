/*
 * A view model for a grid convergence dialog that holds the dialog's settings as text and enum
 * state and reports every button press back to its owner. The constructor seeds all fields from a
 * string dictionary, falling back to built-in defaults for keys that are missing, blank or
 * unparsable. Each command does no work of its own: it raises RequestClose with an action and a
 * snapshot built by BuildOptions, and the subscriber decides what to do. ExportSettings writes the
 * same snapshot back under keys the constructor reads, so settings can round-trip between dialog
 * sessions.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.ViewModels;

public sealed class GridConvergenceDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Used in three places: the field initializer, the constructor when the stored zone is missing
    /// or not in ZoneOptions, and the SelectedZone setter when given a blank value.
    /// </summary>
    private const string DefaultZone = "Philippines_Zone_V";

    /// <summary>
    /// The only state that drives IsDatumEnabled and IsPlaneSettingsEnabled; change it through
    /// SetDrawingCoordinateSystem so those flags and their notifications stay in step.
    /// </summary>
    private GridConvergenceDrawingCoordinateSystem drawingCoordinateSystem;
    private GridConvergenceDatum datum;
    private GridConvergenceRotationDirection rotationDirection;
    private bool isDatumEnabled;
    private bool isPlaneSettingsEnabled;
    /// <summary>
    /// Backing delegate for RequestClose, kept as a field so Close can invoke it directly.
    /// </summary>
    private Action<GridConvergenceDialogResult>? requestClose;
    private readonly ObservableCollection<string> zoneOptions;
    private readonly ICommand selectTiePointCommand;
    private readonly ICommand pickBasePointCommand;
    private readonly ICommand calculateCommand;
    private readonly ICommand applyRotationCommand;
    private readonly ICommand copyResultCommand;
    private readonly ICommand saveCommand;
    private readonly ICommand closeCommand;
    /// <summary>
    /// Every string field starts non-null, and GetString and the setters never store null, so
    /// BuildOptions always passes non-null text.
    /// </summary>
    private string selectedZone = DefaultZone;
    private string basePointEasting = string.Empty;
    private string basePointNorthing = string.Empty;
    private string tiePointDescription = string.Empty;
    private string tiePointProjection = string.Empty;
    private string tiePointNorthing = string.Empty;
    private string tiePointEasting = string.Empty;
    private string tiePointLatitude = string.Empty;
    private string tiePointLongitude = string.Empty;
    /// <summary>
    /// These text defaults survive only when the settings dictionary lacks the key or holds a blank
    /// value for it.
    /// </summary>
    private string metersPerSecondLatitude = "0.311";
    private string metersPerSecondLongitude = "0.311";
    private string latitudeUsed = string.Empty;
    private string longitudeUsed = string.Empty;
    private string convergence = "0.000000";
    private string appliedRotation = "0.000000";
    private string statusText = string.Empty;

    public GridConvergenceDialogViewModel(IReadOnlyDictionary<string, string> values)
    {
        // The allowed zones; a stored zone outside this list is replaced by DefaultZone just
        // below.
        zoneOptions = new ObservableCollection<string>
        {
            "Philippines_Zone_I",
            "Philippines_Zone_II",
            "Philippines_Zone_III",
            "Philippines_Zone_IV",
            "Philippines_Zone_V"
        };
        selectedZone = GetString(values, "Zone", DefaultZone);
        if (!zoneOptions.Contains(selectedZone))
        {
            selectedZone = DefaultZone;
        }

        drawingCoordinateSystem = GetEnum(values, "DrawingCoordinateSystem", GridConvergenceDrawingCoordinateSystem.Grid);
        // "Datum" wins over "Epsg": the inner lookup is always evaluated, but its result is used
        // only as the fallback when "Datum" is missing, blank or unparsable, and Prs92 is the last
        // resort.
        datum = GetEnum(values, "Datum", GetEnum(values, "Epsg", GridConvergenceDatum.Prs92));
        rotationDirection = GetEnum(values, "RotationDirection", GridConvergenceRotationDirection.TrueToGridNorth);
        basePointEasting = GetString(values, "BasePointEasting", basePointEasting);
        basePointNorthing = GetString(values, "BasePointNorthing", basePointNorthing);
        tiePointDescription = GetString(values, "TiePointDescription", tiePointDescription);
        tiePointProjection = GetString(values, "TiePointProjection", tiePointProjection);
        tiePointNorthing = GetString(values, "TiePointNorthing", tiePointNorthing);
        tiePointEasting = GetString(values, "TiePointEasting", tiePointEasting);
        // Prefers the dotted key that ExportSettings writes and falls back to the undotted key,
        // then to the current empty value.
        tiePointLatitude = GetString(values, "TiePoint.Latitude", GetString(values, "TiePointLatitude", tiePointLatitude));
        tiePointLongitude = GetString(values, "TiePoint.Longitude", GetString(values, "TiePointLongitude", tiePointLongitude));
        metersPerSecondLatitude = GetString(values, "MetersPerSecondLatitude", metersPerSecondLatitude);
        metersPerSecondLongitude = GetString(values, "MetersPerSecondLongitude", metersPerSecondLongitude);
        latitudeUsed = GetString(values, "LatitudeUsed", latitudeUsed);
        longitudeUsed = GetString(values, "LongitudeUsed", longitudeUsed);
        convergence = GetString(values, "Convergence", convergence);
        appliedRotation = GetString(values, "AppliedRotation", appliedRotation);

        // Every command raises RequestClose with its own action and has no CanExecute condition,
        // so all buttons are always enabled.
        selectTiePointCommand = new RelayCommand(_ => Close(GridConvergenceDialogAction.TiePointFromCollector));
        pickBasePointCommand = new RelayCommand(_ => Close(GridConvergenceDialogAction.BasePointFromDrawing));
        calculateCommand = new RelayCommand(_ => Close(GridConvergenceDialogAction.Calculate));
        applyRotationCommand = new RelayCommand(_ => Close(GridConvergenceDialogAction.ApplyRotation));
        copyResultCommand = new RelayCommand(_ => Close(GridConvergenceDialogAction.CopyResult));
        saveCommand = new RelayCommand(_ => Close(GridConvergenceDialogAction.Save));
        closeCommand = new RelayCommand(_ => Close(GridConvergenceDialogAction.Close));
        // Needed here because the fields were set directly, bypassing SetDrawingCoordinateSystem;
        // without it both enabled flags would stay false after loading.
        UpdateAvailability();
    }

    /// <summary>
    /// Explicit accessors forward to the private delegate; with no subscriber, Close does nothing.
    /// </summary>
    public event Action<GridConvergenceDialogResult>? RequestClose
    {
        add => requestClose += value;
        remove => requestClose -= value;
    }

    public ObservableCollection<string> ZoneOptions => zoneOptions;
    public ICommand SelectTiePointCommand => selectTiePointCommand;
    public ICommand PickBasePointCommand => pickBasePointCommand;
    public ICommand CalculateCommand => calculateCommand;
    public ICommand ApplyRotationCommand => applyRotationCommand;
    public ICommand CopyResultCommand => copyResultCommand;
    public ICommand SaveCommand => saveCommand;
    public ICommand CloseCommand => closeCommand;

    public bool IsGridCoordinateSystem
    {
        get => drawingCoordinateSystem == GridConvergenceDrawingCoordinateSystem.Grid;
        // Setting false is ignored, so when a radio group clears the other button nothing changes;
        // only the newly checked option switches state. The same holds for each paired bool below.
        set { if (value) SetDrawingCoordinateSystem(GridConvergenceDrawingCoordinateSystem.Grid); }
    }

    public bool IsPlaneCoordinateSystem
    {
        get => drawingCoordinateSystem == GridConvergenceDrawingCoordinateSystem.Plane;
        set { if (value) SetDrawingCoordinateSystem(GridConvergenceDrawingCoordinateSystem.Plane); }
    }

    public bool IsPrs92Datum
    {
        get => datum == GridConvergenceDatum.Prs92;
        set { if (value) SetDatum(GridConvergenceDatum.Prs92); }
    }

    public bool IsLuzon1911Datum
    {
        get => datum == GridConvergenceDatum.Luzon1911;
        set { if (value) SetDatum(GridConvergenceDatum.Luzon1911); }
    }

    public bool IsTrueToGrid
    {
        get => rotationDirection == GridConvergenceRotationDirection.TrueToGridNorth;
        set { if (value) SetRotationDirection(GridConvergenceRotationDirection.TrueToGridNorth); }
    }

    public bool IsGridToTrue
    {
        get => rotationDirection == GridConvergenceRotationDirection.GridToTrueNorth;
        set { if (value) SetRotationDirection(GridConvergenceRotationDirection.GridToTrueNorth); }
    }

    /// <summary>
    /// The setters raise no change notification; UpdateAvailability raises both by hand after
    /// assigning them.
    /// </summary>
    public bool IsDatumEnabled { get => isDatumEnabled; private set => isDatumEnabled = value; }
    public bool IsPlaneSettingsEnabled { get => isPlaneSettingsEnabled; private set => isPlaneSettingsEnabled = value; }

    public string SelectedZone
    {
        get => selectedZone;
        // A null or whitespace value becomes DefaultZone; any other value is stored without
        // checking it against ZoneOptions.
        set => SetProperty(ref selectedZone, string.IsNullOrWhiteSpace(value) ? DefaultZone : value);
    }

    /// <summary>
    /// Each text setter turns null into an empty string before SetProperty stores it.
    /// </summary>
    public string BasePointEasting { get => basePointEasting; set => SetProperty(ref basePointEasting, value ?? string.Empty); }
    public string BasePointNorthing { get => basePointNorthing; set => SetProperty(ref basePointNorthing, value ?? string.Empty); }
    public string TiePointDescription { get => tiePointDescription; set => SetProperty(ref tiePointDescription, value ?? string.Empty); }
    public string TiePointProjection { get => tiePointProjection; set => SetProperty(ref tiePointProjection, value ?? string.Empty); }
    public string TiePointNorthing { get => tiePointNorthing; set => SetProperty(ref tiePointNorthing, value ?? string.Empty); }
    public string TiePointEasting { get => tiePointEasting; set => SetProperty(ref tiePointEasting, value ?? string.Empty); }
    public string TiePointLatitude { get => tiePointLatitude; set => SetProperty(ref tiePointLatitude, value ?? string.Empty); }
    public string TiePointLongitude { get => tiePointLongitude; set => SetProperty(ref tiePointLongitude, value ?? string.Empty); }
    public string MetersPerSecondLatitude { get => metersPerSecondLatitude; set => SetProperty(ref metersPerSecondLatitude, value ?? string.Empty); }
    public string MetersPerSecondLongitude { get => metersPerSecondLongitude; set => SetProperty(ref metersPerSecondLongitude, value ?? string.Empty); }
    public string LatitudeUsed { get => latitudeUsed; set => SetProperty(ref latitudeUsed, value ?? string.Empty); }
    public string LongitudeUsed { get => longitudeUsed; set => SetProperty(ref longitudeUsed, value ?? string.Empty); }
    public string Convergence { get => convergence; set => SetProperty(ref convergence, value ?? string.Empty); }
    public string AppliedRotation { get => appliedRotation; set => SetProperty(ref appliedRotation, value ?? string.Empty); }
    public string StatusText { get => statusText; set => SetProperty(ref statusText, value ?? string.Empty); }

    /// <summary>
    /// The dictionary is case-insensitive, so lookups on the returned settings ignore key case.
    /// "Epsg" is derived from the datum: Luzon1911 gives "21500" and any other datum gives "3121";
    /// GetEnum maps both back on load. StatusText is neither built into the options nor exported.
    /// </summary>
    public IReadOnlyDictionary<string, string> ExportSettings()
    {
        GridConvergenceOptions options = BuildOptions();
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["DrawingCoordinateSystem"] = options.DrawingCoordinateSystem.ToString(),
            ["Datum"] = options.Datum.ToString(),
            ["Epsg"] = options.Datum == GridConvergenceDatum.Luzon1911 ? "21500" : "3121",
            ["Zone"] = options.Zone,
            ["RotationDirection"] = options.RotationDirection.ToString(),
            ["BasePointEasting"] = options.BasePointEasting,
            ["BasePointNorthing"] = options.BasePointNorthing,
            ["TiePointDescription"] = options.TiePointDescription,
            ["TiePointProjection"] = options.TiePointProjection,
            ["TiePointNorthing"] = options.TiePointNorthing,
            ["TiePointEasting"] = options.TiePointEasting,
            ["TiePoint.Latitude"] = options.TiePointLatitude,
            ["TiePoint.Longitude"] = options.TiePointLongitude,
            ["MetersPerSecondLatitude"] = options.MetersPerSecondLatitude,
            ["MetersPerSecondLongitude"] = options.MetersPerSecondLongitude,
            ["LatitudeUsed"] = options.LatitudeUsed,
            ["LongitudeUsed"] = options.LongitudeUsed,
            ["Convergence"] = options.Convergence,
            ["AppliedRotation"] = options.AppliedRotation,
            ["GeodeticDetectionCertificate"] = PlaneCoordinateConversionEngine.GeodeticDetectionCertificate,
            ["AuthorizedBy"] = PlaneCoordinateConversionEngine.AuthorizedBy
        };
    }

    /// <summary>
    /// Each call builds a fresh snapshot, so the subscriber sees the values at the moment the
    /// button was pressed.
    /// </summary>
    private void Close(GridConvergenceDialogAction action)
    {
        requestClose?.Invoke(new GridConvergenceDialogResult(action, BuildOptions()));
    }

    private GridConvergenceOptions BuildOptions()
    {
        // Arguments are positional and most are strings, so a reordered argument still compiles
        // and silently puts a value in the wrong slot; keep this order equal to the
        // GridConvergenceOptions constructor's parameter order.
        return new GridConvergenceOptions(
            drawingCoordinateSystem,
            datum,
            SelectedZone,
            rotationDirection,
            BasePointEasting,
            BasePointNorthing,
            TiePointDescription,
            TiePointProjection,
            TiePointNorthing,
            TiePointEasting,
            TiePointLatitude,
            TiePointLongitude,
            MetersPerSecondLatitude,
            MetersPerSecondLongitude,
            LatitudeUsed,
            LongitudeUsed,
            Convergence,
            AppliedRotation);
    }

    /// <summary>
    /// Returns early when nothing changes, which skips the notifications and the availability
    /// update; otherwise it notifies both radio properties, because the one turned off must refresh
    /// too.
    /// </summary>
    private void SetDrawingCoordinateSystem(GridConvergenceDrawingCoordinateSystem value)
    {
        if (drawingCoordinateSystem == value)
        {
            return;
        }

        drawingCoordinateSystem = value;
        OnPropertyChanged(nameof(IsGridCoordinateSystem));
        OnPropertyChanged(nameof(IsPlaneCoordinateSystem));
        UpdateAvailability();
    }

    /// <summary>
    /// The datum does not affect which settings are enabled, so there is no UpdateAvailability call
    /// here.
    /// </summary>
    private void SetDatum(GridConvergenceDatum value)
    {
        if (datum == value)
        {
            return;
        }

        datum = value;
        OnPropertyChanged(nameof(IsPrs92Datum));
        OnPropertyChanged(nameof(IsLuzon1911Datum));
    }

    private void SetRotationDirection(GridConvergenceRotationDirection value)
    {
        if (rotationDirection == value)
        {
            return;
        }

        rotationDirection = value;
        OnPropertyChanged(nameof(IsTrueToGrid));
        OnPropertyChanged(nameof(IsGridToTrue));
    }

    /// <summary>
    /// Keeps the two flags opposite: Plane enables the plane settings and disables the datum, and
    /// Grid does the reverse.
    /// </summary>
    private void UpdateAvailability()
    {
        bool plane = drawingCoordinateSystem == GridConvergenceDrawingCoordinateSystem.Plane;
        IsPlaneSettingsEnabled = plane;
        IsDatumEnabled = !plane;
        OnPropertyChanged(nameof(IsPlaneSettingsEnabled));
        OnPropertyChanged(nameof(IsDatumEnabled));
    }

    /// <summary>
    /// A key whose value is null, empty or whitespace counts as absent, so a blank stored value
    /// never overwrites a default.
    /// </summary>
    private static string GetString(IReadOnlyDictionary<string, string> values, string key, string fallback)
    {
        return values.TryGetValue(key, out string? value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : fallback;
    }

    /// <summary>
    /// Also reads the "Datum" key, so "3121" or "21500" stored there maps the same way as under
    /// "Epsg".
    /// </summary>
    private static TEnum GetEnum<TEnum>(IReadOnlyDictionary<string, string> values, string key, TEnum fallback)
        where TEnum : struct, Enum
    {
        if (!values.TryGetValue(key, out string? value) || string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        // The "Epsg" key may hold a numeric code rather than a member name. "3121" and "21500" are
        // matched here before Enum.TryParse, so they map to Prs92 and Luzon1911 whatever numbers
        // those members have.
        if (typeof(TEnum) == typeof(GridConvergenceDatum) &&
            value.Equals("3121", StringComparison.OrdinalIgnoreCase))
        {
            return (TEnum)(object)GridConvergenceDatum.Prs92;
        }

        if (typeof(TEnum) == typeof(GridConvergenceDatum) &&
            value.Equals("21500", StringComparison.OrdinalIgnoreCase))
        {
            return (TEnum)(object)GridConvergenceDatum.Luzon1911;
        }

        // Ignores case, so "plane" parses to Plane; text that matches no member, such as "xyz",
        // yields the fallback. Enum.TryParse also accepts digit strings, so another numeric value
        // passes through as a number even if no member has it.
        return Enum.TryParse(value, true, out TEnum result) ? result : fallback;
    }
}
