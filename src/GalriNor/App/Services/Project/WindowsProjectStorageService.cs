/*
 * Desktop implementation of project storage. The storage root is the user's Documents folder, or
 * the current directory when that folder is not available. Paths pass through unchanged, folder
 * bookkeeping is a no-op, and saving a project only ensures its directory exists.
 */
using GalriNor.App.Models;

namespace GalriNor.App.Services.Project;

public sealed class WindowsProjectStorageService : IProjectStorageService
{
    public bool IsAndroidPublicStorage => false;

    public string GetStorageRoot()
    {
        string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // GetFolderPath can return an empty string when the folder is not available, hence the
        // fallback.
        return string.IsNullOrWhiteSpace(folderPath) ? Environment.CurrentDirectory : folderPath;
    }

    public string GetProjectPath(string path)
    {
        return path;
    }

    public string ResolveUniqueProjectName(string requestedProjectName, string parentDirectory)
    {
        return ProjectStorageNaming.ResolveUniqueName(requestedProjectName, parentDirectory);
    }

    /// <summary>
    /// Intentionally empty: no folder registration is kept on this platform.
    /// </summary>
    public void SaveProjectFolder(string folderPath, bool takeOwnership, string? folderBookmark = null)
    {
    }

    public Task SaveProjectAsync(CreateProjectResult result, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(result);
        cancellationToken.ThrowIfCancellationRequested();
        // CreateDirectory does nothing when the directory already exists.
        Directory.CreateDirectory(result.ProjectDirectory);
        return Task.CompletedTask;
    }
}
