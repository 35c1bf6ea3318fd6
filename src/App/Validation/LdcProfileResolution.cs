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
            $"Conformance: {Conformance.Value} ({Conformance.Source}), enabled: {ConformanceEnabled}",
            $"Lot count: {LotCount.Value} ({LotCount.Source})",
            $"Survey procedure: {SurveyProcedure.Value} ({SurveyProcedure.Source})",
            $"Process resultant: {ProcessResultant.Value} ({ProcessResultant.Source})",
            $"Layers: background {BackgroundCount}, lots {LotsCount}, notes {NotesCount}, text {TextCount}",
            $"Dictionaries: cached {Evidence.HasCachedDictionary}, DXF {Evidence.HasDxfDictionary}; processing tables: mother lot {Evidence.HasMotherLotProcessingTable}, resultant lot {Evidence.HasResultantLotProcessingTable}; workspace marker {Evidence.HasWorkspaceMarker}"
        };

        foreach ((string fileName, Dictionary<string, int> counts) in Evidence.EntityCounts)
        {
            lines.Add($"{fileName}: " + string.Join(", ", counts.Select(pair => $"{pair.Key} {pair.Value}")));
        }

        return lines;
    }
}
