/*
 * Keeps per-project sync metadata as indented JSON files in a hidden folder under the projects
 * root, and lists the project files that sync considers. Load and save both go through
 * GetMetadataPath, which sanitizes the project name into a file name, so the two calls find the
 * same file for the same name. LoadMetadata falls back to a fresh state stamped with this device's
 * identity, and SaveMetadata writes through a temporary file. ListMetadataFiles leaves out the
 * metadata folder and any ".tmp" file, such as one left by an interrupted save.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using App.BluetoothTransfer;
using CloudSync2;
using TiePoints;

namespace CloudSync;

/// <summary>
/// Metadata-only store that keeps one JSON file per project.
/// </summary>
public sealed class LocalProjectMetadataStore : IMetadataStore
{
    private const string MetadataFolderName = ".seltano-sync";

    private readonly IStorageRoots _paths;
    private readonly DeviceIdentityStore _deviceIdentity;
    private readonly string _metadataRoot;

    public LocalProjectMetadataStore(
        IStorageRoots? paths = null,
        DeviceIdentityStore? deviceIdentity = null)
    {
        _paths = paths ?? new AppPaths();
        _deviceIdentity = deviceIdentity ?? new DeviceIdentityStore();
        _metadataRoot = Path.Combine(_paths.ProjectsRoot, MetadataFolderName);
    }

    public string MetadataRoot => _metadataRoot;

    public string GetMetadataPath(string projectName)
    {
        var safeProjectName = SanitizeName(projectName);
        // Example: the project "a/b" maps to "a_b.syncmeta.json" inside MetadataRoot.
        return Path.Combine(MetadataRoot, safeProjectName + ".syncmeta.json");
    }

    public ProjectState LoadMetadata(string projectName)
    {
        var path = GetMetadataPath(projectName);

        try
        {
            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                var restored = JsonSerializer.Deserialize<ProjectState>(json);
                if (restored is not null)
                {
                    // A null Files after deserialization is replaced with a case-insensitive
                    // dictionary, so callers can index it without a null check.
                    restored.Files ??= new Dictionary<string, ProjectFileState>(StringComparer.OrdinalIgnoreCase);
                    return restored;
                }
            }
        }
        catch (Exception ex)
        {
            // Unreadable or malformed JSON is logged and then treated like a missing file.
            AppLogger.LogException(ex, "Cloud sync metadata could not be loaded from " + path);
        }

        var device = _deviceIdentity.LoadOrCreate();
        // Nothing is written here, so until SaveMetadata runs, each call for the same project
        // returns a new random ProjectId.
        return new ProjectState
        {
            ProjectId = Guid.NewGuid().ToString("N"),
            ProjectName = projectName,
            LastModifiedDeviceId = device.DeviceId,
            LastModifiedDeviceName = device.DeviceName,
            Dirty = false
        };
    }

    public void SaveMetadata(ProjectState metadata)
    {
        Directory.CreateDirectory(MetadataRoot);

        var path = GetMetadataPath(metadata.ProjectName);
        var tempPath = path + ".tmp";
        var json = JsonSerializer.Serialize(metadata, JsonOptions);
        // The full JSON goes to a sibling ".tmp" file first, so the real file is swapped only once
        // the new content has been completely written.
        File.WriteAllText(tempPath, json);

        if (File.Exists(path))
        {
            // File.Replace needs an existing destination, which is why a first save takes the Move
            // branch. No backup copy is kept.
            File.Replace(tempPath, path, null, ignoreMetadataErrors: true);
        }
        else
        {
            File.Move(tempPath, path);
        }
    }

    public string GetMetadataFileName(string filePath)
    {
        // Returns the lowercase hex SHA-256 of the file's contents, which is 64 characters long.
        // The open throws if the file is missing or unreadable.
        using var sha = SHA256.Create();
        using var stream = File.OpenRead(filePath);
        var hash = sha.ComputeHash(stream);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public IReadOnlyList<string> ListMetadataFiles(string projectFolder)
    {
        if (!Directory.Exists(projectFolder))
        {
            return Array.Empty<string>();
        }

        var metadataFullPath = Path.GetFullPath(MetadataRoot);
        // The listing is recursive and sorted case-insensitively, so its order is stable across
        // runs. Files named "_desktop_state.json" are dropped wherever they sit in the tree.
        return Directory.EnumerateFiles(projectFolder, "*", SearchOption.AllDirectories)
            .Where(path => !IsInsidePath(path, metadataFullPath))
            .Where(path => !string.Equals(Path.GetFileName(path), "_desktop_state.json", StringComparison.OrdinalIgnoreCase))
            .Where(path => !Path.GetFileName(path).EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static bool IsInsidePath(string candidatePath, string rootPath)
    {
        try
        {
            var fullCandidate = Path.GetFullPath(candidatePath);
            // The trailing separator stops a sibling such as ".seltano-sync2" from counting as
            // inside ".seltano-sync".
            var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootPath)) + Path.DirectorySeparatorChar;
            return fullCandidate.StartsWith(fullRoot, OperatingSystem.IsWindows() || OperatingSystem.IsAndroid()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal);
        }
        catch
        {
            // A path that cannot be resolved counts as outside, so the file stays in the listing.
            return false;
        }
    }

    private static string SanitizeName(string? value)
    {
        // Blank names fall back to "Unnamed Project", so all blank-named projects share one
        // metadata file.
        var source = string.IsNullOrWhiteSpace(value) ? "Unnamed Project" : value.Trim();
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            source = source.Replace(invalid, '_');
        }

        return string.IsNullOrWhiteSpace(source) ? "Unnamed Project" : source;
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };
}
