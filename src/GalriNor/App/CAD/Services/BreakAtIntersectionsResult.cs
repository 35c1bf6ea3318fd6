/*
 * Immutable result holding two counts, a message and an optional warning.
 */
namespace GalriNor.App.CAD.Services;

/// <summary>
/// Warning is null unless a caller passes one.
/// </summary>
public sealed record BreakAtIntersectionsResult(
    int SplitObjectCount,
    int CreatedSegmentCount,
    string Message,
    string? Warning = null);
