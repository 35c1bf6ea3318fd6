using System.Security.Cryptography;
using System.Text.Json;
using CloudSync2;
using Localization;

namespace CloudSync;

/// <summary>
/// Keeps the sync manifest of a cloud project folder as a JSON file inside that folder, lists the
/// folder's files and gives each file's content hash. The manifest's place in the folder is the
/// same relative path that CloudProjectService recognises as the manifest.
/// </summary>
public sealed class SyncStateStore : IManifestStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private static string ManifestRelativePath => StringTable.egC().Replace('\\', '/');

    public string ManifestDirectoryName => Path.GetDirectoryName(ManifestRelativePath.Replace('/', Path.DirectorySeparatorChar)) ?? string.Empty;

    public string ManifestFileName => Path.GetFileName(ManifestRelativePath.Replace('/', Path.DirectorySeparatorChar));

    public string GetManifestPath(string rootPath) =>
        Path.Combine(rootPath, ManifestRelativePath.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// A missing or unreadable manifest gives a new, empty one.
    /// </summary>
    public SyncDatabase LoadManifest(string rootPath)
    {
        string path = GetManifestPath(rootPath);
        if (!File.Exists(path))
        {
            return new SyncDatabase();
        }

        try
        {
            return JsonSerializer.Deserialize<SyncDatabase>(File.ReadAllText(path), JsonOptions) ?? new SyncDatabase();
        }
        catch (JsonException)
        {
            return new SyncDatabase();
        }
    }

    public void SaveManifest(string rootPath, SyncDatabase manifest)
    {
        string path = GetManifestPath(rootPath);
        string? directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(path, JsonSerializer.Serialize(manifest, JsonOptions));
    }

    /// <summary>
    /// Every file under the project folder, the manifest included.
    /// </summary>
    public IReadOnlyList<string> ListManifests(string rootPath) =>
        Directory.Exists(rootPath)
            ? Directory.GetFiles(rootPath, "*", SearchOption.AllDirectories)
            : Array.Empty<string>();

    /// <summary>
    /// The file's SHA-256 content hash in lower-case hex.
    /// </summary>
    public string GetManifestDirectory(string rootPath)
    {
        using FileStream stream = File.OpenRead(rootPath);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Whether the relative path is the manifest's own, which is synced on its own.
    /// </summary>
    public bool ManifestExists(string rootPath) =>
        string.Equals(rootPath.Replace('\\', '/'), ManifestRelativePath, StringComparison.OrdinalIgnoreCase);
}
