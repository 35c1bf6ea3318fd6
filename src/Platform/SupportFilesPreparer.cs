/*
 * Sends a fixed sequence of progress messages through an async callback supplied by the caller. It
 * then returns a new preparation result, and the messages report that result's skipped and copied
 * counts.
 */
using GalriNor.App.Services;

namespace Platform;

/// <summary>Reports support-file preparation progress through the supplied message callback.</summary>
public sealed class SupportFilesPreparer
{
    private const string RootDirectoryName = "SupportFiles";

    public async Task<SupportFilesPreparationResult> PrepareSupportFilesAsync(string sourcePath, bool prepareRuntimePath, Func<string, Task> loadMessageAsync,
        CancellationToken cancellationToken = default)
    {
        // A blank source path or a null callback throws before any message is sent.
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentNullException.ThrowIfNull(loadMessageAsync);

        var result = new SupportFilesPreparationResult();
        // Each message is awaited before the next is sent, so the callback receives them in order.
        await loadMessageAsync("Checking for archive or SupportFiles folder…");
        await loadMessageAsync("Populating app runtime path…");
        await loadMessageAsync($"Skipped files: {result.SkippedCount}");
        await loadMessageAsync($"Copied file count: {result.CopiedFileCount}");

        return result;
    }
}
