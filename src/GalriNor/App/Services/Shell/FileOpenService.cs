/*
 * Opens an existing file with the system's default application through a shell-execute process
 * start, returning a FileOpenResult instead of throwing for expected failures. DefaultFileOpener
 * first runs ValidateFile, which resolves the path and checks that the file exists, then refuses
 * on Android, then starts the process. UnsupportedFileOpener refuses every request with a
 * StringTable text and never looks at the path.
 */
using System.Diagnostics;
using Localization;
using TiePoints;
using GalriNor.App.Services.Shell;
using Workflows;

namespace GalriNor.App.Services.Shell
{
    /// <summary>
    /// Message carries the text for the user on both outcomes; Exception is set only when a caught
    /// exception caused the failure.
    /// </summary>
    public sealed record FileOpenResult(
        bool Succeeded,
        string Message,
        Exception? Exception = null)
    {
        public static FileOpenResult CreateSuccess(string message) => new(true, message);

        public static FileOpenResult CreateFailure(string message, Exception? exception = null) =>
            new(false, message, exception);
    }
}

namespace FileOpeners
{
    public sealed class DefaultFileOpener : IFileOpener
    {
        public Task<FileOpenResult> OpenFileAsync(string? filePath)
        {
            // Both public methods take the same route with the same label, so they behave
            // identically.
            return OpenAsync(filePath, "File");
        }

        public Task<FileOpenResult> OpenFileWithDefaultAsync(string? filePath)
        {
            return OpenAsync(filePath, "File");
        }

        private static Task<FileOpenResult> OpenAsync(string? filePath, string fileTypeLabel)
        {
            if (!ValidateFile(filePath, out var resolvedFilePath, out var failureMessage))
            {
                return Task.FromResult(FileOpenResult.CreateFailure(failureMessage));
            }

            if (OperatingSystem.IsAndroid())
            {
                return Task.FromResult(FileOpenResult.CreateFailure("Android file opening is not supported."));
            }

            try
            {
                // With UseShellExecute the operating system shell opens the file with the app
                // associated with it, rather than the path being run directly as an executable.
                var startInfo = new ProcessStartInfo(resolvedFilePath)
                {
                    UseShellExecute = true
                };

                var childProcess = Process.Start(startInfo);
                // A null return from Process.Start is reported as a failure.
                return Task.FromResult(childProcess == null
                    ? FileOpenResult.CreateFailure("Unable to open " + fileTypeLabel + ": no system process was started.")
                    : FileOpenResult.CreateSuccess("Started " + fileTypeLabel + " with the system default app: " + resolvedFilePath));
            }
            catch (Exception exception)
            {
                // The exception's own message follows the label, giving "Unable to open File " and
                // then that message.
                return Task.FromResult(FileOpenResult.CreateFailure(
                    "Unable to open " + fileTypeLabel + " " + exception.Message,
                    exception));
            }
        }

        /// <summary>
        /// Both out values start empty so they are assigned on every return; resolvedFilePath keeps
        /// the full path once resolution succeeds, even when the file then turns out to be missing
        /// and false is returned.
        /// </summary>
        public static bool ValidateFile(string? filePath, out string resolvedFilePath, out string failureMessage)
        {
            resolvedFilePath = string.Empty;
            failureMessage = string.Empty;

            if (string.IsNullOrWhiteSpace(filePath))
            {
                failureMessage = "No file was supplied.";
                return false;
            }

            try
            {
                resolvedFilePath = Path.GetFullPath(filePath);
            }
            catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
            {
                failureMessage = "The file path is invalid.";
                return false;
            }

            if (!File.Exists(resolvedFilePath))
            {
                failureMessage = "The requested file does not exist.";
                return false;
            }

            return true;
        }
    }

    public sealed class UnsupportedFileOpener : IFileOpener
    {
        public Task<FileOpenResult> OpenFileAsync(string? filePath)
        {
            return Task.FromResult(FileOpenResult.CreateFailure(StringTable.eBf()));
        }

        public Task<FileOpenResult> OpenFileWithDefaultAsync(string? filePath)
        {
            return Task.FromResult(FileOpenResult.CreateFailure(StringTable.eBG()));
        }
    }
}
