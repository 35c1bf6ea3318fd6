/*
 * Holds the outcome of one 3D point-grid creation run as an immutable record: whether it succeeded
 * or was cancelled, a message, the surface used, how many points were considered, created,
 * labelled or skipped outside the TIN, and two optional corner points.
 */
namespace GalriNor.App.CAD.Commands;

public sealed record Create3DPointGridExecutionResult(
    bool Success,
    bool Cancelled,
    string Message,
    string SurfaceName,
    long CandidateCount,
    int PointsCreated,
    int LabelsCreated,
    int SkippedOutsideTin,
    GalriNor.App.CAD.Entities.ScPoint? BottomLeft,
    GalriNor.App.CAD.Entities.ScPoint? UpperRight)
{
    /// <summary>
    /// A failure keeps the caller's message but sets every count to zero, leaves the surface name
    /// empty and both corners null.
    /// </summary>
    public static Create3DPointGridExecutionResult CreateFailure(string message)
    {
        return new Create3DPointGridExecutionResult(
            Success: false,
            Cancelled: false,
            Message: message,
            SurfaceName: string.Empty,
            CandidateCount: 0,
            PointsCreated: 0,
            LabelsCreated: 0,
            SkippedOutsideTin: 0,
            BottomLeft: null,
            UpperRight: null);
    }

    /// <summary>
    /// Cancellation also sets Success to false, so callers must check Cancelled to tell a cancel
    /// apart from a failure.
    /// </summary>
    public static Create3DPointGridExecutionResult CreateCancelled()
    {
        return new Create3DPointGridExecutionResult(
            Success: false,
            Cancelled: true,
            Message: "取消する",
            SurfaceName: string.Empty,
            CandidateCount: 0,
            PointsCreated: 0,
            LabelsCreated: 0,
            SkippedOutsideTin: 0,
            BottomLeft: null,
            UpperRight: null);
    }
}
