namespace GalriNor.App.Services;

/// <summary>
///     Counts and lists the outcome of a support-file preparation run.
/// </summary>
public sealed class SupportFilesPreparationResult {
    public int SkippedCount { get; set; }

    public int CopiedFileCount { get; set; }

    /// <summary>
    /// Each entry matches one increment of CopiedFileCount.
    /// </summary>
    public List<string> CopiedFiles { get; } = new();
}
