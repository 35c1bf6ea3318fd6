namespace Platform;

/// <summary>
/// Total length of the polylines that were summed, in metres and in US feet, and how many were
/// counted.
/// </summary>
public sealed record SumPolylineLengthsResult(double TotalLengthMeters, double TotalLengthFeet, int PolylineCount);
