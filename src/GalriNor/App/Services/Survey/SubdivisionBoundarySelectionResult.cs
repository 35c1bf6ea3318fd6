/*
 * Describes the result of picking boundary polylines, with shared instances for a cancelled or
 * empty pick and a factory for failures.
 */
namespace GalriNor.App.Services.Survey;

public sealed record SubdivisionBoundarySelectionResult(
    double AreaSqm,
    int PolylineCount,
    bool WasCanceled = false,
    string? ErrorMessage = null)
{
    /// <summary>
    /// True only when the pick was not cancelled, no error was recorded, and both the area and the
    /// polyline count are positive.
    /// </summary>
    public bool HasSelection =>
        !WasCanceled &&
        string.IsNullOrWhiteSpace(ErrorMessage) &&
        AreaSqm > 0 &&
        PolylineCount > 0;

    public static SubdivisionBoundarySelectionResult Canceled { get; } =
        new(0, 0, true, null);

    public static SubdivisionBoundarySelectionResult Empty { get; } =
        new(0, 0, false, null);

    public static SubdivisionBoundarySelectionResult Failure(string errorMessage) =>
        new(0, 0, false, errorMessage);
}
