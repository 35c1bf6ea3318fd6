/*
 * Holds the settings dialog's editable state. The constructor copies an AppSettings into string
 * and bool properties, using invariant culture and filling null sections with defaults. Bound
 * properties raise change notifications through SetProperty, and a few setters keep linked fields
 * in step: keypad mode with the touch keyboard flag, and snap X with snap Y. TryGetSettings parses
 * the text back, rejects bad grid or snap spacing with a ValidationMessage, clamps or defaults the
 * other values, and builds a new AppSettings; GetSettings turns a failure into an exception.
 * Sections the dialog does not edit, such as panel positions, location connection values, recent
 * files and plot settings, are held from construction and written into each result.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Platform;
using Workflows;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models;
using GalriNor.App.Services.Input;
using GalriNor.App.Services.UI;

namespace GalriNor.App.ViewModels;

/// <summary>Editable settings gathered by the settings dialog.</summary>
public sealed class SettingsDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Display labels for stylus actions. Each constant is both an entry in an options list and a
    /// pattern in the Format/Parse switches below, so editing one string keeps both directions
    /// matched; the "None" label is shared by both buttons and the eraser end.
    /// </summary>
    private const string AcceptPickPointAction = "Accept/Pick Point";
    private const string EnterConfirmAction = "Enter/Confirm";
    private const string UndoAction = "Undo";
    private const string ToggleOsnapAction = "Toggle OSNAP";
    private const string PanAction = "Pan (hold + drag)";
    private const string NoStylusAction = "None";
    private const string UndoLastActionLabel = "Undo Last Action";
    private const string EraseCommandAction = "Erase Command";

    /// <summary>
    /// Selections and numeric entries are held as strings so the dialog can show exactly what was
    /// typed; they are parsed and range-checked only in TryGetSettings.
    /// </summary>
    private string selectedLineWeight;
    private string selectedCrosshairSize;
    private string selectedPickboxSize;
    private string selectedOsnapMarkerSize;
    private string selectedAppTheme;
    private string selectedCanvasTheme;
    private string selectedToolbarSize;
    private string selectedVirtualKeypadMode;
    private bool toolbarMoveModeEnabled;
    private bool tabletKeypadEnabled;
    private bool showCadTouchKeyboard;
    private bool tabletKeypadAlphaUppercase;
    private string pinchZoomSensitivity;
    private string deepZoomLimit;
    private string twoFingerPanSensitivity;
    private bool objectSnapEnabled;
    private string objectSnapTolerance;
    private bool gridEnabled;
    private bool snapToGridEnabled;
    private bool equalSnapSpacing;
    private bool showMinorGrid;
    private string gridXSpacing;
    private string gridYSpacing;
    private string snapXSpacing;
    private string snapYSpacing;
    private string majorGridEvery;
    /// <summary>
    /// Starts empty, so HasValidationMessage is false until a spacing check fails.
    /// </summary>
    private string validationMessage = string.Empty;

    /// <summary>
    /// Sections read once in the constructor and written into every AppSettings built by
    /// TryGetSettings. From osnapSettings only the per-snap-type flags carry through unchanged;
    /// Enabled and the tolerance are replaced by the bound properties.
    /// </summary>
    private readonly OsnapSettings osnapSettings;
    private readonly ToolbarLayoutSettings toolbarLayout;
    private readonly double sketchpadPanelLeft;
    private readonly double sketchpadPanelTop;
    private readonly double locationPanelLeft;
    private readonly double locationPanelTop;
    private readonly string locationComPort;
    private readonly int locationBaudRate;
    private readonly string locationWifiHost;
    private readonly int locationWifiPort;
    private readonly List<string> recentFiles;
    private readonly PlotSettingsModel? previousPlotSettings;
    private readonly SupportFilesPreparationSettings supportFilesPreparationSettings;
    private readonly AndroidSupportFilesSettings androidSupportFilesSettings;
    private readonly AndroidStylusSettings androidStylusSettings;
    private bool stylusHoverCursorEnabled;
    private bool stylusToolbarTooltipsEnabled;
    private string stylusButton1Action;
    private string stylusButton2Action;
    private bool stylusPalmRejectionEnabled;
    private string stylusEraserEndAction;
    private bool stylusPreHighlightEnabled;

    /// <summary>
    /// Option lists for the combo boxes, created once in the constructor and exposed through
    /// read-only properties.
    /// </summary>
    private readonly ObservableCollection<string> stylusButton1ActionOptions;
    private readonly ObservableCollection<string> stylusButton2ActionOptions;
    private readonly ObservableCollection<string> eraserEndActionOptions;
    private readonly ObservableCollection<string> lineWeightOptions;
    private readonly ObservableCollection<string> crosshairOptions;
    private readonly ObservableCollection<string> pickboxOptions;
    private readonly ObservableCollection<string> osnapMarkerOptions;
    private readonly ObservableCollection<string> appThemeOptions;
    private readonly ObservableCollection<string> canvasThemeOptions;
    private readonly ObservableCollection<string> toolbarSizeOptions;
    private readonly ObservableCollection<string> virtualKeypadModeOptions;

    /// <summary>
    /// Every value the dialog shows is read from current here; later edits change only this object
    /// until TryGetSettings builds a new AppSettings.
    /// </summary>
    public SettingsDialogViewModel(AppSettings current)
    {
        // Local helper that wraps any sequence in a new observable collection.
        static ObservableCollection<string> StringObservable(IEnumerable<string> items) => new(items);
        lineWeightOptions = StringObservable(CadLineWeight.StandardValues.Select(static value => CadLineWeight.ToDisplayString(value)));
        // Produces the automatic entry followed by twenty percentages in steps of five: 5%, 10%,
        // ... 100%.
        crosshairOptions = StringObservable(new[] { CadCanvas.CrosshairAutomaticValue }
            .Concat(Enumerable.Range(1, 20).Select(static value => $"{value * 5}%")));
        pickboxOptions = StringObservable(new[] { "3", "5", "8", "10", "12", "16", "20" });
        osnapMarkerOptions = StringObservable(new[] { "13", "15", "17", "19", "21" });
        appThemeOptions = StringObservable(new[] { "Auto", "Light", "Dark" });
        canvasThemeOptions = StringObservable(new[] { "Light", "Auto" });
        toolbarSizeOptions = StringObservable(new[] { "Small", "Regular", "Large" });
        // Keypad options use the enum member names, so ParseVirtualKeypadMode can read them back
        // with Enum.TryParse.
        virtualKeypadModeOptions = StringObservable(new[] { nameof(VirtualKeypadMode.Auto), nameof(VirtualKeypadMode.Pinned), nameof(VirtualKeypadMode.Off) });
        selectedLineWeight = CadLineWeight.ToDisplayString(current.DefaultLineWeight);
        // A stored percent of 0 means automatic, and 25 shows as "25%", matching the entries built
        // above and the reverse mapping in ParseCrosshairPercent.
        selectedCrosshairSize = current.CrosshairPercent == 0 ? CadCanvas.CrosshairAutomaticValue : $"{current.CrosshairPercent}%";
        // The stored size is clamped before display and written with at most one decimal, so 8
        // shows as "8".
        selectedPickboxSize = $"{OsnapPickboxVisualSettings.ClampPickboxSize(current.PickboxSize):0.#}";
        selectedOsnapMarkerSize = $"{OsnapPickboxVisualSettings.ClampOsnapMarkerSize(current.OsnapMarkerSize):0.#}";
        selectedAppTheme = AppThemeConverter.ResolveTheme(current.AppTheme);
        // These lines read the option lists through their properties, so the lists must be
        // assigned above first. An unknown stored value falls back to Auto, to Small, or, for the
        // keypad mode, to Auto on Android and Off elsewhere.
        selectedCanvasTheme = CanvasThemeOptions.Contains(current.CanvasTheme) ? current.CanvasTheme : "Auto";
        selectedToolbarSize = ToolbarSizeOptions.Contains(current.ToolbarSize) ? current.ToolbarSize : "Small";
        selectedVirtualKeypadMode = VirtualKeypadModeOptions.Contains(current.VirtualKeypadMode.ToString()) ? current.VirtualKeypadMode.ToString() : OperatingSystem.IsAndroid() ? nameof(VirtualKeypadMode.Auto) : nameof(VirtualKeypadMode.Off);
        toolbarMoveModeEnabled = current.ToolbarMoveModeEnabled;
        tabletKeypadEnabled = current.TabletKeypadEnabled;
        // The touch keyboard flag is derived from the keypad mode rather than read separately,
        // matching the rule in the SelectedVirtualKeypadMode setter.
        showCadTouchKeyboard = current.VirtualKeypadMode == VirtualKeypadMode.Pinned;
        tabletKeypadAlphaUppercase = current.TabletKeypadAlphaUppercase;
        // Null sections are replaced by newly constructed defaults, so the reads below do not see
        // null.
        TabletInteractionSettings tabletInteraction = current.TabletInteraction ?? new TabletInteractionSettings();
        pinchZoomSensitivity = FormatMultiplier(tabletInteraction.PinchZoomSensitivity, "0.##");
        // Deep zoom uses eight decimals, so a limit of 1e-7 shows as "0.0000001" instead of
        // rounding to "0".
        deepZoomLimit = FormatMultiplier(tabletInteraction.DeepZoomLimit, "0.########");
        twoFingerPanSensitivity = FormatMultiplier(tabletInteraction.TwoFingerPanSensitivity, "0.##");
        GridSettings grid = current.GridSettings ?? new GridSettings();
        gridEnabled = grid.GridEnabled;
        snapToGridEnabled = grid.SnapToGridEnabled;
        equalSnapSpacing = grid.EqualSnapSpacing;
        showMinorGrid = grid.ShowMinorGrid;
        // FormatPositiveNumber raises zero or negative stored spacing to 0.001. A stored 0
        // therefore shows as "0.001" and passes TryParseSpacing if saved unchanged.
        gridXSpacing = FormatPositiveNumber(grid.GridXSpacing);
        gridYSpacing = FormatPositiveNumber(grid.GridYSpacing);
        snapXSpacing = FormatPositiveNumber(grid.SnapXSpacing);
        snapYSpacing = FormatPositiveNumber(grid.SnapYSpacing);
        // Clamped to 1..1000, the same range ParseInt applies on the way back, so a stored 0 shows
        // as "1".
        majorGridEvery = Math.Clamp(grid.MajorGridEvery, 1, 1000).ToString(CultureInfo.InvariantCulture);
        // A new object is built here, so later toggles act on this copy and not on the caller's
        // settings object.
        osnapSettings = CloneOsnapSettings(current.ObjectSnapSettings ?? new OsnapSettings());
        objectSnapEnabled = osnapSettings.Enabled;
        // Tolerance below one pixel shows as "1"; 0.5 becomes "1".
        objectSnapTolerance = FormatTolerance(osnapSettings.SnapToleranceScreenPixels);
        toolbarLayout = (current.ToolbarLayout ?? new ToolbarLayoutSettings()).Clone();
        sketchpadPanelLeft = current.SketchpadPanelLeft;
        sketchpadPanelTop = current.SketchpadPanelTop;
        locationPanelLeft = current.LocationPanelLeft;
        locationPanelTop = current.LocationPanelTop;
        // Null text values are stored as empty strings.
        locationComPort = current.LocationComPort ?? string.Empty;
        locationBaudRate = current.LocationBaudRate;
        locationWifiHost = current.LocationWifiHost ?? string.Empty;
        locationWifiPort = current.LocationWifiPort;
        // ToList creates a new list, so adding to or removing from the caller's list after
        // construction does not reach the result.
        recentFiles = current.RecentFiles.ToList();
        // Plot settings may be absent; the ?. keeps a missing value null instead of creating a
        // default.
        previousPlotSettings = current.PreviousPlotSettings?.Clone();
        supportFilesPreparationSettings = (current.SupportFilesPreparation ?? new SupportFilesPreparationSettings()).Clone();
        androidSupportFilesSettings = (current.AndroidSupportFiles ?? new AndroidSupportFilesSettings()).Clone();
        androidStylusSettings = (current.AndroidStylus ?? new AndroidStylusSettings()).Clone();
        stylusHoverCursorEnabled = androidStylusSettings.HoverCursorEnabled;
        stylusToolbarTooltipsEnabled = androidStylusSettings.ToolbarTooltipsEnabled;
        // Button 1 offers no pan entry; button 2 adds "Pan (hold + drag)" before "None".
        stylusButton1ActionOptions = new ObservableCollection<string>
        {
            AcceptPickPointAction,
            EnterConfirmAction,
            UndoAction,
            ToggleOsnapAction,
            NoStylusAction
        };
        stylusButton2ActionOptions = new ObservableCollection<string>
        {
            AcceptPickPointAction,
            EnterConfirmAction,
            UndoAction,
            ToggleOsnapAction,
            PanAction,
            NoStylusAction
        };
        eraserEndActionOptions = new ObservableCollection<string>
        {
            UndoLastActionLabel,
            EraseCommandAction,
            NoStylusAction
        };
        // Enum values become labels here, and any value without a matching label shows as "None".
        stylusButton1Action = FormatStylusAction(androidStylusSettings.Button1Action);
        stylusButton2Action = FormatStylusAction(androidStylusSettings.Button2Action);
        stylusPalmRejectionEnabled = androidStylusSettings.PalmRejectionEnabled;
        stylusEraserEndAction = FormatEraserAction(androidStylusSettings.EraserEndAction);
        stylusPreHighlightEnabled = androidStylusSettings.PreHighlightEnabled;
    }

    /// <summary>
    /// Lets the view show the stylus section only when running on Android.
    /// </summary>
    public bool ShowAndroidStylusSettings => OperatingSystem.IsAndroid();
    public ObservableCollection<string> Button1ActionOptions => stylusButton1ActionOptions;
    public ObservableCollection<string> Button2ActionOptions => stylusButton2ActionOptions;
    public ObservableCollection<string> EraserEndActionOptions => eraserEndActionOptions;

    public bool StylusHoverCursorEnabled
    {
        get => stylusHoverCursorEnabled;
        set => SetProperty(ref stylusHoverCursorEnabled, value);
    }

    public bool StylusToolbarTooltipsEnabled
    {
        get => stylusToolbarTooltipsEnabled;
        set => SetProperty(ref stylusToolbarTooltipsEnabled, value);
    }

    public string StylusButton1Action
    {
        get => stylusButton1Action;
        set => SetProperty(ref stylusButton1Action, value);
    }

    public string StylusButton2Action
    {
        get => stylusButton2Action;
        set => SetProperty(ref stylusButton2Action, value);
    }

    public bool StylusPalmRejectionEnabled
    {
        get => stylusPalmRejectionEnabled;
        set => SetProperty(ref stylusPalmRejectionEnabled, value);
    }

    public string StylusEraserEndAction
    {
        get => stylusEraserEndAction;
        set => SetProperty(ref stylusEraserEndAction, value);
    }

    public bool StylusPreHighlightEnabled
    {
        get => stylusPreHighlightEnabled;
        set => SetProperty(ref stylusPreHighlightEnabled, value);
    }

    /// <summary>
    /// Maps a stored button action to its dialog label. ParseStylusAction is the inverse, and both
    /// use the same constants, so a listed value survives a round trip unchanged.
    /// </summary>
    private static string FormatStylusAction(AndroidStylusButtonAction action) => action switch
    {
        AndroidStylusButtonAction.AcceptPickPoint => AcceptPickPointAction,
        AndroidStylusButtonAction.EnterConfirm => EnterConfirmAction,
        AndroidStylusButtonAction.Undo => UndoAction,
        AndroidStylusButtonAction.ToggleOsnap => ToggleOsnapAction,
        AndroidStylusButtonAction.Pan => PanAction,
        _ => NoStylusAction
    };

    /// <summary>
    /// Unknown, null or "None" labels all map to AndroidStylusButtonAction.None.
    /// </summary>
    private static AndroidStylusButtonAction ParseStylusAction(string? value) => value switch
    {
        AcceptPickPointAction => AndroidStylusButtonAction.AcceptPickPoint,
        EnterConfirmAction => AndroidStylusButtonAction.EnterConfirm,
        UndoAction => AndroidStylusButtonAction.Undo,
        ToggleOsnapAction => AndroidStylusButtonAction.ToggleOsnap,
        PanAction => AndroidStylusButtonAction.Pan,
        _ => AndroidStylusButtonAction.None
    };

    /// <summary>
    /// Eraser-end counterpart of FormatStylusAction; unlisted values show as "None".
    /// </summary>
    private static string FormatEraserAction(AndroidStylusEraserAction action) => action switch
    {
        AndroidStylusEraserAction.UndoLastAction => UndoLastActionLabel,
        AndroidStylusEraserAction.EraseCommand => EraseCommandAction,
        _ => NoStylusAction
    };

    /// <summary>
    /// Null or unrecognised labels map to AndroidStylusEraserAction.None.
    /// </summary>
    private static AndroidStylusEraserAction ParseEraserAction(string? value) => value switch
    {
        UndoLastActionLabel => AndroidStylusEraserAction.UndoLastAction,
        EraseCommandAction => AndroidStylusEraserAction.EraseCommand,
        _ => AndroidStylusEraserAction.None
    };

    public ObservableCollection<string> LineWeightOptions => lineWeightOptions;
    public ObservableCollection<string> CrosshairOptions => crosshairOptions;
    public ObservableCollection<string> PickboxOptions => pickboxOptions;
    public ObservableCollection<string> OsnapMarkerOptions => osnapMarkerOptions;
    public ObservableCollection<string> AppThemeOptions => appThemeOptions;
    public ObservableCollection<string> CanvasThemeOptions => canvasThemeOptions;
    public ObservableCollection<string> ToolbarSizeOptions => toolbarSizeOptions;
    public ObservableCollection<string> VirtualKeypadModeOptions => virtualKeypadModeOptions;

    public string SelectedLineWeight { get => selectedLineWeight; set => SetProperty(ref selectedLineWeight, value); }
    public string SelectedCrosshairSize { get => selectedCrosshairSize; set => SetProperty(ref selectedCrosshairSize, value); }
    public string SelectedPickboxSize { get => selectedPickboxSize; set => SetProperty(ref selectedPickboxSize, value); }
    public string SelectedOsnapMarkerSize { get => selectedOsnapMarkerSize; set => SetProperty(ref selectedOsnapMarkerSize, value); }
    public string SelectedAppTheme { get => selectedAppTheme; set => SetProperty(ref selectedAppTheme, value); }
    public string SelectedCanvasTheme { get => selectedCanvasTheme; set => SetProperty(ref selectedCanvasTheme, value); }
    public string SelectedToolbarSize { get => selectedToolbarSize; set => SetProperty(ref selectedToolbarSize, value); }
    public string SelectedVirtualKeypadMode
    {
        get => selectedVirtualKeypadMode;
        set
        {
            // ShowCadTouchKeyboard is updated only when SetProperty returns true. It becomes true
            // for "Pinned" in any letter case and false for Auto or Off.
            if (SetProperty(ref selectedVirtualKeypadMode, value))
                ShowCadTouchKeyboard = string.Equals(value, nameof(VirtualKeypadMode.Pinned), StringComparison.OrdinalIgnoreCase);
        }
    }
    public bool ToolbarMoveModeEnabled { get => toolbarMoveModeEnabled; set => SetProperty(ref toolbarMoveModeEnabled, value); }
    public bool TabletKeypadEnabled { get => tabletKeypadEnabled; set => SetProperty(ref tabletKeypadEnabled, value); }
    public bool ShowCadTouchKeyboard { get => showCadTouchKeyboard; set => SetProperty(ref showCadTouchKeyboard, value); }
    public bool TabletKeypadAlphaUppercase { get => tabletKeypadAlphaUppercase; set => SetProperty(ref tabletKeypadAlphaUppercase, value); }
    public string PinchZoomSensitivity { get => pinchZoomSensitivity; set => SetProperty(ref pinchZoomSensitivity, value); }
    public string DeepZoomLimit { get => deepZoomLimit; set => SetProperty(ref deepZoomLimit, value); }
    public string TwoFingerPanSensitivity { get => twoFingerPanSensitivity; set => SetProperty(ref twoFingerPanSensitivity, value); }
    public bool ObjectSnapEnabled { get => objectSnapEnabled; set => SetProperty(ref objectSnapEnabled, value); }
    public string ObjectSnapTolerance { get => objectSnapTolerance; set => SetProperty(ref objectSnapTolerance, value); }

    public bool GridEnabled { get => gridEnabled; set => SetProperty(ref gridEnabled, value); }
    public bool SnapToGridEnabled { get => snapToGridEnabled; set => SetProperty(ref snapToGridEnabled, value); }
    public bool EqualSnapSpacing
    {
        get => equalSnapSpacing;
        set
        {
            // Turning equal spacing on copies the current X snap text into Y; turning it off
            // leaves Y as it was.
            if (SetProperty(ref equalSnapSpacing, value) && value)
                SnapYSpacing = SnapXSpacing;
        }
    }
    public bool ShowMinorGrid { get => showMinorGrid; set => SetProperty(ref showMinorGrid, value); }
    public string GridXSpacing { get => gridXSpacing; set => SetProperty(ref gridXSpacing, value); }
    public string GridYSpacing { get => gridYSpacing; set => SetProperty(ref gridYSpacing, value); }
    public string SnapXSpacing
    {
        get => snapXSpacing;
        set
        {
            // While spacing is equal, each X change is mirrored into Y, so both boxes hold the
            // same text.
            if (SetProperty(ref snapXSpacing, value) && EqualSnapSpacing)
                SnapYSpacing = value;
        }
    }
    public string SnapYSpacing { get => snapYSpacing; set => SetProperty(ref snapYSpacing, value); }
    public string MajorGridEvery { get => majorGridEvery; set => SetProperty(ref majorGridEvery, value); }

    public string ValidationMessage
    {
        get => validationMessage;
        private set
        {
            // HasValidationMessage is computed from this value, so its change is raised here for
            // bindings to refresh as well.
            if (SetProperty(ref validationMessage, value))
                OnPropertyChanged(nameof(HasValidationMessage));
        }
    }
    public bool HasValidationMessage => !string.IsNullOrWhiteSpace(ValidationMessage);

    /// <summary>
    /// Throwing variant of TryGetSettings; the exception carries the message that the failed parse
    /// left in ValidationMessage.
    /// </summary>
    public AppSettings GetSettings()
    {
        if (!TryGetSettings(out AppSettings? settings))
            throw new InvalidOperationException(ValidationMessage);
        return settings!;
    }

    public bool TryGetSettings(out AppSettings? settings)
    {
        // The result stays null on every failure path, so the caller must check the return value
        // before using it.
        settings = null;
        // The || chain stops at the first bad field, so ValidationMessage names only that field.
        // For example, an empty Grid X box reports "Grid X spacing must be a valid number." and
        // Grid Y is not checked.
        if (!TryParseSpacing(GridXSpacing, "Grid X spacing", out double gridX)
            || !TryParseSpacing(GridYSpacing, "Grid Y spacing", out double gridY)
            || !TryParseSpacing(SnapXSpacing, "Snap X spacing", out double snapX))
        {
            return false;
        }

        double snapY;
        // With equal spacing the Y text is not parsed. It takes the parsed X value, and the Y box
        // is rewritten in invariant form; X typed as "2,5" under a comma-decimal culture turns Y
        // into "2.5".
        if (EqualSnapSpacing)
        {
            snapY = snapX;
            SnapYSpacing = FormatPositiveNumber(snapX);
        }
        else if (!TryParseSpacing(SnapYSpacing, "Snap Y spacing", out snapY))
        {
            return false;
        }

        // Reached only after every spacing check passed, so any earlier message is cleared here.
        ValidationMessage = string.Empty;
        // A new osnap object is made on each call, so repeated calls never share it. The other
        // carried sections are likewise passed through Clone or ToList in the initializer below.
        OsnapSettings adjustedOsnapSettings = CloneOsnapSettings(osnapSettings);
        adjustedOsnapSettings.Enabled = ObjectSnapEnabled;
        // An unparsable tolerance falls back to 12 pixels, and parsed values are raised to at
        // least 1.
        adjustedOsnapSettings.SnapToleranceScreenPixels = ParseFloat(ObjectSnapTolerance, 12f);
        // Apart from spacing, values are normalised rather than rejected. An unknown line weight
        // becomes 0, pickbox and marker text go through ParseSize and then the shared clamps, and
        // a blank canvas theme becomes Auto. Toolbar size outside the options becomes Small. Pinch
        // and pan stay in 0.25..4 with fallback 1 ("10" gives 4), deep zoom stays in 1e-9..1 with
        // fallback 1e-7, and major grid stays in 1..1000 with fallback 5. The touch keyboard flag
        // follows the parsed keypad mode, not the bound ShowCadTouchKeyboard.
        settings = new AppSettings
        {
            DefaultLineWeight = CadLineWeight.TryParse(SelectedLineWeight, out int lineWeight) ? lineWeight : 0,
            CrosshairPercent = ParseCrosshairPercent(SelectedCrosshairSize),
            PickboxSize = OsnapPickboxVisualSettings.ClampPickboxSize(ParseSize(SelectedPickboxSize, OsnapPickboxVisualSettings.DefaultPickboxSize)),
            OsnapMarkerSize = OsnapPickboxVisualSettings.ClampOsnapMarkerSize(ParseSize(SelectedOsnapMarkerSize, OsnapPickboxVisualSettings.DefaultOsnapMarkerSize)),
            AppTheme = AppThemeConverter.ResolveTheme(SelectedAppTheme),
            CanvasTheme = string.IsNullOrWhiteSpace(SelectedCanvasTheme) ? "Auto" : SelectedCanvasTheme,
            ToolbarSize = ToolbarSizeOptions.Contains(SelectedToolbarSize) ? SelectedToolbarSize : "Small",
            ToolbarMoveModeEnabled = ToolbarMoveModeEnabled,
            TabletKeypadEnabled = TabletKeypadEnabled,
            VirtualKeypadMode = ParseVirtualKeypadMode(SelectedVirtualKeypadMode),
            ShowCadTouchKeyboard = ParseVirtualKeypadMode(SelectedVirtualKeypadMode) == VirtualKeypadMode.Pinned,
            TabletKeypadAlphaUppercase = TabletKeypadAlphaUppercase,
            TabletInteraction = new TabletInteractionSettings
            {
                PinchZoomSensitivity = ParseMultiplier(PinchZoomSensitivity, 1d, 0.25d, 4d),
                DeepZoomLimit = ParseMultiplier(DeepZoomLimit, 1e-7, 1e-9, 1d),
                TwoFingerPanSensitivity = ParseMultiplier(TwoFingerPanSensitivity, 1d, 0.25d, 4d)
            },
            GridSettings = new GridSettings
            {
                GridEnabled = GridEnabled,
                GridXSpacing = gridX,
                GridYSpacing = gridY,
                SnapToGridEnabled = SnapToGridEnabled,
                SnapXSpacing = snapX,
                SnapYSpacing = snapY,
                EqualSnapSpacing = EqualSnapSpacing,
                ShowMinorGrid = ShowMinorGrid,
                MajorGridEvery = ParseInt(MajorGridEvery, 5)
            },
            ObjectSnapSettings = adjustedOsnapSettings,
            ToolbarLayout = toolbarLayout.Clone(),
            SketchpadPanelLeft = sketchpadPanelLeft,
            SketchpadPanelTop = sketchpadPanelTop,
            LocationPanelLeft = locationPanelLeft,
            LocationPanelTop = locationPanelTop,
            LocationComPort = locationComPort,
            LocationBaudRate = locationBaudRate,
            LocationWifiHost = locationWifiHost,
            LocationWifiPort = locationWifiPort,
            RecentFiles = recentFiles.ToList(),
            PreviousPlotSettings = previousPlotSettings?.Clone(),
            SupportFilesPreparation = supportFilesPreparationSettings.Clone(),
            AndroidSupportFiles = androidSupportFilesSettings.Clone(),
            AndroidStylus = new AndroidStylusSettings
            {
                HoverCursorEnabled = StylusHoverCursorEnabled,
                ToolbarTooltipsEnabled = StylusToolbarTooltipsEnabled,
                Button1Action = ParseStylusAction(StylusButton1Action),
                Button2Action = ParseStylusAction(StylusButton2Action),
                PalmRejectionEnabled = StylusPalmRejectionEnabled,
                EraserEndAction = ParseEraserAction(StylusEraserEndAction),
                PreHighlightEnabled = StylusPreHighlightEnabled
            }
        };
        // Reached only after validation, so settings is non-null here.
        return true;
    }

    /// <summary>
    /// Blank or automatic text gives 0. Otherwise the percent sign is stripped, so "25%" gives 25,
    /// "abc" gives 50 and "150%" is clamped to 100.
    /// </summary>
    private static int ParseCrosshairPercent(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Equals(CadCanvas.CrosshairAutomaticValue, StringComparison.OrdinalIgnoreCase))
            return 0;
        if (!int.TryParse(value.Replace("%", string.Empty, StringComparison.OrdinalIgnoreCase).Trim(), out int percent))
            return 50;
        return Math.Clamp(percent, 0, 100);
    }

    private static VirtualKeypadMode ParseVirtualKeypadMode(string? value)
    {
        // Enum.TryParse also accepts numeric text such as "7", so IsDefined rejects numbers that
        // name no member. Either failure gives the same platform default the constructor uses.
        if (!Enum.TryParse(value, true, out VirtualKeypadMode mode) || !Enum.IsDefined(mode))
            return OperatingSystem.IsAndroid() ? VirtualKeypadMode.Auto : VirtualKeypadMode.Off;
        return mode;
    }

    /// <summary>
    /// Parsed with the current culture only. Blank or unreadable text gives the caller's default,
    /// and 100 is capped at 64 before the caller applies its own clamp.
    /// </summary>
    private static double ParseSize(string? value, double fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
            return fallback;
        if (!double.TryParse(value.Trim(), out double parsed))
            return fallback;
        return Math.Clamp(parsed, 1d, 64d);
    }

    /// <summary>
    /// Raises values below 1 and keeps at most two decimals, so 12.345 shows as "12.35".
    /// </summary>
    private static string FormatTolerance(float value) => $"{MathF.Max(value, 1f):0.##}";

    /// <summary>
    /// Values are raised to at least 1e-9 and written with invariant culture, so the text parses
    /// back on the first, invariant attempt of TryParseLocaleNumber.
    /// </summary>
    private static string FormatMultiplier(double value, string format) => Math.Max(value, 1e-9).ToString(format, CultureInfo.InvariantCulture);

    /// <summary>
    /// Up to eight decimals with invariant culture: 0.5 gives "0.5" and -2 gives "0.001".
    /// </summary>
    private static string FormatPositiveNumber(double value) => Math.Max(value, 0.001d).ToString("0.########", CultureInfo.InvariantCulture);

    /// <summary>
    /// Tries invariant culture first and then the current culture, so both "12.5" and, under a
    /// comma-decimal culture, "12,5" are read. On failure the fallback is returned as is; on
    /// success the result is raised to at least 1.
    /// </summary>
    private static float ParseFloat(string? value, float fallback)
    {
        if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed)
            && !float.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out parsed))
        {
            return fallback;
        }

        return MathF.Max(parsed, 1f);
    }

    /// <summary>
    /// Sets ValidationMessage on each failure so the dialog can show why. Text that is empty,
    /// unreadable, NaN or infinite is reported as not a valid number; "-1" gives "must be positive"
    /// and "0.0005" gives "must be at least 0.001 m".
    /// </summary>
    private bool TryParseSpacing(string? value, string label, out double result)
    {
        result = 0d;
        string text = value?.Trim() ?? string.Empty;
        if (text.Length == 0
            || !TryParseLocaleNumber(text, out double parsed)
            || !double.IsFinite(parsed))
        {
            ValidationMessage = $"{label} must be a valid number.";
            return false;
        }
        // The positive check runs before the minimum check, so zero and negative values get their
        // own message.
        if (parsed <= 0d)
        {
            ValidationMessage = $"{label} must be positive.";
            return false;
        }
        if (parsed < 0.001d)
        {
            ValidationMessage = $"{label} must be at least 0.001 m.";
            return false;
        }
        result = parsed;
        return true;
    }

    /// <summary>
    /// NumberStyles.Float allows no thousands separator, so "1,5" fails the invariant pass and is
    /// then tried with the current culture, where a comma-decimal culture reads it as 1.5.
    /// </summary>
    private static bool TryParseLocaleNumber(string text, out double value)
    {
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            || double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    /// <summary>
    /// Like ParseFloat, tries invariant culture first and then the current culture. The fallback is
    /// returned unclamped, and parsed values land in 1..1000, so "0" gives 1.
    /// </summary>
    private static int ParseInt(string? value, int fallback)
    {
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
            && !int.TryParse(value, NumberStyles.Integer, CultureInfo.CurrentCulture, out parsed))
        {
            return fallback;
        }
        return Math.Clamp(parsed, 1, 1000);
    }

    /// <summary>
    /// Blank text fails TryParseLocaleNumber and returns the fallback, as do NaN and infinity.
    /// Finite values are clamped, so "0.1" with a range of 0.25..4 gives 0.25.
    /// </summary>
    private static double ParseMultiplier(string? value, double fallback, double minimum, double maximum)
    {
        string text = value?.Trim() ?? string.Empty;
        if (!TryParseLocaleNumber(text, out double parsed) || !double.IsFinite(parsed))
            return fallback;
        return Math.Clamp(parsed, minimum, maximum);
    }

    /// <summary>
    /// Builds a new OsnapSettings from the Enabled flag, the eight snap-type flags and the
    /// tolerance. Any OsnapSettings property not listed here is left at its default in the copy.
    /// </summary>
    private static OsnapSettings CloneOsnapSettings(OsnapSettings source)
    {
        return new OsnapSettings
        {
            Enabled = source.Enabled,
            Endpoint = source.Endpoint,
            Midpoint = source.Midpoint,
            Center = source.Center,
            Intersection = source.Intersection,
            Perpendicular = source.Perpendicular,
            Node = source.Node,
            Insertion = source.Insertion,
            Nearest = source.Nearest,
            SnapToleranceScreenPixels = source.SnapToleranceScreenPixels
        };
    }
}
