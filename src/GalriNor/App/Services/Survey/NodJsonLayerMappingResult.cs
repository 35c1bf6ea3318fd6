/*
 * Immutable result carrying a mapping file path, renamed, merged and styled layer counts, and
 * messages.
 */
using System.Collections.Generic;

namespace GalriNor.App.Services.Survey;

public sealed record NodJsonLayerMappingResult(
    string MappingFilePath,
    int RenamedLayers,
    int MergedLayers,
    int StyledLayers,
    IReadOnlyList<string> Messages)
{
    /// <summary>
    /// Counts only renamed plus merged, leaving styled out; for example, 3 renamed and 2 merged
    /// give 5.
    /// </summary>
    public int ProcessedLayers => RenamedLayers + MergedLayers;
}
