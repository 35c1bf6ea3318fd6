namespace GalriNor.App.Models;

/// <summary>
/// Tolerance options for the cleanup-adjoining-lines workflow.
/// </summary>
/// <param name="Tolerance">
/// Maximum perpendicular distance, in drawing units, between a stickout
/// endpoint and a host segment for the match to count as adjoining.
/// </param>
/// <param name="FullOverlayRatio">
/// Overlap ratio (overlap_length / stickout_length) at or above which a
/// stickout is classified as a full overlay and deleted instead of trimmed.
/// </param>
public sealed record CleanupAdjoiningLinesOptions(
    double Tolerance = 0.001,
    double FullOverlayRatio = 0.95);
