/*
 * Opens a folder, or reveals a file, in the host's file manager and reports the outcome as a
 * FileExplorerLaunchResult instead of throwing for the expected failures. Both public methods
 * follow the same order: reject blank input, resolve it to a full path, confirm the target exists,
 * refuse on Android with a StringTable text plus the path, then start a process. OpenFolderAsync
 * gets its launch options from BuildStartInfo and RevealFileAsync from BuildRevealStartInfo. On
 * platforms without a select option, BuildRevealStartInfo falls back to BuildStartInfo and opens
 * the containing folder.
 */
using System.Diagnostics;
using Localization;
using TiePoints;
using GalriNor.App.Services.Shell;
using Workflows;

namespace GalriNor.App.Services.Shell
{
    /// <summary>
    /// Outcome of a launch: FolderPath is set only on success, and Exception only when a caught
    /// exception caused the failure.
    /// </summary>
    public sealed record FileExplorerLaunchResult(
        bool Succeeded,
        string Message,
        string? FolderPath = null,
        Exception? Exception = null)
    {
        public static FileExplorerLaunchResult CreateSuccess(string folderPath) => new(true, $"Opened in file explorer: {folderPath}", folderPath);

        public static FileExplorerLaunchResult CreateFailure(string message, Exception? exception = null) =>
            new(false, message, null, exception);
    }
}

namespace App.BluetoothTransfer
{
    public sealed class FileExplorerLauncher : IFileExplorerLauncher
    {
        public Task<FileExplorerLaunchResult> OpenFolderAsync(string? folderPath)
        {
            // Null, empty or whitespace input fails here before any path work is done.
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                return Task.FromResult(FileExplorerLaunchResult.CreateFailure("No folder was supplied."));
            }

            string resolvedFolder;
            try
            {
                // Relative input resolves against the current working directory; only the three
                // filtered exception types become a failure result, and any other exception leaves
                // the method.
                resolvedFolder = Path.GetFullPath(folderPath);
            }
            catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
            {
                return Task.FromResult(FileExplorerLaunchResult.CreateFailure("The folder path is invalid.", exception));
            }

            if (!Directory.Exists(resolvedFolder))
            {
                return Task.FromResult(FileExplorerLaunchResult.CreateFailure("The target folder does not exist."));
            }

            // The Android check comes after the existence check, so a missing folder is reported
            // first; the message is a StringTable text followed by the full path.
            if (OperatingSystem.IsAndroid())
            {
                return Task.FromResult(FileExplorerLaunchResult.CreateFailure(StringTable.eBA() + resolvedFolder));
            }

            try
            {
                var startInfo = BuildStartInfo(resolvedFolder);
                var childProcess = Process.Start(startInfo);
                // Success unless Process.Start returned null for a launch that did not use the
                // shell; with UseShellExecute true (Windows and unrecognised platforms) a null
                // return still counts as opened, since the shell can hand the folder on without
                // starting a new process.
                if (!(childProcess == null && !startInfo.UseShellExecute))
                {
                    return Task.FromResult(FileExplorerLaunchResult.CreateSuccess(resolvedFolder));
                }

                return Task.FromResult(FileExplorerLaunchResult.CreateFailure("System explorer did not start."));
            }
            catch (Exception exception)
            {
                return Task.FromResult(FileExplorerLaunchResult.CreateFailure("System explorer did not start.", exception));
            }
        }

        public Task<FileExplorerLaunchResult> RevealFileAsync(string? filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return Task.FromResult(FileExplorerLaunchResult.CreateFailure("No file was supplied."));
            }

            string resolvedFile;
            try
            {
                resolvedFile = Path.GetFullPath(filePath);
            }
            catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
            {
                return Task.FromResult(FileExplorerLaunchResult.CreateFailure("The file path is invalid.", exception));
            }

            // A directory path fails here too, because File.Exists is false for directories.
            if (!File.Exists(resolvedFile))
            {
                return Task.FromResult(FileExplorerLaunchResult.CreateFailure("The target file does not exist."));
            }

            if (OperatingSystem.IsAndroid())
            {
                // The Android message names the containing folder, or the file path itself when no
                // folder can be taken from it.
                var folder = Path.GetDirectoryName(resolvedFile);
                return Task.FromResult(FileExplorerLaunchResult.CreateFailure(StringTable.eBc() + (folder ?? resolvedFile)));
            }

            try
            {
                var startInfo = BuildRevealStartInfo(resolvedFile);
                var childProcess = Process.Start(startInfo);
                // Unlike OpenFolderAsync, a null process is a failure whatever the launch mode; on
                // success FolderPath holds the file's directory rather than the file.
                return Task.FromResult(
                    childProcess == null
                        ? FileExplorerLaunchResult.CreateFailure("System explorer did not start.")
                        : new FileExplorerLaunchResult(
                            true,
                            "Opened file explorer with the created file selected: " + resolvedFile,
                            Path.GetDirectoryName(resolvedFile),
                            null));
            }
            catch (Exception exception)
            {
                return Task.FromResult(FileExplorerLaunchResult.CreateFailure("System explorer did not start.", exception));
            }
        }

        /// <summary>
        /// Windows and any unrecognised platform shell-execute the folder itself, macOS runs open
        /// and Linux runs xdg-open.
        /// </summary>
        private static ProcessStartInfo BuildStartInfo(string folderPath)
        {
            var startInfo = OperatingSystem.IsWindows()
                ? new ProcessStartInfo
                {
                    FileName = folderPath,
                    UseShellExecute = true
                }
                : OperatingSystem.IsMacOS()
                    ? new ProcessStartInfo
                    {
                        FileName = "open",
                        UseShellExecute = false
                    }
                    : OperatingSystem.IsLinux()
                        ? new ProcessStartInfo
                        {
                            FileName = "xdg-open",
                            UseShellExecute = false
                        }
                        : new ProcessStartInfo
                        {
                            FileName = folderPath,
                            UseShellExecute = true
                        };

            // Only the non-shell launchers take the folder as an argument; ArgumentList quotes
            // each entry, so a path with spaces stays one argument.
            if (!startInfo.UseShellExecute)
            {
                startInfo.ArgumentList.Add(folderPath);
            }

            return startInfo;
        }

        /// <summary>
        /// Builds platform-specific explorer launch options with file selection
        /// where supported by the host file manager.
        /// </summary>
        private static ProcessStartInfo BuildRevealStartInfo(string filePath)
        {
            if (OperatingSystem.IsWindows())
            {
                // explorer.exe gets the select switch and the quoted path as one raw Arguments
                // string, for example /select,"C:\Data\a.txt".
                return new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "/select,\"" + filePath + "\"",
                    UseShellExecute = false
                };
            }

            if (OperatingSystem.IsMacOS())
            {
                return new ProcessStartInfo
                {
                    FileName = "open",
                    UseShellExecute = false,
                    ArgumentList =
                    {
                        "-R",
                        filePath
                    }
                };
            }

            // Other platforms open the containing folder instead: /home/u/out/a.txt opens
            // /home/u/out, and if no folder name comes back the file path itself is passed.
            var folderPath = Path.GetDirectoryName(filePath);
            return BuildStartInfo(string.IsNullOrWhiteSpace(folderPath) ? filePath : folderPath);
        }
    }
}
