/*
 * Builds the app's storage folder layout under the user's documents root and answers path
 * questions against it. The constructor computes every root once, and the getters hand out those
 * fixed strings. EnsurePaths creates any missing folders and reports which were created and which
 * were already there. Project names pass through SanitizeProjectName before becoming folder or
 * file names. IsInsideProjectsFolder and GetFullPath work only on the strings they receive and
 * never touch the disk.
 */
using Localization;
using GalriNor.App.Services.Storage;
using TiePoints;

namespace App.BluetoothTransfer;

/// <summary>
/// Centralizes shared SeltaNo path generation so services do not invent storage targets.
/// </summary>
public sealed class AppPaths : IStorageRoots
{
    /// <summary>
    /// Windows and Android compare paths case-insensitively, so "projects" and "Projects" match
    /// there; other platforms compare ordinally.
    /// </summary>
    private static readonly StringComparison PathComparison = OperatingSystem.IsWindows() || OperatingSystem.IsAndroid()
        ? StringComparison.OrdinalIgnoreCase
        : StringComparison.Ordinal;

    private const string AppFolderName = "SeltaNo";
    private const string ProjectsFolderName = "Projects";
    private const string SyncFolderName = "Sync";
    private const string BackupsFolderName = "Backups";
    private const string LogsFolderName = "Logs";
    private const string TempFolderName = "Temp";

    private readonly string seltaNoRoot;
    private readonly string projectsRoot;
    private readonly string supportFilesRoot;
    private readonly string syncRoot;
    private readonly string backupsRoot;
    private readonly string logsRoot;
    private readonly string tempRoot;

    public AppPaths()
    {
        this.seltaNoRoot = Path.Combine(GetDocumentsRoot(), AppPaths.AppFolderName);
        // The remaining roots read SeltaNoRoot, which returns the field assigned just above, so
        // the first assignment must stay first.
        this.projectsRoot = Path.Combine(SeltaNoRoot, AppPaths.ProjectsFolderName);
        this.supportFilesRoot = Path.Combine(SeltaNoRoot, StringTable.ZV());
        this.syncRoot = Path.Combine(SeltaNoRoot, AppPaths.SyncFolderName);
        this.backupsRoot = Path.Combine(SeltaNoRoot, AppPaths.BackupsFolderName);
        this.logsRoot = Path.Combine(SeltaNoRoot, AppPaths.LogsFolderName);
        this.tempRoot = Path.Combine(SeltaNoRoot, AppPaths.TempFolderName);
    }

    public string SeltaNoRoot => this.seltaNoRoot;

    public string ProjectsRoot => this.projectsRoot;

    public string SupportFilesRoot => this.supportFilesRoot;

    public string SyncRoot => this.syncRoot;

    public string BackupsRoot => this.backupsRoot;

    public string LogsRoot => this.logsRoot;

    public string TempRoot => this.tempRoot;

    public bool IsInsideProjectsFolder(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            string fullPath = Path.GetFullPath(path);
            // A trailing separator is trimmed here and added back below. This makes the prefix
            // test match only real children: with root ".../Projects", ".../Projects/a" passes,
            // while ".../ProjectsOld/a" and ".../Projects" itself fail.
            string rootPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(ProjectsRoot));
            char separator = Path.DirectorySeparatorChar;
            ReadOnlySpan<char> rootSpan = rootPath;
            return fullPath.StartsWith(string.Concat(rootSpan, new ReadOnlySpan<char>(in separator)), AppPaths.PathComparison);
        }
        catch
        {
            // Paths that GetFullPath rejects (malformed or too long) count as outside rather than
            // throwing.
            return false;
        }
    }

    public string ResolvePath(string projectName)
    {
        string safeName = SanitizeProjectName(projectName);
        return Path.Combine(ProjectsRoot, safeName);
    }

    public string GetProjectFilePath(string projectName)
    {
        string safeName = SanitizeProjectName(projectName);
        // The folder and the file inside it share the same sanitized name plus a suffix, so
        // "My/Proj" gives ".../Projects/My_Proj/My_Proj" followed by that suffix.
        return Path.Combine(ResolvePath(safeName), safeName + StringTable.bdS());
    }

    public AppPathEnsureResult EnsurePaths()
    {
        string[] folders =
        [
            SeltaNoRoot,
            ProjectsRoot,
            SupportFilesRoot,
            SyncRoot,
            BackupsRoot,
            LogsRoot,
            TempRoot
        ];

        List<string> created = new List<string>();
        List<string> existing = new List<string>();

        foreach (var folder in folders)
        {
            // Existence is checked before CreateDirectory so each folder can be reported as
            // created or existing. An exception from CreateDirectory is not caught, so it ends the
            // loop and reaches the caller.
            var existed = Directory.Exists(folder);
            Directory.CreateDirectory(folder);
            if (existed)
            {
                existing.Add(folder);
                global::CloudSync2.AppLogger.WriteLog(StringTable.eaT() + folder);
            }
            else
            {
                created.Add(folder);
                global::CloudSync2.AppLogger.WriteLog(StringTable.eat() + folder);
            }
        }

        return new AppPathEnsureResult(created, existing);
    }

    public string GetFullPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        // Backslashes become forward slashes so the marker search matches Windows-style input too.
        string normalized = path.Replace('\\', '/');
        int markerIndex = normalized.IndexOf(StringTable.eaU(), StringComparison.OrdinalIgnoreCase);

        if (markerIndex >= 0)
        {
            string text = normalized;
            int start = markerIndex + 1;
            // The result starts one character after the marker's index and is the normalized text.
            // When there is no match, the original path comes back with its backslashes intact.
            return text.Substring(start, text.Length - start);
        }

        return path;
    }

    private static string GetDocumentsRoot()
    {
        if (OperatingSystem.IsAndroid())
        {
            return global::Platform.StorageBootstrapper.GetUserDocumentsRoot();
        }

        string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        if (!string.IsNullOrWhiteSpace(documents))
        {
            return documents;
        }

        // Used when no documents folder is reported; a fixed subfolder of the user profile is used
        // instead.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringTable.rO());
    }

    private static string SanitizeProjectName(string projectName)
    {
        // Blank or null names get the fallback name; other names are trimmed before character
        // replacement.
        string name = (string.IsNullOrWhiteSpace(projectName) ? StringTable.ug() : projectName.Trim());

        foreach (var invalidChar in Path.GetInvalidFileNameChars())
        {
            // Each character invalid in a file name becomes '_', which keeps separators from
            // escaping the projects folder.
            name = name.Replace(invalidChar, '_');
        }

        if (!string.IsNullOrWhiteSpace(name))
        {
            return name;
        }

        return StringTable.ug();
    }
}
