/*
 * Works out where the app keeps its files: a SeltaNo folder under the user documents root, with
 * SupportFiles and Projects inside it. It rewrites saved settings so blank, temporary or legacy
 * paths are dropped or replaced by these defaults. At startup it creates the folders, tests
 * whether each can be written, copies over any old support files and then the bundled ones, and
 * logs each step. The settings path runs from ApplyAndroidDefaults to NormalizeSettings, which
 * uses IsIgnoredPath. InitializeAndroidFileSystemAsync applies those defaults before it touches
 * the disk. The only instance state is the support files preparer, which only that method uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alignment;
using Localization;
using GalriNor.App.Models;
using GalriNor.App.Services;

namespace Platform;

public sealed class StorageBootstrapper(SupportFilesPreparer? supportFilesPreparer = null)
{
    public const string SeltaNoFolderName = "SeltaNo";
    public const string ProjectsFolderName = "Projects";
    public const string StandaloneFolderName = "GalriNor";

    /// <summary>
    /// When the constructor gets null, a new preparer is created, so the field is never null.
    /// </summary>
    private readonly SupportFilesPreparer supportFilesPreparer = supportFilesPreparer ?? new SupportFilesPreparer();

    public static bool IsAndroidRuntime => OperatingSystem.IsAndroid();

    /// <summary>
    /// Each root is rebuilt from GetUserDocumentsRoot on every access rather than cached.
    /// </summary>
    public static string SeltaNoRoot => Path.Combine(GetUserDocumentsRoot(), SeltaNoFolderName);

    public static string SupportFilesRoot => Path.Combine(SeltaNoRoot, "SupportFiles");

    public static string DefaultProjectsRoot => Path.Combine(SeltaNoRoot, "Projects");

    /// <summary>
    /// Only checked as a migration source, and IsIgnoredPath also treats this exact folder as
    /// ignored, so a saved setting pointing here is dropped.
    /// </summary>
    public static string OldPublicSupportFilesRoot => Path.Combine(GetUserDocumentsRoot(), "QuabeVan", "SupportFiles");

    public static string PackageName => string.Empty;

    /// <summary>
    /// Throws on null settings. Off Android it returns without writing anything, not even
    /// NormalizeSettings. On Android the support folder and preparation target are always forced to
    /// SupportFilesRoot.
    /// </summary>
    public static void ApplyAndroidDefaults(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        if (!IsAndroidRuntime)
        {
            return;
        }

        // The ??= assignments create any missing sub-settings object, so the property writes below
        // cannot hit null.
        settings.AndroidSupportFiles ??= new AndroidSupportFilesSettings();
        settings.AndroidSupportFiles.SupportFilesFolderPath = SupportFilesRoot;
        settings.AndroidSupportFiles.UserSelectedFolder = false;

        settings.AndroidProjectStorage ??= new AndroidProjectStorageSettings();
        // The project root is replaced only when it is empty, ignored, or an unselected
        // SeltaNo/Projects path; any other saved root is left untouched, and the bookmark is
        // cleared with it so it cannot point at the old folder.
        if (ShouldUseDefaultAndroidProjectRoot(
                settings.AndroidProjectStorage.ProjectRootPath,
                settings.AndroidProjectStorage.UserSelectedFolder))
        {
            settings.AndroidProjectStorage.ProjectRootPath = DefaultProjectsRoot;
            settings.AndroidProjectStorage.ProjectRootBookmark = string.Empty;
            settings.AndroidProjectStorage.UserSelectedFolder = false;
        }

        settings.SupportFilesPreparation ??= new SupportFilesPreparationSettings();
        settings.SupportFilesPreparation.SourceFolder = string.Empty;
        settings.SupportFilesPreparation.TargetFolder = SupportFilesRoot;

        // Normalizing runs last, so the saved lists are cleaned by the same ignore rules used
        // above.
        NormalizeSettings(settings);
    }

    /// <summary>
    /// Blank input returns false. Backslashes become slashes so Windows-style paths match the same
    /// case-insensitive fragments.
    /// </summary>
    public static bool IsUnderLegacyRoot(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        var normalized = path.Replace('\\', '/');
        return normalized.Contains(StringTable.bHF(), StringComparison.OrdinalIgnoreCase)
            || normalized.EndsWith(StringTable.bHf(), StringComparison.OrdinalIgnoreCase)
            || normalized.Contains(StringTable.bHG(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Blank input counts as ignored, the opposite of IsUnderLegacyRoot, so callers clear or drop
    /// empty values along with temporary ones.
    /// </summary>
    public static bool IsIgnoredPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return true;
        }

        var normalized = path.Replace('\\', '/');
        if (normalized.Contains("/tmp/com.quatevex.mgisapp.android.standalone/", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("/tmp/GalriNor/", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("/tmp/QuabeVan/", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("/files/tmp/", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("/data/data/com.termux/files", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The second check builds the same path as OldPublicSupportFilesRoot and compares full
        // paths, so a relative or differently cased spelling of that folder still matches.
        return IsLegacyProjectsFolder(path)
            || PathsEqual(path, Path.Combine(GetUserDocumentsRoot(), "QuabeVan", "SupportFiles"));
    }

    /// <summary>
    /// Unlike ApplyAndroidDefaults, this does not check settings for null. The plot folder survives
    /// only when user-selected and not ignored; for example, a user-selected "/tmp/GalriNor/out" is
    /// cleared and its flag reset.
    /// </summary>
    public static void NormalizeSettings(AppSettings settings)
    {
        settings.RecentFiles = NormalizePaths(settings.RecentFiles);
        settings.OpenProjectFavoriteFolders = NormalizePaths(settings.OpenProjectFavoriteFolders);

        if (IsIgnoredPath(settings.LastSetoutExportFolder))
        {
            settings.LastSetoutExportFolder = string.Empty;
        }

        if (!settings.AndroidPlotOutputFolderUserSelected || IsIgnoredPath(settings.AndroidPlotOutputFolderPath))
        {
            settings.AndroidPlotOutputFolderPath = string.Empty;
            settings.AndroidPlotOutputFolderUserSelected = false;
        }
    }

    /// <summary>
    /// The fallback order is the Android root, then MyDocuments, then UserProfile/Documents.
    /// GetFolderPath returns an empty string when a folder is unavailable, which is why each result
    /// is tested for blanks.
    /// </summary>
    public static string GetUserDocumentsRoot()
    {
        var androidRoot = GetAndroidExternalFilesRoot();
        if (!string.IsNullOrWhiteSpace(androidRoot))
        {
            return androidRoot;
        }

        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (!string.IsNullOrWhiteSpace(documents))
        {
            return documents;
        }

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents");
    }

    /// <summary>
    /// This probe creates the folder as a side effect, then writes, reads and deletes a file with a
    /// GUID name so parallel probes do not collide. A storage error at any step, including the
    /// delete, gives false; other exceptions propagate.
    /// </summary>
    public static bool IsWritableFolder(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return false;
        }

        try
        {
            Directory.CreateDirectory(folder);
            var testPath = Path.Combine(folder, $".seltano_android_write_test_{Guid.NewGuid():N}");
            File.WriteAllText(testPath, "SeltaNo Android storage test");
            _ = File.ReadAllText(testPath);
            File.Delete(testPath);
            return true;
        }
        catch (Exception ex) when (IsStorageException(ex))
        {
            return false;
        }
    }

    /// <summary>
    /// Puts the Android storage defaults into the settings, creates the SeltaNo, SupportFiles and
    /// Projects folders, copies support files left in the old public folder without overwriting,
    /// then the bundled ones, and logs every step. A storage failure is reported in ErrorMessage
    /// rather than thrown; the caller saves the settings.
    /// </summary>
    public async Task<AndroidFileSystemInitializationResult> InitializeAndroidFileSystemAsync(
        AppSettings settings,
        SettingsStore settingsStore,
        Func<string, Task> logAsync,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(logAsync);

        // The settings are changed before any disk work, so the caller gets corrected settings
        // even when folder creation later fails.
        ApplyAndroidDefaults(settings);
        var result = new AndroidFileSystemInitializationResult
        {
            PackageName = PackageName,
            SeltaNoRoot = SeltaNoRoot,
            SupportFilesRoot = SupportFilesRoot,
            DefaultProjectsRoot = DefaultProjectsRoot,
            OldSupportFilesRoot = OldPublicSupportFilesRoot
        };

        try
        {
            // CreateDirectory does nothing for folders that already exist. CreatedRequiredFolders
            // becomes true only after all three calls succeed.
            Directory.CreateDirectory(result.SeltaNoRoot);
            Directory.CreateDirectory(result.SupportFilesRoot);
            Directory.CreateDirectory(result.DefaultProjectsRoot);
            result.CreatedRequiredFolders = true;
            result.SeltaNoRootExists = Directory.Exists(result.SeltaNoRoot);
            result.SupportFilesRootExists = Directory.Exists(result.SupportFilesRoot);
            result.DefaultProjectsRootExists = Directory.Exists(result.DefaultProjectsRoot);
            // Each writability flag writes and deletes a test file in that folder.
            result.SeltaNoRootWritable = IsWritableFolder(result.SeltaNoRoot);
            result.SupportFilesRootWritable = IsWritableFolder(result.SupportFilesRoot);
            result.DefaultProjectsRootWritable = IsWritableFolder(result.DefaultProjectsRoot);

            await LogStorageRootsAsync(result, logAsync);
            await LogDirectoryAsync("[Android] SeltaNo root", result.SeltaNoRoot, logAsync);
            await LogDirectoryAsync("[Android] SupportFiles root", result.SupportFilesRoot, logAsync);
            await LogDirectoryAsync("[Android] Projects root", result.DefaultProjectsRoot, logAsync);

            // Old files are copied before the bundled ones, and that copy never overwrites
            // anything already in the target.
            result.OldSupportFilesFound = Directory.Exists(result.OldSupportFilesRoot);
            if (result.OldSupportFilesFound)
            {
                result.LegacyMigration = CopyMissingSupportFiles(result.OldSupportFilesRoot, result.SupportFilesRoot, cancellationToken);
            }

            string bundledSupportFiles = Path.Combine(AppContext.BaseDirectory, "SupportFiles");
            if (Directory.Exists(bundledSupportFiles))
            {
                result.BundledCopy = await supportFilesPreparer.PrepareSupportFilesAsync(bundledSupportFiles, true, logAsync, cancellationToken);
            }

            // This reads the locator's active root, which can differ from SupportFilesRoot. It is
            // a case-insensitive substring test for the standalone folder name.
            result.ActiveSupportFilesPathUsesGalriNor = SupportFileLocator.Shared.SupportFilesRoot
                .Contains(StandaloneFolderName, StringComparison.OrdinalIgnoreCase);
            await LogMigrationAsync(result, logAsync);
        }
        catch (Exception exception) when (IsStorageException(exception))
        {
            result.ErrorMessage = exception.Message;
        }

        return result;
    }

    private static async Task LogStorageRootsAsync(AndroidFileSystemInitializationResult result, Func<string, Task> logAsync)
    {
        await logAsync("[Android] Storage policy");
        await logAsync("[Android] Package: " + result.PackageName);
        await logAsync("[Android] SeltaNo root: " + result.SeltaNoRoot);
        await logAsync("[Android] SupportFiles root: " + result.SupportFilesRoot);
        await logAsync("[Android] Projects root: " + result.DefaultProjectsRoot);
    }

    private static async Task LogDirectoryAsync(string label, string directoryPath, Func<string, Task> logAsync)
    {
        // This logging line also runs the write probe, so it creates the folder and writes a test
        // file.
        await logAsync($"{label} exists: {Directory.Exists(directoryPath)}, readable: {IsWritableFolder(directoryPath)}, path: {directoryPath}");
    }

    private static async Task LogMigrationAsync(AndroidFileSystemInitializationResult result, Func<string, Task> logAsync)
    {
        await logAsync("[Android] Legacy migration");
        await logAsync("[Android] SupportFiles root: " + SupportFileLocator.Shared.SupportFilesRoot);
        await logAsync($"[Android] SupportFiles exists: {Directory.Exists(SupportFileLocator.Shared.SupportFilesRoot)}");
        await logAsync($"[Android] SupportFiles readable: {IsWritableFolder(SupportFileLocator.Shared.SupportFilesRoot)}");
        await logAsync($"[Android] Old legacy SupportFiles found: {result.OldSupportFilesFound}");
        await logAsync($"[Android] Files copied: {result.LegacyMigration.CopiedFileCount}");
        await logAsync($"[Android] Active SupportFiles path uses GalriNor: {result.ActiveSupportFilesPathUsesGalriNor}");
    }

    /// <summary>
    /// Walks every file under sourceRoot recursively, in case-insensitive path order so runs copy
    /// in the same order. For example, with source files a/x.txt and b.txt and only b.txt already
    /// in the target, the result is one copied (a/x.txt) and one skipped.
    /// </summary>
    private static SupportFilesPreparationResult CopyMissingSupportFiles(
        string sourceRoot,
        string targetRoot,
        CancellationToken cancellationToken)
    {
        var result = new SupportFilesPreparationResult();

        if (!Directory.Exists(sourceRoot))
        {
            return result;
        }

        var sourcePaths = Directory
            .EnumerateFiles(sourceRoot, "*", SearchOption.AllDirectories)
            .OrderBy(static path => path, StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (var sourcePath in sourcePaths)
        {
            // Cancelling throws between files and leaves the files already copied in place.
            cancellationToken.ThrowIfCancellationRequested();

            var relativePath = Path.GetRelativePath(sourceRoot, sourcePath);
            var targetPath = Path.Combine(targetRoot, relativePath);

            if (File.Exists(targetPath))
            {
                result.SkippedCount++;
                continue;
            }

            // The target sits under targetRoot, so it always has a parent directory and the
            // null-forgiving operator holds.
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);

            // If a file appears between the existence check and the copy, this throws an
            // IOException, which the caller records as a storage error.
            File.Copy(sourcePath, targetPath, overwrite: false);
            result.CopiedFileCount++;
            result.CopiedFiles.Add(relativePath);
        }

        return result;
    }

    /// <summary>
    /// A blank or ignored path always gets the default, whether or not the user picked it. For
    /// example, "C:\Docs\SeltaNo\Projects" that the user did not select returns true.
    /// </summary>
    private static bool ShouldUseDefaultAndroidProjectRoot(string? path, bool userSelectedFolder)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return true;
        }

        if (IsIgnoredPath(path))
        {
            return true;
        }

        var normalized = path.Replace('\\', '/');
        // A path ending in /SeltaNo/Projects is reset to the default only when the user did not
        // pick it, so a user-chosen folder with that name is kept as is.
        return normalized.EndsWith("/SeltaNo/Projects", StringComparison.OrdinalIgnoreCase) && !userSelectedFolder;
    }

    /// <summary>
    /// Null input yields an empty list. Order is kept, and the first spelling wins among
    /// case-insensitive duplicates. For example, ["A", "a", "/tmp/GalriNor/x", ""] becomes ["A"].
    /// </summary>
    private static List<string> NormalizePaths(IEnumerable<string>? paths)
    {
        var normalized = new List<string>();
        foreach (var path in paths ?? [])
        {
            if (!string.IsNullOrWhiteSpace(path)
                && !IsIgnoredPath(path)
                && !normalized.Any(existing => string.Equals(existing, path, StringComparison.OrdinalIgnoreCase)))
            {
                normalized.Add(path);
            }
        }

        return normalized;
    }

    /// <summary>
    /// Trailing slashes are trimmed before the suffix test, so "…/" and "…" match alike.
    /// </summary>
    private static bool IsLegacyProjectsFolder(string path)
        => path.Replace('\\', '/').TrimEnd('/').EndsWith(StringTable.bHj(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Blank input on either side gives false. GetFullPath resolves relative paths against the
    /// current directory; if it throws, the bare catch falls back to a plain case-insensitive
    /// string comparison.
    /// </summary>
    private static bool PathsEqual(string path, string expected)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(expected))
        {
            return false;
        }

        try
        {
            return Path.GetFullPath(path).Equals(Path.GetFullPath(expected), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return string.Equals(path, expected, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// These four types define a storage failure for the probe and for initialization; any other
    /// exception propagates.
    /// </summary>
    private static bool IsStorageException(Exception exception)
        => exception is IOException or UnauthorizedAccessException or NotSupportedException or System.Security.SecurityException;

    private static string? GetAndroidExternalFilesRoot() => null;
}
