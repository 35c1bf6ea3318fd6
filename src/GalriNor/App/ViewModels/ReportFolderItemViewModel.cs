/*
 * Builds read-only rows for the folder browser from a folder or file path. Each row reads name,
 * full path and last write time from the file system, and its size, type and date are preformatted
 * as display strings.
 */
using Workflows;

namespace GalriNor.App.ViewModels;

public sealed class ReportFolderItemViewModel
{
    private ReportFolderItemViewModel(string name, string fullPath, bool isDirectory, string size, string type, string dateModified)
    {
        Name = name;
        FullPath = fullPath;
        IsDirectory = isDirectory;
        Size = size;
        Type = type;
        DateModified = dateModified;
    }

    public string Name { get; }
    public string FullPath { get; }
    public bool IsDirectory { get; }
    public string Size { get; }
    public string Type { get; }
    public string DateModified { get; }

    public static ReportFolderItemViewModel CreateDirectory(string path)
    {
        var info = new DirectoryInfo(path);
        // Folders get an empty size string.
        return new ReportFolderItemViewModel(info.Name, info.FullName, true, string.Empty, MimeTypes.GetFileTypeDescription(path, true), FormatDate(info.LastWriteTime));
    }

    public static ReportFolderItemViewModel CreateFile(string path)
    {
        var info = new FileInfo(path);
        return new ReportFolderItemViewModel(info.Name, info.FullName, false, FormatSize(info.Length), MimeTypes.GetFileTypeDescription(path, false), FormatDate(info.LastWriteTime));
    }

    /// <summary>
    /// Divides by 1024 until below 1024 or at GB: 1536 bytes gives 1.5 KB, 1000 bytes stays exact
    /// as 1,000 B, and 5 TB shows as 5,120.0 GB.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB"];
        var size = (double)bytes;
        var index = 0;
        while (size >= 1024 && index < units.Length - 1)
        {
            size /= 1024;
            index++;
        }

        return index == 0
            ? bytes.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " " + units[index]
            : size.ToString("N1", System.Globalization.CultureInfo.InvariantCulture) + " " + units[index];
    }

    private static string FormatDate(DateTime value)
    {
        // LastWriteTime is local time; the invariant culture keeps this format fixed across user
        // locales.
        return value.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    }
}
