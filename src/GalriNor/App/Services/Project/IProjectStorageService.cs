/*
 * Resolves project storage paths and names, records a chosen project folder, and saves a created
 * project asynchronously.
 */
namespace GalriNor.App.Services.Project;

public interface IProjectStorageService
{
    bool IsAndroidPublicStorage { get; }
    string GetStorageRoot();
    string GetProjectPath(string projectName);
    string ResolveUniqueProjectName(string projectFolder, string fileName);
    /// <summary>
    /// folderBookmark is optional and defaults to null.
    /// </summary>
    void SaveProjectFolder(string folderPath, bool isPersistent, string folderBookmark = null);
    Task SaveProjectAsync(GalriNor.App.Models.CreateProjectResult result, CancellationToken cancellationToken = default);
}
