using GalriNor.App.Models.Survey;

namespace GalriNor.App.Services.Survey;

/// <summary>
/// Result of applying accepted calculated-lot adjustment values.
/// </summary>
/// <param name="Succeeded">Indicates whether every matched lot edge was updated.</param>
/// <param name="Message">User-facing result message.</param>
public sealed record LotAdjustmentApplyResult(bool Succeeded, string Message)
{
    /// <summary>
    /// Creates a successful lot adjustment apply result.
    /// </summary>
    /// <param name="message">User-facing result message.</param>
    /// <returns>The successful result.</returns>
    public static LotAdjustmentApplyResult Success(string message) => new(true, message);

    /// <summary>
    /// Creates a failed lot adjustment apply result.
    /// </summary>
    /// <param name="message">User-facing result message.</param>
    /// <returns>The failed result.</returns>
    public static LotAdjustmentApplyResult Failure(string message) => new(false, message);
}
