/*
 * Every listing method returns an empty array, ReadFileAsync completes with null, and
 * TryResolveName and CanAccess return false, so callers see no children, no content and no
 * resolvable or accessible path; no method reads its arguments or cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GalriNor.App.Services.Project;

/// <summary>
/// Android 向けの DocumentFile 風アクセス。
/// 現行実装はスタブであり、常に空の結果または失敗を返す。
/// </summary>
public static class AndroidSafProjectFileService
{
    /// <summary>
    /// Size, modification time and source URI default to null when not given, so consumers must
    /// treat them as optional.
    /// </summary>
    public sealed record SafChild(
        string LocalPath,
        string DisplayName,
        bool IsDirectory,
        long? SizeBytes = null,
        DateTimeOffset? LastModified = null,
        string? SourceUri = null);

    public static IReadOnlyList<SafChild> ListChildren(string thTreeUri)
    {
        return Array.Empty<SafChild>();
    }

    public static IReadOnlyList<SafChild> ListDirectory(string thTreeUri)
    {
        return Array.Empty<SafChild>();
    }

    public static IReadOnlyList<SafChild> ListTree(string thTreeUri)
    {
        return Array.Empty<SafChild>();
    }

    public static async Task<string?> ReadFileAsync(
        string thTreeUri,
        string thRelativePath,
        string thFileName,
        CancellationToken cancellationToken = default)
    {
        return await Task.FromResult<string?>(null);
    }

    public static bool TryResolveName(string thProjectUri, out string thPath)
    {
        // The out value is set to the empty string before returning false, so callers get a
        // non-null path on failure.
        thPath = string.Empty;
        return false;
    }

    public static bool CanAccess(string thPath, string thReason)
    {
        return false;
    }
}
