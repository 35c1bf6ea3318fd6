namespace GalriNor.App.Services;

/// <summary>Totals from summing rounded polygon areas.</summary>
/// <param name="TotalRoundedArea">Sum of the rounded areas of all closed polylines.</param>
/// <param name="ClosedPolylineCount">Number of closed polylines that were summed.</param>
/// <param name="OpenPolylineSkippedCount">Number of polylines skipped because they were open or had fewer than three vertices.</param>
public sealed record SumRoundedAreasResult(
    double TotalRoundedArea,
    int ClosedPolylineCount,
    int OpenPolylineSkippedCount);
