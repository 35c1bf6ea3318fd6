/*
 * Provides the app's file-system helpers: picking a free name for a new item in a folder, deciding
 * whether a folder is protected or is the configured sync root, and deleting files or folders.
 * Deletion first rejects missing targets and, for folders, protected paths. It then sends the item
 * to the recycle bin when UsesRecycleBin is true, or deletes it permanently with a
 * read-only-clearing retry. Failures become a FolderDeleteResult with a message instead of an
 * exception. Path comparison throughout goes through NormalizeDirectory, so trailing separators
 * and letter case don't affect matches.
 */
using Localization;
using GalriNor.App.Services;

namespace Platform;

public static class FileSystemHelper
{
    /// <summary>
    /// Returns the default name when it is free, else the default name plus the suffix and the
    /// first free number from 2 to 999. For example, if the default name and its variant ending in
    /// 2 both exist, the result ends in 3. Only names are compared, not whether an entry is a file
    /// or a folder.
    /// </summary>
    public static string GenerateUniqueName(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            return StringTable.DefaultNewItemName;

        HashSet<string> occupied;
        try
        {
            // Case-insensitive, so an entry differing only in letter case still counts as taken.
            occupied = new HashSet<string>(Directory.EnumerateFileSystemEntries(folderPath)
                .Select(Path.GetFileName),
                StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return StringTable.DefaultNewItemName;
        }

        if (!occupied.Contains(StringTable.DefaultNewItemName))
            return StringTable.DefaultNewItemName;

        const string suffix = " - 副本 ";
        for (var i = 2; i <= 999; i++)
        {
            var candidate = $"{StringTable.DefaultNewItemName}{suffix}{i}";
            if (!occupied.Contains(candidate))
                return candidate;
        }

        // All 998 numbered candidates are taken, so a millisecond timestamp is appended instead;
        // this name is not checked against the folder.
        return $"{StringTable.DefaultNewItemName}{suffix}{DateTime.Now:yyyyMMddHHmmssfff}";
    }

    /// <summary>
    /// parentPath is set to empty before any check so it is assigned on every return path. A root
    /// such as "C:\" has no parent, so GetParent returns null and the method returns false.
    /// </summary>
    public static bool TryGetParentPath(string? path, out string parentPath)
    {
        parentPath = string.Empty;
        if (string.IsNullOrWhiteSpace(path)) return false;

        try
        {
            var parent = Directory.GetParent(path);
            if (parent is null) return false;
            parentPath = parent.FullName;
            return true;
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Any enumeration error, including a missing folder or denied access, reads as empty. Any()
    /// stops after the first entry, so large folders are not fully listed.
    /// </summary>
    public static bool DirectoryHasEntries(string path)
    {
        try
        {
            return Directory.EnumerateFileSystemEntries(path).Any();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Treats a path as protected when it cannot be normalized, is a volume root, equals one of
    /// ProtectedRoots, or matches a StringTable entry after backslashes become forward slashes.
    /// </summary>
    public static bool IsProtectedPath(string path)
    {
        var normalized = NormalizeDirectory(path);
        if (string.IsNullOrWhiteSpace(normalized))
            return true;

        if (IsProtectedRoot(path))
            return true;

        foreach (var root in ProtectedRoots())
        {
            if (SameDirectory(normalized, root))
                return true;
        }

        var slashed = normalized.Replace('\\', '/');
        return slashed.Equals(StringTable.ProtectedPath1, StringComparison.OrdinalIgnoreCase) ||
               slashed.Equals(StringTable.ProtectedPath2, StringComparison.OrdinalIgnoreCase) ||
               slashed.Equals(StringTable.ProtectedPath3, StringComparison.OrdinalIgnoreCase) ||
               slashed.Equals(StringTable.ProtectedPath4, StringComparison.OrdinalIgnoreCase) ||
               slashed.Equals(StringTable.ProtectedPath5, StringComparison.OrdinalIgnoreCase) ||
               slashed.Contains(StringTable.ProtectedPathFragment, StringComparison.OrdinalIgnoreCase) ||
               slashed.StartsWith(StringTable.ProtectedPathPrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Settings are reloaded on every call, and any failure reads as false. Only the sync root
    /// folder itself matches, not folders beneath it.
    /// </summary>
    public static bool IsInSyncRoot(string path)
    {
        try
        {
            var syncRoot = new SettingsStore().Load().CloudSync?.SyncRootPath ?? string.Empty;
            return !string.IsNullOrWhiteSpace(syncRoot) && SameDirectory(path, syncRoot);
        }
        catch
        {
            return false;
        }
    }

    public static FolderInfo GetFolderState(string path) =>
        BuildFolderState(path, true);

    /// <summary>
    /// With checkCloudLock false, both disk checks are skipped and their flags are false. The third
    /// argument is true whenever the recycle bin is not used, meaning deletion is permanent.
    /// </summary>
    public static FolderInfo BuildFolderState(string path, bool checkCloudLock)
    {
        return new FolderInfo(
            path,
            checkCloudLock && DirectoryHasEntries(path),
            !UsesRecycleBin(),
            checkCloudLock && IsInSyncRoot(path),
            checkCloudLock);
    }

    public static FolderDeleteResult DeleteFileOrFolder(string path, bool isDirectory)
    {
        return isDirectory ? DeleteFolder(path) : DeleteFile(path);
    }

    public static FolderDeleteResult DeleteFolder(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            return new FolderDeleteResult(false, StringTable.FolderDoesNotExist);

        // This runs only after the existence check, so a missing protected folder reports that it
        // does not exist, not that it is locked.
        if (IsProtectedPath(path))
            return new FolderDeleteResult(false, StringTable.TargetInDesktopClientCloudDiskLockedPath);

        try
        {
            if (UsesRecycleBin())
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(
                    path,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            else
                DeleteDirectoryWithPathFallback(path);

            return new FolderDeleteResult(true, StringTable.FolderDeletionSucceeded);
        }
        catch (OperationCanceledException)
        {
            return new FolderDeleteResult(false, StringTable.FolderDeletionCanceled);
        }
        catch (Exception ex)
        {
            global::CloudSync2.AppLogger.WriteLog($"删除文件夹失败：{path}；类型={ex.GetType().Name}；错误={ex.Message}");

            // If the folder is still there but now empty, the sync-root hint is appended;
            // otherwise the generic failure text is appended.
            var cloudHint = Directory.Exists(path) &&
                           !DirectoryHasEntries(path)
                ? StringTable.FolderInSyncRootAndroidHint
                : StringTable.OperationFailed;
            return new FolderDeleteResult(
                false,
                StringTable.FolderDeletionFailed + ex.Message + cloudHint);
        }
    }

    public static FolderDeleteResult DeleteFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return new FolderDeleteResult(false, StringTable.FileDoesNotExist);

        try
        {
            if (UsesRecycleBin())
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
                    path,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            else
                DeleteFileWithPathFallback(path);

            return new FolderDeleteResult(true, StringTable.FileDeletionSucceeded);
        }
        catch (OperationCanceledException)
        {
            return new FolderDeleteResult(false, StringTable.FolderDeletionCanceled);
        }
        catch (Exception ex)
        {
            global::CloudSync2.AppLogger.WriteLog($"删除文件失败：{path}；类型={ex.GetType().Name}；错误={ex.Message}");
            return new FolderDeleteResult(false, StringTable.FileDeletionFailed + ex.Message);
        }
    }

    /// <summary>
    /// Polls every 50 ms until the path no longer exists as the expected kind of entry. With the
    /// default 1.5 s timeout that is about 30 checks. TickCount64 is used because it does not jump
    /// when the wall clock changes.
    /// </summary>
    public static async Task<bool> WaitUntilRemovedAsync(
        string path,
        bool expectedDirectory,
        TimeSpan? timeout = default)
    {
        var stopAt = Environment.TickCount64 + (long)(timeout ?? TimeSpan.FromSeconds(1.5)).TotalMilliseconds;
        while (expectedDirectory ? Directory.Exists(path) : File.Exists(path))
        {
            if (Environment.TickCount64 >= stopAt)
                return false;

            await Task.Delay(50);
        }

        return true;
    }

    /// <summary>
    /// The read-only flag is cleared and deletion retried only on UnauthorizedAccessException; any
    /// other error, or a second failure, goes to the caller.
    /// </summary>
    private static void DeleteFileWithPathFallback(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (UnauthorizedAccessException)
        {
            File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
            File.Delete(path);
        }
    }

    /// <summary>
    /// On a first failure, the ReadOnly flag is cleared on every nested entry, errors on single
    /// items are skipped, and the recursive delete runs once more. An exception from that retry
    /// reaches DeleteFolder's catch.
    /// </summary>
    private static void DeleteDirectoryWithPathFallback(string path)
    {
        try
        {
            Directory.Delete(path, recursive: true);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // The first attempt may have removed the folder before it threw, so there is nothing
            // left to retry.
            if (!Directory.Exists(path))
                return;

            foreach (var itemPath in Directory.EnumerateFileSystemEntries(
                         path, "*", SearchOption.AllDirectories))
            {
                try
                {
                    var attrs = File.GetAttributes(itemPath);
                    if ((attrs & FileAttributes.ReadOnly) != 0)
                        File.SetAttributes(itemPath, attrs & ~FileAttributes.ReadOnly);
                }
                catch (Exception inner) when (inner is IOException or UnauthorizedAccessException) { }
            }

            Directory.Delete(path, recursive: true);
        }
    }

    public static bool UsesRecycleBin() =>
        OperatingSystem.IsWindows() && !OperatingSystem.IsAndroid();

    /// <summary>
    /// Lazily yields folders that must never be deleted themselves; subfolders are not covered by
    /// this list. GetFolderPath can yield an empty string for a folder the platform lacks, and that
    /// entry then cannot equal a non-empty normalized path.
    /// </summary>
    private static IEnumerable<string> ProtectedRoots()
    {
        yield return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        yield return StorageBootstrapper.SeltaNoRoot;
        yield return StorageBootstrapper.DefaultProjectsRoot;
        yield return StorageBootstrapper.SupportFilesRoot;
    }

    /// <summary>
    /// Compares the full path with its volume root after trimming separators, so "C:\" and "C:"
    /// both count.
    /// </summary>
    private static bool IsProtectedRoot(string path)
    {
        try
        {
            var fullPath = Path.GetFullPath(path.Trim());
            var root = Path.GetPathRoot(fullPath);
            return !string.IsNullOrWhiteSpace(root) &&
                   fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Equals(
                       root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                       StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Fallback when the path cannot be resolved: at most one slash counts as a root. For
            // example, "/home" has one and is protected, while "/data/x" has two and is not.
            var normalized = path.Trim().Replace('\\', '/').TrimEnd('/');
            return normalized is "" or "/" ||
                   normalized.Count(c => c == '/') <= 1;
        }
    }

    private static bool SameDirectory(string left, string right) =>
        string.Equals(NormalizeDirectory(left), NormalizeDirectory(right),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Trailing separators are trimmed so "C:\a\" and "C:\a" compare equal. Relative paths resolve
    /// against the current directory.
    /// </summary>
    private static string NormalizeDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return string.Empty;

        try
        {
            var expanded = path.Trim();
            if (OperatingSystem.IsAndroid())
                expanded = global::GalriNor.App.Services.Project.
                    AndroidProjectStorageService.NormalizeProjectPath(expanded);
            return Path.GetFullPath(expanded)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch
        {
            // Fallback when full-path resolution throws: only trimming and slash conversion, so
            // results differ in form from the successful branch.
            return path.Trim().Replace('\\', '/').TrimEnd('/');
        }
    }
}
