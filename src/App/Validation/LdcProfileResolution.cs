using Boundary;

namespace App.Validation;

/// <summary>
/// Companion files found beside the drawing: the two dictionary JSON files (their entity counts
/// merged by file name), the two processing tables and the workspace marker.
/// </summary>
public sealed record DictionaryEvidence(
    bool HasCachedDictionary,
    bool HasDxfDictionary,
    bool HasMotherLotProcessingTable,
    bool HasResultantLotProcessingTable,
    bool HasWorkspaceMarker,
    IReadOnlyDictionary<string, Dictionary<string, int>> EntityCounts);

/// <summary>
/// The LDC profile a conformance run resolved: the stored values with where each came from, the
/// layer counts of the drawing and the companion-file evidence.
/// </summary>
public sealed record LdcProfileResolution(
    bool ConformanceEnabled,
    SourcedValue Conformance,
    SourcedValue LotCount,
    SourcedValue SurveyProcedure,
    SourcedValue ProcessResultant,
    int BackgroundCount,
    int LotsCount,
    int NotesCount,
    int TextCount,
    DictionaryEvidence Evidence)
{
    /// <summary>
    /// One diagnostic line per resolved value and count, for the command line.
    /// </summary>
    public IReadOnlyList<string> DescribeProfile()
    {
        var lines = new List<string>
        {
            $"{nameof(Conformance)}: {Conformance.Value} ({Conformance.Source}), {nameof(ConformanceEnabled)}: {ConformanceEnabled}",
            $"{nameof(LotCount)}: {LotCount.Value} ({LotCount.Source})",
            $"{nameof(SurveyProcedure)}: {SurveyProcedure.Value} ({SurveyProcedure.Source})",
            $"{nameof(ProcessResultant)}: {ProcessResultant.Value} ({ProcessResultant.Source})",
            $"{nameof(BackgroundCount)} {BackgroundCount}, {nameof(LotsCount)} {LotsCount}, {nameof(NotesCount)} {NotesCount}, {nameof(TextCount)} {TextCount}",
            $"{nameof(Evidence.HasCachedDictionary)} {Evidence.HasCachedDictionary}, {nameof(Evidence.HasDxfDictionary)} {Evidence.HasDxfDictionary}; {nameof(Evidence.HasMotherLotProcessingTable)} {Evidence.HasMotherLotProcessingTable}, {nameof(Evidence.HasResultantLotProcessingTable)} {Evidence.HasResultantLotProcessingTable}; {nameof(Evidence.HasWorkspaceMarker)} {Evidence.HasWorkspaceMarker}"
        };

        foreach ((string fileName, Dictionary<string, int> counts) in Evidence.EntityCounts)
        {
            lines.Add($"{fileName}: " + string.Join(", ", counts.Select(pair => $"{pair.Key} {pair.Value}")));
        }

        return lines;
    }
}
