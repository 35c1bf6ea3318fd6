/*
 * Loads and saves AppSettings as indented camelCase JSON with string enums, at a path fixed when
 * the store is constructed. Load never throws. A missing, null or unreadable file yields fresh
 * defaults, and a parsed file passes through Normalize. Normalize fills null sub-objects, limits
 * strings and enums to known values and derives the keypad mode. Save creates the folder and logs
 * failures instead of throwing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using CloudSync2;
using CloudSyncDialogs;
using GalriNor;
using GalriNor.App;
using GalriNor.App.Models;
using GalriNor.App.Services;
using GalriNor.App.Services.Input;

namespace Platform;

/// <summary>
/// 本機設定儲存服務；User 管理使用者 AppData 路徑，也可改用指定 settings.json。
/// </summary>
public sealed class SettingsStore
{
    /// <summary>
    /// Shared by Load and Save so names and enums round-trip. Without PropertyNameCaseInsensitive,
    /// read-back matching expects the camelCase names written here.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// 以預設使用者設定路徑初始化服務。
    /// </summary>
    public SettingsStore()
        : this(new DataFolderLocator())
    {
    }

    /// <summary>
    /// 以指定路徑服務初始化設定儲存服務。
    /// </summary>
    public SettingsStore(IPathProvider pathService)
    {
        // Computed once, so later changes in the provider do not move this store.
        SettingsPath = Path.Combine(pathService.GetPath(), AppConstants.SettingsFileName);
    }

    /// <summary>
    /// 目前使用的 settings.json 完整路徑。
    /// </summary>
    public string SettingsPath { get; }

    /// <summary>
    /// 讀取設定；檔案不存在、損毀或缺少欄位時回傳帶預設值的設定。
    /// </summary>
    public AppSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsPath))
            {
                AppLogger.ReportFailure("未找到設定檔，改用預設值：" + SettingsPath, null);
                return new AppSettings();
            }

            var json = File.ReadAllText(SettingsPath);
            // Checked on raw text before deserializing, because afterward an absent property
            // cannot be told from a blank one. The match can occur anywhere in the text, and the
            // result drives the keypad-mode derivation in Normalize.
            var hasCurrentPlotStyleTableNameProperty = json.Contains(
                nameof(AppSettings.CurrentPlotStyleTableName),
                StringComparison.OrdinalIgnoreCase);
            // A file containing only JSON null yields null here.
            var settings = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions);
            if (settings == null)
            {
                AppLogger.ReportFailure("設定檔內容為空，改用預設值：" + SettingsPath, null);
                return new AppSettings();
            }

            AppLogger.ReportFailure("讀取設定成功：" + SettingsPath, null);
            return Normalize(settings, hasCurrentPlotStyleTableNameProperty);
        }
        catch (Exception exception)
        {
            // Any read or parse error returns defaults without rewriting the file.
            AppLogger.ReportFailure("讀取設定失敗，改用預設值：" + SettingsPath, exception);
            return new AppSettings();
        }
    }

    /// <summary>
    /// 將設定儲存到 settings.json。
    /// </summary>
    public void Save(AppSettings settings)
    {
        try
        {
            // Creating an existing directory does nothing.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, JsonOptions));
        }
        catch (Exception exception)
        {
            // Failures are only logged, so callers get no signal that saving failed.
            AppLogger.LogException(exception, "儲存設定失敗：" + SettingsPath);
        }
    }

    private static AppSettings Normalize(AppSettings settings, bool currentPlotStyleTableNameProvided = true)
    {
        // A throwaway default instance supplies replacements for missing or invalid values below.
        var defaults = new AppSettings();

        settings.GridSettings ??= defaults.GridSettings;
        settings.ObjectSnapSettings ??= defaults.ObjectSnapSettings;
        settings.PointLabelSettings ??= defaults.PointLabelSettings;
        settings.TabletInteraction ??= defaults.TabletInteraction;
        settings.ToolbarLayout ??= defaults.ToolbarLayout;
        settings.RecentFiles ??= new List<string>();
        settings.OpenProjectFavoriteFolders ??= new List<string>();
        // Blank or whitespace names become the default plot style.
        settings.CurrentPlotStyleTableName = string.IsNullOrWhiteSpace(settings.CurrentPlotStyleTableName)
            ? AppConstants.DefaultPlotStyleName
            : settings.CurrentPlotStyleTableName;
        settings.SupportFilesPreparation ??= defaults.SupportFilesPreparation;
        settings.CloudSync ??= defaults.CloudSync;
        settings.AndroidSupportFiles ??= defaults.AndroidSupportFiles;
        settings.AndroidProjectStorage ??= defaults.AndroidProjectStorage;
        settings.AndroidStylus ??= defaults.AndroidStylus;
        // The string enum converter also accepts numbers, so a value such as 99 can arrive;
        // undefined values fall back to the default action.
        if (!Enum.IsDefined(settings.AndroidStylus.Button1Action))
        {
            settings.AndroidStylus.Button1Action = defaults.AndroidStylus.Button1Action;
        }

        if (!Enum.IsDefined(settings.AndroidStylus.Button2Action))
        {
            settings.AndroidStylus.Button2Action = defaults.AndroidStylus.Button2Action;
        }

        if (!Enum.IsDefined(settings.AndroidStylus.EraserEndAction))
        {
            settings.AndroidStylus.EraserEndAction = defaults.AndroidStylus.EraserEndAction;
        }

        SupportFilesHelper.EnsureSupportSettings(settings, null);
        settings.LastSetoutExportFolder ??= string.Empty;
        settings.SentinelHubApiKey ??= string.Empty;
        settings.AndroidPlotOutputFolderPath ??= string.Empty;
        // Unknown app themes become "Dark". The canvas keeps only "Light"; anything else,
        // including "System", becomes "Dark".
        settings.AppTheme = AppThemeConverter.ResolveTheme(settings.AppTheme);
        settings.CanvasTheme = string.Equals(settings.CanvasTheme, AppThemeConverter.LightThemeName, StringComparison.OrdinalIgnoreCase)
            ? AppThemeConverter.LightThemeName
            : AppThemeConverter.DefaultDarkThemeName;
        // Matching is case-sensitive, so "medium" becomes "Small".
        settings.ToolbarSize = settings.ToolbarSize is "Small" or "Medium" or "Large"
            ? settings.ToolbarSize
            : "Small";
        // An undefined mode resets to the default. Otherwise, when the file lacked
        // CurrentPlotStyleTableName, the mode is derived again: Off on Android, Pinned if
        // ShowCadTouchKeyboard was set, else the default.
        if (!Enum.IsDefined(settings.VirtualKeypadMode))
        {
            settings.VirtualKeypadMode = defaults.VirtualKeypadMode;
        }
        else if (!currentPlotStyleTableNameProvided)
        {
            settings.VirtualKeypadMode = OperatingSystem.IsAndroid()
                ? VirtualKeypadMode.Off
                : settings.ShowCadTouchKeyboard
                    ? VirtualKeypadMode.Pinned
                    : defaults.VirtualKeypadMode;
        }

        // Keeps the boolean consistent with the final mode: true only when Pinned.
        settings.ShowCadTouchKeyboard = settings.VirtualKeypadMode == VirtualKeypadMode.Pinned;

        return settings;
    }
}
