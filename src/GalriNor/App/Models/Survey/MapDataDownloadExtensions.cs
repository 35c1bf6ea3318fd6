/*
 * Immutable records that carry a map data download's final outcome and its progress reports, which
 * can include item counts.
 */
namespace GalriNor.App.Models.Survey;

public sealed record MapDataDownloadResult(bool Succeeded, string StatusMessage, bool ImportImplemented);

/// <summary>
/// CurrentItem and TotalItems default to null when no count is given, and IsIndeterminate defaults
/// to false.
/// </summary>
public sealed record MapDataDownloadProgress(
    string Message,
    double Percent,
    int? CurrentItem = null,
    int? TotalItems = null,
    bool IsIndeterminate = false);
