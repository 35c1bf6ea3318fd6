namespace GalriNor.App.ViewModels;

/// <summary>
/// Preset labels of the segment labeler. Each holds its own name, since the text itself is not in
/// the source.
/// </summary>
internal static class SegmentLinePresets
{
    public const string BarangayRoadLabel = nameof(BarangayRoadLabel);
    public const string BayLabel = nameof(BayLabel);
    public const string CreekLabel = nameof(CreekLabel);
    public const string GulfLabel = nameof(GulfLabel);
    public const string NationalRoadLabel = nameof(NationalRoadLabel);
    public const string ProvincialRoadLabel = nameof(ProvincialRoadLabel);
    public const string RiverLabel = nameof(RiverLabel);
    public const string SeaLabel = nameof(SeaLabel);
    public const string StraitLabel = nameof(StraitLabel);
}
