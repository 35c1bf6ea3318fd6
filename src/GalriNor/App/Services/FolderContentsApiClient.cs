/*
 * Two data records: a folder-delete outcome with message, and a folder path with status flags.
 */
namespace GalriNor.App.Services
{
    public sealed record FolderDeleteResult(bool Succeeded, string Message);
}

namespace Platform
{
    public sealed record FolderInfo(
        string FolderPath,
        bool IsNonEmpty,
        bool IsPermanentDelete,
        bool IsCloudSyncRoot,
        bool IsDirectory = true);
}
