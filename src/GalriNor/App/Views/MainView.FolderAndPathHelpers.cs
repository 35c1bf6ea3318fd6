/*
 * Helpers for MainView that find tagged ancestor controls, refill the recent-files submenu between
 * two marker separators, choose and check project folders, turn typed or pasted text into file
 * paths, and save bitmaps to a temp file. Choosing a folder falls back step by step and yields an
 * empty string when nothing fits. Writability is checked by actually writing and deleting a probe
 * file. All path input goes through NormalizePathInput, so quoted text and file URIs become plain
 * local paths before any later filtering.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Bitmap = Avalonia.Media.Imaging.Bitmap;
using GalriNor.App.Services.Project;
using GalriNor.App.ViewModels;
using CloudSync2;
using Collections;
using Localization;

namespace GalriNor.App.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Checks the control itself first, then walks up Parent links; the walk ends at the root or at
    /// the first parent that is not a Control, because the as-cast then gives null.
    /// </summary>
    private static Control? FindAncestorWithClass(Control? control, string className)
    {
        var current = control;

        while (current is not null)
        {
            if (current.Classes.Contains(className))
            {
                return current;
            }

            current = current.Parent as Control;
        }

        return null;
    }

    private void RebuildRecentFilesMenu(object? sender, RoutedEventArgs e)
    {
        // IndexOf gives -1 when the start separator is absent, so startIndex becomes 0 and the
        // guard below returns.
        var startIndex = RecentFilesMenu.Items.IndexOf(RecentFilesStartSeparator) + 1;
        var endIndex = RecentFilesMenu.Items.IndexOf(RecentFilesEndSeparator);

        if (startIndex <= 0 || endIndex < startIndex)
        {
            return;
        }

        // Each removal moves the end separator down by one. Example: start separator at 2 and end
        // at 6 gives startIndex 3, and indexes 3, 4 and 5 are removed until the end separator sits
        // at 3.
        while (RecentFilesMenu.Items.IndexOf(RecentFilesEndSeparator) > startIndex)
        {
            RecentFilesMenu.Items.RemoveAt(startIndex);
        }

        // Without a view model the range holds one disabled placeholder entry.
        if (ViewModel is null)
        {
            RecentFilesMenu.Items.Insert(startIndex, new MenuItem
            {
                Header = StringTable.RecentFilesNone,
                IsEnabled = false
            });

            return;
        }

        foreach (var item in ViewModel.RecentFileMenuItems)
        {
            // The extra separator goes before the entry with this header only when items already
            // precede it, so the list never opens with a separator.
            if (item.Header == StringTable.AiImportDocuments &&
                RecentFilesMenu.Items.IndexOf(RecentFilesEndSeparator) > startIndex)
            {
                RecentFilesMenu.Items.Insert(
                    RecentFilesMenu.Items.IndexOf(RecentFilesEndSeparator),
                    new Separator());
            }

            // Each entry goes just before the end separator, which keeps the view model's order; a
            // new MenuItem is built from the item's header, state, command and tooltip.
            RecentFilesMenu.Items.Insert(
                RecentFilesMenu.Items.IndexOf(RecentFilesEndSeparator),
                new MenuItem
                {
                    Header = item.Header,
                    IsEnabled = item.IsEnabled,
                    Command = item.Command,
                    CommandParameter = item.CommandParameter,
                    [ToolTip.TipProperty] = item.ToolTip
                });
        }
    }

    /// <summary>
    /// Checks run in order (empty, two groups of excluded markers, existence, write probe), and the
    /// first failure sets errorMessage and returns false.
    /// </summary>
    private static bool ValidateWritableFolder(string? folderPath, out string errorMessage)
    {
        errorMessage = string.Empty;

        if (string.IsNullOrWhiteSpace(folderPath))
        {
            errorMessage = StringTable.FolderPathRequired;
            return false;
        }

        // Only the marker checks use this form: backslashes become forward slashes and trailing
        // slashes go, so "C:\data\" is tested as "C:/data". The later existence check and probe
        // use the path as given.
        var normalizedPath = folderPath.Replace('\\', '/').TrimEnd('/');

        if (normalizedPath.Contains(StringTable.ExcludedFolderMarkerA, StringComparison.OrdinalIgnoreCase) ||
            normalizedPath.Contains(StringTable.ExcludedFolderMarkerB, StringComparison.OrdinalIgnoreCase))
        {
            errorMessage = StringTable.ExcludedFolderMessage;
            return false;
        }

        if (normalizedPath.Contains(StringTable.ExcludedFolderMarkerC, StringComparison.OrdinalIgnoreCase) ||
            normalizedPath.Contains(StringTable.ExcludedFolderMarkerD, StringComparison.OrdinalIgnoreCase))
        {
            errorMessage = StringTable.ExcludedFolderMessage2;
            return false;
        }

        try
        {
            if (!Directory.Exists(folderPath))
            {
                errorMessage = StringTable.FolderDoesNotExist;
                return false;
            }

            // A GUID in the name keeps the probe from matching an existing file.
            var probePath = Path.Combine(
                folderPath,
                StringTable.WriteProbePrefix +
                Guid.NewGuid().ToString() +
                StringTable.WriteProbeExtension);

            File.WriteAllText(probePath, StringTable.WriteProbeContent);
            // A failure on either the write or the delete is caught below and reported as not
            // writable.
            File.Delete(probePath);

            return true;
        }
        catch (Exception ex) when (
            ex is IOException ||
            ex is UnauthorizedAccessException ||
            ex is NotSupportedException ||
            ex is System.Security.SecurityException)
        {
            errorMessage = StringTable.FolderNotWritable;
            return false;
        }
    }

    private Task<bool> CheckFolderAccessAsync(string folderPath)
    {
        // Desktop uses the general confirm dialog with the path appended to the prompt; mobile
        // passes the path to its own confirmation dialog.
        if (!IsMobileEnvironment())
        {
            return ConfirmAsync(
                StringTable.FolderAccessTitle,
                StringTable.FolderAccessPrompt + folderPath);
        }

        return ShowConformanceConfirmAsync(StringTable.FolderAccessTitle, folderPath);
    }

    /// <summary>
    /// Tries the active document's folder (only when asked), then the current file's parent folder,
    /// then the storage root, creating it if needed.
    /// </summary>
    private string ResolveProjectFolder(
        string? currentFilePath,
        IProjectStorageService storageService,
        bool preferActiveDocumentFolder)
    {
        if (preferActiveDocumentFolder)
        {
            // A null ViewModel gives null here, so this step is skipped.
            var activeFolder = ViewModel?.GetActiveDocumentDirectory();

            if (!string.IsNullOrWhiteSpace(activeFolder) && Directory.Exists(activeFolder))
            {
                return activeFolder;
            }
        }

        var parentFolder = GetParentFolderOrNull(currentFilePath);

        if (!string.IsNullOrWhiteSpace(parentFolder))
        {
            return parentFolder;
        }

        var storageRoot = storageService.GetStorageRoot();

        if (!string.IsNullOrWhiteSpace(storageRoot))
        {
            try
            {
                Directory.CreateDirectory(storageRoot);

                // The folder is checked again after creation and returned only if it now exists.
                if (Directory.Exists(storageRoot))
                {
                    return storageRoot;
                }
            }
            catch (Exception ex) when (
                ex is IOException ||
                ex is UnauthorizedAccessException ||
                ex is NotSupportedException ||
                ex is System.Security.SecurityException)
            {
                // The failure is logged and the method goes on to return an empty string.
                AppLogger.LogException(ex, StringTable.StorageRootCreateFailed + storageRoot);
            }
        }

        return string.Empty;
    }

    private static string GetFileNameOrDefault(string? filePath, string defaultName)
    {
        // Path.GetFileName gives an empty string for a path ending in a separator, such as
        // "docs/", so the default is used then too.
        var fileName = string.IsNullOrWhiteSpace(filePath)
            ? defaultName
            : Path.GetFileName(filePath);

        if (!string.IsNullOrWhiteSpace(fileName))
        {
            return fileName;
        }

        return defaultName;
    }

    private static string? GetParentFolderOrNull(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return null;
        }

        try
        {
            // A bare name like "a.txt" gives an empty directory name, which leads to null, as does
            // a folder that does not exist.
            var folder = Path.GetDirectoryName(filePath);

            return !string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder)
                ? folder
                : null;
        }
        catch (Exception ex) when (
            ex is ArgumentException ||
            ex is NotSupportedException ||
            ex is PathTooLongException)
        {
            // Malformed paths are logged and treated as having no parent folder.
            AppLogger.LogException(ex, StringTable.ParentFolderResolveFailed + filePath);
            return null;
        }
    }

    private static IReadOnlyList<string> ParseFileList(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return Array.Empty<string>();
        }

        var paths = new List<string>();

        // Splits on semicolons and line breaks and trims each entry. For example "a.txt;
        // \"b.txt\"" gives a.txt and b.txt. Duplicates and missing files are kept here.
        paths.AddRange(
            text.Split(
                    new[] { ';', '\r', '\n' },
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(NormalizePathInput)
                .Where(path => !string.IsNullOrWhiteSpace(path)));

        return new ListReadOnlyWrapper<string>(paths);
    }

    private static IReadOnlyList<string> NormalizeFilePaths(IEnumerable<string>? paths)
    {
        if (paths is null)
        {
            return Array.Empty<string>();
        }

        // Duplicates are compared ignoring case, and the first spelling is the one kept.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();

        foreach (var path in paths)
        {
            var normalizedPath = NormalizePathInput(path);

            // The && order means an entry is only marked as seen once its extension and existence
            // checks pass, and the original order is kept.
            if (OneProcessWorkflowDialogViewModel.IsSupportedFileExtension(normalizedPath) &&
                File.Exists(normalizedPath) &&
                seen.Add(normalizedPath))
            {
                result.Add(normalizedPath);
            }
        }

        return result;
    }

    private static string NormalizePathInput(string? value)
    {
        // Whitespace is trimmed before the quotes, so "  \"x.png\" " becomes x.png.
        var path = (value ?? string.Empty).Trim().Trim('"');

        if (Uri.TryCreate(path, UriKind.Absolute, out var uri) && uri.IsFile)
        {
            path = uri.LocalPath;
        }

        return path;
    }

    private static string SaveBitmapToTemp(Bitmap bitmap)
    {
        var folder = Path.Combine(
            Path.GetTempPath(),
            StringTable.TempFolderRoot,
            StringTable.TempFolderApp,
            StringTable.TempFolderImages);

        // Creates the nested temp folder if it does not exist.
        Directory.CreateDirectory(folder);

        // The name combines a prefix, the current local time as text and an extension, and the
        // full path is returned to the caller.
        var filePath = Path.Combine(
            folder,
            StringTable.TempImagePrefix +
            DateTime.Now.ToString() +
            StringTable.TempImageExtension);

        bitmap.Save(filePath);

        return filePath;
    }
}
