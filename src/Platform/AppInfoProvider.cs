/*
 * Builds an AppVersionInfo snapshot, preferring build-info.json in the application base directory.
 * If that file is missing, cannot be read or parsed, or holds JSON null, the version, build date
 * and mode come from the assembly's attributes instead, each with a fixed fallback.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Platform;

/// <summary>
/// 讀取應用程式建置資訊與執行環境資訊。
/// </summary>
public static class AppInfoProvider
{
    private const string BuildInfoFileName = "build-info.json";

    /// <summary>
    /// 取得目前應用程式資訊快照。
    /// </summary>
    public static AppVersionInfo Load()
    {
        var buildInfoPath = Path.Combine(AppContext.BaseDirectory, BuildInfoFileName);
        if (File.Exists(buildInfoPath))
        {
            try
            {
                var json = File.ReadAllText(buildInfoPath);
                // Case-insensitive matching lets a key such as "productName" fill ProductName.
                var info = JsonSerializer.Deserialize<AppVersionInfo>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
                // A file holding only the JSON literal null deserializes to null and falls through
                // to the assembly fallback.
                if (info != null)
                {
                    return info;
                }
            }
            catch
            {
                // Release 構建缺少 build-info 時使用組件中繼資料回退。
            }
        }

        var assembly = typeof(AppInfoProvider).Assembly;
        // Tries the informational version first, then the assembly version, then "Unknown".
        var informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString()
            ?? "Unknown";
        var buildDate = ReadMetadata(assembly, "BuildDate")
            ?? "Unknown";
        var mode = ReadMetadata(assembly, "Mode")
            ?? "Release";
        return new AppVersionInfo(
            "GalriNor",
            informationalVersion,
            mode,
            buildDate,
            RuntimeInformation.RuntimeIdentifier,
            "Avalonia MSIX/X64/ARM64 EXE, Android APK",
            informationalVersion);
    }

    private static string? ReadMetadata(Assembly assembly, string key)
    {
        // Returns the first attribute with a matching key and a non-blank value; any exception
        // yields null, so the caller uses its default.
        try
        {
            foreach (var metadata in assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
            {
                if (string.Equals(metadata.Key, key, StringComparison.Ordinal)
                    && !string.IsNullOrWhiteSpace(metadata.Value))
                {
                    return metadata.Value;
                }
            }
        }
        catch
        {
        }

        return null;
    }
}
