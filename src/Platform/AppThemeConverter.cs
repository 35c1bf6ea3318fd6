/*
 * Maps a stored theme string to one of three names and applies it to Avalonia's
 * RequestedThemeVariant. ApplyTheme normalizes through ResolveTheme first, so only known names
 * reach its switch.
 */
using Avalonia;
using Avalonia.Styling;

namespace Platform;

/// <summary>
/// 將設定中的主題字串轉成 Avalonia 的主題變體。
/// </summary>
public static class AppThemeConverter
{
    public const string SystemThemeName = "System";
    public const string DarkThemeName = "Dark";
    public const string LightThemeName = "Light";
    public const string DefaultDarkThemeName = "Dark";

    /// <summary>
    /// 將任意主題字串標準化；不明值視為深色。
    /// </summary>
    public static string ResolveTheme(string? selectedTheme)
    {
        // The null-conditional gives null for null input, which is not true, so null falls through
        // to dark; for example "light" becomes "Light" and "blue" becomes "Dark".
        if (selectedTheme?.Equals(LightThemeName, StringComparison.OrdinalIgnoreCase) == true)
        {
            return LightThemeName;
        }

        if (selectedTheme?.Equals(SystemThemeName, StringComparison.OrdinalIgnoreCase) == true)
        {
            return SystemThemeName;
        }

        return DefaultDarkThemeName;
    }

    /// <summary>
    /// 套用目前應用程式層級主題。
    /// </summary>
    public static void ApplyTheme(string? selectedTheme)
    {
        var normalizedTheme = ResolveTheme(selectedTheme);
        // With no current application, the call does nothing.
        if (Application.Current == null)
        {
            return;
        }

        // "System" reaches the discard arm and maps to ThemeVariant.Default, which lets Avalonia
        // follow the platform theme.
        Application.Current.RequestedThemeVariant = normalizedTheme switch
        {
            LightThemeName => ThemeVariant.Light,
            DefaultDarkThemeName => ThemeVariant.Dark,
            _ => ThemeVariant.Default
        };
    }
}
