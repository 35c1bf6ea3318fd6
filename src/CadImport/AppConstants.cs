namespace GalriNor.App;

/// <summary>
/// Application-wide names: the root layer and its defaults, the settings file, the default plot
/// style table and theme resource keys.
/// </summary>
public static class AppConstants
{
    public static string RootLayerName => global::Localization.StringTable.n();
    public static string DefaultLayerColor => global::Localization.StringTable.CHW();
    public static string DefaultLayerLineType => global::Localization.StringTable.bHv();
    public const string LayerPrefix = "Layer";
    public const string SettingsFileName = "settings.json";
    public const string DefaultPlotStyleName = PlatformLaunchers.PlotStyleStore.DefaultCtbFileName;
    public const string ThemeSurfaceBackgroundResourceKey = "ThemeSurfaceBackgroundBrush";
}
