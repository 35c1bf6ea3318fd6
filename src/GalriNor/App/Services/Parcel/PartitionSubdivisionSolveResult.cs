/*
 * Immutable result records for two parcel steps: tracing a closed boundary and solving a
 * subdivision cut line. Each record carries a success flag and a message. A static Failure factory
 * on each fills the remaining fields with empty, null or zero values.
 */
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Services.Parcel;

public sealed record PartitionTraceResult(
    bool Success,
    string Message,
    ScPolyline? SourcePolyline,
    IReadOnlyList<ScPoint> Boundary,
    int ClosestVertexIndex,
    double Area,
    double Perimeter)
{
    /// <summary>
    /// Boundary comes back as an empty, non-null list, and ClosestVertexIndex comes back as -1,
    /// which no valid list index can equal.
    /// </summary>
    public static PartitionTraceResult Failure(string message)
    {
        return new PartitionTraceResult(
            false,
            message,
            null,
            Array.Empty<ScPoint>(),
            -1,
            0,
            0);
    }
}

public sealed record PartitionSubdivisionSolveResult(
    bool Success,
    string Message,
    IReadOnlyList<string> Log,
    ScPoint LineStart,
    ScPoint LineEnd,
    ScPolyline? CutLot,
    ScPolyline? RemainderLot,
    double CutArea,
    double RemainderArea,
    double Difference,
    double SourceArea)
{
    /// <summary>
    /// The caller's log is kept on failure, while LineStart and LineEnd are only default ScPoint
    /// values rather than real coordinates.
    /// </summary>
    public static PartitionSubdivisionSolveResult Failure(string message, IReadOnlyList<string> log)
    {
        return new PartitionSubdivisionSolveResult(
            false,
            message,
            log,
            default,
            default,
            null,
            null,
            0,
            0,
            0,
            0);
    }
}
