namespace GalriNor.App.Models;

public sealed class FilePickerOptions
{
    public string Title { get; init; } = "Open File";

    public string? StartFolder { get; init; }

    public IReadOnlyList<string>? FileTypeFilter { get; init; }

    public IReadOnlyList<string>? FileNamePatterns { get; init; }

    public FilePickerSelectionKind SelectionKind { get; init; }

    public string? RememberFolderSettingKey { get; init; }

    public string? FileTypeDisplayName { get; init; } = "Files";

    public string FolderSelectionButtonText { get; init; } = "Select Folder";

    public bool ShowPreview { get; init; } = true;

    public bool AllowMultiple { get; init; }

    public bool AllowExternalFolderBrowse { get; init; } = true;

    /// <summary>
    /// True when either list has at least one entry; null or empty lists count as no filter.
    /// </summary>
    public bool HasCustomFilter =>
        (FileTypeFilter is { Count: > 0 }) ||
        (FileNamePatterns is { Count: > 0 });

    /// <summary>
    /// Only Folder selection (Directory is the same value) makes this a folder picker; the default
    /// kind is whatever the enum's zero value is.
    /// </summary>
    public bool IsFolderPicker => SelectionKind == FilePickerSelectionKind.Folder;
}
