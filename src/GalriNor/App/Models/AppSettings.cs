/*
 * Holds the application's user preferences as settable properties with defaults, two of which
 * depend on whether the app runs on Android. CreateCopy builds a separate instance from them: null
 * nested settings, strings and collections are replaced with defaults, nested objects are copied
 * through their own Clone or Sanitized methods or field by field, lists and the dictionary are
 * copied into new instances, and the pickbox and marker sizes are clamped. Setters do no
 * validation, so normalization happens only when a copy is made.
 */
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.UI;
using GalriNor.App.Services.Input;
using Workflows;

namespace GalriNor.App.Models;

/// <summary>
/// Properties accept any value, including null for reference types; CreateCopy is where
/// out-of-range or null values are corrected.
/// </summary>
public sealed class AppSettings
{
    public float DefaultLineWeight { get; set; }

    /// <summary>
    /// Copied as-is by CreateCopy, with no clamping, unlike PickboxSize and OsnapMarkerSize.
    /// </summary>
    public int CrosshairPercent { get; set; } = 20;

    /// <summary>
    /// CreateCopy passes this through OsnapPickboxVisualSettings.ClampPickboxSize, so an out-of-range
    /// stored value is corrected in every copy.
    /// </summary>
    public double PickboxSize { get; set; } = 10d;

    /// <summary>
    /// CreateCopy passes this through OsnapPickboxVisualSettings.ClampOsnapMarkerSize, the same way
    /// PickboxSize is clamped.
    /// </summary>
    public double OsnapMarkerSize { get; set; } = 14d;

    /// <summary>
    /// AppTheme and CanvasTheme both default to the light theme name but are stored separately;
    /// CreateCopy copies both without a null fallback.
    /// </summary>
    public string AppTheme { get; set; } = global::Platform.AppThemeConverter.LightThemeName;

    public string CanvasTheme { get; set; } = global::Platform.AppThemeConverter.LightThemeName;

    /// <summary>
    /// Copied without a null fallback, so a null here stays null in a copy.
    /// </summary>
    public string ToolbarSize { get; set; } = ToolbarSizeOptions.Default;

    public bool ToolbarMoveModeEnabled { get; set; }

    public bool TabletKeypadEnabled { get; set; } = true;

    /// <summary>
    /// Показывать сенсорную клавиатуру CAD.
    /// </summary>
    public bool ShowCadTouchKeyboard { get; set; } =
        OperatingSystem.IsAndroid();

    /// <summary>
    /// Режим виртуальной клавиатуры.
    /// </summary>
    public VirtualKeypadMode VirtualKeypadMode { get; set; } =
        OperatingSystem.IsAndroid()
            ? VirtualKeypadMode.Pinned
            : VirtualKeypadMode.Auto;

    public bool TabletKeypadAlphaUppercase { get; set; } = true;

    /// <summary>Показывать конус направления GPS.</summary>
    public bool ShowGpsDirectionCone { get; set; } = true;

    /// <summary>
    /// CreateCopy substitutes a fresh default instance when this is null and then calls Clone on
    /// it.
    /// </summary>
    public TabletInteractionSettings TabletInteraction { get; set; } = new();

    public GridSettings GridSettings { get; set; } = new();

    /// <summary>
    /// CreateCopy rebuilds this property by property rather than cloning it, so a property added to
    /// OsnapSettings must also be added there or copies will hold its default.
    /// </summary>
    public OsnapSettings ObjectSnapSettings { get; set; } = new();

    /// <summary>
    /// Unlike the other nested settings, CreateCopy copies this through Sanitized rather than
    /// Clone.
    /// </summary>
    public PointLabelSettings PointLabelSettings { get; set; } = new();

    public ToolbarLayoutSettings ToolbarLayout { get; set; } = new();

    /// <summary>
    /// Copied verbatim by CreateCopy.
    /// </summary>
    public bool ToolbarLayoutReferenceResetApplied { get; set; }

    public double SketchpadPanelLeft { get; set; } = 18d;

    public double SketchpadPanelTop { get; set; } = 18d;

    /// <summary>
    /// LocationPanelLeft and LocationPanelTop default to -1, while the sketchpad panel defaults to
    /// 18 on both axes; all four are copied unchanged.
    /// </summary>
    public double LocationPanelLeft { get; set; } = -1;

