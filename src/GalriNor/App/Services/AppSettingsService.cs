using System.Globalization;
using GalriNor.App.Services.Plotting;
using Platform;

namespace GalriNor.App.Services;

/// <summary>
/// Application-wide settings that commands read on every run: the UI language, the product name
/// used for output folders, and the default print setup.
/// </summary>
internal static class AppSettingsService
{
    public const string ProductName = "GalriNor";

    /// <summary>True when the UI culture is Simplified Chinese (zh-CN).</summary>
    public static bool IsZhCn() => string.Equals(CultureInfo.CurrentUICulture.Name, "zh-CN", StringComparison.OrdinalIgnoreCase);

    /// <summary>The paper size a new batch print starts with.</summary>
    public static string DefaultPrintPaperSize() => new BatchPrintBlocksOptions().PaperSizeName;

    /// <summary>The plot style table currently chosen in the settings.</summary>
    public static string DefaultPrintPlotStyle() => new SettingsStore().Load().CurrentPlotStyleTableName;
}
