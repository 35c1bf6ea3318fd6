/*
 * Mirrors project files between the local disk and Google Drive through the Drive v3 API. Each
 * public method builds its own DriveService from the caller's credential and disposes it when
 * done, so no service or state is shared between calls. Folder chains are resolved by name from a
 * fixed starting parent. The get-or-create helpers add missing folders, while the listing methods
 * use find-only lookups and return empty results when a folder is absent. Listing runs through
 * ListDriveFilesAsync, which pages through Drive query results, and CollectNestedFilesAsync, which
 * walks subfolders depth-first to build slash-separated relative paths.
 */
using CloudSync2;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Download;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using Google.Apis.Upload;
using Localization;

namespace CloudSync;

/// <summary>
/// Holds no instance state; every method works only on its arguments and the service it creates for
/// that call.
/// </summary>
public sealed class DriveSync : IGoogleDriveSync
{
    /// <summary>
    /// Drive's MIME type for folders, used both to create folders and to tell them apart from files
    /// while walking a tree.
    /// </summary>
    private const string FolderMimeType = "application/vnd.google-apps.folder";
    private const string RootFolderName = "SeltaNo";
    private const string ProjectsFolderName = "Projects";

    /// <summary>
    /// Despite the name, this returns a single string: the id of the folder named by
    /// StringTable.ZU() under the parent StringTable.Fqx(), which is created if absent; nothing is
    /// listed.
    /// </summary>
    public async Task<string> ListProjectsAsync(UserCredential credential, CancellationToken cancellationToken = default)
    {
        using var driveService = CreateDriveService(credential);
        return await GetOrCreateFolderAsync(driveService, StringTable.ZU(), StringTable.Fqx(), cancellationToken).ConfigureAwait(false);
    }

