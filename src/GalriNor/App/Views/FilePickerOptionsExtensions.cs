/*
 * Returns a new FilePickerOptions that copies the given options but sets AllowMultiple to the
 * passed value, leaving the original options object untouched.
 */
using GalriNor.App.Models;

namespace GalriNor.App.Views;

internal static class FilePickerOptionsExtensions
{
    public static FilePickerOptions WithAllowMultiple(this FilePickerOptions options, bool allowMultiple)
    {
        // Any FilePickerOptions property not named in this initializer ends up at its default in
        // the copy, so each new property needs a line here.
        return new FilePickerOptions
        {
            Title = options.Title,
            StartFolder = options.StartFolder,
            FileTypeFilter = options.FileTypeFilter,
            FileNamePatterns = options.FileNamePatterns,
            SelectionKind = options.SelectionKind,
            ShowPreview = options.ShowPreview,
            AllowMultiple = allowMultiple,
            RememberFolderSettingKey = options.RememberFolderSettingKey,
            FileTypeDisplayName = options.FileTypeDisplayName,
            FolderSelectionButtonText = options.FolderSelectionButtonText,
            AllowExternalFolderBrowse = options.AllowExternalFolderBrowse
        };
    }
}
