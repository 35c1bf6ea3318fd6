/*
 * Defines the contracts for Google OAuth sign-in, Google Drive project sync and the local metadata
 * and manifest stores, plus the sync state enums. An IGoogleAuthService yields the UserCredential
 * that every IGoogleDriveSync call takes as its first argument, so a credential must be obtained
 * before any listing, upload or download.
 */
using Google.Apis.Auth.OAuth2;

namespace CloudSync2;

public enum CloudConflictResolution
{
    First,
    FirstAlt,
    Second,
    SecondAlt
}

public enum CloudSyncActivityKind
{
    First,
    FirstAlt,
    Second,
    SecondAlt
}

public interface IGoogleAuthService
{
    Task<MailSettings> AuthenticateAsync(CancellationToken cancellationToken = default);
    Task<MailSettings> RefreshAsync(CancellationToken cancellationToken = default);
    Task RevokeAsync(CancellationToken cancellationToken = default);
    Task<UserCredential> GetCredentialAsync(bool interactive, CancellationToken cancellationToken = default);
    ConnectionSettings GetAuthState();
}

public interface IGoogleDriveSync
{
    /// <summary>
    /// These two return a single string, while the ListRemote methods return typed CloudFileInfo
    /// lists for the same kinds of query.
    /// </summary>
    Task<string> ListProjectsAsync(UserCredential credential, CancellationToken cancellationToken = default);
    Task<string> ListFilesAsync(UserCredential credential, string folderId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The caller supplies the delegate that maps a string to a local project file path.
    /// </summary>
    Task<IReadOnlyList<CloudItemInfo>> ListProjectFilesAsync(UserCredential credential, Func<string, string> resolveLocalProjectFilePath, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CloudFileInfo>> ListRemoteProjectsAsync(UserCredential credential, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CloudFileInfo>> ListRemoteFilesAsync(UserCredential credential, string folderId, CancellationToken cancellationToken = default);
    Task<CloudFileInfo> UploadFileAsync(UserCredential credential, string localPath, string parentFolderId, string fileName, string existingFileId, CancellationToken cancellationToken = default);
    Task DownloadFileAsync(UserCredential credential, string fileId, string localPath, CancellationToken cancellationToken = default);
}

public interface IMetadataStore
{
    string MetadataRoot { get; }
    string GetMetadataPath(string projectPath);
    ProjectState LoadMetadata(string projectPath);
    void SaveMetadata(ProjectState state);
    string GetMetadataFileName(string projectPath);
    IReadOnlyList<string> ListMetadataFiles(string folderPath);
}

public interface IManifestStore
{
    string ManifestDirectoryName { get; }
    string ManifestFileName { get; }
    /// <summary>
    /// Every manifest member is keyed by the sync root path, whereas IMetadataStore works per
    /// project path.
    /// </summary>
    string GetManifestPath(string rootPath);
    SyncDatabase LoadManifest(string rootPath);
    void SaveManifest(string rootPath, SyncDatabase manifest);
    IReadOnlyList<string> ListManifests(string rootPath);
    string GetManifestDirectory(string rootPath);
    bool ManifestExists(string rootPath);
}

/// <summary>
/// This enum has eleven states. Their integer values follow declaration order from 0, so inserting
/// a member renumbers every member after it.
/// </summary>
public enum CloudSyncState
{
    First,
    FirstAlt,
    Second,
    SecondAlt,
    Third,
    ThirdAlt,
    Fourth,
    FourthAlt,
    Fifth,
    FifthAlt,
    Sixth
}
