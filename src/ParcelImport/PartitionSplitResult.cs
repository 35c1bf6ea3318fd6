using GalriNor.App.CAD.Entities;

namespace ParcelImport;

/// <summary>
/// Outcome of one cut of a parcel boundary: the cut line's ends, the two pieces and their areas.
/// A failed cut carries only its message.
/// </summary>
public sealed record PartitionSplitResult(
    bool Success,
    string Message,
    ScPoint LineStart,
    ScPoint LineEnd,
    IReadOnlyList<ScPoint> CutPolygon,
    IReadOnlyList<ScPoint> RemainderPolygon,
    double CutArea,
    double RemainderArea)
{
    public static PartitionSplitResult Failure(string message) =>
        new(false, message, default, default, Array.Empty<ScPoint>(), Array.Empty<ScPoint>(), 0, 0);
}

/// <summary>
/// Outcome of solving an offset line for a target strip area: the line, the edge chain it runs
/// along, the offset found and the areas it gives, with the solver's log.
/// </summary>
public sealed record PartitionOffsetSolveResult(
    bool Success,
    string Message,
    IReadOnlyList<string> Log,
    ScPolyline? OffsetLine,
    IReadOnlyList<ScPoint> Chain,
    double OffsetDistance,
    double SignedOffsetDistance,
    double StripArea,
    double RemainderArea,
    double TotalArea,
    double TargetGap)
{
    public static PartitionOffsetSolveResult Failure(string message, IReadOnlyList<string> log) =>
        new(false, message, log, null, Array.Empty<ScPoint>(), 0, 0, 0, 0, 0, 0);
}
