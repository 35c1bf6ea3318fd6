/*
 * Lists what is inside a project folder and creates child folders in it. It merges what System.IO
 * reports with what AndroidSafProjectFileService returns for the same path. ListEntries resolves
 * the path once, collects entries from three sources into one list, then keeps the first entry for
 * each normalized full path. Because local file-system entries are added first, they win over
 * storage-access entries for the same path. Path resolution depends on the injected
 * IProjectStorageService, and most failures become empty, null or logged results rather than
 * exceptions.
 */
#nullable enable

using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using CloudSync2;
using Localization;
using Platform;
using GalriNor.App.Services.Project;
using TiePoints;
using Workflows;

namespace App.BluetoothTransfer;

/// <summary>
/// ビルド別のプロジェクト保存先からプロジェクトフォルダを探索し、新規作成する。
/// </summary>
public sealed class ProjectFileBrowser : IFileLocator
{
    private readonly IProjectStorageService _storageService;

    public ProjectFileBrowser(IProjectStorageService storageService)
    {
        _storageService = storageService;
    }

    /// <summary>
    /// Null or blank input gives an empty string. When normalization throws, the trimmed input is
    /// returned unchanged, so callers always get a non-null string that may still be relative.
    /// </summary>
    public string ResolvePath(string? basePath)
    {
        if (string.IsNullOrWhiteSpace(basePath))
        {
            return string.Empty;
        }

        try
        {
            return _storageService.IsAndroidPublicStorage ? AndroidProjectStorageService.NormalizeProjectPath(basePath) : Path.GetFullPath(basePath);
        }
        catch
        {
            return basePath.Trim();
        }
    }

    public string ResolveRemotePath(string path)
    {
        return _storageService.GetProjectPath(path);
    }

    public IReadOnlyList<FileEntry> ListEntries(string? path)
    {
        string text = ResolvePath(path);
        List<FileEntry> list = new List<FileEntry>();
        // The call order matters, because the GroupBy below keeps the first entry per key and so
        // decides which source's size and time survive.
        AddLocalEntries(text, list);
        AddDirectoryEntries(text, list);
        AddTreeEntries(text, list);
        // Keys compare ignoring case, so "/p/Data" and "/p/data/" collapse into one entry. After
        // that, directories come first and names sort ignoring case: folder "A" and files "b.txt"
        // and "a.txt" end up as A, a.txt, b.txt.
        return list
            .GroupBy(j => ToComparisonKey(j.FullPath), StringComparer.OrdinalIgnoreCase)
            .Select(j => j.First())
            .OrderByDescending(j => j.IsDirectory)
            .ThenBy(j => j.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Returns false with errorMessage set for a blank base path, a name FolderNameValidator
    /// rejects, or one of the file-system failures caught below. On success errorMessage holds the
    /// eaX text followed by the new path.
    /// </summary>
    public bool TryCreateTargetDirectory(string? basePath, string? folderName, out string newFolderPath, out string errorMessage)
    {
        newFolderPath = string.Empty;
        errorMessage = string.Empty;
        if (string.IsNullOrWhiteSpace(basePath))
        {
            errorMessage = StringTable.eaw();
            return false;
        }

        try
        {
            string resolvedFolderPath = ResolvePath(basePath);
            // On rejection, the validator's newFolderPath and errorMessage are passed through
            // unchanged.
            if (!FolderNameValidator.TryValidateChildFolderName(resolvedFolderPath, folderName, out string fullPath, out newFolderPath, out errorMessage))
            {
                return false;
            }

            // CreateDirectory does not fail when the folder already exists, so a valid name that
            // is already taken still reports success.
            System.IO.Directory.CreateDirectory(newFolderPath);
            errorMessage = StringTable.eaX() + newFolderPath;
            return true;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException || ex is System.Security.SecurityException)
        {
            errorMessage = StringTable.eax() + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Returns the parent of the resolved path, so "/data/proj/sub" gives "/data/proj". A root path
    /// gives null, and so does any exception, including the one GetParent throws for the empty
    /// string that blank input resolves to.
    /// </summary>
    public string? NormalizePath(string path)
    {
        try
        {
            return System.IO.Directory.GetParent(ResolvePath(path))?.FullName;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A path that System.IO does not see as a directory is listed through
    /// AndroidSafProjectFileService.ListChildren instead, and the file system is not touched.
    /// </summary>
    private static void AddLocalEntries(string path, List<FileEntry> entries)
    {
        try
        {
            if (!System.IO.Directory.Exists(path))
            {
                foreach (AndroidSafProjectFileService.SafChild item in AndroidSafProjectFileService.ListChildren(path))
                {
                    entries.Add(ToFileEntry(item));
                }

                return;
            }

            // Enumeration is lazy, so an exception can surface partway through. Entries added
            // before it stay in the list and the error is only logged.
            foreach (string directory in System.IO.Directory.EnumerateDirectories(path))
            {
                System.IO.DirectoryInfo directoryInfo = new System.IO.DirectoryInfo(directory);
                entries.Add(new FileEntry(directoryInfo.FullName, string.IsNullOrWhiteSpace(directoryInfo.Name) ? directoryInfo.FullName : directoryInfo.Name, true, null, GetDirectoryLastWriteTime(directoryInfo.FullName)));
            }

            foreach (string file in System.IO.Directory.EnumerateFiles(path))
            {
                System.IO.FileInfo fileInfo = new System.IO.FileInfo(file);
                // A file that vanishes between enumeration and the Exists check keeps its entry,
                // with a null size and time.
                entries.Add(new FileEntry(fileInfo.FullName, string.IsNullOrWhiteSpace(fileInfo.Name) ? fileInfo.FullName : fileInfo.Name, false, fileInfo.Exists ? new long?(fileInfo.Length) : null, fileInfo.Exists ? ((DateTimeOffset?)fileInfo.LastWriteTime) : null));
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
        {
            AppLogger.LogException(ex, StringTable.eaY() + path);
        }
    }

    private static void AddDirectoryEntries(string path, List<FileEntry> entries)
    {
        foreach (AndroidSafProjectFileService.SafChild item in AndroidSafProjectFileService.ListDirectory(path))
        {
            entries.Add(ToFileEntry(item));
        }
    }

    private static void AddTreeEntries(string path, List<FileEntry> entries)
    {
        foreach (AndroidSafProjectFileService.SafChild item in AndroidSafProjectFileService.ListTree(path))
        {
            entries.Add(ToFileEntry(item));
        }
    }

    private static FileEntry ToFileEntry(AndroidSafProjectFileService.SafChild child)
    {
        return new FileEntry(child.LocalPath, child.DisplayName, child.IsDirectory, child.SizeBytes, child.LastModified);
    }

    private static DateTimeOffset? GetDirectoryLastWriteTime(string path)
    {
        try
        {
            return System.IO.Directory.Exists(path) ? new DateTimeOffset?(System.IO.Directory.GetLastWriteTime(path)) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Builds the dedup key as the full path without trailing separators. If GetFullPath throws,
    /// the fallback turns "x\y\" into "x/y".
    /// </summary>
    private static string ToComparisonKey(string path)
    {
        try
        {
            return System.IO.Path.GetFullPath(path).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
        }
        catch
        {
            return path.Replace('\\', '/').TrimEnd('/');
        }
    }
}
