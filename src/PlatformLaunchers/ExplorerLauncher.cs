/*
 * Opens a job's folder in the platform file explorer and turns the outcome into a
 * PlatformLaunchResult. A blank path fails at once. On Android nothing is launched; the user gets
 * a message asking them to browse to the folder by hand, ending with a shortened path. Elsewhere
 * the injected launcher's result is mapped, keeping the caller's path when the launcher reports
 * none.
 */
using System;
using System.Threading.Tasks;
using App.BluetoothTransfer;
using Localization;
using GalriNor.App.Services.Platform;
using GalriNor.App.Services.Shell;
using Workflows;
using TiePoints;

namespace PlatformLaunchers;

public sealed class ExplorerLauncher : IPlatformLauncher
{
    private readonly IFileExplorerLauncher _explorerLauncher;
    private readonly Func<bool> _isAndroid;

    /// <summary>
    /// Null arguments fall back to a new FileExplorerLauncher and OperatingSystem.IsAndroid.
    /// </summary>
    public ExplorerLauncher(IFileExplorerLauncher? explorerLauncher = null, Func<bool>? isAndroid = null)
    {
        _explorerLauncher = explorerLauncher ?? new FileExplorerLauncher();
        _isAndroid = isAndroid ?? OperatingSystem.IsAndroid;
    }

    public async Task<PlatformLaunchResult> LaunchAsync(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return PlatformLaunchResult.CreateFailure("No folder is linked to this job yet.");
        }

        if (_isAndroid())
        {
            return PlatformLaunchResult.CreateRequiresUserAction(
                folderPath,
                "Android app storage is not directly browsable. Copy or move the folder path into Files, Downloads, or another Android file manager." + ToDisplayPath(folderPath));
        }

        var result = await _explorerLauncher.OpenFolderAsync(folderPath);
        return result.Succeeded
            ? PlatformLaunchResult.CreateSuccess(result.FolderPath ?? folderPath, result.Message)
            : PlatformLaunchResult.CreateFailure(result.Message, folderPath);
    }

    private static string ToDisplayPath(string path)
    {
        var normalized = path.Replace('\\', '/');
        // Backslashes become forward slashes first, so the marker matches either separator style,
        // ignoring case.
        var index = normalized.IndexOf(StringTable.AndroidStorageMarker(), StringComparison.OrdinalIgnoreCase);
        if (index < 0)
        {
            // When the marker is absent, the original path is returned with its separators
            // unchanged.
            return path;
        }

        // The result begins one character after the marker's first character and drops everything
        // before it.
        return normalized.Substring(index + 1);
    }
}
