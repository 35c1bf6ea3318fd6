namespace GalriNor.App;

/// <summary>
/// Application-wide names: the root layer and its defaults, the settings file, the default plot
/// style table and theme resource keys.
/// </summary>
public static class AppConstants
{
    public const string RootLayerName = "0";
    public const string DefaultLayerColor = "White";
    public const string DefaultLayerLineType = "Continuous";
    public const string LayerPrefix = "Layer";
    public const string SettingsFileName = "settings.json";
    public const string DefaultPlotStyleName = PlatformLaunchers.PlotStyleManager2.DefaultCtbFileName;
    public const string ThemeSurfaceBackgroundResourceKey = "ThemeSurfaceBackgroundBrush";
}
