/*
 * Plain data models for cloud sync state, with no behaviour beyond their default values.
 * ProjectState holds one project's sync status and its per-file ProjectFileState entries.
 * SyncDatabase holds root-level state, its TrackedFile entries and a list of ConflictRecord items.
 * NamedReference and ProjectConflict are immutable records.
 */
namespace CloudSync2;

/// <summary>
/// Being a positional record, two instances are equal when both Name and Id match.
/// </summary>
public sealed record NamedReference(string Name, string Id);

public sealed class ProjectState
{
    public string ProjectId { get; set; } = string.Empty;

    public string ProjectName { get; set; } = string.Empty;

    public string? CloudFolderId { get; set; }

    public string? LastCloudRevision { get; set; }

    public DateTimeOffset? LastPulledAt { get; set; }

    public DateTimeOffset? LastPushedAt { get; set; }

    public string LastModifiedDeviceId { get; set; } = string.Empty;

    public string LastModifiedDeviceName { get; set; } = string.Empty;

    public string LastSyncAccount { get; set; } = string.Empty;

    public string LastError { get; set; } = string.Empty;

    public bool Dirty { get; set; }

    /// <summary>
    /// Keys are compared with OrdinalIgnoreCase, so paths differing only in letter case share one
    /// entry; a dictionary assigned through the setter keeps its own comparer instead.
    /// </summary>
    public Dictionary<string, ProjectFileState> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class ProjectFileState
{
    public string RelativePath { get; set; } = string.Empty;

    public string? CloudFileId { get; set; }

    public string LocalChecksum { get; set; } = string.Empty;

    public string CloudChecksum { get; set; } = string.Empty;

    public long LocalSize { get; set; }

    /// <summary>
    /// Nullable, unlike LocalSize, which always holds a number and starts at zero.
    /// </summary>
    public long? CloudSize { get; set; }

    public DateTimeOffset? LastUploadTimestamp { get; set; }

    public DateTimeOffset? LastDownloadTimestamp { get; set; }

    public DateTimeOffset? LocalModifiedAt { get; set; }

    public DateTimeOffset? CloudModifiedAt { get; set; }

    public bool Conflict { get; set; }
}

public sealed class SyncDatabase
{
    public int Version { get; set; } = 1;

    /// <summary>
    /// Defaults to the RootName constant from CloudProjectStorageLayout; being nullable, it can
    /// still be set to null.
    /// </summary>
    public string? RootName { get; set; } = CloudProjectStorageLayout.RootName;

    public string? CloudRootFolderId { get; set; }

    public DateTimeOffset? LastPulledAt { get; set; }

    public DateTimeOffset? LastPushedAt { get; set; }

    public string LastSyncAccount { get; set; } = string.Empty;

    public string LastDeviceName { get; set; } = string.Empty;

    public string LastError { get; set; } = string.Empty;

    /// <summary>
    /// Same case-insensitive key rule as ProjectState.Files.
    /// </summary>
    public Dictionary<string, TrackedFile> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Starts as an empty list, so a new instance never holds null here.
    /// </summary>
    public List<ConflictRecord> Conflicts { get; set; } = [];
}

public sealed class TrackedFile
{
    public string RelativePath { get; set; } = string.Empty;

    public string? CloudFileId { get; set; }

    public long Size { get; set; }

    /// <summary>
    /// Not nullable, so an unset value is default(DateTimeOffset) rather than null.
    /// </summary>
    public DateTimeOffset ModifiedAt { get; set; }

    public string Hash { get; set; } = string.Empty;

    public string CloudChecksum { get; set; } = string.Empty;

    public DateTimeOffset? CloudModifiedAt { get; set; }

    public DateTimeOffset? LastUploadedAt { get; set; }

    public DateTimeOffset? LastDownloadedAt { get; set; }

    public bool Deleted { get; set; }
}

public sealed class ConflictRecord
{
    /// <summary>
    /// Leaves RelativePath and Reason as empty strings and DetectedAt at its default, so object
    /// initializers can fill them in.
    /// </summary>
    public ConflictRecord()
    {
    }

    public ConflictRecord(
        string relativePath,
        string reason,
        DateTimeOffset detectedAt,
        string? localPath = null,
        string? conflictCopyPath = null)
    {
        RelativePath = relativePath;
        Reason = reason;
        DetectedAt = detectedAt;
        LocalPath = localPath;
        ConflictCopyPath = conflictCopyPath;
    }

    public string RelativePath { get; set; } = string.Empty;

    public string Reason { get; set; } = string.Empty;

    public DateTimeOffset DetectedAt { get; set; }

    public string? LocalPath { get; set; }

    public string? ConflictCopyPath { get; set; }
}

/// <summary>
/// Record equality compares ConflictingFiles by reference, not item by item.
/// </summary>
public sealed record ProjectConflict(
    string ProjectName,
    IReadOnlyList<string> ConflictingFiles,
    string LocalProjectFolder,
    string CloudProjectFolderId);
