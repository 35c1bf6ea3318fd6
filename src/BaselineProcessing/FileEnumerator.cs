using GalriNor.App.Services.Project;
using Workflows;

namespace GalriNor.App.Services;

/// <summary>
/// The entries of one folder listing.
/// </summary>
public sealed record CustomPickerEnumerationResult(IReadOnlyList<FileEntry> Entries);

/// <summary>
/// Lists the folders and files directly inside a folder for the custom folder pickers. A folder
/// on disk is read directly; on Android the document-provider listings are merged in, since a
/// public-storage folder may only be visible through them. Entries are unique by full path
/// (ignoring case), folders first, then by name.
/// </summary>
public static class FileEnumerator
{
    public static CustomPickerEnumerationResult EnumerateDirectory(string folderPath, bool isAndroidPublicStorage)
    {
        var entries = new List<FileEntry>();
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return new CustomPickerEnumerationResult(entries);
        }

        AddLocalEntries(folderPath, entries);
        if (isAndroidPublicStorage || OperatingSystem.IsAndroid())
        {
            AddProviderEntries(AndroidSafProjectFileService.ListChildren(folderPath), entries);
            AddProviderEntries(AndroidSafProjectFileService.ListDirectory(folderPath), entries);
            AddProviderEntries(AndroidSafProjectFileService.ListTree(folderPath), entries);
        }

        return new CustomPickerEnumerationResult(entries
            .Where(static entry => !string.IsNullOrWhiteSpace(entry.FullPath))
            .GroupBy(static entry => entry.FullPath, StringComparer.OrdinalIgnoreCase)
            .Select(static group => group.First())
            .OrderByDescending(static entry => entry.IsDirectory)
            .ThenBy(static entry => entry.Name, StringComparer.OrdinalIgnoreCase)
            .ToList());
    }

    public static CustomPickerEnumerationResult A(string folderPath, bool isAndroidPublicStorage)
        => EnumerateDirectory(folderPath, isAndroidPublicStorage);

    private static void AddLocalEntries(string folderPath, List<FileEntry> entries)
    {
        try
        {
            if (!Directory.Exists(folderPath))
            {
                return;
            }

            foreach (string directory in Directory.EnumerateDirectories(folderPath))
            {
                var info = new DirectoryInfo(directory);
                entries.Add(new FileEntry(info.FullName, string.IsNullOrWhiteSpace(info.Name) ? info.FullName : info.Name, true, null, info.LastWriteTime));
            }

            foreach (string file in Directory.EnumerateFiles(folderPath))
            {
                var info = new FileInfo(file);
                entries.Add(new FileEntry(info.FullName, info.Name, false, info.Length, info.LastWriteTime));
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // An unreadable folder lists nothing from disk; the provider listings may still fill it.
        }
    }

    private static void AddProviderEntries(IEnumerable<AndroidSafProjectFileService.SafChild> children, List<FileEntry> entries)
    {
        foreach (AndroidSafProjectFileService.SafChild child in children)
        {
            entries.Add(new FileEntry(child.LocalPath, child.DisplayName, child.IsDirectory, child.SizeBytes, child.LastModified));
        }
    }
}
