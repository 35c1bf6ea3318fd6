/*
 * Carries the counts, warnings, source name and optional extents overlay from a point import.
 */
using GalriNor.App.CAD.Models;

namespace GalriNor.App.Services.Survey;

public sealed record ImportTopoPointsExecutionResult(
    int ParsedPointCount,
    int CreatedPointBlockCount,
    int CreatedLineworkCount,
    int CreatedEntityCount,
    IReadOnlyList<string> ParseWarnings,
    IReadOnlyList<string> MappingWarnings,
    string SourceFileName,
    ImportedPointsExtentsOverlay? ImportedPointsOverlay,
    bool ZoomExtentsApplied)
{
    /// <summary>
    /// HasData needs both parsed points and created entities.
    /// </summary>
    public bool HasData => ParsedPointCount > 0 && CreatedEntityCount > 0;

    /// <summary>
    /// Used when parsing fails, so every count is zero and there is no overlay.
    /// </summary>
    public static ImportTopoPointsExecutionResult FromParseWarnings(IReadOnlyList<string> warnings)
        => new(0, 0, 0, 0, warnings, [], string.Empty, null, false);
}
