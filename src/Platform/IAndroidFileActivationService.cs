/*
 * Declares platform contracts for permission checks, storage access, category-based permission
 * handling, lifecycle callbacks, file and folder pickers and a path provider, plus three enums.
 * Permission and storage members pair a bool property or check with a Task<bool> request. Folder
 * and save pickers return string?, so callers must handle a null result.
 */
namespace Platform;

/// <summary>
/// Permission checks and requests are keyed by a PermissionPurpose value.
/// </summary>
public interface IPlatformPermissions
{
    bool IsSupported { get; }

    bool HasPermission(PermissionPurpose purpose);

    bool HasPermissionAsync(PermissionPurpose purpose);

    bool RequiredPermissionsGranted { get; }

    System.Threading.Tasks.Task<bool> RequestPermissionAsync(PermissionPurpose purpose);
}

public interface IStoragePermissions
{
    bool HasPublicStorageAccess { get; }

    System.Threading.Tasks.Task<bool> RequestStorageAccessAsync();
}

public interface IPermissionHandler
{
    System.Threading.Tasks.Task<bool> CheckAsync(ShutdownContext category);

    System.Threading.Tasks.Task<bool> CheckWithFallbackAsync(ShutdownContext category);

    void Reset();
}

public interface ILifecycleHandler
{
    void OnStart();

    void OnResume();

    void OnStop();
}

public interface IFilePicker
{
    /// <summary>
    /// The 920 by 600 width and height defaults are optional-parameter constants compiled into each
    /// call site. Changing them affects callers only after those callers are rebuilt.
    /// </summary>
    System.Threading.Tasks.Task<string?> PickFolderAsync(
        Avalonia.Controls.Control owner,
        GalriNor.App.Models.FilePickerOptions options,
        string? initialFolder = null,
        double width = 920,
        double height = 600);

    System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<string>> PickFilesAsync(
        Avalonia.Controls.Control owner,
        GalriNor.App.Models.FilePickerOptions options,
        string? initialFolder = null,
        double width = 920,
        double height = 600);

    /// <summary>
    /// actionCommitName defaults to Use This Folder. rememberFolderSettingKey is optional here but
    /// has no default in PickSaveFileAsync.
    /// </summary>
    System.Threading.Tasks.Task<string?> PickSaveFolderAsync(
        Avalonia.Controls.Control owner,
        string title,
        string? initialFolder = null,
        string actionCommitName = "Use This Folder",
        string? rememberFolderSettingKey = null,
        double width = 920,
        double height = 600);

    /// <summary>
    /// Uses smaller defaults, 760 by 560, than the other three methods. initialFolder and
    /// rememberFolderSettingKey have no defaults, so callers pass null explicitly when they have no
    /// value.
    /// </summary>
    System.Threading.Tasks.Task<string?> PickSaveFileAsync(
        Avalonia.Controls.Control owner,
        string title,
        string intendedFileName,
        string? initialFolder,
        System.Collections.Generic.IEnumerable<GalriNor.App.ViewModels.SaveAsFileTypeOption> availableFileTypes,
        GalriNor.App.ViewModels.SaveAsFileTypeKind initialFileType,
        string? rememberFolderSettingKey,
        double width = 760,
        double height = 560);
}

public interface IFolderPicker
{
    bool IsAvailable { get; }

    /// <summary>
    /// cancellationToken defaults to default(CancellationToken), which can never be cancelled, so a
    /// caller that omits it cannot abort the pick.
    /// </summary>
    System.Threading.Tasks.Task<GalriNor.App.Services.AndroidFolderPickerResult> PickFolderAsync(string actionCommitName, string suggestedFolder, System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken));
}

public enum PermissionPurpose
{
    Unknown = 0,
    Denied = 1,
    Granted = 2,
    Restricted = 3,
}

public interface IPathProvider
{
    string GetPath();
}

public enum SupportDrawingMatchKind
{
    Read = 0,
    Write = 1,
    Manage = 2,
}

/// <summary>
/// Sixteen kinds numbered 0 through 15 with no gaps; None is zero and therefore the default.
/// </summary>
public enum SupportFileKind
{
    None = 0,
    Local = 1,
    Shared = 2,
    Network = 3,
    Cloud = 4,
    Archive = 5,
    Temp = 6,
    Cache = 7,
    Device = 8,
    User = 9,
    Admin = 10,
    Guest = 11,
    Public = 12,
    Private = 13,
    Custom = 14,
    Extended = 15,
}
