/*
 * Describes the outcome of an attempt to open a folder. The factory methods fix the flag
 * combinations: only the user-action case sets RequiresUserAction, and Succeeded is then false.
 */
namespace GalriNor.App.Services.Platform;

public sealed record PlatformLaunchResult(
    bool Succeeded,
    string Message,
    string? FolderPath = null,
    bool RequiresUserAction = false)
{
    public static PlatformLaunchResult CreateSuccess(string folderPath, string message) => new(true, message, folderPath);

    /// <summary>
    /// Succeeded is false here even though the folder path is known.
    /// </summary>
    public static PlatformLaunchResult CreateRequiresUserAction(string folderPath, string message) => new(false, message, folderPath, true);

    public static PlatformLaunchResult CreateFailure(string message, string? folderPath = null) => new(false, message, folderPath);
}
