/*
 * Holds the result of checking a root folder, with a checklist of named items, each marked
 * required or optional and present or absent.
 */
using CloudSync2;

namespace GalriNor.App.Services.Cloud;

/// <summary>
/// MissingRequiredFolders builds a new array on each read, keeping checklist order.
/// </summary>
public sealed record SeltaNoFolderValidationResult(
    string RootPath,
    bool IsValid,
    bool IsSeltaNoFolder,
    IReadOnlyList<ChecklistItem> Checklist,
    string StatusText,
    string? WarningText)
{
    /// <summary>
    /// 필수 폴더 중 존재하지 않는 폴더 목록
    /// </summary>
    public IReadOnlyList<string> MissingRequiredFolders =>
        Checklist
            .Where(x => x.IsRequired && !x.Exists)
            .Select(x => x.Name)
            .ToArray();
}