    public async Task<string> ListFilesAsync(
        UserCredential credential,
        string projectFolderName,
        CancellationToken cancellationToken = default)
    {
        using var driveService = CreateDriveService(credential);
        // Walks three levels and creates any that are missing: the top folder, the
        // StringTable.Zu() folder beneath it, then projectFolderName beneath that; the result is
        // the innermost folder's id.
        var rootFolderId = await GetOrCreateFolderAsync(driveService, StringTable.ZU(), StringTable.Fqx(), cancellationToken).ConfigureAwait(false);
        var projectsFolderId = await GetOrCreateFolderAsync(driveService, StringTable.Zu(), rootFolderId, cancellationToken).ConfigureAwait(false);
        return await GetOrCreateFolderAsync(driveService, projectFolderName, projectsFolderId, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<CloudItemInfo>> ListProjectFilesAsync(
        UserCredential credential,
        Func<string, string?> resolveLocalProjectFilePath,
        CancellationToken cancellationToken = default)
    {
        using var driveService = CreateDriveService(credential);
        // These lookups only find and never create, so listing leaves Drive unchanged; a missing
        // top or second-level folder yields an empty list instead of an error.
        var rootFolderId = await FindFolderIdAsync(driveService, StringTable.ZU(), StringTable.Fqx(), cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(rootFolderId))
        {
            return Array.Empty<CloudItemInfo>();
        }

        var projectsFolderId = await FindFolderIdAsync(driveService, StringTable.Zu(), rootFolderId, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(projectsFolderId))
        {
            return Array.Empty<CloudItemInfo>();
        }

        var driveFolders = await ListDriveFilesAsync(driveService, projectsFolderId, StringTable.Fqz(), StringTable.FRA(), cancellationToken).ConfigureAwait(false);
        var results = new List<CloudItemInfo>();
        // Children are sorted by name ignoring case, so results come back in a stable alphabetical
        // order whatever order Drive uses.
        foreach (var folder in driveFolders.OrderBy(folder => folder.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Each child is walked recursively, so its size and timestamp cover files at any
            // depth.
            var assets = await CollectProjectFilesAsync(driveService, folder.Id, cancellationToken).ConfigureAwait(false);
            // Files that Drive reports without a size are skipped rather than counted as zero; for
            // example, sizes 100, null and 50 give 150.
            var totalBytes = assets.Where(asset => asset.SizeBytes.HasValue).Sum(asset => asset.SizeBytes!.Value);
            // Takes the latest modification among the child's files; when none has a timestamp,
            // the child's own modified time is used instead, which may itself be null.
            var lastModifiedAt = assets
                .Select(asset => asset.ModifiedAt)
                .Where(modifiedAt => modifiedAt.HasValue)
                .DefaultIfEmpty(folder.ModifiedTimeDateTimeOffset)
                .Max();
            // The caller maps a name to a local path; a null or blank result selects the first
            // StringTable state and any other result the second, and the path is stored as
            // returned.
            var localPath = resolveLocalProjectFilePath(folder.Name);
            var syncState = string.IsNullOrWhiteSpace(localPath) ? StringTable.egA() : StringTable.egb();
            results.Add(new CloudItemInfo(folder.Name, folder.Id, lastModifiedAt, totalBytes, syncState, localPath));
        }

        return results;
    }

    public async Task<IReadOnlyList<CloudFileInfo>> ListRemoteProjectsAsync(
        UserCredential credential,
        CancellationToken cancellationToken = default)
    {
        using var driveService = CreateDriveService(credential);
        var rootFolderId = await FindFolderIdAsync(driveService, StringTable.ZU(), StringTable.Fqx(), cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(rootFolderId))
        {
            return Array.Empty<CloudFileInfo>();
        }

        // Paths in the result are relative to the top folder, so they include the intermediate
        // folder names.
        return await CollectProjectFilesAsync(driveService, rootFolderId, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<CloudFileInfo>> ListRemoteFilesAsync(
        UserCredential credential,
        string folderId,
        CancellationToken cancellationToken = default)
    {
        using var driveService = CreateDriveService(credential);
        // folderId is used as given, with no existence check; any Drive error from the listing
        // reaches the caller.
        return await CollectProjectFilesAsync(driveService, folderId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Uploads a local file to Drive, creating missing parent folders as needed.
    /// </summary>
    public async Task<CloudFileInfo> UploadFileAsync(
        UserCredential credential,
        string rootFolderId,
        string relativePath,
        string localFilePath,
        string? existingFileId,
        CancellationToken cancellationToken = default)
    {
        using var driveService = CreateDriveService(credential);
        // Only the directory part of relativePath becomes folders; for example, "a\b\c.png"
        // ensures a, then b under it beneath rootFolderId, and uploads c.png into b.
        var parentFolderId = await EnsureFolderPathAsync(driveService, rootFolderId, Path.GetDirectoryName(relativePath), cancellationToken).ConfigureAwait(false);
        var fileName = Path.GetFileName(relativePath);

        // A caller-supplied id wins; otherwise the first same-named match in the parent is reused,
        // so uploading the same file again updates it instead of adding a duplicate.
        var fileId = existingFileId;
        if (string.IsNullOrWhiteSpace(fileId))
        {
            fileId = await FindFileIdAsync(driveService, fileName, parentFolderId, cancellationToken).ConfigureAwait(false);
        }

        var file = new Google.Apis.Drive.v3.Data.File
        {
            Name = fileName
        };

        // Parents is set only when creating; on update the body carries just the name, so the file
        // stays where it is.
        if (string.IsNullOrWhiteSpace(fileId))
        {
            file.Parents = new List<string> { parentFolderId };
        }

        // The stream stays open until the method ends, which covers the whole upload; the MIME
        // type comes from the local file's extension, not its content.
        await using var stream = File.OpenRead(localFilePath);
        var mimeType = GetDriveMimeType(localFilePath);
        Google.Apis.Drive.v3.Data.File driveFile;
        if (string.IsNullOrWhiteSpace(fileId))
        {
            var createRequest = driveService.Files.Create(file, stream, mimeType);
            createRequest.Fields = StringTable.FRE();
            var uploadResult = await createRequest.UploadAsync(cancellationToken).ConfigureAwait(false);
            // Both the create and update paths rethrow the library's exception when one is
            // provided, and otherwise throw an IOException that names the relative path.
            if (uploadResult.Status == UploadStatus.Failed)
            {
                throw uploadResult.Exception ?? new IOException(StringTable.FRe() + relativePath + StringTable.aRH());
            }

            driveFile = createRequest.ResponseBody;
        }
        else
        {
            var updateRequest = driveService.Files.Update(file, fileId, stream, mimeType);
            updateRequest.Fields = StringTable.FRE();
            var uploadResult = await updateRequest.UploadAsync(cancellationToken).ConfigureAwait(false);
            if (uploadResult.Status == UploadStatus.Failed)
            {
                throw uploadResult.Exception ?? new IOException(StringTable.FRe() + relativePath + StringTable.aRH());
            }

            driveFile = updateRequest.ResponseBody;
        }

        // Drive may omit parents in the response; fall back to the folder the file was uploaded into.
        return new CloudFileInfo(
            NormalizeRelativePath(relativePath),
            driveFile.Id,
            driveFile.Name,
            driveFile.Parents?.FirstOrDefault() ?? parentFolderId,
            driveFile.ModifiedTimeDateTimeOffset,
            driveFile.Size,
            driveFile.Md5Checksum);
    }

    /// <summary>
    /// Downloads a single file from Drive and writes it to <paramref name="localFilePath"/>.
    /// </summary>
    public async Task DownloadFileAsync(
        UserCredential credential,
        string fileId,
        string localFilePath,
        CancellationToken cancellationToken = default)
    {
        using var driveService = CreateDriveService(credential);
        var directory = Path.GetDirectoryName(localFilePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The download goes to a sibling temp path first, so an existing file at localFilePath is
        // touched only after the full body has been written.
        var tempFilePath = localFilePath + StringTable.FqW();
        // The block closes the temp stream before the swap below, so its handle is released before
        // the file is replaced or moved.
        await using (var stream = File.Create(tempFilePath))
        {
            var downloadResult = await driveService.Files.Get(fileId).DownloadAsync(stream, cancellationToken).ConfigureAwait(false);
            if (downloadResult.Status == DownloadStatus.Failed)
            {
                throw downloadResult.Exception ?? new IOException("Download failed for file " + fileId + ".");
            }
        }

        // File.Replace needs an existing destination, so a first download falls back to File.Move;
        // no backup copy is kept and metadata merge errors are ignored.
        if (File.Exists(localFilePath))
        {
            File.Replace(tempFilePath, localFilePath, null, true);
        }
        else
        {
            File.Move(tempFilePath, localFilePath);
        }
    }

    /// <summary>
    /// Each call gets a fresh service that the caller disposes with using; the credential
    /// authorizes every request made through it.
    /// </summary>
    private static DriveService CreateDriveService(UserCredential credential)
    {
        var initializer = new BaseClientService.Initializer
        {
            HttpClientInitializer = credential,
            ApplicationName = "SeltaNo"
        };

        return new DriveService(initializer);
    }

    /// <summary>
    /// The two replacements run in order, so the second one works on the output of the first; this
    /// is applied to every name and parent id placed into a Drive query.
    /// </summary>
    private static string EscapeQueryValue(string value)
    {
        return value
            .Replace(StringTable.BbD(), StringTable.DAh(), StringComparison.Ordinal)
            .Replace(StringTable.Y(), StringTable.egx(), StringComparison.Ordinal);
    }

    private static string NormalizeRelativePath(string relativeFolderPath)
    {
        // Only backslashes change, becoming forward slashes; for example, "a\b\c.png" becomes
        // "a/b/c.png", and other characters and leading or trailing separators are left alone.
        return relativeFolderPath.Replace('\\', '/');
    }

    private static string GetDriveMimeType(string localFilePath)
    {
        // The extension is lowercased first, so ".JPEG" matches the jpeg arm; the literal arms are
        // tested before the StringTable comparisons, and anything unmatched gets the fallback
        // value.
        var extension = Path.GetExtension(localFilePath).ToLowerInvariant();
        return extension switch
        {
            ".png" => StringTable.bIn(),
            ".jpg" or ".jpeg" => StringTable.bIm(),
            ".pdf" => StringTable.bIh(),
            ".json" => StringTable.bIe(),
            _ when extension == StringTable.bdS() => StringTable.bIe(),
            _ when extension == StringTable.aIz() => StringTable.bIc(),
            _ when extension == StringTable.bdU() => StringTable.egY(),
            _ when extension == StringTable.bId() => StringTable.bID(),
            _ when extension == StringTable.bdT() => StringTable.cFz(),
            _ => StringTable.cfa()
        };
    }

    private static async Task<IReadOnlyList<Google.Apis.Drive.v3.Data.File>> ListDriveFilesAsync(
        DriveService driveService,
        string parentFolderId,
        string query,
        string fields,
        CancellationToken cancellationToken)
    {
        var files = new List<Google.Apis.Drive.v3.Data.File>();
        string? pageToken = null;

        do
        {
            var request = driveService.Files.List();
            // The query joins a StringTable prefix, the escaped parent id, a joining fragment and
            // then the caller's query, so every listing is limited to one parent folder.
            request.Q = StringTable.Y() + EscapeQueryValue(parentFolderId) + StringTable.FqY() + query;
            request.Spaces = StringTable.Fqy();
            request.PageToken = pageToken;
            // Each request returns one page; the loop follows NextPageToken until it is blank, so
            // all matches are gathered however many there are.
            request.PageSize = 1000;
            // The caller's fields are appended to a fixed prefix, so callers pass only their own
            // field list.
            request.Fields = StringTable.FqZ() + fields;

            var response = await request.ExecuteAsync(cancellationToken).ConfigureAwait(false);
            // A page without a Files list is skipped and does not end the loop.
            if (response.Files is not null)
            {
                files.AddRange(response.Files);
            }

            pageToken = response.NextPageToken;
        }
        while (!string.IsNullOrWhiteSpace(pageToken));

        return files;
    }

    private static async Task<IReadOnlyList<CloudFileInfo>> CollectProjectFilesAsync(
        DriveService driveService,
        string folderId,
        CancellationToken cancellationToken)
    {
        var entries = new List<CloudFileInfo>();
        // Starting with an empty relative folder gives top-level files their bare names as paths.
        await CollectNestedFilesAsync(driveService, folderId, string.Empty, entries, cancellationToken).ConfigureAwait(false);
        return entries;
    }

    private static async Task CollectNestedFilesAsync(
        DriveService driveService,
        string folderId,
        string relativeFolder,
        List<CloudFileInfo> entries,
        CancellationToken cancellationToken)
    {
        var children = await ListDriveFilesAsync(
            driveService,
            folderId,
            StringTable.FRa(),
            StringTable.FRB(),
            cancellationToken).ConfigureAwait(false);

        // The walk is depth-first: a subfolder's contents go into the shared entries list before
        // the next sibling is handled.
        foreach (var child in children)
        {
            // For example, relativeFolder "a" and name "b.png" give "a/b.png"; Path.Combine may
            // insert a backslash, which normalization turns into '/'.
            var relativePath = string.IsNullOrWhiteSpace(relativeFolder)
                ? child.Name
                : NormalizeRelativePath(Path.Combine(relativeFolder, child.Name));

            // Folders are recognized by the Drive folder MIME type and recursed into but not
            // listed themselves, so the result holds only non-folder items.
            if (string.Equals(child.MimeType, FolderMimeType, StringComparison.OrdinalIgnoreCase))
            {
                await CollectNestedFilesAsync(driveService, child.Id, relativePath, entries, cancellationToken)
                    .ConfigureAwait(false);
                continue;
            }

            // The entry's parent is the folder being listed at this depth, not the folder the walk
            // started from.
            entries.Add(new CloudFileInfo(
                relativePath,
                child.Id,
                child.Name,
                folderId,
                child.ModifiedTimeDateTimeOffset,
                child.Size,
                child.Md5Checksum));
        }
    }

    private static async Task<string> EnsureFolderPathAsync(
        DriveService driveService,
        string parentFolderId,
        string? relativeFolder,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(relativeFolder))
        {
            return parentFolderId;
        }

        var currentParentId = parentFolderId;
        // Both separator styles are split on and empty segments are dropped, so "a//b\" walks just
        // a, then b.
        var parts = relativeFolder.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries);

        // Each segment is looked up or created under the previous one, so the id returned is that
        // of the deepest folder.
        foreach (var part in parts)
        {
            currentParentId = await GetOrCreateFolderAsync(driveService, part, currentParentId, cancellationToken).ConfigureAwait(false);
        }

        return currentParentId;
    }

    /// <summary>
    /// Reuses the first matching folder under the parent and creates one only when none is found;
    /// each creation is logged with the folder name and its new id.
    /// </summary>
    private static async Task<string> GetOrCreateFolderAsync(DriveService driveService, string name, string parentFolderId, CancellationToken cancellationToken)
    {
        var existingFolderId = await FindFolderIdAsync(
            driveService,
            name,
            parentFolderId,
            cancellationToken).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(existingFolderId))
        {
            return existingFolderId;
        }

        var folder = new Google.Apis.Drive.v3.Data.File
        {
            Name = name,
            MimeType = FolderMimeType,
            Parents = new List<string> { parentFolderId }
        };

        var createRequest = driveService.Files.Create(folder);
        createRequest.Fields = StringTable.CFV();
        var createdFolder = await createRequest.ExecuteAsync(cancellationToken).ConfigureAwait(false);
        AppLogger.WriteLog(StringTable.FqX() + name + StringTable.bKD() + createdFolder.Id + StringTable.Bbb());
        return createdFolder.Id;
    }

    private static async Task<string?> FindFolderIdAsync(
        DriveService driveService,
        string name,
        string parentFolderId,
        CancellationToken cancellationToken)
    {
        var query = StringTable.FRb() + EscapeQueryValue(name) + StringTable.FRd() + FolderMimeType + StringTable.FRc();
        var folders = await ListDriveFilesAsync(
            driveService,
            parentFolderId,
            query,
            StringTable.FRD(),
            cancellationToken).ConfigureAwait(false);

        // When several folders share the name, whichever Drive lists first is returned; null means
        // none exists.
        return folders.FirstOrDefault()?.Id;
    }

    private static async Task<string?> FindFileIdAsync(
        DriveService driveService,
        string name,
        string parentFolderId,
        CancellationToken cancellationToken)
    {
        // Built like the query in FindFolderIdAsync but with a different fragment before the
        // folder MIME type; the first match's id is returned, or null when nothing matches.
        var query = StringTable.FRb() + EscapeQueryValue(name) + StringTable.FRC() + FolderMimeType + StringTable.FRc();
        var files = await ListDriveFilesAsync(
            driveService,
            parentFolderId,
            query,
            StringTable.FRD(),
            cancellationToken).ConfigureAwait(false);

        return files.FirstOrDefault()?.Id;
    }
}
