/*
 * Serializable version record. Its parameterless constructor and setters let System.Text.Json fill
 * it from a file, and its positional constructor builds it from code. EffectiveDisplayVersion is
 * derived and kept out of JSON.
 */
using System.Text.Json.Serialization;

namespace Platform;

/// <summary>
/// 描述目前構建版本資訊。
/// </summary>
public sealed class AppVersionInfo
{
    public AppVersionInfo()
    {
    }

    public AppVersionInfo(
        string productName,
        string version,
        string channel,
        string buildDate,
        string runtimeIdentifier,
        string installerTechnology,
        string? displayVersion = null,
        bool obfuscationEnabled = false,
        string obfuscationMode = "Unknown",
        string? assemblyVersion = null,
        string? fileVersion = null,
        string? informationalVersion = null)
    {
        ProductName = productName;
        Version = version;
        Channel = channel;
        BuildDate = buildDate;
        RuntimeIdentifier = runtimeIdentifier;
        InstallerTechnology = installerTechnology;
        DisplayVersion = displayVersion;
        ObfuscationEnabled = obfuscationEnabled;
        ObfuscationMode = obfuscationMode;
        AssemblyVersion = assemblyVersion;
        FileVersion = fileVersion;
        InformationalVersion = informationalVersion;
    }

    public string ProductName { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    public string Channel { get; set; } = string.Empty;

    public string BuildDate { get; set; } = string.Empty;

    public string RuntimeIdentifier { get; set; } = string.Empty;

    public string InstallerTechnology { get; set; } = string.Empty;

    public string? DisplayVersion { get; set; }

    public bool ObfuscationEnabled { get; set; }

    public string ObfuscationMode { get; set; } = "Unknown";

    public string? AssemblyVersion { get; set; }

    public string? FileVersion { get; set; }

    public string? InformationalVersion { get; set; }

    /// <summary>
    /// Falls back to Version when DisplayVersion is null, empty or whitespace, so " " shows
    /// Version; JsonIgnore keeps this derived value out of written and read JSON.
    /// </summary>
    [JsonIgnore]
    public string EffectiveDisplayVersion => string.IsNullOrWhiteSpace(DisplayVersion) ? Version : DisplayVersion;
}
