/*
 * Mutable folder path and selection flag; Clone copies both and turns a null path into an empty
 * string.
 */
namespace GalriNor.App.Models;

/// <summary>
/// Android 用の備考ファイル保存先設定。
/// </summary>
public sealed class AndroidSupportFilesSettings
{
    public string SupportFilesFolderPath { get; set; } = string.Empty;
    public bool UserSelectedFolder { get; set; }

    public AndroidSupportFilesSettings Clone()
        => new()
        {
            SupportFilesFolderPath = SupportFilesFolderPath ?? string.Empty,
            UserSelectedFolder = UserSelectedFolder,
        };
}
