/*
 * Keeps local project folders and their cloud copies in step, in two modes that follow one
 * pattern. Single project files under the projects folder are tracked in per-project metadata:
 * file states keyed by relative path, each with a local and a cloud checksum. A whole sync root is
 * tracked in a manifest that also holds a list of conflict records. Each pull compares a file's
 * current local checksum and cloud MD5 with the recorded ones, hands files where both differ to a
 * caller-supplied resolver, then backs up, side-copies or skips before downloading; each push
 * uploads changed files and flags those whose cloud copy also moved. Every operation loads its
 * record from a store, updates it in memory and saves it back, also on failure, and the status and
 * report methods read the same records to pick a state and its text.
 */
using System.Linq;
using App.BluetoothTransfer;
using CloudSync2;
using Localization;
using TiePoints;

namespace CloudSync;

public sealed class CloudProjectService : ICloudProjectService
{
    public const string SyncStateFileName = "sync.json";
    /// <summary>
    /// All collaborators are fixed at construction and the class holds no other fields, so it keeps
    /// no record between calls; every call reloads the metadata or manifest it needs from the
    /// stores.
    /// </summary>
    private readonly IStorageRoots _storageRoots;
    private readonly IGoogleAuthService _authService;
    private readonly IGoogleDriveSync _driveSync;
    /// <summary>
    /// Per-project records keyed by project name. Besides load and save, this class compares its
    /// GetMetadataFileName result as a file's local checksum, and ListMetadataFiles supplies the
    /// local files of a project folder.
    /// </summary>
    private readonly IMetadataStore _metadataStore;
    private readonly IFolderValidator _folderValidator;
    /// <summary>
    /// Sync-root manifest keyed by root path. Its GetManifestDirectory result serves as a file's
    /// local hash, ListManifests supplies the local files under a root, and ManifestExists is asked
    /// about each cloud relative path before that path is compared or downloaded.
    /// </summary>
    private readonly IManifestStore _manifestStore;
    /// <summary>
    /// Supplies the device name stored in the manifest on push and used to label conflict copies on
    /// pull.
    /// </summary>
    private readonly DeviceIdentityStore _deviceIdentityStore;

    /// <summary>
    /// Every dependency is optional; a null argument is replaced with a default instance, so
    /// callers can replace any subset.
    /// </summary>
    public CloudProjectService(
        IStorageRoots? storageRoots = null,
        DeviceIdentityStore? deviceIdentityStore = null,
        IGoogleAuthService? authService = null,
        IGoogleDriveSync? driveSync = null,
        IMetadataStore? metadataStore = null,
        IFolderValidator? folderValidator = null,
        IManifestStore? manifestStore = null)
    {
        _storageRoots = storageRoots ?? new AppPaths();
        _deviceIdentityStore = deviceIdentityStore ?? new DeviceIdentityStore();
        _authService = authService ?? new GoogleDriveSync(null, null);
        _driveSync = driveSync ?? new DriveSync();
        // The default metadata store is built from the storage roots and device identity store
        // resolved just above, which is why those two are assigned first; moving this line earlier
        // would hand it null fields.
        _metadataStore = metadataStore ?? new LocalProjectMetadataStore(_storageRoots, _deviceIdentityStore);
        _folderValidator = folderValidator ?? new CloudFolderValidator();
        _manifestStore = manifestStore ?? new SyncStateStore();
    }

    /// <summary>
    /// Classifies one project file into a CloudSyncState and a display text. The checks run in a
    /// fixed order and the first match wins: blank path, path outside the projects folder, auth not
    /// configured, any tracked file flagged as conflict, never linked or never synced, and finally
    /// no local changes or some. The path is echoed back in every entry, even when blank.
    /// </summary>
    public ProjectEntry LoadProject(string? projectPath)
    {
        var authState = _authService.GetAuthState();
        if (string.IsNullOrWhiteSpace(projectPath))
        {
            return new ProjectEntry(
                CloudSyncState.First,
                StringTable.Ect(),
                projectPath);
        }

        if (!_storageRoots.IsInsideProjectsFolder(projectPath))
        {
            return new ProjectEntry(
                CloudSyncState.SecondAlt,
                StringTable.eGu(),
                projectPath);
        }

        if (!authState.IsConfigured)
        {
            return new ProjectEntry(
                CloudSyncState.Sixth,
                StringTable.eGV(),
                projectPath);
        }

        // The record is keyed by the file name without extension, so for a path ending in Site.abc
        // the key is Site; the folder part of the path plays no part in the key.
        var descriptor = _metadataStore.LoadMetadata(GetProjectName(projectPath));
        // Conflict flags are checked before the link check, so a project with a flagged file
        // reports FourthAlt even if it has no cloud folder id.
        if (descriptor.Files.Values.Any(static file => file.Conflict))
        {
            return new ProjectEntry(
                CloudSyncState.FourthAlt,
                StringTable.eGv(),
                projectPath);
        }

        // Third is chosen when there is no cloud folder id, or when both LastPushedAt and
        // LastPulledAt are null; one recorded push or pull is enough to pass this check.
        if (string.IsNullOrWhiteSpace(descriptor.CloudFolderId) || (descriptor.LastPushedAt is null && descriptor.LastPulledAt is null))
        {
            return new ProjectEntry(
                CloudSyncState.Third,
                StringTable.eGW(),
                projectPath);
        }

        // HasLocalChanges returns true on any read error, so an unreadable folder lands in Fourth
        // rather than ThirdAlt.
        if (!HasLocalChanges(projectPath, descriptor))
        {
            return new ProjectEntry(
                CloudSyncState.ThirdAlt,
                StringTable.eGw(),
                projectPath);
        }

        return new ProjectEntry(
            CloudSyncState.Fourth,
            StringTable.eGX(),
            projectPath);
    }

    /// <summary>
    /// Reports the state of a whole sync root. The validator's RootPath drives the result: when it
    /// is blank, a fixed invalid-root status with zero counts is returned; otherwise the manifest
    /// is loaded, and the conflicts and pending files counted from it pick both an activity kind
    /// and a state.
    /// </summary>
    public SyncStatus ResolveProject(string? userProvidedSyncRootPath)
    {
        var syncRootValidation = _folderValidator.ValidateFolder(userProvidedSyncRootPath);
        // The projects root reported back falls back to the storage roots' SeltaNoRoot when the
        // validator found no root; both branches go through GetFullPath.
        var projectsRootPath = string.IsNullOrWhiteSpace(syncRootValidation.RootPath)
            ? _storageRoots.GetFullPath(_storageRoots.SeltaNoRoot)
            : _storageRoots.GetFullPath(syncRootValidation.RootPath!);
        var authState = _authService.GetAuthState();
        if (string.IsNullOrWhiteSpace(syncRootValidation.RootPath))
        {
            // In this branch the validator's WarningText fills the last slot, the one that carries
            // the manifest's LastError in the normal return below.
            var invalidRootState = CloudSyncState.FirstAlt;
            var invalidRootIncrementalStatus = CloudSyncActivityKind.SecondAlt;
            var invalidRootStatusText = StringTable.eGx();
            return new SyncStatus(
                invalidRootState,
                invalidRootIncrementalStatus,
                invalidRootStatusText,
                syncRootValidation.RootPath,
                projectsRootPath,
                syncRootValidation,
                0,
                0,
                0,
                null,
                null,
                syncRootValidation.WarningText);
        }

        // The manifest is loaded even for an invalid root, so its conflict count still appears in
        // the result; pending files are counted only for a valid root, because CountPendingFiles
        // walks the folder.
        var descriptor = _manifestStore.LoadManifest(syncRootValidation.RootPath!);
        var conflictCount = descriptor.Conflicts.Count;
        var dirtyCount = syncRootValidation.IsValid ? CountPendingFiles(syncRootValidation.RootPath!, descriptor) : 0;
        // Activity precedence is invalid root, then conflicts, then pending files, then First.
        // Auth plays no part here, so an unconfigured account with 3 pending files still yields
        // FirstAlt.
        var incrementalStatus = !syncRootValidation.IsValid
            ? CloudSyncActivityKind.SecondAlt
            : conflictCount > 0 ? CloudSyncActivityKind.Second : dirtyCount > 0 ? CloudSyncActivityKind.FirstAlt : CloudSyncActivityKind.First;
        // State precedence differs in one step: auth sits between validity and conflicts. For a
        // valid root with auth not configured and 2 conflicts, the state is Sixth while the
        // activity kind from the previous step is Second.
        var state = !syncRootValidation.IsValid
            ? CloudSyncState.Second
            : !authState.IsConfigured
                ? CloudSyncState.Sixth
                : conflictCount > 0
                    ? CloudSyncState.FourthAlt
                    : dirtyCount > 0
                        ? CloudSyncState.Fourth
                        : CloudSyncState.ThirdAlt;
        // Sixth, FourthAlt and ThirdAlt (through the default arm) reuse the texts LoadProject
        // returns for those states, so both views show the same wording.
        var statusText = state switch
        {
            CloudSyncState.Second => StringTable.eGY(),
            CloudSyncState.Sixth => StringTable.eGV(),
            CloudSyncState.FourthAlt => StringTable.eGv(),
            CloudSyncState.Fourth => StringTable.eGy(),
            _ => StringTable.eGw()
        };

        // SyncedFiles is the number of manifest entries, which includes the entry
        // UploadManifestAsync writes for the manifest file itself, so it can exceed the count of
        // project files by one.
        return new SyncStatus(
            state,
            incrementalStatus,
            statusText,
            syncRootValidation.RootPath,
            projectsRootPath,
            syncRootValidation,
            descriptor.Files.Count,
            dirtyCount,
            conflictCount,
            descriptor.LastPushedAt,
            descriptor.LastPulledAt,
            descriptor.LastError);
    }

