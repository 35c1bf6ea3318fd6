using System.Threading;
using System.Threading.Tasks;
using Platform;
using GalriNor.App.Services;

namespace CloudSyncDialogs;

/// <summary>
/// Folder picker used when no platform-specific implementation is active.
/// </summary>
public sealed class StubFolderPicker : IFolderPicker
{
    /// <summary>
    /// Base implementation reports that no folder picker is active for the current build.
    /// </summary>
    public bool IsAvailable => false;

    /// <summary>
    /// Base implementation returns null so shared code can continue with its existing path checks.
    /// </summary>
    public Task<AndroidFolderPickerResult?> PickFolderAsync(
        string title,
        string? suggestedFolder,
        CancellationToken cancellationToken = default)
    {
        // A completed null result means no folder was chosen, the same as a cancelled pick, so
        // callers need no special stub handling.
        return Task.FromResult<AndroidFolderPickerResult?>(null);
    }
}
