/*
 * Builds a timestamped report file path beside the open drawing. The drawing's own path is used
 * first, then its bridge source path; with neither, the report goes under My Documents and is
 * named after the drawing name or "Survey". The file is placed in an existing Report or Reports
 * subfolder, with the platform's usual name preferred, and the base name is sanitised.
 */
using GalriNor.App.CAD.Services;

namespace App.LotAdjustment;

public sealed class ReportPathBuilder
{
    public const string ReportFolderName = "Report";
    public const string ReportsFolderName = "Reports";

    public string BuildReportPath(CadOpenDocument document, string timestamp, string extension)
    {
        ArgumentNullException.ThrowIfNull(document);

        var drawingPath = string.IsNullOrWhiteSpace(document.FilePath)
            ? document.BridgeSourceFilePath ?? string.Empty
            : document.FilePath;

        // GetFullPath resolves a relative path against the current directory, and a null result
        // from GetDirectoryName falls back to My Documents.
        var directoryPath = string.IsNullOrWhiteSpace(drawingPath)
            ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            : Path.GetDirectoryName(Path.GetFullPath(drawingPath))
              ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        var drawingBaseName = !string.IsNullOrWhiteSpace(drawingPath) ? Path.GetFileNameWithoutExtension(drawingPath) : string.IsNullOrWhiteSpace(document.DrawingName) ? "Survey" : document.DrawingName;

        var reportFolder = ResolveReportFolder(directoryPath);
        var safeFileBaseName = SanitizeFileName(drawingBaseName);
        // Both "pdf" and ".pdf" become ".pdf".
        var normalizedExtension = extension.StartsWith(".", StringComparison.Ordinal) ? extension : "." + extension;

        // The timestamp is appended as given and is not sanitised.
        return Path.Combine(reportFolder, safeFileBaseName + "_" + timestamp + normalizedExtension);
    }

    public bool HasSourcePath(CadOpenDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        return !string.IsNullOrWhiteSpace(document.FilePath) || !string.IsNullOrWhiteSpace(document.BridgeSourceFilePath);
    }

    public static bool IsReportsFolderName(string folderName)
    {
        return string.Equals(folderName, ReportFolderName, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(folderName, ReportsFolderName, StringComparison.OrdinalIgnoreCase);
    }

    private static string ResolveReportFolder(string directoryPath)
    {
        // Android prefers Reports and other platforms prefer Report, and an existing folder under
        // either name is used, the preferred one first. If neither exists, the preferred path is
        // returned without being created.
        var preferredFolderName = OperatingSystem.IsAndroid() ? ReportsFolderName : ReportFolderName;
        var alternateFolderName = OperatingSystem.IsAndroid() ? ReportFolderName : ReportsFolderName;

        var preferredPath = Path.Combine(directoryPath, preferredFolderName);
        if (Directory.Exists(preferredPath))
        {
            return preferredPath;
        }

        var alternatePath = Path.Combine(directoryPath, alternateFolderName);
        return Directory.Exists(alternatePath) ? alternatePath : preferredPath;
    }

    private static string SanitizeFileName(string value)
    {
        var trimmedValue = value.Trim();
        // Each character that is invalid in file names on the current platform becomes an
        // underscore, and a name that ends up blank becomes "Survey".
        foreach (var invalidChar in Path.GetInvalidFileNameChars())
        {
            trimmedValue = trimmedValue.Replace(invalidChar, '_');
        }

        return string.IsNullOrWhiteSpace(trimmedValue) ? "Survey" : trimmedValue;
    }
}
