namespace Core;

/// <summary>
/// The platform the program runs on, as the licence records and device fingerprint name it.
/// </summary>
public static class PlatformInfo
{
    public static string CurrentPlatform
    {
        get
        {
            if (OperatingSystem.IsAndroid()) return "android";
            if (OperatingSystem.IsIOS()) return "ios";
            if (OperatingSystem.IsWindows()) return "windows";
            if (OperatingSystem.IsMacOS()) return "macos";
            if (OperatingSystem.IsLinux()) return "linux";
            return "unknown";
        }
    }

    /// <summary>
    /// The platform id with its first letter in upper case, for the licence dialogs; a blank id
    /// gives the current platform's.
    /// </summary>
    public static string DisplayName(string? platform)
    {
        string value = string.IsNullOrWhiteSpace(platform) ? CurrentPlatform : platform.Trim();
        return value switch
        {
            "macos" => "macOS",
            "ios" => "iOS",
            _ => char.ToUpperInvariant(value[0]) + value[1..]
        };
    }
}
