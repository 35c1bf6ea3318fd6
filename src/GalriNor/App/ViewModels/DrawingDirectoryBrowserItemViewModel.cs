/*
 * Turns a FileEntry into a read-only row for a drawing directory browser, with its display text
 * worked out once when the row is built. FromEntry is the only way to create a row, because the
 * constructor is private. It runs the static helpers to pick the name, type label, size text and
 * modified text. The three icon-visibility properties are recomputed on each read from IsDirectory
 * and the path's extension, and exactly one of them is true for any item.
 */
using System.Globalization;
using Workflows;

namespace GalriNor.App.ViewModels;

public sealed class DrawingDirectoryBrowserItemViewModel
{
    private DrawingDirectoryBrowserItemViewModel(string fullPath, string name, bool isDirectory, string type, string size, string modified, string iconText)
    {
        FullPath = fullPath;
        Name = name;
        IsDirectory = isDirectory;
        Type = type;
        Size = size;
        Modified = modified;
        IconText = iconText;
    }

    public string FullPath { get; }

    public string Name { get; }

    public bool IsDirectory { get; }

    public string Type { get; }

    public string Size { get; }

    public string Modified { get; }

    public string IconText { get; }

    public bool IsFolderIconVisible => IsDirectory;

    public bool IsDrawingIconVisible => !IsDirectory && IsDrawingFile(FullPath);

    public bool IsFileIconVisible => !IsDirectory && !IsDrawingFile(FullPath);

    public static DrawingDirectoryBrowserItemViewModel FromEntry(FileEntry entry)
    {
        // A blank or whitespace Name falls back to FullPath, so the row always shows some text.
        // Directories get an empty size string whatever SizeBytes holds.
        return new DrawingDirectoryBrowserItemViewModel(
            entry.FullPath,
            string.IsNullOrWhiteSpace(entry.Name) ? entry.FullPath : entry.Name,
            entry.IsDirectory,
            DescribeType(entry),
            entry.IsDirectory ? string.Empty : FormatSize(entry.SizeBytes),
            FormatModified(entry.LastModified),
            entry.IsDirectory ? string.Empty : "");
    }

    private static string DescribeType(FileEntry entry)
    {
        if (entry.IsDirectory)
        {
            return "";
        }

        // Path.GetExtension keeps the leading dot, and the known extensions are tested first,
        // ignoring case. Any other non-blank extension is upper-cased without its dot before the
        // fixed suffix is added, e.g. ".step" gives "STEP".
        var extension = Path.GetExtension(entry.Name);
        if (extension.Equals("", StringComparison.OrdinalIgnoreCase))
        {
            return "";
        }

        if (extension.Equals("", StringComparison.OrdinalIgnoreCase))
        {
            return "";
        }

        if (extension.Equals("", StringComparison.OrdinalIgnoreCase))
        {
            return "";
        }

        if (!string.IsNullOrWhiteSpace(extension))
        {
            return extension.TrimStart('.').ToUpperInvariant() + "";
        }

        return "";
    }

    private static bool IsDrawingFile(string path)
    {
        // Compares the extension of the full path against three fixed values, ignoring case, so
        // the letter case of a file name never changes which icon is shown.
        var extension = Path.GetExtension(path);
        return extension.Equals("", StringComparison.OrdinalIgnoreCase)
            || extension.Equals("", StringComparison.OrdinalIgnoreCase)
            || extension.Equals("", StringComparison.OrdinalIgnoreCase);
    }

    private static string FormatSize(long? sizeBytes)
    {
        if (!sizeBytes.HasValue)
        {
            return string.Empty;
        }

        string[] units = { "", "", "", "" };
        double size = sizeBytes.Value;
        var unitIndex = 0;
        // Divides by 1024 until the value drops below 1024 or the last of the four units is
        // reached. For example, 5,242,880 bytes gives 5120, then 5, with unitIndex 2. Because of
        // the cap, very large sizes can stay at 1024 or more in the top unit.
        while (size >= 1024d && unitIndex < units.Length - 1)
        {
            size /= 1024d;
            unitIndex++;
        }

        if (unitIndex != 0)
        {
            return size.ToString("", CultureInfo.InvariantCulture) + "" + units[unitIndex];
        }

        // Below 1024 bytes no division took place, so the original long is formatted instead of
        // the double.
        return sizeBytes.Value.ToString("", CultureInfo.InvariantCulture) + "";
    }

    private static string FormatModified(DateTimeOffset? lastModified)
    {
        // A null timestamp gives an empty string. Otherwise the value is shifted to the machine's
        // local offset and then formatted with the invariant culture.
        return lastModified?.ToLocalTime().ToString("", CultureInfo.InvariantCulture) ?? string.Empty;
    }
}
