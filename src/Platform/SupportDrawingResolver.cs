using Alignment;
using Localization;
using GalriNor.App.Services;

namespace Platform;

/// <summary>
/// Resolves bundled support drawing share files by base name, with a fallback file format.
/// </summary>
public sealed class SupportDrawingResolver
{
    /// <summary>
    /// Both lists end with the same support folders and differ only in the share folder searched
    /// first.
    /// </summary>
    private static readonly string[] PrimaryFolders = new[] { StringTable.ShareFolderPrimary(), StringTable.SupportFolderA(), StringTable.SupportFolderB(), StringTable.SupportFolderC(), StringTable.SupportFolderD() };
    private static readonly string[] FallbackFolders = new[] { StringTable.ShareFolderFallback(), StringTable.SupportFolderA(), StringTable.SupportFolderB(), StringTable.SupportFolderC(), StringTable.SupportFolderD() };

    private readonly SupportFileLocator locator;

    public SupportDrawingResolver(SupportFileLocator? fileLocator = null)
    {
        locator = fileLocator ?? SupportFileLocator.Shared;
    }

    /// <summary>
    /// Resolves a base name (with or without extension) to an existing share file in the primary or fallback format.
    /// </summary>
    public SupportDrawingResolveResult ResolveSupportDrawing(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name, nameof(name));

        // The extension is dropped, so "x.abc" and "x" both resolve the same base name.
        string baseName = Path.GetFileNameWithoutExtension(name.Trim());
        var candidates = new List<string>();

        // Every primary-format location across all roots is checked before any fallback file, so a
        // primary file in a later root wins over a fallback in the first root.
        foreach (string root in locator.SupportRoots())
        {
            foreach (string folder in PrimaryFolders)
            {
                string candidate = Path.Combine(root, folder, baseName + StringTable.ShareFileExtension());
                if (File.Exists(candidate))
                {
                    return SupportDrawingResolveResult.Found(baseName, candidate, SupportDrawingMatchKind.Write, wasFallback: false, candidates);
                }

                // Only paths that did not exist are recorded, in search order.
                candidates.Add(candidate);
            }
        }

        foreach (string root in locator.SupportRoots())
        {
            foreach (string folder in FallbackFolders)
            {
                string candidate = Path.Combine(root, folder, baseName + StringTable.FallbackShareFileExtension());
                if (File.Exists(candidate))
                {
                    // A fallback match is marked with SupportDrawingMatchKind.Manage and wasFallback set. A
                    // primary match uses Write.
                    return SupportDrawingResolveResult.Found(baseName, candidate, SupportDrawingMatchKind.Manage, wasFallback: true, candidates);
                }

                candidates.Add(candidate);
            }
        }

        return SupportDrawingResolveResult.NotFound(baseName, candidates);
    }

    /// <summary>
    /// Resolves to an existing path or the primary share-file path when the file is missing.
    /// </summary>
    public string GetSupportDrawingPath(string name, bool throwIfMissing = true)
    {
        SupportDrawingResolveResult result = ResolveSupportDrawing(name);
        if (result.Exists)
        {
            return result.Path;
        }

        if (throwIfMissing)
        {
            // The first path checked is reported as the file name, or the base name if no
            // candidate was built.
            throw new FileNotFoundException(StringTable.SupportDrawingNotFoundPrefix() + result.BaseName + StringTable.SupportDrawingNotFoundSuffix(), result.MissingCandidates.FirstOrDefault() ?? result.BaseName);
        }

        // When the file is missing and no exception is wanted, this returns the expected
        // primary-format path under the support files root. That file may not exist.
        return Path.Combine(locator.SupportFilesRoot, StringTable.ShareFolderPrimary(), result.BaseName + StringTable.ShareFileExtension());
    }
}
