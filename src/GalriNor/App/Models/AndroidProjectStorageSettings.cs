/*
 * Mutable holder of a root path, a bookmark string and a folder-selected flag; Clone produces an
 * independent copy.
 */
namespace GalriNor.App.Models;

/// <summary>
/// Android 固有のワークファイル保存設定.
/// </summary>
public sealed class AndroidProjectStorageSettings
{
    public string ProjectRootPath { get; set; } = string.Empty;
    public string ProjectRootBookmark { get; set; } = string.Empty;
    public bool UserSelectedFolder { get; set; }

    /// <summary>
    /// Null strings come back as empty in the copy.
    /// </summary>
    public AndroidProjectStorageSettings Clone()
        => new()
        {
            ProjectRootPath = ProjectRootPath ?? string.Empty,
            ProjectRootBookmark = ProjectRootBookmark ?? string.Empty,
            UserSelectedFolder = UserSelectedFolder,
        };
}
