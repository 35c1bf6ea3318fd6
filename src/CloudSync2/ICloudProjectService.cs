/*
 * Declares the contract for moving a project between a local path and cloud storage: listing cloud
 * projects, uploading, downloading and syncing, and reading a project's name and id from its path.
 * The Resolving variants and both sync methods take a callback that gets a ProjectConflict and
 * asynchronously returns a CloudConflictResolution, so the caller settles each conflict while the
 * operation awaits. The long operations accept an optional IProgress<SyncProgress> and a
 * cancellation token.
 */
namespace CloudSync2;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GalriNor.App.Services.Cloud;

public interface ICloudProjectService
{
    ProjectEntry LoadProject(string projectPath);
    SyncStatus ResolveProject(string projectPath);
    Task<MailSettings> GetProjectsAsync(CancellationToken cancellationToken = default(CancellationToken));
    Task InitializeAsync(CancellationToken cancellationToken = default(CancellationToken));
    Task<MailSettings> GetCurrentAsync(CancellationToken cancellationToken = default(CancellationToken));
    ConnectionSettings GetStatus();
    Task<IReadOnlyList<CloudItemInfo>> ListProjectsAsync(CancellationToken cancellationToken = default(CancellationToken));
    /// <summary>
    /// The progress reporter defaults to null and the token to default, so callers may pass only
    /// the path.
    /// </summary>
    Task<CloudOperationResult> UploadProjectAsync(string projectPath, IProgress<SyncProgress> progress = null, CancellationToken cancellationToken = default(CancellationToken));
    Task<CloudOperationResult> UploadProjectResolvingAsync(string projectPath, Func<ProjectConflict, Task<CloudConflictResolution>> conflictResolver, IProgress<SyncProgress> progress = null, CancellationToken cancellationToken = default(CancellationToken));
    Task<CloudOperationResult> DownloadProjectAsync(string projectPath, IProgress<SyncProgress> progress = null, CancellationToken cancellationToken = default(CancellationToken));
    Task<CloudOperationResult> DownloadProjectResolvingAsync(string projectPath, Func<ProjectConflict, Task<CloudConflictResolution>> conflictResolver, IProgress<SyncProgress> progress = null, CancellationToken cancellationToken = default(CancellationToken));
    /// <summary>
    /// Takes a CloudItemInfo, the same type ListProjectsAsync returns, instead of a local path;
    /// SyncProjectToFolderAsync also takes the target folder.
    /// </summary>
    Task<CloudOperationResult> SyncProjectAsync(CloudItemInfo project, Func<ProjectConflict, Task<CloudConflictResolution>> conflictResolver, IProgress<SyncProgress> progress = null, CancellationToken cancellationToken = default(CancellationToken));
    Task<CloudOperationResult> SyncProjectToFolderAsync(CloudItemInfo project, string targetFolder, Func<ProjectConflict, Task<CloudConflictResolution>> conflictResolver, IProgress<SyncProgress> progress = null, CancellationToken cancellationToken = default(CancellationToken));
    Task<string> ReadProjectNameAsync(string projectPath, CancellationToken cancellationToken = default(CancellationToken));
    Task<string> ReadProjectIdAsync(string projectPath, CancellationToken cancellationToken = default(CancellationToken));
}
