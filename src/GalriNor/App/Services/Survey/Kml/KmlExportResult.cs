/*
 * Holds the outcome of a KML export: the output path, exported and skipped counts, and any
 * warnings.
 */
namespace GalriNor.App.Services.Survey.Kml;

public sealed class KmlExportResult
{
    public string OutputPath { get; init; } = string.Empty;

    public int ExportedCount { get; init; }

    public int SkippedCount { get; init; }

    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}
