/*
 * Resolves where projects live, checks that a folder is writable, and picks non-colliding project
 * file names. ResolveProjectFolder tries the requested directory first. It then falls back to the
 * storage service's root, and finally to a fixed subfolder under the first non-empty base among
 * Documents, the user profile and the temp path. TryVerifyWritable proves writability by
 * round-tripping a probe file. CreateUniqueFilePath escalates from a plain name to a timestamp,
 * then a counter, then a GUID.
 */
using System.Globalization;
using Localization;
using GalriNor.App.Services.Project;

namespace Workflows;

public static class ProjectPaths
{
    public static string ResolveProjectFolder(string? requestedDirectory, bool mayTryCreate, IProjectStorageService? storage = null)
    {
        if (!string.IsNullOrWhiteSpace(requestedDirectory))
        {
            string full = Path.GetFullPath(requestedDirectory);
            // When mayTryCreate is false, CanCreateDirectory actually creates the folder and
            // writes and deletes a probe file inside it.
            if (mayTryCreate || CanCreateDirectory(full))
            {
                return full;
            }
        }
        string? defaultWorkspaceDirectory = storage?.GetStorageRoot();
        if (!string.IsNullOrWhiteSpace(defaultWorkspaceDirectory))
        {
            return Path.GetFullPath(defaultWorkspaceDirectory);
        }
        // GetDocumentRoot always returns null, so the Documents folder is the effective first
        // choice here.
        string? documentRoot = GetDocumentRoot();
        if (string.IsNullOrWhiteSpace(documentRoot))
        {
            documentRoot = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }
        if (string.IsNullOrWhiteSpace(documentRoot))
        {
            documentRoot = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }
        if (string.IsNullOrWhiteSpace(documentRoot))
        {
            documentRoot = Path.GetTempPath();
        }
        return Path.GetFullPath(Path.Combine(documentRoot, StringTable.ZU(), StringTable.Zu()));
    }

    /// <summary>
    /// On success this leaves the directory in place and removes the probe file. Exception types
    /// other than the four listed propagate to the caller.
    /// </summary>
    public static bool TryVerifyWritable(string directory, out string failureResults)
    {
        try
        {
            Directory.CreateDirectory(directory);
            string text = Path.Combine(directory, StringTable.chD());
            File.WriteAllText(text, StringTable.aqd());
            File.ReadAllText(text);
            File.Delete(text);
            failureResults = string.Empty;
            return true;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is NotSupportedException || ex is System.Security.SecurityException)
        {
            failureResults = "Write test failed: " + directory + Environment.NewLine + ex.Message;
            return false;
        }
    }

    public static string CreateUniqueFilePath(string importType, string drawingName)
    {
        // Sanitising replaces path separators before the extension is stripped, so "plan.dwg"
        // becomes "plan" and no directory part survives.
        string text = Path.GetFileNameWithoutExtension(SanitizeFileName(drawingName));
        if (string.IsNullOrWhiteSpace(text))
        {
            text = "Sample";
        }
        // importType is used as the target directory, not as a file-name part.
        string path = Path.Combine(importType, text + ".scalc");
        if (!File.Exists(path))
        {
            return path;
        }
        string text2 = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        path = Path.Combine(importType, text + "-" + text2 + ".scalc");
        if (!File.Exists(path))
        {
            return path;
        }
        for (int i = 1; i < 1000; i++)
        {
            // The counter is padded to at least two digits and runs from 01 to 999.
            path = Path.Combine(importType, $"{text}-{text2}-{i:00}.scalc");
            if (!File.Exists(path))
            {
                return path;
            }
        }
        // A GUID suffix is the final fallback once all 999 counter suffixes are taken.
        return Path.Combine(importType, $"{text}-{text2}-{Guid.NewGuid():N}.scalc");
    }

    /// <summary>
    /// Intentionally empty: no folder preparation is performed.
    /// </summary>
    public static void PrepareFolder(string directory)
    {
    }

    private static bool CanCreateDirectory(string directory)
    {
        string failureResults;
        return TryVerifyWritable(directory, out failureResults);
    }

    private static string SanitizeFileName(string fileName)
    {
        // A blank name becomes "Sample", matching the fallback in CreateUniqueFilePath.
        string text = (string.IsNullOrWhiteSpace(fileName) ? "Sample" : fileName.Trim());
        char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
        foreach (char oldChar in invalidFileNameChars)
        {
            text = text.Replace(oldChar, '_');
        }
        return text;
    }

    private static string? GetDocumentRoot()
    {
        return null;
    }
}
