/*
 * Turns paths into immutable rows for an open-file browser, plus metadata snapshots of a path's
 * name, size and last write time. Factory methods on OpenScalcFileItem pick the type label, icon
 * glyph and flags, and fill size and modified text from supplied values or by probing disk. The
 * size, existence and write-time probes are wrapped, so a missing or unreadable path gives null or
 * empty text instead of an exception. Where Path.GetFileName is blank, as for a root like "C:\" or
 * a path ending in a separator, the full path is used as the display name.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia.Input;
using Avalonia.Threading;
using SkiaSharp;
using GalriNor.App.Services;

namespace GalriNor.App.ViewModels;

internal sealed record OpenScalcDirectoryMetadata(string FullPath, string DisplayName, DateTimeOffset? LastModified)
{
    public static OpenScalcDirectoryMetadata FromPath(string fullPath)
    {
        var displayName = System.IO.Path.GetFileName(fullPath);
        if (string.IsNullOrWhiteSpace(displayName))
        {
            displayName = fullPath;
        }

        // Stays null when the directory is absent. The local DateTime from GetLastWriteTime
        // becomes a DateTimeOffset carrying the machine's local offset.
        DateTimeOffset? lastModified = null;
        try
        {
            if (Directory.Exists(fullPath))
            {
                lastModified = Directory.GetLastWriteTime(fullPath);
            }
        }
        catch
        {
            // Any failure during the existence check or time read leaves the time unknown rather
            // than failing the whole snapshot.
            lastModified = null;
        }

        return new OpenScalcDirectoryMetadata(fullPath, displayName, lastModified);
    }
}

internal sealed record OpenScalcFileMetadata(string FullPath, string DisplayName, long? SizeBytes, DateTimeOffset? LastModified, string? SourceUri = null)
{
    public static OpenScalcFileMetadata FromPath(string fullPath)
    {
        var displayName = System.IO.Path.GetFileName(fullPath);
        if (string.IsNullOrWhiteSpace(displayName))
        {
            displayName = fullPath;
        }

        long? sizeBytes = null;
        DateTimeOffset? lastModified = null;
        try
        {
            var info = new FileInfo(fullPath);
            // Size and time are filled only for an existing file, so a vanished path yields nulls
            // rather than default values.
            if (info.Exists)
            {
                sizeBytes = info.Length;
                lastModified = info.LastWriteTime;
            }
        }
        catch
        {
            sizeBytes = null;
            lastModified = null;
        }

        // Paths read from disk carry no source URI.
        return new OpenScalcFileMetadata(fullPath, displayName, sizeBytes, lastModified, null);
    }
}

public sealed record OpenScalcFolderSelection(string Path, string? Bookmark = null);

public sealed class OpenScalcFileItem
{
    /// <summary>
    /// Private, so every row goes through one of the static factories, which keep the flag
    /// combinations consistent.
    /// </summary>
    private OpenScalcFileItem(
        string fullPath,
        string displayName,
        string typeText,
        string sizeText,
        long? sizeBytes,
        string modifiedText,
        string iconText,
        bool isDirectory,
        bool isProject,
        bool isParentDirectory)
    {
        FullPath = fullPath;
        DisplayName = displayName;
        TypeText = typeText;
        SizeText = sizeText;
        SizeBytes = sizeBytes;
        ModifiedText = modifiedText;
        IconText = iconText;
        IsDirectory = isDirectory;
        IsProject = isProject;
        IsParentDirectory = isParentDirectory;
    }

    public string FullPath { get; }

    public string DisplayName { get; }

    public string TypeText { get; }

    public string SizeText { get; }

    public long? SizeBytes { get; }

    public string ModifiedText { get; }

    public string IconText { get; }

    public bool IsDirectory { get; }

    public bool IsProject { get; }

    public bool IsParentDirectory { get; }

    /// <summary>
    /// The ".." row is a directory but shows the home glyph instead of the folder icon.
    /// </summary>
    public bool IsFolderIconVisible => IsDirectory && !IsParentDirectory;

    public bool IsProjectIconVisible => IsProject;

    public string GetSummary() =>
        $"{DisplayName}{Environment.NewLine}{FullPath}{Environment.NewLine}Изменен: {ModifiedText}";

    /// <summary>
    /// fullPath is the directory that ".." leads to. Its modified text is read from disk, and no
    /// size is shown.
    /// </summary>
    public static OpenScalcFileItem ForParentDirectory(string fullPath) =>
        new(
            fullPath,
            "..",
            "Папка",
            string.Empty,
            null,
            FormatModified(fullPath, isDirectory: true, lastModifiedOverride: null),
            "⌂",
            isDirectory: true,
            isProject: false,
            isParentDirectory: true);

    /// <summary>
    /// A blank displayName falls back to the last path segment, then to the full path. The
    /// isProject argument only chooses the icon glyph: the row is built with IsDirectory true and
    /// IsProject false either way.
    /// </summary>
    public static OpenScalcFileItem FromEntry(string fullPath, string? displayName, bool isProject, DateTimeOffset? lastModified = null)
    {
        var resolvedDisplayName = string.IsNullOrWhiteSpace(displayName) ? Path.GetFileName(fullPath) : displayName;
        if (string.IsNullOrWhiteSpace(resolvedDisplayName))
        {
            resolvedDisplayName = fullPath;
        }

        return new OpenScalcFileItem(
            fullPath,
            resolvedDisplayName,
            "Папка",
            string.Empty,
            null,
            FormatModified(fullPath, isDirectory: true, lastModifiedOverride: lastModified),
            isProject ? "📐" : string.Empty,
            isDirectory: true,
            isProject: false,
            isParentDirectory: false);
    }

    /// <summary>
    /// Passes the file name, and FromEntry still re-derives it if that comes back blank.
    /// </summary>
    public static OpenScalcFileItem FromPathAndKind(string fullPath, bool isProject) =>
        FromEntry(fullPath, System.IO.Path.GetFileName(fullPath), isProject);

    public static OpenScalcFileItem FromFilePath(string fullPath)
        => FromFile(fullPath, System.IO.Path.GetFileName(fullPath), null, null);

    public static OpenScalcFileItem FromFile(string fullPath, string? fileName, long? sizeBytes = null, DateTimeOffset? lastModified = null)
    {
        // A supplied size is used as is, and the file is opened for its length only when none is
        // given.
        var resolvedSizeBytes = sizeBytes ?? TryGetFileSizeBytes(fullPath);
        // Rows built here are always labelled "DXF" and flagged as project files, whatever the
        // extension.
        return new OpenScalcFileItem(
            fullPath,
            string.IsNullOrWhiteSpace(fileName) ? System.IO.Path.GetFileName(fullPath) : fileName,
            "DXF",
            FormatFileSize(resolvedSizeBytes),
            resolvedSizeBytes,
            FormatModified(fullPath, isDirectory: false, lastModifiedOverride: lastModified),
            string.Empty,
            isDirectory: false,
            isProject: true,
            isParentDirectory: false);
    }

    public static OpenScalcFileItem FromPathByExtension(string fullPath)
        => FromFileByExtension(fullPath, System.IO.Path.GetFileName(fullPath), null, null);

    public static OpenScalcFileItem FromFileByExtension(string fullPath, string? fileName, long? sizeBytes = null, DateTimeOffset? lastModified = null)
    {
        var extension = System.IO.Path.GetExtension(fullPath);
        // The comparison ignores case, so "Plan.SCALC" gives "S-CALC", "x.zca" gives "Archive",
        // and any other extension, or none, gives "Unknown".
        var typeText = extension.Equals(".scalc", StringComparison.OrdinalIgnoreCase)
            ? "S-CALC"
            : extension.Equals(".zca", StringComparison.OrdinalIgnoreCase)
                ? "Archive"
                : "Unknown";
        var resolvedSizeBytes = sizeBytes ?? TryGetFileSizeBytes(fullPath);
        return new OpenScalcFileItem(
            fullPath,
            string.IsNullOrWhiteSpace(fileName) ? System.IO.Path.GetFileName(fullPath) : fileName,
            typeText,
            FormatFileSize(resolvedSizeBytes),
            resolvedSizeBytes,
            FormatModified(fullPath, isDirectory: false, lastModifiedOverride: lastModified),
            string.Empty,
            isDirectory: false,
            isProject: true,
            isParentDirectory: false);
    }

    public static OpenScalcFileItem FromFileWithTypeText(string fullPath, string? fileName, string typeText, long? sizeBytes = null, DateTimeOffset? lastModified = null)
    {
        var resolvedSizeBytes = sizeBytes ?? TryGetFileSizeBytes(fullPath);
        // A blank typeText falls back to "S-CALC".
        return new OpenScalcFileItem(
            fullPath,
            string.IsNullOrWhiteSpace(fileName) ? System.IO.Path.GetFileName(fullPath) : fileName,
            string.IsNullOrWhiteSpace(typeText) ? "S-CALC" : typeText,
            FormatFileSize(resolvedSizeBytes),
            resolvedSizeBytes,
            FormatModified(fullPath, isDirectory: false, lastModifiedOverride: lastModified),
            string.Empty,
            isDirectory: false,
            isProject: true,
            isParentDirectory: false);
    }

    private static string FormatModified(string fullPath, bool isDirectory, DateTimeOffset? lastModifiedOverride)
    {
        // A supplied time wins over the disk and is converted to local time first. "g" is the
        // current culture's short date plus short time pattern.
        if (lastModifiedOverride.HasValue)
        {
            return lastModifiedOverride.Value.ToLocalTime().ToString("g");
        }

        try
        {
            // isDirectory chooses the directory or file API. A path of the wrong kind fails the
            // Exists check and gives empty text.
            return isDirectory
                ? Directory.Exists(fullPath) ? Directory.GetLastWriteTime(fullPath).ToString("g") : string.Empty
                : File.Exists(fullPath) ? File.GetLastWriteTime(fullPath).ToString("g") : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static long? TryGetFileSizeBytes(string fullPath)
    {
        try
        {
            var info = new FileInfo(fullPath);
            // Returns null rather than zero for a missing file, so FormatFileSize shows nothing
            // instead of "0 Б".
            return info.Exists ? info.Length : null;
        }
        catch
        {
            return null;
        }
    }

    private static string FormatFileSize(long? sizeBytes)
    {
        if (!sizeBytes.HasValue)
        {
            return string.Empty;
        }

        double size = sizeBytes.Value;
        string[] suffixes = { "Б", "КБ", "МБ", "ГБ" };
        int suffixIndex = 0;
        // Divides by 1024 until the value drops below 1024 or the largest unit is reached. For
        // example, 1536 becomes 1.5 in unit index 1, giving "1.5 КБ". A 5 TiB file stops at index
        // 3 and shows "5120.0 ГБ".
        while (size >= 1024 && suffixIndex < suffixes.Length - 1)
        {
            size /= 1024;
            suffixIndex++;
        }

        // Whole bytes print without decimals, and larger units print one decimal. Both use the
        // current culture's number format.
        return suffixIndex == 0
            ? $"{size.ToString("0")} {suffixes[suffixIndex]}"
            : $"{size.ToString("0.0")} {suffixes[suffixIndex]}";
    }

}

public sealed class OpenScalcFavoriteFolderItem
{
    public OpenScalcFavoriteFolderItem(string fullPath)
    {
        FullPath = fullPath;
        // Same fallback as the other types: a blank last segment shows the full path.
        DisplayName = System.IO.Path.GetFileName(fullPath);
        if (string.IsNullOrWhiteSpace(DisplayName))
        {
            DisplayName = fullPath;
        }
    }

    public string FullPath { get; }

    public string DisplayName { get; }
}
