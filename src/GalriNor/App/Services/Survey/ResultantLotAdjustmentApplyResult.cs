/*
 * Reports whether applying a resultant-lot adjustment succeeded; the factories fix the Succeeded
 * flag for each outcome.
 */
namespace GalriNor.App.Services.Survey;

public sealed record ResultantLotAdjustmentApplyResult(bool Succeeded, string Method, string? FixedCorner, string Message)
{
    public static ResultantLotAdjustmentApplyResult Success(string method, string? fixedCorner, string message)
    {
        return new ResultantLotAdjustmentApplyResult(true, method, fixedCorner, message);
    }

    public static ResultantLotAdjustmentApplyResult Failure(string message)
    {
        // Failures carry an empty method and a null fixed corner, so check Succeeded before
        // reading them.
        return new ResultantLotAdjustmentApplyResult(false, string.Empty, null, message);
    }
}