    /// <summary>
    /// This and the next three methods pass straight to the auth service (RefreshAsync,
    /// RevokeAsync, AuthenticateAsync and GetAuthState, in that order) and return the results
    /// unchanged without touching any state here.
    /// </summary>
    public Task<MailSettings> GetProjectsAsync(CancellationToken cancellationToken = default)
    {
        return _authService.RefreshAsync(cancellationToken);
    }

    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        return _authService.RevokeAsync(cancellationToken);
    }

    public Task<MailSettings> GetCurrentAsync(CancellationToken cancellationToken = default)
    {
        return _authService.AuthenticateAsync(cancellationToken);
    }

    public ConnectionSettings GetStatus()
    {
        return _authService.GetAuthState();
    }

    /// <summary>
    /// Lists cloud projects and tags each one with a local status. Unlike the sync operations, a
    /// missing credential here throws InvalidOperationException instead of returning a failed
    /// result.
    /// </summary>
    public async Task<IReadOnlyList<CloudItemInfo>> ListProjectsAsync(CancellationToken cancellationToken = default)
    {
        var credential = await _authService.GetCredentialAsync(false, cancellationToken).ConfigureAwait(false);
        if (credential is null)
        {
            throw new InvalidOperationException(StringTable.FQx());
        }

        // FindDescriptorPath is handed to the drive layer as a callback, which it can call with a
        // project name to get a local descriptor path or null.
        var projects = await _driveSync.ListProjectFilesAsync(credential, FindDescriptorPath, cancellationToken).ConfigureAwait(false);
        var results = new List<CloudItemInfo>();
        foreach (var project in projects)
        {
            var localStatus = GetLocalStatus(project);
            // The with expression makes a new record for each project, so the list returned by the
            // drive layer is not changed; GetLocalStatus reloads metadata once per project.
            results.Add(project with { LocalStatus = localStatus });
        }

        return results;
    }

    /// <summary>
    /// Pulls a listed cloud project into its usual folder under the storage roots. The descriptor
    /// path is the one found locally or, when none exists yet, the project name plus a string-table
    /// suffix inside the resolved folder. The item's FolderId is passed along, so no lookup by name
    /// is needed when it is set.
    /// </summary>
    public async Task<GalriNor.App.Services.Cloud.CloudOperationResult> SyncProjectAsync(
        CloudItemInfo project,
        Func<ProjectConflict, Task<CloudConflictResolution>> resolveConflict,
        IProgress<SyncProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var localProjectPath = _storageRoots.ResolvePath(project.Name);
        var descriptorPath = FindDescriptorPath(project.Name) ?? Path.Combine(localProjectPath, project.Name + StringTable.bdS());
        return await DownloadIntoFolderAsync(
            project.Name,
            localProjectPath,
            descriptorPath,
            project.FolderId,
            resolveConflict,
            progress,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Pulls into a folder under a caller-chosen root. The folder name is the sanitized project
    /// name, so Site/North becomes Site_North, but metadata is still loaded by the raw
    /// project.Name, so this method and SyncProjectAsync share one record for the same name.
    /// </summary>
    public async Task<GalriNor.App.Services.Cloud.CloudOperationResult> SyncProjectToFolderAsync(
        CloudItemInfo project,
        string destinationRootPath,
        Func<ProjectConflict, Task<CloudConflictResolution>> resolveConflict,
        IProgress<SyncProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var folderName = SanitizeFolderName(project.Name);
        var localProjectPath = Path.Combine(destinationRootPath, StringTable.Zu(), folderName);
        var descriptorPath = Path.Combine(localProjectPath, folderName + StringTable.bdS());
        return await DownloadIntoFolderAsync(
            project.Name,
            localProjectPath,
            descriptorPath,
            project.FolderId,
            resolveConflict,
            progress,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Pulls into the folder that holds an existing project file. No cloud folder id is passed, so
    /// DownloadIntoFolderAsync takes the one recorded in metadata or looks it up by name. On
    /// success the given file path is the path reported back when no other project file is found in
    /// the folder.
    /// </summary>
    public async Task<GalriNor.App.Services.Cloud.CloudOperationResult> DownloadProjectResolvingAsync(
        string projectPath,
        Func<ProjectConflict, Task<CloudConflictResolution>> resolveConflict,
        IProgress<SyncProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(projectPath))
        {
            return new GalriNor.App.Services.Cloud.CloudOperationResult(false, StringTable.Fqc(), 0, 0, 0, 0, 0, null);
        }

        var projectNameOnly = GetProjectName(projectPath);
        return await DownloadIntoFolderAsync(
            projectNameOnly,
            GetProjectFolder(projectPath),
            projectPath,
            null,
            resolveConflict,
            progress,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds a multi-line diagnostic text for one project file. It authenticates first, then runs
    /// LoadProject for the state text. A blank path gets only the seven common lines; a non-blank
    /// one adds six lines from the project's metadata, which is loaded here a second time after
    /// LoadProject's own load.
    /// </summary>
    public async Task<string> ReadProjectNameAsync(string? projectPath, CancellationToken cancellationToken = default)
    {
        var authResult = await _authService.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
        var displayPath = projectPath ?? string.Empty;
        var entry = LoadProject(projectPath);
        // In the inside-folder line, a blank path is reported the same way as a path outside the
        // projects folder.
        var lines = new List<string>
        {
            StringTable.FQO() + authResult.Message,
            StringTable.FQo() + (string.IsNullOrWhiteSpace(authResult.Email) ? StringTable.bhZ() : authResult.Email),
            StringTable.FQP() + _authService.GetAuthState().Details,
            StringTable.FQu() + _storageRoots.ProjectsRoot,
            StringTable.FQV() + (string.IsNullOrWhiteSpace(displayPath) ? StringTable.bhZ() : displayPath),
            StringTable.FQv() + (string.IsNullOrWhiteSpace(projectPath) ? StringTable.bST() : _storageRoots.IsInsideProjectsFolder(projectPath) ? StringTable.cGL() : StringTable.bST()),
            StringTable.FQW() + entry.Text
        };

        if (!string.IsNullOrWhiteSpace(projectPath))
        {
            var descriptor = _metadataStore.LoadMetadata(GetProjectName(projectPath));
            lines.Add(StringTable.FQq() + FormatTimestamp(descriptor.LastPushedAt));
            lines.Add(StringTable.FQR() + FormatTimestamp(descriptor.LastPulledAt));
            lines.Add($"{StringTable.FQr()}{descriptor.Files.Count}");
            lines.Add(StringTable.FQw() + (HasLocalChanges(projectPath, descriptor) ? StringTable.cGL() : StringTable.bST()));
            lines.Add(StringTable.FQX() + (string.IsNullOrWhiteSpace(descriptor.CloudFolderId) ? StringTable.bhZ() : descriptor.CloudFolderId));
            lines.Add(StringTable.FQt() + (string.IsNullOrWhiteSpace(descriptor.LastError) ? StringTable.bhZ() : descriptor.LastError));
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Builds the diagnostic text for a sync root from ResolveProject's status, after
    /// authenticating. Twelve lines are always present; a line naming missing folders is added only
    /// when the validator reported some.
    /// </summary>
    public async Task<string> ReadProjectIdAsync(string? userProvidedSyncRootPath, CancellationToken cancellationToken = default)
    {
        var authResult = await _authService.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
        var status = ResolveProject(userProvidedSyncRootPath);
        // Thirteen folder names, printed as they stand. The missing-folder line below comes from
        // the validator's own MissingRequiredFolders, not from comparing this array with the disk.
        var expectedFolders = new[]
        {
            StringTable.FQI(), StringTable.FQi(), StringTable.FQJ(), StringTable.FQj(), StringTable.FQK(), StringTable.FQk(),
            StringTable.FQL(), StringTable.FQl(), StringTable.eHj(), StringTable.FQM(), StringTable.FQm(), StringTable.FQN(), StringTable.FQn()
        };
        var lines = new List<string>
        {
            StringTable.FQO() + authResult.Message,
            StringTable.FQo() + (string.IsNullOrWhiteSpace(authResult.Email) ? StringTable.bhZ() : authResult.Email),
            StringTable.FQP() + _authService.GetAuthState().Details,
            StringTable.FQp() + (string.IsNullOrWhiteSpace(status.SyncRootPath) ? StringTable.bhZ() : status.SyncRootPath),
            StringTable.FQQ() + status.FolderValidation.StatusText,
            StringTable.FQq() + FormatTimestamp(status.LastPushedAt),
            StringTable.FQR() + FormatTimestamp(status.LastPulledAt),
            $"{StringTable.FQr()}{status.SyncedFiles}",
            $"{StringTable.FQS()}{status.PendingFiles}",
            $"{StringTable.FQs()}{status.ConflictCount}",
            StringTable.FQT() + string.Join(StringTable.iR(), expectedFolders),
            StringTable.FQt() + (string.IsNullOrWhiteSpace(status.LastError) ? StringTable.bhZ() : status.LastError)
        };

        if (status.FolderValidation.MissingRequiredFolders.Count > 0)
        {
            lines.Add(StringTable.FQU() + string.Join(StringTable.iR(), status.FolderValidation.MissingRequiredFolders));
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// The core pull for one project folder, shared by the three public pull methods above. It
    /// resolves the cloud folder, lists its files, finds files changed on both sides since the last
    /// recorded sync, and asks resolveConflict only when there are any. It then downloads into the
    /// project folder or into a new copy folder and updates the per-project metadata. Every return
    /// after the credential check saves the metadata first.
    /// </summary>
    private async Task<GalriNor.App.Services.Cloud.CloudOperationResult> DownloadIntoFolderAsync(
        string projectName,
        string localProjectPath,
        string descriptorPath,
        string? cloudFolderId,
        Func<ProjectConflict, Task<CloudConflictResolution>> resolveConflict,
        IProgress<SyncProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Without a credential the method returns before metadata is loaded, so nothing is
        // recorded for this failure.
        var credential = await _authService.GetCredentialAsync(false, cancellationToken).ConfigureAwait(false);
        if (credential is null)
        {
            return new GalriNor.App.Services.Cloud.CloudOperationResult(false, StringTable.FQY(), 0, 0, 0, 0, 0, null);
        }

        // Loaded outside the try block, so the catch can write LastError into the same record and
        // save it.
        var descriptor = _metadataStore.LoadMetadata(projectName);

        try
        {
            // Folder id precedence: the argument first, then the id recorded in metadata, then a
            // lookup by project name through ListFilesAsync, whose result is used as the folder
            // id.
            var effectiveFolderId = cloudFolderId;
            if (string.IsNullOrWhiteSpace(effectiveFolderId))
            {
                if (!string.IsNullOrWhiteSpace(descriptor.CloudFolderId))
                {
                    effectiveFolderId = descriptor.CloudFolderId;
                }
                else
                {
                    effectiveFolderId = await _driveSync.ListFilesAsync(credential, projectName, cancellationToken).ConfigureAwait(false);
                }
            }

            var cloudFiles = await _driveSync.ListRemoteFilesAsync(credential, effectiveFolderId!, cancellationToken).ConfigureAwait(false);

            // Divergence scan. Only cloud files that already exist locally inside the folder are
            // checked. A file is divergent when both its local checksum and its cloud MD5 differ
            // from the recorded ones: recorded a1 and c1, now a2 and c2, is divergent, while a2
            // and c1 is not. A file with no record counts as changed on both sides, so any local
            // file that was never synced before is divergent.
            var divergent = new List<string>();
            foreach (var file in cloudFiles)
            {
                var localPath = Path.Combine(localProjectPath, file.RelativePath.Replace('/', Path.DirectorySeparatorChar));
                // IsInsideFolder drops cloud relative paths such as ../x that would resolve
                // outside the project folder. Files that are missing locally cannot conflict and
                // are downloaded in the loop below.
                if (!IsInsideFolder(localProjectPath, localPath) || !File.Exists(localPath))
                {
                    continue;
                }

                var localChecksum = _metadataStore.GetMetadataFileName(localPath);
                descriptor.Files.TryGetValue(file.RelativePath, out var knownLocalFile);
                var localDiffersFromBase = knownLocalFile is null || !string.Equals(localChecksum, knownLocalFile.LocalChecksum, StringComparison.OrdinalIgnoreCase);
                var cloudDiffersFromBase = knownLocalFile is null || !string.Equals(NormalizeChecksum(file.Md5Checksum), NormalizeChecksum(knownLocalFile.CloudChecksum), StringComparison.OrdinalIgnoreCase);
                if (localDiffersFromBase && cloudDiffersFromBase)
                {
                    divergent.Add(file.RelativePath);
                }
            }

            // With no divergent files the callback is not called and the decision defaults to
            // Second.
            var decision = divergent.Count > 0
                ? await resolveConflict(new ProjectConflict(projectName, divergent, localProjectPath, effectiveFolderId!)).ConfigureAwait(false)
                : CloudConflictResolution.Second;
            // First aborts: LastError is recorded and saved, and a failed result carries the
            // divergent count, with no file touched.
            if (decision == CloudConflictResolution.First)
            {
                descriptor.LastError = StringTable.FQy();
                _metadataStore.SaveMetadata(descriptor);
                return new GalriNor.App.Services.Cloud.CloudOperationResult(false, descriptor.LastError, 0, 0, 0, 0, divergent.Count, null);
            }

            // FirstAlt also leaves every file untouched and records a LastError text, but it
            // returns success with a message of its own; LastPulledAt is not advanced.
            if (decision == CloudConflictResolution.FirstAlt)
            {
                descriptor.LastError = StringTable.FQZ();
                _metadataStore.SaveMetadata(descriptor);
                return new GalriNor.App.Services.Cloud.CloudOperationResult(true, StringTable.FQz(), 0, 0, 0, 0, divergent.Count, null);
            }

            // SecondAlt downloads into a new sibling folder from GetCopyFolderPath and leaves the
            // project folder as it is; any other decision writes over the project folder.
            var destinationPath = decision == CloudConflictResolution.SecondAlt
                ? GetCopyFolderPath(localProjectPath)
                : localProjectPath;

            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(destinationPath);
            int downloaded = 0;
            int skipped = 0;
            int completed = 0;

            // Every cloud file is visited, not just the divergent ones; apart from paths outside
            // the destination, each file counts as either skipped or downloaded.
            foreach (var cloudFile in cloudFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var localPath = Path.Combine(destinationPath, cloudFile.RelativePath.Replace('/', Path.DirectorySeparatorChar));
                if (!IsInsideFolder(destinationPath, localPath))
                {
                    continue;
                }

                // A file is skipped only when it exists at the destination, has a record, and both
                // the cloud MD5 and the local checksum still equal the recorded ones. In a freshly
                // created SecondAlt copy folder no file exists yet, so every file is downloaded.
                descriptor.Files.TryGetValue(cloudFile.RelativePath, out var knownFile);
                if (File.Exists(localPath)
                    && knownFile is not null
                    && string.Equals(NormalizeChecksum(cloudFile.Md5Checksum), NormalizeChecksum(knownFile.CloudChecksum), StringComparison.OrdinalIgnoreCase)
                    && string.Equals(_metadataStore.GetMetadataFileName(localPath), knownFile.LocalChecksum, StringComparison.OrdinalIgnoreCase))
                {
                    skipped++;
                    completed++;
                    progress?.Report(new SyncProgress(
                        StringTable.FqA(),
                        cloudFile.RelativePath,
                        completed,
                        cloudFiles.Count));
                    continue;
                }

                // Before Second overwrites an existing file, a backup copy is made under the
                // project folder (see BackupLocalFile).
                if (File.Exists(localPath) && decision == CloudConflictResolution.Second)
                {
                    BackupLocalFile(localPath, localProjectPath);
                }

                await _driveSync.DownloadFileAsync(credential, cloudFile.FileId, localPath, cancellationToken).ConfigureAwait(false);
                var checksum = _metadataStore.GetMetadataFileName(localPath);
                var info = new FileInfo(localPath);
                // The record is replaced outright, which clears Conflict. Under SecondAlt, the
                // checksum, size and times recorded come from the file in the copy folder, stored
                // under the same relative-path key.
                descriptor.Files[cloudFile.RelativePath] = new ProjectFileState
                {
                    RelativePath = cloudFile.RelativePath,
                    CloudFileId = cloudFile.FileId,
                    LocalChecksum = checksum,
                    CloudChecksum = NormalizeChecksum(cloudFile.Md5Checksum),
                    LocalSize = info.Length,
                    CloudSize = cloudFile.SizeBytes,
                    LastDownloadTimestamp = DateTimeOffset.UtcNow,
                    LocalModifiedAt = info.LastWriteTimeUtc,
                    CloudModifiedAt = cloudFile.ModifiedAt,
                    Conflict = false
                };

                downloaded++;
                completed++;
                progress?.Report(new SyncProgress(
                    StringTable.FqA(),
                    cloudFile.RelativePath,
                    completed,
                    cloudFiles.Count));
            }

            // Reached only after the loop has handled every file: the folder id is kept for the
            // next pull, Dirty and LastError are cleared, and LastPulledAt is set.
            descriptor.CloudFolderId = effectiveFolderId;
            descriptor.LastPulledAt = DateTimeOffset.UtcNow;
            descriptor.Dirty = false;
            descriptor.LastError = string.Empty;
            _metadataStore.SaveMetadata(descriptor);
            var status = decision == CloudConflictResolution.SecondAlt
                ? StringTable.FqB() + destinationPath + StringTable.Fqb() + downloaded + StringTable.dci() + skipped + StringTable.aRH()
                : StringTable.Fqa() + downloaded + StringTable.dci() + skipped + StringTable.aRH();
            // The path reported to the caller is the first top-level file in the destination that
            // matches the string-table pattern, falling back to descriptorPath when none matches.
            var visibleProjectPath = decision == CloudConflictResolution.SecondAlt
                ? FindProjectFile(destinationPath) ?? descriptorPath
                : FindProjectFile(localProjectPath) ?? descriptorPath;
            return new GalriNor.App.Services.Cloud.CloudOperationResult(true, status, 0, 0, downloaded, skipped, divergent.Count, visibleProjectPath);
        }
        catch (Exception ex)
        {
            descriptor.LastError = DescribeError(ex);
            _metadataStore.SaveMetadata(descriptor);
            AppLogger.LogException(ex, StringTable.FqC());
            return new GalriNor.App.Services.Cloud.CloudOperationResult(false, descriptor.LastError, 0, 0, 0, 0, 0, null);
        }
    }

    /// <summary>
    /// Pulls cloud files into a whole sync root and keeps a manifest of them. The flow follows
    /// DownloadIntoFolderAsync with three differences. Conflicts are also written as ConflictRecord
    /// entries in the manifest. Side copies are made per file, next to the original, rather than in
    /// a copy folder. The root must pass IsSeltaNoFolder rather than IsValid.
    /// </summary>
    public async Task<GalriNor.App.Services.Cloud.CloudOperationResult> UploadProjectResolvingAsync(
        string? syncRootPath,
        Func<ProjectConflict, Task<CloudConflictResolution>> resolveConflict,
        IProgress<SyncProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var syncRootValidation = _folderValidator.ValidateFolder(syncRootPath);
        // The failure message prefers the validator's warning text and falls back to its status
        // text when the warning is empty.
        if (!syncRootValidation.IsSeltaNoFolder || string.IsNullOrWhiteSpace(syncRootValidation.RootPath))
        {
            return new GalriNor.App.Services.Cloud.CloudOperationResult(
                false,
                syncRootValidation.WarningText.Length > 0 ? syncRootValidation.WarningText : syncRootValidation.StatusText,
                0, 0, 0, 0, 0, null);
        }

        var credential = await _authService.GetCredentialAsync(false, cancellationToken).ConfigureAwait(false);
        if (credential is null)
        {
            return new GalriNor.App.Services.Cloud.CloudOperationResult(false, StringTable.FqD(), 0, 0, 0, 0, 0, null);
        }

        // Loaded outside the try block, so the catch can store LastError in it.
        var descriptor = _manifestStore.LoadManifest(syncRootValidation.RootPath!);

        try
        {
            // A recorded root folder id is reused; ListProjectsAsync is asked for one only when it
            // is blank. The file listing on the next line takes only the credential, not this id.
            var cloudRootFolderId = descriptor.CloudRootFolderId;
            if (string.IsNullOrWhiteSpace(cloudRootFolderId))
            {
                cloudRootFolderId = await _driveSync.ListProjectsAsync(credential, cancellationToken).ConfigureAwait(false);
            }

            var cloudFiles = await _driveSync.ListRemoteProjectsAsync(credential, cancellationToken).ConfigureAwait(false);

            var divergent = new List<string>();
            // Divergence scan, as in the per-project pull but comparing manifest Hash values.
            // Paths for which ManifestExists returns true are left out here and in the download
            // loop. Each divergent file also gets a ConflictRecord at once, so the record is saved
            // even when the caller then aborts with First.
            foreach (var file in cloudFiles)
            {
                if (_manifestStore.ManifestExists(file.RelativePath))
                {
                    continue;
                }

                var localPath = Path.Combine(syncRootValidation.RootPath!, file.RelativePath.Replace('/', Path.DirectorySeparatorChar));
                if (!IsInsideFolder(syncRootValidation.RootPath!, localPath) || !File.Exists(localPath))
                {
                    continue;
                }

                var localChecksum = _manifestStore.GetManifestDirectory(localPath);
                descriptor.Files.TryGetValue(file.RelativePath, out var knownLocal);
                var localDiffersFromBase = knownLocal is null || !string.Equals(localChecksum, knownLocal.Hash, StringComparison.OrdinalIgnoreCase);
                var cloudDiffersFromBase = knownLocal is null || !string.Equals(NormalizeChecksum(file.Md5Checksum), NormalizeChecksum(knownLocal.CloudChecksum), StringComparison.OrdinalIgnoreCase);
                if (localDiffersFromBase && cloudDiffersFromBase)
                {
                    divergent.Add(file.RelativePath);
                    AddConflict(descriptor, file.RelativePath, StringTable.Fqd(), localPath, null);
                }
            }

            // The conflict handed to the resolver carries a fixed string-table name, the root path
            // and the root folder id found above.
            var decision = divergent.Count > 0
                ? await resolveConflict(new ProjectConflict(StringTable.FqE(), divergent, syncRootValidation.RootPath!, cloudRootFolderId!)).ConfigureAwait(false)
                : CloudConflictResolution.Second;
            // First and FirstAlt behave as in DownloadIntoFolderAsync, but the manifest is saved
            // instead, keeping the ConflictRecord entries added during the scan.
            if (decision == CloudConflictResolution.First)
            {
                descriptor.LastError = StringTable.FQy();
                _manifestStore.SaveManifest(syncRootValidation.RootPath!, descriptor);
                return new GalriNor.App.Services.Cloud.CloudOperationResult(false, descriptor.LastError, 0, 0, 0, 0, divergent.Count, null);
            }

            if (decision == CloudConflictResolution.FirstAlt)
            {
                descriptor.LastError = StringTable.FQZ();
                _manifestStore.SaveManifest(syncRootValidation.RootPath!, descriptor);
                return new GalriNor.App.Services.Cloud.CloudOperationResult(true, StringTable.FQz(), 0, 0, 0, 0, divergent.Count, null);
            }

            var downloaded = 0;
            var skipped = 0;
            var completed = 0;

            foreach (var cloudFile in cloudFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (_manifestStore.ManifestExists(cloudFile.RelativePath))
                {
                    continue;
                }

                var localPath = Path.Combine(syncRootValidation.RootPath!, cloudFile.RelativePath.Replace('/', Path.DirectorySeparatorChar));
                if (!IsInsideFolder(syncRootValidation.RootPath!, localPath))
                {
                    continue;
                }

                descriptor.Files.TryGetValue(cloudFile.RelativePath, out var knownLocal);

                // Skipped only when the file exists, has a record, and neither the cloud MD5 nor
                // the local hash has moved since the recorded sync; progress still advances for
                // it.
                if (File.Exists(localPath)
                    && knownLocal is not null
                    && string.Equals(NormalizeChecksum(cloudFile.Md5Checksum), NormalizeChecksum(knownLocal.CloudChecksum), StringComparison.OrdinalIgnoreCase)
                    && string.Equals(_manifestStore.GetManifestDirectory(localPath), knownLocal.Hash, StringComparison.OrdinalIgnoreCase))
                {
                    skipped++;
                    completed++;
                    progress?.Report(new SyncProgress(
                        StringTable.Fqe(),
                        cloudFile.RelativePath,
                        completed,
                        cloudFiles.Count));
                    continue;
                }

                // Chooses where the download goes. A divergent file that exists locally is either
                // kept while the cloud copy goes to a side path (SecondAlt), or copied beside
                // itself under the device name and backed up before being overwritten (any other
                // decision). A non-divergent existing file is backed up only under Second; under
                // SecondAlt it is overwritten without a backup.
                var restorePath = localPath;
                if (File.Exists(localPath) && divergent.Contains(cloudFile.RelativePath, StringComparer.OrdinalIgnoreCase))
                {
                    if (decision == CloudConflictResolution.SecondAlt)
                    {
                        // The side path stays in the same folder and keeps the extension: for
                        // /r/a/plan.txt the copy lands in /r/a under a name built from plan, the
                        // FqF suffix, the current local time and .txt.
                        restorePath = BuildConflictCopyPath(localPath, StringTable.FqF());
                    }
                    else
                    {
                        // LoadOrCreate is called once per conflicting file; PreserveConflictCopy
                        // falls back to the machine name when the device name is blank.
                        PreserveConflictCopy(localPath, syncRootValidation.RootPath!, _deviceIdentityStore.LoadOrCreate().DeviceName);
                    }
                }
                else if (File.Exists(localPath) && decision == CloudConflictResolution.Second)
                {
                    BackupLocalFile(localPath, syncRootValidation.RootPath!);
                }

                await _driveSync.DownloadFileAsync(credential, cloudFile.FileId, restorePath, cancellationToken).ConfigureAwait(false);
                var info = new FileInfo(restorePath);
                var checksum = _manifestStore.GetManifestDirectory(restorePath);
                // The tracked base is updated, and the file's conflict record dropped, only when the
                // download replaced the local file. A side copy leaves the old base and adds a
                // conflict record pointing at both paths.
                if (string.Equals(restorePath, localPath, StringComparison.OrdinalIgnoreCase))
                {
                    descriptor.Conflicts.RemoveAll(conflict => string.Equals(conflict.RelativePath, cloudFile.RelativePath, StringComparison.OrdinalIgnoreCase));
                    descriptor.Files[cloudFile.RelativePath] = new TrackedFile
                    {
                        RelativePath = cloudFile.RelativePath,
                        CloudFileId = cloudFile.FileId,
                        Size = info.Length,
                        ModifiedAt = info.LastWriteTimeUtc,
                        Hash = checksum,
                        CloudChecksum = NormalizeChecksum(cloudFile.Md5Checksum),
                        CloudModifiedAt = cloudFile.ModifiedAt,
                        LastDownloadedAt = DateTimeOffset.UtcNow
                    };
                }
                else
                {
                    AddConflict(descriptor, cloudFile.RelativePath, StringTable.Fqf(), localPath, restorePath);
                }

                downloaded++;
                completed++;
                progress?.Report(new SyncProgress(
                    StringTable.Fqe(),
                    cloudFile.RelativePath,
                    completed,
                    cloudFiles.Count));
            }

            // The root id is saved for later pulls. LastError is set while any ConflictRecord
            // remains, yet the result still reports success; its conflict count is the manifest's
            // whole list, records from earlier runs included.
            descriptor.CloudRootFolderId = cloudRootFolderId;
            descriptor.LastPulledAt = DateTimeOffset.UtcNow;
            descriptor.LastError = descriptor.Conflicts.Count > 0 ? StringTable.FqG() : string.Empty;
            _manifestStore.SaveManifest(syncRootValidation.RootPath!, descriptor);
            var status = descriptor.Conflicts.Count > 0
                ? StringTable.FqH() + descriptor.Conflicts.Count + StringTable.Fqh() + downloaded + StringTable.dci() + skipped + StringTable.aRH()
                : StringTable.Fqg() + downloaded + StringTable.dci() + skipped + StringTable.aRH();
            return new GalriNor.App.Services.Cloud.CloudOperationResult(true, status, 0, 0, downloaded, skipped, descriptor.Conflicts.Count, null);
        }
        catch (Exception ex)
        {
            descriptor.LastError = DescribeError(ex);
            _manifestStore.SaveManifest(syncRootValidation.RootPath!, descriptor);
            AppLogger.LogException(ex, StringTable.FqI());
            return new GalriNor.App.Services.Cloud.CloudOperationResult(false, descriptor.LastError, 0, 0, 0, 0, 0, null);
        }
    }

    /// <summary>
    /// Pushes the files of one project folder to the cloud folder found by project name and updates
    /// the per-project metadata. The project file must exist and lie inside the projects folder.
    /// For each file: an unchanged file already in the cloud is skipped, a file changed on both
    /// sides is flagged as a conflict and not uploaded, and any other file is uploaded as new or as
    /// an update.
    /// </summary>
    public async Task<GalriNor.App.Services.Cloud.CloudOperationResult> DownloadProjectAsync(
        string? projectPath,
        IProgress<SyncProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(projectPath) || !File.Exists(projectPath))
        {
            return new GalriNor.App.Services.Cloud.CloudOperationResult(false, StringTable.Fqi(), 0, 0, 0, 0, 0, null);
        }

        if (!_storageRoots.IsInsideProjectsFolder(projectPath))
        {
            return new GalriNor.App.Services.Cloud.CloudOperationResult(false, StringTable.FqJ(), 0, 0, 0, 0, 0, null);
        }

        var credential = await _authService.GetCredentialAsync(false, cancellationToken).ConfigureAwait(false);
        if (credential is null)
        {
            return new GalriNor.App.Services.Cloud.CloudOperationResult(false, StringTable.Fqj(), 0, 0, 0, 0, 0, null);
        }

        var projectName = GetProjectName(projectPath);
        var localProjectPath = GetProjectFolder(projectPath);
        var descriptor = _metadataStore.LoadMetadata(projectName);
        // Called outside the try block, so an exception from it reaches the caller instead of
        // being recorded in LastError; its Email is stored as LastSyncAccount.
        var account = await _authService.AuthenticateAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // The cloud folder is looked up by project name on every push, and the result
            // overwrites any recorded CloudFolderId.
            var rootFolderId = await _driveSync.ListFilesAsync(credential, projectName, cancellationToken).ConfigureAwait(false);

            descriptor.CloudFolderId = rootFolderId;
            descriptor.LastSyncAccount = account.Email ?? string.Empty;

            var localRelativePaths = _metadataStore.ListMetadataFiles(localProjectPath);

            var existingRemoteFiles = await _driveSync.ListRemoteFilesAsync(credential, rootFolderId, cancellationToken).ConfigureAwait(false);
            // Remote files are keyed by relative path, ignoring case; ToDictionary throws when two
            // remote paths differ only in case, and the catch turns that into a failed result.
            var existingRemoteFileMap = existingRemoteFiles.ToDictionary(
                static file => file.RelativePath,
                StringComparer.OrdinalIgnoreCase);

            var uploadedFiles = 0;
            var updatedFiles = 0;
            var skippedFiles = 0;
            var completed = 0;
            foreach (var localFile in localRelativePaths)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var relativePath = GetRelativePath(localProjectPath, localFile);
                var checksum = _metadataStore.GetMetadataFileName(localFile);
                var info = new FileInfo(localFile);
                descriptor.Files.TryGetValue(relativePath, out var trackedFile);
                existingRemoteFileMap.TryGetValue(relativePath, out var existingRemoteFile);
                // A remote conflict needs a record with a non-blank cloud checksum that no longer
                // matches the cloud MD5. An untracked local file whose path already exists in the
                // cloud is therefore not a conflict: it is uploaded using the remote file's id.
                var remoteConflict = existingRemoteFile is not null && trackedFile is not null
                    && !string.IsNullOrWhiteSpace(trackedFile.CloudChecksum)
                    && !string.Equals(NormalizeChecksum(existingRemoteFile.Md5Checksum), NormalizeChecksum(trackedFile.CloudChecksum), StringComparison.OrdinalIgnoreCase);
                var localChanged = trackedFile is null || !string.Equals(checksum, trackedFile.LocalChecksum, StringComparison.OrdinalIgnoreCase);

                // An unchanged local file is skipped whenever a remote copy exists, even if that
                // copy changed in the cloud; when no remote copy is listed, the file is uploaded
                // again.
                if (!localChanged && existingRemoteFile is not null)
                {
                    skippedFiles++;
                    completed++;
                    progress?.Report(new SyncProgress(StringTable.FqK(), relativePath, completed, localRelativePaths.Count));
                    continue;
                }

                // A conflicting file gets Conflict set on its record and is not uploaded; it does
                // not advance completed, so progress can end below the total.
                if (remoteConflict && localChanged)
                {
                    if (trackedFile is null)
                    {
                        trackedFile = new ProjectFileState { RelativePath = relativePath };
                    }

                    trackedFile.Conflict = true;
                    descriptor.Files[relativePath] = trackedFile;
                    continue;
                }

                // The file id passed is the recorded cloud id first, then the id of the listed
                // remote file, or null when neither exists.
                var remoteFile = await _driveSync.UploadFileAsync(
                    credential,
                    rootFolderId,
                    relativePath,
                    localFile,
                    trackedFile?.CloudFileId ?? existingRemoteFile?.FileId,
                    cancellationToken).ConfigureAwait(false);
                // A file counts as new only when there is neither a recorded cloud id nor a listed
                // remote file; a file recorded with an id but no longer listed in the cloud counts
                // as updated.
                if (trackedFile?.CloudFileId is null && existingRemoteFile is null)
                {
                    uploadedFiles++;
                }
                else
                {
                    updatedFiles++;
                }

                // The new record takes its cloud checksum, size and time from the upload response,
                // so the next push treats this state as the base; Conflict is cleared.
                descriptor.Files[relativePath] = new ProjectFileState
                {
                    RelativePath = relativePath,
                    CloudFileId = remoteFile.FileId,
                    LocalChecksum = checksum,
                    CloudChecksum = NormalizeChecksum(remoteFile.Md5Checksum),
                    LocalSize = info.Length,
                    CloudSize = remoteFile.SizeBytes,
                    LastUploadTimestamp = DateTimeOffset.UtcNow,
                    LocalModifiedAt = info.LastWriteTimeUtc,
                    CloudModifiedAt = remoteFile.ModifiedAt,
                    Conflict = false
                };
                completed++;
                progress?.Report(new SyncProgress(StringTable.FqK(), relativePath, completed, localRelativePaths.Count));
            }

            // Counted over all records, so conflicts flagged on earlier pushes and not resolved
            // since keep Dirty set and the result unsuccessful.
            var conflictCount = descriptor.Files.Values.Count(static file => file.Conflict);
            descriptor.LastPushedAt = DateTimeOffset.UtcNow;
            descriptor.Dirty = conflictCount > 0;
            descriptor.LastError = conflictCount > 0 ? StringTable.Fqk() : string.Empty;
            _metadataStore.SaveMetadata(descriptor);

            var status = conflictCount == 0
                ? StringTable.FqL() + uploadedFiles + StringTable.Fql() + updatedFiles + StringTable.dci() + skippedFiles + StringTable.aRH()
                : StringTable.FqM() + conflictCount + StringTable.Fqm();
            // Success means no conflict is recorded; the project path itself is returned as the
            // path to show.
            return new GalriNor.App.Services.Cloud.CloudOperationResult(
                conflictCount == 0,
                status,
                uploadedFiles,
                updatedFiles,
                0,
                skippedFiles,
                conflictCount,
                projectPath);
        }
        catch (Exception ex)
        {
            descriptor.LastError = DescribeError(ex);
            _metadataStore.SaveMetadata(descriptor);
            AppLogger.LogException(ex, StringTable.FqN());
            return new GalriNor.App.Services.Cloud.CloudOperationResult(false, descriptor.LastError, 0, 0, 0, 0, 0, null);
        }
    }

    /// <summary>
    /// Pushes every local file under a valid sync root into the cloud root folder and keeps the
    /// manifest in step. Conflicts are stored as ConflictRecord entries rather than flags. A record
    /// is dropped once its file is gone or has been uploaded, and after the local save the manifest
    /// file itself is uploaded.
    /// </summary>
    public async Task<GalriNor.App.Services.Cloud.CloudOperationResult> UploadProjectAsync(
        string? syncRootPath,
        IProgress<SyncProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Unlike the pull into a sync root, this requires IsValid rather than IsSeltaNoFolder.
        var syncRootValidation = _folderValidator.ValidateFolder(syncRootPath);
        if (!syncRootValidation.IsValid)
        {
            return new GalriNor.App.Services.Cloud.CloudOperationResult(
                false,
                syncRootValidation.WarningText.Length > 0 ? syncRootValidation.WarningText : syncRootValidation.StatusText,
                0, 0, 0, 0, 0, null);
        }

        var rootPath = syncRootValidation.RootPath!;

        var credential = await _authService.GetCredentialAsync(false, cancellationToken).ConfigureAwait(false);
        if (credential is null)
        {
            return new GalriNor.App.Services.Cloud.CloudOperationResult(false, StringTable.Fqn(), 0, 0, 0, 0, 0, null);
        }

        var descriptor = _manifestStore.LoadManifest(rootPath);
        var account = await _authService.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
        var deviceIdentity = _deviceIdentityStore.LoadOrCreate();

        try
        {
            // The root folder id is fetched on every push and replaces the recorded one, together
            // with the account email and this device's name.
            var rootFolderId = await _driveSync.ListProjectsAsync(credential, cancellationToken).ConfigureAwait(false);

            descriptor.CloudRootFolderId = rootFolderId;
            descriptor.LastSyncAccount = account.Email ?? string.Empty;
            descriptor.LastDeviceName = deviceIdentity.DeviceName;

            var existingRemoteFiles = await _driveSync.ListRemoteProjectsAsync(credential, cancellationToken).ConfigureAwait(false);
            var existingRemoteFileMap = existingRemoteFiles.ToDictionary(
                static file => file.RelativePath,
                StringComparer.OrdinalIgnoreCase);

            // The manifest file itself is left out of the per-file loop; it is uploaded on its own
            // at the end.
            var localFiles = _manifestStore.ListManifests(rootPath)
                .Where(localPath => !IsManifestFile(rootPath, localPath))
                .ToArray();
            // Conflict records whose file no longer exists under the root are pruned before the
            // loop, so deleting a conflicted local file clears its record.
            descriptor.Conflicts.RemoveAll(conflict => !File.Exists(Path.Combine(rootPath, conflict.RelativePath.Replace('/', Path.DirectorySeparatorChar))));
            var uploadedFiles = 0;
            var updatedFiles = 0;
            var skippedFiles = 0;
            var completed = 0;
            foreach (var localFile in localFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var relativePath = ToRelativePath(rootPath, localFile);
                var checksum = _manifestStore.GetManifestDirectory(localFile);
                var info = new FileInfo(localFile);
                descriptor.Files.TryGetValue(relativePath, out var trackedFile);
                existingRemoteFileMap.TryGetValue(relativePath, out var existingRemoteFile);
                // Besides a hash change, a size change alone marks a file as changed.
                var localChanged = trackedFile is null || !string.Equals(checksum, trackedFile.Hash, StringComparison.OrdinalIgnoreCase) || info.Length != trackedFile.Size;
                var remoteConflict = existingRemoteFile is not null && trackedFile is not null
                    && !string.IsNullOrWhiteSpace(trackedFile.CloudChecksum)
                    && !string.Equals(NormalizeChecksum(existingRemoteFile.Md5Checksum), NormalizeChecksum(trackedFile.CloudChecksum), StringComparison.OrdinalIgnoreCase);

                if (!localChanged && existingRemoteFile is not null)
                {
                    skippedFiles++;
                    completed++;
                    progress?.Report(new SyncProgress(StringTable.FqO(), relativePath, completed, localFiles.Length));
                    continue;
                }

                // A file changed on both sides gets a ConflictRecord (only if none exists yet for
                // its path) and, unlike in the per-project push, still advances progress.
                if (localChanged && remoteConflict)
                {
                    AddConflict(descriptor, relativePath, StringTable.Fqd());
                    completed++;
                    progress?.Report(new SyncProgress(StringTable.FqO(), relativePath, completed, localFiles.Length));
                    continue;
                }

                var remoteFile = await _driveSync.UploadFileAsync(
                    credential,
                    rootFolderId,
                    relativePath,
                    localFile,
                    trackedFile?.CloudFileId ?? existingRemoteFile?.FileId,
                    cancellationToken).ConfigureAwait(false);
                if (trackedFile?.CloudFileId is null && existingRemoteFile is null)
                {
                    uploadedFiles++;
                }
                else
                {
                    updatedFiles++;
                }

                descriptor.Files[relativePath] = new TrackedFile
                {
                    RelativePath = relativePath,
                    CloudFileId = remoteFile.FileId,
                    Size = info.Length,
                    ModifiedAt = info.LastWriteTimeUtc,
                    Hash = checksum,
                    CloudChecksum = NormalizeChecksum(remoteFile.Md5Checksum),
                    CloudModifiedAt = remoteFile.ModifiedAt,
                    LastUploadedAt = DateTimeOffset.UtcNow
                };
                // A successful upload resolves any earlier conflict recorded for the path.
                descriptor.Conflicts.RemoveAll(conflict => string.Equals(conflict.RelativePath, relativePath, StringComparison.OrdinalIgnoreCase));
                completed++;
                progress?.Report(new SyncProgress(StringTable.FqO(), relativePath, completed, localFiles.Length));
            }

            // The manifest is saved before UploadManifestAsync reads the file, so the uploaded
            // copy holds this run's entries but not the entry for the manifest itself, which is
            // added and saved afterwards.
            descriptor.LastPushedAt = DateTimeOffset.UtcNow;
            descriptor.LastError = descriptor.Conflicts.Count > 0 ? StringTable.Fqo() : string.Empty;
            _manifestStore.SaveManifest(rootPath, descriptor);
            await UploadManifestAsync(credential, rootFolderId, rootPath, descriptor, cancellationToken).ConfigureAwait(false);

            // Read after the manifest upload, which does not touch Conflicts.
            var conflictCount = descriptor.Conflicts.Count;
            var status = conflictCount == 0
                ? StringTable.FqP() + uploadedFiles + StringTable.Fql() + updatedFiles + StringTable.dci() + skippedFiles + StringTable.aRH()
                : StringTable.FqM() + conflictCount + StringTable.Fqm();
            return new GalriNor.App.Services.Cloud.CloudOperationResult(
                conflictCount == 0,
                status,
                uploadedFiles,
                updatedFiles,
                0,
                skippedFiles,
                conflictCount,
                null);
        }
        catch (Exception ex)
        {
            descriptor.LastError = DescribeError(ex);
            _manifestStore.SaveManifest(rootPath, descriptor);
            AppLogger.LogException(ex, StringTable.Fqp());
            return new GalriNor.App.Services.Cloud.CloudOperationResult(false, descriptor.LastError, 0, 0, 0, 0, 0, null);
        }
    }

    /// <summary>
    /// Copies a project file together with the rest of its folder into a new, uniquely named folder
    /// under the storage roots and registers metadata for the copy. A blank argument throws
    /// ArgumentException and a missing file throws FileNotFoundException, both before anything is
    /// created.
    /// </summary>
    public GalriNor.App.Services.Cloud.CloudProjectCopyResult ImportProjectFile(string sourceProjectPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceProjectPath, StringTable.eGZ());

        var fullSourcePath = Path.GetFullPath(sourceProjectPath);
        if (!File.Exists(fullSourcePath))
        {
            throw new FileNotFoundException(StringTable.eGz(), fullSourcePath);
        }

        var projectName = Path.GetFileNameWithoutExtension(fullSourcePath);
        // GetUniqueProjectFolder picks the plain name or the first free numbered variant.
        var destinationProjectPath = GetUniqueProjectFolder(projectName);
        var sourceDirectory = Path.GetDirectoryName(fullSourcePath)!;
        Directory.CreateDirectory(destinationProjectPath);

        CopyProjectFolder(sourceDirectory, destinationProjectPath);

        // If the folder copy skipped the project file, for instance because its name matches the
        // excluded file name, the file is copied here on its own.
        var projectFilePath = Path.Combine(destinationProjectPath, Path.GetFileName(fullSourcePath));
        if (!File.Exists(projectFilePath))
        {
            File.Copy(fullSourcePath, projectFilePath, overwrite: false);
        }

        // Metadata is keyed by the copy's base name, which is the same as the source's because the
        // file name is kept.
        var descriptorPath = RegisterProject(projectFilePath);
        return new GalriNor.App.Services.Cloud.CloudProjectCopyResult(
            Path.GetFileNameWithoutExtension(projectFilePath),
            destinationProjectPath,
            projectFilePath,
            descriptorPath);
    }

    /// <summary>
    /// Loads the record for the file's base name, sets ProjectName on it and saves it, then returns
    /// the store's path for that name.
    /// </summary>
    public string RegisterProject(string projectPath)
    {
        var projectName = GetProjectName(projectPath);
        var descriptor = _metadataStore.LoadMetadata(projectName);
        descriptor.ProjectName = projectName;
        _metadataStore.SaveMetadata(descriptor);
        return _metadataStore.GetMetadataPath(projectName);
    }

    /// <summary>
    /// Returns the same path as RegisterProject, without loading or saving anything.
    /// </summary>
    public string GetStateFilePath(string projectPath)
    {
        var projectName = GetProjectName(projectPath);
        return _metadataStore.GetMetadataPath(projectName);
    }

    /// <summary>
    /// Status for a listed cloud project, first match wins: no local file, any conflict flag, local
    /// changes, otherwise in sync, each mapped to its own string-table text.
    /// </summary>
    private string GetLocalStatus(CloudItemInfo project)
    {
        if (string.IsNullOrWhiteSpace(project.LocalProjectFilePath))
        {
            return StringTable.egA();
        }

        var descriptor = _metadataStore.LoadMetadata(project.Name);
        if (descriptor.Files.Values.Any(static file => file.Conflict))
        {
            return StringTable.ega();
        }

        if (HasLocalChanges(project.LocalProjectFilePath, descriptor))
        {
            return StringTable.egB();
        }

        return StringTable.egb();
    }

    /// <summary>
    /// Counts local files whose hash or size differs from the manifest, or that have no entry at
    /// all. The manifest file is left out, as in the upload. Any I/O error yields 0, which makes
    /// the state look clean.
    /// </summary>
    private int CountPendingFiles(string rootPath, SyncDatabase descriptor)
    {
        try
        {
            var count = 0;
            foreach (var localFile in _manifestStore.ListManifests(rootPath)
                .Where(localPath => !IsManifestFile(rootPath, localPath)))
            {
                var relativePath = ToRelativePath(rootPath, localFile);
                var checksum = _manifestStore.GetManifestDirectory(localFile);
                var info = new FileInfo(localFile);
                if (!descriptor.Files.TryGetValue(relativePath, out var tracked)
                    || !string.Equals(checksum, tracked.Hash, StringComparison.OrdinalIgnoreCase)
                    || info.Length != tracked.Size)
                {
                    count++;
                }
            }

            return count;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Uploads the manifest file into the cloud root and records it in the manifest under its own
    /// relative path. If the file does not exist, nothing is uploaded or recorded. A previously
    /// recorded cloud id is passed, so the same remote file is targeted.
    /// </summary>
    private async Task UploadManifestAsync(Google.Apis.Auth.OAuth2.UserCredential credential, string folderId, string rootPath, SyncDatabase descriptor, CancellationToken cancellationToken)
    {
        var descriptorPath = _manifestStore.GetManifestPath(rootPath);
        if (!File.Exists(descriptorPath))
        {
            return;
        }

        var relativePath = ToRelativePath(rootPath, descriptorPath);
        var remote = await _driveSync.UploadFileAsync(
            credential,
            folderId,
            relativePath,
            descriptorPath,
            descriptor.Files.TryGetValue(relativePath, out var tracked) ? tracked.CloudFileId : null,
            cancellationToken).ConfigureAwait(false);
        var info = new FileInfo(descriptorPath);
        // The hash stored here is of the file before the save on the next line rewrites it with
        // this new entry.
        descriptor.Files[relativePath] = new TrackedFile
        {
            RelativePath = relativePath,
            CloudFileId = remote.FileId,
            Size = info.Length,
            ModifiedAt = info.LastWriteTimeUtc,
            Hash = _manifestStore.GetManifestDirectory(descriptorPath),
            CloudChecksum = NormalizeChecksum(remote.Md5Checksum),
            CloudModifiedAt = remote.ModifiedAt,
            LastUploadedAt = DateTimeOffset.UtcNow
        };
        _manifestStore.SaveManifest(rootPath, descriptor);
    }

    /// <summary>
    /// Keeps at most one record per relative path, compared ignoring case. A second call for a path
    /// already recorded changes nothing: its reason and paths are dropped and the first record's
    /// timestamp stays.
    /// </summary>
    private static void AddConflict(SyncDatabase descriptor, string relativePath, string reason, string? localPath = null, string? conflictCopyPath = null)
    {
        if (descriptor.Conflicts.Any(conflict => string.Equals(conflict.RelativePath, relativePath, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        descriptor.Conflicts.Add(new ConflictRecord(
            relativePath,
            reason,
            DateTimeOffset.UtcNow,
            localPath,
            conflictCopyPath));
    }

    /// <summary>
    /// Computes the candidate's path relative to the root and rejects anything not strictly below
    /// it. With root /r: /r/a/b gives a/b and passes; /r itself gives . and fails; /r/../x gives
    /// ../x and fails. A path on another Windows drive comes back rooted and fails. A name that
    /// merely starts with two dots, such as ..cache, still passes.
    /// </summary>
    private static bool IsInsideFolder(string rootPath, string candidatePath)
    {
        var relative = Path.GetRelativePath(Path.GetFullPath(rootPath), Path.GetFullPath(candidatePath));
        return !Path.IsPathRooted(relative)
            && relative != "."
            && relative != ".."
            && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal);
    }

    /// <summary>
    /// Compares the root-relative path, with forward slashes, against a fixed string-table path,
    /// ignoring case; only that exact relative path matches.
    /// </summary>
    private static bool IsManifestFile(string rootPath, string filePath)
    {
        return string.Equals(
            ToRelativePath(rootPath, filePath),
            StringTable.egC(),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds a path in the same folder from the original name, a string-table part, the suffix
    /// with spaces turned into underscores, another string-table part, the current local time as
    /// text and the original extension. A blank suffix takes a default from the string table.
    /// Example: /r/a/plan.txt with suffix My PC gives a file in /r/a whose name starts with plan,
    /// contains My_PC and ends with .txt.
    /// </summary>
    private static string BuildConflictCopyPath(string path, string suffix)
    {
        var directoryPath = Path.GetDirectoryName(path) ?? string.Empty;
        var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        var timestamp = DateTimeOffset.Now.ToString();
        var safeSuffix = string.IsNullOrWhiteSpace(suffix)
            ? StringTable.egD()
            : suffix.Trim().Replace(' ', '_');

        return Path.Combine(directoryPath, $"{fileNameWithoutExtension}{StringTable.egd()}{safeSuffix}{StringTable.BBk()}{timestamp}{extension}");
    }

    /// <summary>
    /// Copies the local file beside itself under a device-labelled name, then also backs it up
    /// under the root. File.Copy without overwrite throws IOException if that name already exists,
    /// for example when two copies of the same file get the same time text.
    /// </summary>
    private static void PreserveConflictCopy(string sourcePath, string rootPath, string deviceName)
    {
        var destinationPath = BuildConflictCopyPath(sourcePath, string.IsNullOrWhiteSpace(deviceName) ? Environment.MachineName : deviceName);
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        File.Copy(sourcePath, destinationPath, overwrite: false);
        BackupLocalFile(sourcePath, rootPath);
    }

    /// <summary>
    /// Returns true as soon as any local file has no record or a different checksum, and also on
    /// any exception. Only files present on disk are examined, so a tracked file deleted locally
    /// does not count; unlike CountPendingFiles, sizes are not compared.
    /// </summary>
    private bool HasLocalChanges(string localPath, ProjectState descriptor)
    {
        try
        {
            var projectFolder = GetProjectFolder(localPath);
            foreach (var localFile in _metadataStore.ListMetadataFiles(projectFolder))
            {
                var relativePath = GetRelativePath(projectFolder, localFile);
                var checksum = _metadataStore.GetMetadataFileName(localFile);
                if (!descriptor.Files.TryGetValue(relativePath, out var tracked)
                    || !string.Equals(checksum, tracked.LocalChecksum, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        catch
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Prefers the file named after the project (the name plus a string-table suffix) in its
    /// resolved folder. Otherwise it returns the first top-level file matching the string-table
    /// pattern, in whatever order the file system lists them, or null when the folder does not
    /// exist.
    /// </summary>
    private string? FindDescriptorPath(string projectName)
    {
        var projectFolder = _storageRoots.ResolvePath(projectName);
        var descriptorPath = Path.Combine(projectFolder, projectName + StringTable.bdS());
        if (File.Exists(descriptorPath))
        {
            return descriptorPath;
        }

        if (!Directory.Exists(projectFolder))
        {
            return null;
        }

        return Directory.EnumerateFiles(projectFolder, StringTable.dmO(), SearchOption.TopDirectoryOnly).FirstOrDefault();
    }

    /// <summary>
    /// Tries the plain resolved name, then the name with a string-table part and 1 through 999
    /// appended, and returns the first folder that does not exist: when the plain one and the one
    /// ending in 1 both exist, the one ending in 2 is chosen. When all 999 variants are taken, an
    /// IOException is thrown.
    /// </summary>
    private string GetUniqueProjectFolder(string projectName)
    {
        var basePath = _storageRoots.ResolvePath(projectName);
        if (!Directory.Exists(basePath))
        {
            return basePath;
        }

        for (var suffix = 1; suffix < 1000; suffix++)
        {
            var candidate = _storageRoots.ResolvePath(projectName + StringTable.egE() + suffix.ToString());
            if (!Directory.Exists(candidate))
            {
                return candidate;
            }
        }

        throw new IOException(StringTable.ege());
    }

    /// <summary>
    /// Runs in two passes: first it recreates the directory tree, then it copies the files. Any
    /// directory or file whose relative path has a segment equal to the egf string-table name is
    /// skipped, which keeps out the tree that BackupLocalFile writes under that same name; files
    /// named by the egF entry are skipped anywhere. With overwrite off, File.Copy throws on a
    /// destination file that already exists.
    /// </summary>
    private static void CopyProjectFolder(string sourceProjectFolder, string destinationProjectFolder)
    {
        foreach (var directory in Directory.EnumerateDirectories(sourceProjectFolder, StringTable.bW(), SearchOption.AllDirectories))
        {
            var relativeDirectory = Path.GetRelativePath(sourceProjectFolder, directory);
            if (relativeDirectory.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Any(static part =>
                string.Equals(part, StringTable.egf(), StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            Directory.CreateDirectory(Path.Combine(destinationProjectFolder, relativeDirectory));
        }

        foreach (var file in Directory.EnumerateFiles(sourceProjectFolder, StringTable.bW(), SearchOption.AllDirectories))
        {
            var relativePath = Path.GetRelativePath(sourceProjectFolder, file);
            if (relativePath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Any(static part =>
                string.Equals(part, StringTable.egf(), StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            if (string.Equals(Path.GetFileName(file), StringTable.egF(), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var destinationPath = Path.Combine(destinationProjectFolder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            File.Copy(file, destinationPath, overwrite: false);
        }
    }

    /// <summary>
    /// Copies the file to a path made of the root, the egf and egG string-table folders, the
    /// current UTC time as text, and the file's path relative to the root, creating folders as
    /// needed and overwriting a same-named backup. Example: /r/a/b.txt under root /r ends up at
    /// a/b.txt inside that time-named folder.
    /// </summary>
    private static void BackupLocalFile(string localPath, string rootPath)
    {
        var conflictFolder = Path.Combine(
            rootPath,
            StringTable.egf(),
            StringTable.egG(),
            DateTimeOffset.UtcNow.ToString());
        var relativePath = Path.GetRelativePath(rootPath, localPath);
        var conflictPath = Path.Combine(conflictFolder, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(conflictPath)!);
        File.Copy(localPath, conflictPath, overwrite: true);
    }

    /// <summary>
    /// Builds a sibling folder named after the project folder plus a string-table part and the
    /// current local DateTime ticks; /p/Site gives a folder in /p whose name starts with Site.
    /// </summary>
    private static string GetCopyFolderPath(string projectPath)
    {
        var parent = Path.GetDirectoryName(projectPath) ?? projectPath;
        var name = Path.GetFileName(projectPath);
        return Path.Combine(parent, $"{name}{StringTable.egE()}{DateTime.Now.Ticks}");
    }

    private static string? FindProjectFile(string projectFolder)
    {
        if (!Directory.Exists(projectFolder))
        {
            return null;
        }

        return Directory.EnumerateFiles(projectFolder, StringTable.dmO(), SearchOption.TopDirectoryOnly).FirstOrDefault();
    }

    private static string GetProjectName(string projectPath)
    {
        return Path.GetFileNameWithoutExtension(projectPath);
    }

    /// <summary>
    /// Throws InvalidOperationException when the path has no directory part, such as a root path,
    /// instead of returning null.
    /// </summary>
    private static string GetProjectFolder(string localPath)
    {
        return Path.GetDirectoryName(localPath) ?? throw new InvalidOperationException(StringTable.egg());
    }

    private static string SanitizeFolderName(string? projectName)
    {
        // Blank input becomes the fallback value; otherwise the name is trimmed and every
        // character invalid in a file name becomes an underscore, so Site/North with a trailing
        // space becomes Site_North.
        var value = string.IsNullOrWhiteSpace(projectName) ? StringTable.ug() : projectName.Trim();
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(invalid, '_');
        }

        return string.IsNullOrWhiteSpace(value) ? StringTable.ug() : value;
    }

    private static string GetRelativePath(string rootPath, string filePath)
    {
        // Converts backslashes to forward slashes so local keys match the cloud RelativePath form
        // used in the records; ToRelativePath below does the same.
        return Path.GetRelativePath(rootPath, filePath).Replace('\\', '/');
    }

    private static string ToRelativePath(string rootPath, string fullFilePath)
    {
        return Path.GetRelativePath(rootPath, fullFilePath).Replace('\\', '/');
    }

    /// <summary>
    /// A null checksum becomes empty, so a missing cloud MD5 equals a missing recorded checksum in
    /// every comparison above.
    /// </summary>
    private static string NormalizeChecksum(string? checksum) => checksum ?? string.Empty;

    /// <summary>
    /// A null timestamp prints a string-table placeholder; any other value is shown in local time
    /// in the current culture's format.
    /// </summary>
    private static string FormatTimestamp(DateTimeOffset? value) => value?.ToLocalTime().ToString() ?? StringTable.egH();

    /// <summary>
    /// A message containing any of three string-table fragments, ignoring case, collapses to one
    /// fixed text; any other message is kept whole behind a string-table prefix.
    /// </summary>
    private static string DescribeError(Exception ex)
    {
        var message = ex.Message;
        if (message.Contains(StringTable.Efq(), StringComparison.OrdinalIgnoreCase)
            || message.Contains(StringTable.EfR(), StringComparison.OrdinalIgnoreCase)
            || message.Contains(StringTable.Efr(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.EfS();
        }

        return StringTable.egh() + message;
    }
}
