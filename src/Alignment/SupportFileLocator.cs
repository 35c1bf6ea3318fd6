/*
 * Finds support files on disk by probing a series of root directories and, inside each root, an
 * ordered list of subfolders. It returns the first path that exists, or else an expected path or a
 * FileNotFoundException. The root comes from the constructor argument if given, otherwise from a
 * process-wide root set through SetCustomSupportRoot, otherwise from the first existing candidate
 * directory, with a base-directory path as the last resort. Files with either of two drawing
 * extensions go to a SupportDrawingResolver built over this locator, and other files go through
 * the per-kind folder table. A separate user data root lets a support file be copied to a writable
 * location on first use, and one lock guards the static singleton and configured root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Localization;
using Platform;
using GalriNor.App.Services;

namespace Alignment
{
    /// <summary>
    /// 运行时资源路径入口。
    /// </summary>
    public sealed class SupportFileLocator
    {
        public const string SupportFilesFolder = "SupportFiles";
        public const string DwgFolder = "DWG";
        public const string DxfFolder = "DXF";
        public const string JsonFolder = "Json";
        public const string SystemFolder = "System";
        public const string UserFolder = "User";
        /// <summary>
        /// A single lock guards both sharedInstance and configuredSupportRoot, so the lazy
        /// singleton and the configured root are always read and written under the same monitor.
        /// </summary>
        private static readonly object SyncRoot = new();
        private static SupportFileLocator? sharedInstance;
        /// <summary>
        /// FindSupportFilesRoot reads this on every SupportFilesRoot access by a locator built
        /// without an explicit root. A later SetCustomSupportRoot call therefore also redirects
        /// instances that already exist, Shared included.
        /// </summary>
        private static string? configuredSupportRoot;
        /// <summary>
        /// Holds an ordered subfolder list for each kind. TryResolveKindFile probes these in array
        /// order under each root, and an empty entry means the root itself because Path.Combine
        /// skips empty segments. Kinds missing from the table use the None entry, and
        /// ResolveKindFile builds its expected path from the first element.
        /// </summary>
        private static readonly Dictionary<SupportFileKind, string[]> ScopeFolders = new()
        {
            [SupportFileKind.None] = [string.Empty],
            [SupportFileKind.Local] = [StringTable.bgV(), StringTable.bgv(), StringTable.bgU(), StringTable.bgu()],
            [SupportFileKind.Shared] = [StringTable.bgV(), StringTable.bgv(), StringTable.BrZ(), StringTable.bgu()],
            [SupportFileKind.Network] = [StringTable.bHB(), string.Empty],
            [SupportFileKind.Cloud] = [StringTable.bgW(), string.Empty],
            [SupportFileKind.Archive] = [StringTable.bHE(), StringTable.bJP(), StringTable.bJp(), string.Empty],
            [SupportFileKind.Temp] = [Path.Combine(StringTable.bgy(), StringTable.bgz()), Path.Combine(StringTable.bgy(), StringTable.bgZ()), StringTable.bgX()],
            [SupportFileKind.Cache] = [StringTable.bgV(), StringTable.bgv(), StringTable.bHD(), StringTable.bgU()],
            [SupportFileKind.Extended] = [StringTable.eM(), StringTable.bHa(), string.Empty],
            [SupportFileKind.User] = [StringTable.bgY(), string.Empty],
            [SupportFileKind.Admin] = [StringTable.bHA(), string.Empty],
            [SupportFileKind.Guest] = [StringTable.bHb(), StringTable.bJp(), StringTable.bJQ(), StringTable.bJq(), StringTable.bJP(), StringTable.bgx(), StringTable.bgw(), StringTable.BrZ(), StringTable.ath(), string.Empty],
            [SupportFileKind.Public] = [StringTable.bHd()],
            [SupportFileKind.Private] = [StringTable.bHa()],
            [SupportFileKind.Custom] = [StringTable.bHe(), StringTable.bgV(), StringTable.bgv()]
        };
        /// <summary>
        /// Null when no usable root was passed, in which case SupportFilesRoot re-derives the root
        /// on each access instead of caching it.
        /// </summary>
        private readonly string? supportFilesRoot;
        private readonly string userDataRoot;

        public static SupportFileLocator Shared
        {
            get
            {
                lock (SyncRoot)
                {
                    // Created once with no arguments, so it follows the configured or discovered
                    // support root and the default user data root.
                    return sharedInstance ??= new();
                }
            }
        }

        /// <summary>
        /// Without an explicit root, each access repeats FindSupportFilesRoot, including the lock
        /// and possible Directory.Exists probes.
        /// </summary>
        public string SupportFilesRoot => supportFilesRoot ?? FindSupportFilesRoot();

        public string UserDataRoot => userDataRoot;

        /// <summary>
        /// Blank or whitespace arguments count as absent. Other paths are made absolute against the
        /// current directory at construction time, so later directory changes do not move them.
        /// </summary>
        public SupportFileLocator(string? supportRoot = null, string? userRoot = null)
        {
            supportFilesRoot = string.IsNullOrWhiteSpace(supportRoot) ? null : Path.GetFullPath(supportRoot);
            // The default user root sits under the local application data folder, or under the
            // base directory where that folder is unavailable.
            userDataRoot = string.IsNullOrWhiteSpace(userRoot) ? Path.Combine(GetLocalAppDataRoot(), StringTable.ZU()) : Path.GetFullPath(userRoot);
        }

        /// <summary>将已经解析过的支持文件根目录应用到后续默认 Shared 实例。</summary>
        public static void SetCustomSupportRoot(string root)
        {
            lock (SyncRoot)
            {
                // A blank argument clears the setting and restores candidate discovery for every
                // locator built without an explicit root.
                configuredSupportRoot = string.IsNullOrWhiteSpace(root) ? null : Path.GetFullPath(root);
            }
        }

        /// <summary>
        /// Forwards to SupportDrawingResolver through ResolveSupportPath, as ResolveDefaultFile and
        /// ResolvePrimaryFile also do.
        /// </summary>
        public string ResolveFile(string fileName, bool throwIfMissing = true) => ResolveSupportPath(fileName, throwIfMissing);

        public string ResolveCatalogFile(string fileName, bool throwIfMissing = true) => ResolveKindFile(SupportFileKind.Archive, fileName, throwIfMissing);

        public string ResolveDefaultFile(string fileName, bool throwIfMissing = true) => ResolveSupportPath(fileName, throwIfMissing);

        public string ResolvePrimaryFile(string fileName, bool throwIfMissing = true) => ResolveSupportPath(fileName, throwIfMissing);

        public string ResolveSettingsFile(string fileName, bool throwIfMissing = true) => ResolveKindFile(SupportFileKind.User, fileName, throwIfMissing);

        public string ResolveInBaseFolder(string fileName, bool throwIfMissing = true) => ResolveKindFile(SupportFileKind.Network, fileName, throwIfMissing);

        public string ResolveAnyLocation(string fileName, bool throwIfMissing = true) => ResolveWithFallback(fileName, throwIfMissing);

        public string ResolveGlobalFile(string fileName, bool throwIfMissing = true)
        {
            // Validation comes first, so a null or blank name throws ArgumentException instead of
            // yielding a folder path.
            ArgumentException.ThrowIfNullOrWhiteSpace(fileName, StringTable.bJM());
            return ResolveDrawingFolderFile(StringTable.bgZ(), fileName, throwIfMissing);
        }

        public string ResolveLocalFile(string fileName, bool throwIfMissing = true)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(fileName, StringTable.bJM());
            return ResolveDrawingFolderFile(StringTable.bgz(), fileName, throwIfMissing);
        }

        /// <summary>
        /// Probes one drawing folder under every root before trying the second folder, so a file
        /// present in both is returned from the first. When neither folder has the file, the
        /// expected path always points at the first folder under the primary root.
        /// </summary>
        public string ResolveWithFallback(string fileName, bool throwIfMissing = true)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(fileName, StringTable.bJM());
            if (TryResolveDrawingFolderFile(StringTable.bgz(), fileName, out string primaryPath))
            {
                return primaryPath;
            }
            if (TryResolveDrawingFolderFile(StringTable.bgZ(), fileName, out string fallbackPath))
            {
                return fallbackPath;
            }
            return throwIfMissing
                ? throw new FileNotFoundException(StringTable.bJm() + fileName, fileName)
                : Path.Combine(SupportFilesRoot, StringTable.bgy(), StringTable.bgz(), fileName);
        }

        public string ResolveSharedAsset(string fileName, bool throwIfMissing = true) => ResolveKindFile(SupportFileKind.Cloud, fileName, throwIfMissing);

        public string ResolveExtendedAsset(string fileName, bool throwIfMissing = true) => ResolveKindFile(SupportFileKind.Extended, fileName, throwIfMissing);

        public string ResolveTemplateFile(string fileName, bool throwIfMissing = true) => ResolveKindFile(SupportFileKind.Private, fileName, throwIfMissing);

        public string ResolveSpecialFile(string fileName, bool throwIfMissing = true) => ResolveKindFile(SupportFileKind.Guest, fileName, throwIfMissing);

        public string ResolveArchiveFile(string fileName, bool throwIfMissing = true) => ResolveKindFile(SupportFileKind.Public, fileName, throwIfMissing);

        /// <summary>
        /// Non-drawing names search the Custom kind's folders, while drawing names go through the
        /// drawing resolver.
        /// </summary>
        public string ResolveConditionalFile(string fileName, bool throwIfMissing = true)
        {
            if (!IsDrawingFile(fileName))
            {
                return ResolveKindFile(SupportFileKind.Custom, fileName, throwIfMissing);
            }
            return ResolveSupportPath(fileName, throwIfMissing);
        }

        /// <summary>
        /// Passes throwIfMissing as true, so a missing file raises FileNotFoundException instead of
        /// reading an expected path.
        /// </summary>
        public string ReadSupportText(string fileName) => File.ReadAllText(ResolveAnyLocation(fileName, true));

        public string ResolveLayerFile(string fileName, bool throwIfMissing = true) => ResolveKindFile(SupportFileKind.Admin, fileName, throwIfMissing);

        /// <summary>
        /// Tries the scope search first. A drawing name then yields the resolver's expected path,
        /// and any other name yields a path under the kind's first folder.
        /// </summary>
        public string ResolveKindFile(SupportFileKind scope, string fileName, bool throwIfMissing = true)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(fileName, StringTable.bJM());

            if (TryResolveKindFile(scope, fileName, out string resolvedPath))
            {
                return resolvedPath;
            }

            if (IsDrawingFile(fileName))
            {
                // Asks the resolver not to throw, so its expected path can be either reported as
                // the exception's FileName or returned.
                string drawingPath = new SupportDrawingResolver(this).GetSupportDrawingPath(fileName, false);
                return throwIfMissing
                    ? throw new FileNotFoundException(StringTable.bJg() + fileName, drawingPath)
                    : drawingPath;
            }

            if (throwIfMissing)
            {
                throw new FileNotFoundException(StringTable.bJN() + fileName, fileName);
            }

            // For example, if the kind's first folder is F and the name is a.json, the result is
            // SupportFilesRoot/F/a.json. Every table entry has at least one element, so the empty
            // fallback is reached only through future edits.
            IReadOnlyList<string> folders = GetScopeFolders(scope);
            string firstFolder = folders.FirstOrDefault() ?? string.Empty;
            return Path.Combine(SupportFilesRoot, firstFolder, fileName);
        }

        public bool TryResolveAny(string fileName, out string resolvedPath) => TryResolveKindFile(SupportFileKind.None, fileName, out resolvedPath);

        /// <summary>
        /// Roots form the outer loop and folders the inner one. With roots R1, R2 and folders F1,
        /// F2, the probes run R1/F1, R1/F2, R2/F1, R2/F2, so any folder of an earlier root wins
        /// over all folders of a later root.
        /// </summary>
        public bool TryResolveKindFile(SupportFileKind scope, string fileName, out string resolvedPath)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(fileName, StringTable.bJM());

            // For drawing names the scope argument is ignored and the result depends only on the
            // resolver.
            if (IsDrawingFile(fileName))
            {
                SupportDrawingResolveResult drawing = new SupportDrawingResolver(this).ResolveSupportDrawing(fileName);
                if (drawing.Exists)
                {
                    resolvedPath = drawing.Path;
                    return true;
                }

                resolvedPath = string.Empty;
                return false;
            }

            foreach (string root in EnumerateSupportRoots())
            {
                foreach (string folder in GetScopeFolders(scope))
                {
                    string path = Path.Combine(root, folder, fileName);
                    if (File.Exists(path))
                    {
                        resolvedPath = path;
                        return true;
                    }
                }
            }

            resolvedPath = string.Empty;
            return false;
        }

        /// <summary>
        /// Creates the parent directory, so the relative path may include subfolders. A rooted
        /// argument replaces UserDataRoot entirely, which follows from Path.Combine.
        /// </summary>
        public string CreateUserDataPath(string relativePath)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(relativePath, StringTable.bJM());
            string full = Path.Combine(UserDataRoot, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            return full;
        }

        /// <summary>取用户数据目录下的文件；不存在时从支持文件复制一份。</summary>
        public string CopyToUserData(string relativePath, SupportFileKind scope = SupportFileKind.Temp)
        {
            // The directory is created even when no copy follows. An existing user file is never
            // replaced, so local edits survive.
            string full = CreateUserDataPath(relativePath);
            // The relative path is searched as a file name under each folder of the given kind,
            // which defaults to Temp.
            if (!File.Exists(full) && TryResolveKindFile(scope, relativePath, out string sourcePath))
            {
                try
                {
                    File.Copy(sourcePath, full, overwrite: false);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or System.Security.SecurityException)
                {
                    // 复制失败时仍返回可写目录中的路径。
                }
            }

            return full;
        }

        /// <summary>
        /// Priority is the configured root, then the first existing candidate, then a
        /// base-directory path that may not exist. The configured value is copied under the lock
        /// and used outside it.
        /// </summary>
        private static string FindSupportFilesRoot()
        {
            string? configured;
            lock (SyncRoot)
            {
                configured = configuredSupportRoot;
            }

            if (!string.IsNullOrWhiteSpace(configured))
            {
                return configured;
            }

            foreach (string candidate in EnumerateRootCandidates())
            {
                if (Directory.Exists(candidate))
                    return Path.GetFullPath(candidate);
            }

            // The fallback is not checked for existence, so later lookups probe under it and
            // report expected paths there.
            return Path.Combine(AppContext.BaseDirectory, StringTable.ZV());
        }

        /// <summary>
        /// Candidates are yielded lazily in a fixed order: the base directory, the current
        /// directory, and a path built from the base directory with four repeated segments.
        /// </summary>
        private static IEnumerable<string> EnumerateRootCandidates()
        {
            string baseDirectory = AppContext.BaseDirectory;
            string currentDirectory = Environment.CurrentDirectory;

            yield return Path.Combine(baseDirectory, StringTable.ZV());
            yield return Path.Combine(currentDirectory, StringTable.ZV());
            yield return Path.GetFullPath(Path.Combine(baseDirectory, StringTable.bip(), StringTable.bip(), StringTable.bip(), StringTable.bip(), StringTable.ZV()));
        }

        /// <summary>
        /// The primary root is always yielded first. Other candidates are not checked for existence
        /// here, so a missing one only causes failed File.Exists probes.
        /// </summary>
        private IEnumerable<string> EnumerateSupportRoots()
        {
            yield return SupportFilesRoot;
            // On Android only the primary root is searched.
            if (OperatingSystem.IsAndroid())
                yield break;

            foreach (string root in EnumerateRootCandidates())
            {
                var full = Path.GetFullPath(root);
                // Compares ordinally ignoring case, so a candidate that differs from the primary
                // root only in letter case is skipped.
                if (!full.Equals(SupportFilesRoot, StringComparison.OrdinalIgnoreCase))
                    yield return full;
            }
        }

        internal IEnumerable<string> SupportRoots() => EnumerateSupportRoots();

        /// <summary>
        /// Kinds absent from the table fall back to the None entry.
        /// </summary>
        private static IReadOnlyList<string> GetScopeFolders(SupportFileKind scope) => ScopeFolders.TryGetValue(scope, out string[]? folders) ? folders : ScopeFolders[SupportFileKind.None];

        /// <summary>
        /// Strips any directory part and forces the drawing extension, then probes one fixed folder
        /// under each root in order.
        /// </summary>
        private bool TryResolveNormalizedFile(string fileName, out string resolvedPath)
        {
            string normalized = NormalizeFileName(fileName);
            foreach (string root in EnumerateSupportRoots())
            {
                foreach (string folder in new string[] { StringTable.bgv() })
                {
                    string path = Path.Combine(root, folder, normalized);

                    if (File.Exists(path))
                    {
                        resolvedPath = path;
                        return true;
                    }
                }
            }
            resolvedPath = string.Empty;
            return false;
        }

        /// <summary>
        /// Reports the normalized expected path under the primary root, not the caller's original
        /// name.
        /// </summary>
        public string ResolvePathOrExpected(string fileName, bool throwIfMissing = true)
        {
            if (TryResolveNormalizedFile(fileName, out string resolved))
            {
                return resolved;
            }

            string expected = GetExpectedNormalizedPath(fileName);
            return throwIfMissing
                ? throw new FileNotFoundException(StringTable.bJn() + fileName, expected)
                : expected;
        }

        /// <summary>
        /// A new resolver over this locator is built for each call, so it always sees the current
        /// roots.
        /// </summary>
        public SupportDrawingResolveResult ResolveDrawing(string fileName) => new SupportDrawingResolver(this).ResolveSupportDrawing(fileName);

        public string ResolveSupportPath(string fileName, bool throwIfMissing = true) => new SupportDrawingResolver(this).GetSupportDrawingPath(fileName, throwIfMissing);

        private string ResolveDrawingFolderFile(string folder, string fileName, bool throwIfMissing)
        {
            if (TryResolveDrawingFolderFile(folder, fileName, out string resolvedPath))
            {
                return resolvedPath;
            }

            // The expected path nests the folder under the same fixed segment used by
            // TryResolveDrawingFolderFile, within the primary root only.
            string expectedPath = Path.Combine(SupportFilesRoot, StringTable.bgy(), folder, fileName);
            return throwIfMissing
                ? throw new FileNotFoundException(StringTable.bJO() + folder + StringTable.bJo() + fileName, expectedPath)
                : expectedPath;
        }

        private bool TryResolveDrawingFolderFile(string folder, string fileName, out string resolvedPath)
        {
            foreach (string root in EnumerateSupportRoots())
            {
                string path = Path.Combine(root, StringTable.bgy(), folder, fileName);
                if (File.Exists(path))
                {
                    resolvedPath = path;
                    return true;
                }
            }

            resolvedPath = string.Empty;
            return false;
        }

        private string GetExpectedNormalizedPath(string fileName) => Path.Combine(SupportFilesRoot, StringTable.bgv(), NormalizeFileName(fileName));

        /// <summary>
        /// For example, sub/part with another extension becomes part carrying the drawing
        /// extension. A name that already has that extension, in any letter case, only loses its
        /// directory part.
        /// </summary>
        private static string NormalizeFileName(string fileName) => !Path.GetExtension(fileName).Equals(StringTable.bdU(), StringComparison.OrdinalIgnoreCase)
            ? Path.ChangeExtension(Path.GetFileName(fileName), StringTable.bdU())
            : Path.GetFileName(fileName);

        /// <summary>
        /// Matches either of two extensions, ignoring case. A name with no extension yields an
        /// empty extension and is not treated as a drawing.
        /// </summary>
        private static bool IsDrawingFile(string fileName)
        {
            string extension = Path.GetExtension(fileName);
            return extension.Equals(StringTable.bdU(), StringComparison.OrdinalIgnoreCase)
                || extension.Equals(StringTable.bdT(), StringComparison.OrdinalIgnoreCase);
        }

        private static string GetLocalAppDataRoot()
        {
            // GetFolderPath returns an empty string when the folder does not exist on the
            // platform, which triggers the fallback.
            string localRoot = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return string.IsNullOrWhiteSpace(localRoot) ? AppContext.BaseDirectory : localRoot;
        }
    }
}