    public double LocationPanelTop { get; set; } = -1;

    public string LocationComPort { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to 9600; copied unchanged.
    /// </summary>
    public int LocationBaudRate { get; set; } = 9600;

    public string LocationWifiHost { get; set; } = "192.168.0.100";

    /// <summary>
    /// Has no initializer, so it defaults to 0.
    /// </summary>
    public int LocationWifiPort { get; set; }

    /// <summary>Последняя папка экспорта набивки (файл диалога «Сохранить как…»).</summary>
    public string LastSetoutExportFolder { get; set; } = string.Empty;

    /// <summary>
    /// A null key becomes an empty string in a copy.
    /// </summary>
    public string SentinelHubApiKey { get; set; } = string.Empty;

    /// <summary>
    /// Name of the separator put between values when selected coordinates are copied.
    /// </summary>
    public string CoordinateCopyDelimiter { get; set; } = "Comma";

    /// <summary>
    /// Список последних открытых проектов.
    /// </summary>
    public List<string> RecentFiles { get; set; } = new();

    /// <summary>
    /// Избранные папки во вкладке OpenPanel.
    /// </summary>
    public List<string> OpenProjectFavoriteFolders { get; set; } = new();

    /// <summary>
    /// Последняя папка для каждого FilePicker context.
    /// </summary>
    public Dictionary<string, string> FilePickerLastFolders { get; set; } =
        new();

    /// <summary>
    /// Defaults to PlotStyleTableNames.StandardOn, and CreateCopy falls back to the same name when
    /// this is null.
    /// </summary>
    public string CurrentPlotStyleTableName
    {
        get;
        set;
    } =

        Services.Plotting.PlotStyleTableNames.StandardOn;

    /// <summary>
    /// Null by default; CreateCopy uses a null-conditional Clone, so null stays null in the copy.
    /// </summary>
    public PlotSettingsModel? PreviousPlotSettings
    {
        get;
        set;
    }

    /// <summary>
    /// A null path becomes an empty string in a copy.
    /// </summary>
    public string AndroidPlotOutputFolderPath { get; set; } = string.Empty;

    /// <summary>
    /// True — пользователь явно выбрал папку для вывода (см. <see cref="AndroidPlotOutputFolderPath"/>).
    /// </summary>
    public bool AndroidPlotOutputFolderUserSelected { get; set; }

    /// <summary>
    /// This and the four settings objects after it are copied the same way in CreateCopy: null
    /// becomes a new default instance, which is then cloned.
    /// </summary>
    public SupportFilesPreparationSettings SupportFilesPreparation { get; set; } = new();

    public CloudSyncSettings CloudSync { get; set; } = new();

    public AndroidSupportFilesSettings AndroidSupportFiles { get; set; } = new();

    public AndroidProjectStorageSettings AndroidProjectStorage { get; set; } = new();

    public AndroidStylusSettings AndroidStylus { get; set; } = new();

    public bool AndroidPermissionsPromptCompleted { get; set; }

    /// <summary>
    /// Returns a new AppSettings in which no nested settings object is null. Example: with
    /// RecentFiles null and FilePickerLastFolders holding two entries, the copy has an empty
    /// RecentFiles list and a new dictionary with the same two entries. The dictionary copy
    /// constructor uses the default comparer, which matches the one the property's initializer
    /// creates.
    /// </summary>
    public AppSettings CreateCopy()
    {
        // The grid and object snap settings are resolved to locals before the copy is built, so
        // the field-by-field copies below read from a non-null source.
        GridSettings gridSettings = GridSettings ?? new GridSettings();
        OsnapSettings objectSnapSettings = ObjectSnapSettings ?? new OsnapSettings();

        // Like the other collections, RecentFiles and OpenProjectFavoriteFolders fall back to an
        // empty list when null before being copied with ToList(), so a null list there yields an
        // empty copy.
        return new AppSettings
        {
            DefaultLineWeight = DefaultLineWeight,
            CrosshairPercent = CrosshairPercent,
            PickboxSize =
                OsnapPickboxVisualSettings.ClampPickboxSize(PickboxSize),
            OsnapMarkerSize =
                OsnapPickboxVisualSettings.ClampOsnapMarkerSize(OsnapMarkerSize),
            AppTheme = AppTheme,
            CanvasTheme = CanvasTheme,
            ToolbarSize = ToolbarSize,
            ToolbarMoveModeEnabled = ToolbarMoveModeEnabled,
            TabletKeypadEnabled = TabletKeypadEnabled,
            ShowCadTouchKeyboard = ShowCadTouchKeyboard,
            VirtualKeypadMode = VirtualKeypadMode,
            TabletKeypadAlphaUppercase = TabletKeypadAlphaUppercase,
            ShowGpsDirectionCone = ShowGpsDirectionCone,
            TabletInteraction = (TabletInteraction ?? new TabletInteractionSettings()).Clone(),
            GridSettings = CloneGridSettings(gridSettings),
            ObjectSnapSettings = new OsnapSettings
            {
                Enabled = objectSnapSettings.Enabled,
                Endpoint = objectSnapSettings.Endpoint,
                Midpoint = objectSnapSettings.Midpoint,
                Center = objectSnapSettings.Center,
                Intersection = objectSnapSettings.Intersection,
                Perpendicular = objectSnapSettings.Perpendicular,
                Node = objectSnapSettings.Node,
                Insertion = objectSnapSettings.Insertion,
                Nearest = objectSnapSettings.Nearest,
                SnapToleranceScreenPixels = objectSnapSettings.SnapToleranceScreenPixels
            },
            PointLabelSettings = (PointLabelSettings ?? new PointLabelSettings()).Sanitized(),
            ToolbarLayout = (ToolbarLayout ?? new ToolbarLayoutSettings()).Clone(),
            ToolbarLayoutReferenceResetApplied = ToolbarLayoutReferenceResetApplied,
            SketchpadPanelLeft = SketchpadPanelLeft,
            SketchpadPanelTop = SketchpadPanelTop,
            LocationPanelLeft = LocationPanelLeft,
            LocationPanelTop = LocationPanelTop,
            LocationComPort = LocationComPort ?? string.Empty,
            LocationBaudRate = LocationBaudRate,
            LocationWifiHost = LocationWifiHost ?? string.Empty,
            LocationWifiPort = LocationWifiPort,
            LastSetoutExportFolder = LastSetoutExportFolder ?? string.Empty,
            SentinelHubApiKey = SentinelHubApiKey ?? string.Empty,
            CoordinateCopyDelimiter = CoordinateCopyDelimiter ?? "Comma",
            RecentFiles = (RecentFiles ?? new()).ToList(),
            OpenProjectFavoriteFolders = (OpenProjectFavoriteFolders ?? new()).ToList(),
            FilePickerLastFolders = new Dictionary<string, string>(FilePickerLastFolders ?? new()),

            CurrentPlotStyleTableName =
                CurrentPlotStyleTableName
                ?? Services.Plotting.PlotStyleTableNames.StandardOn,

            PreviousPlotSettings =
                PreviousPlotSettings?.Clone(),
            AndroidPlotOutputFolderPath =
                AndroidPlotOutputFolderPath ?? string.Empty,
            AndroidPlotOutputFolderUserSelected =
                AndroidPlotOutputFolderUserSelected,
            SupportFilesPreparation =
                (SupportFilesPreparation ?? new SupportFilesPreparationSettings()).Clone(),
            CloudSync =
                (CloudSync ?? new CloudSyncSettings()).Clone(),
            AndroidSupportFiles =
                (AndroidSupportFiles ?? new AndroidSupportFilesSettings()).Clone(),
            AndroidProjectStorage =
                (AndroidProjectStorage ?? new AndroidProjectStorageSettings()).Clone(),
            AndroidStylus =
                (AndroidStylus ?? new AndroidStylusSettings()).Clone()
        };
    }

    /// <summary>
    /// Copies each grid property by hand; a property added to GridSettings must be listed here or
    /// copies will reset it to its default.
    /// </summary>
    private static GridSettings CloneGridSettings(GridSettings value) => new()
    {
        GridEnabled = value.GridEnabled,
        GridXSpacing = value.GridXSpacing,
        GridYSpacing = value.GridYSpacing,
        SnapToGridEnabled = value.SnapToGridEnabled,
        SnapXSpacing = value.SnapXSpacing,
        SnapYSpacing = value.SnapYSpacing,
        EqualSnapSpacing = value.EqualSnapSpacing,
        ShowMinorGrid = value.ShowMinorGrid,
        MajorGridEvery = value.MajorGridEvery
    };
}
