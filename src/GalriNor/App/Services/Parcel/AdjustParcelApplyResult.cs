/*
 * Carries the outcome of applying a parcel adjustment: a success flag, a message and a method
 * description, plus the coordinate precision and recomputed area when it succeeds.
 */
namespace GalriNor.App.Services.Parcel;

public sealed record AdjustParcelApplyResult(bool Succeeded, string Message, string MethodDescription)
{
    public int CoordinatePrecision { get; init; } = 2;

    public double RecomputedArea { get; init; }

    public static AdjustParcelApplyResult CreateSuccess(
        string message,
        string methodDescription,
        int coordinatePrecision,
        double recomputedArea)
        => new(true, message, methodDescription)
        {
            CoordinatePrecision = coordinatePrecision,
            RecomputedArea = recomputedArea,
        };

    /// <summary>
    /// A failure leaves MethodDescription empty, CoordinatePrecision at its default of 2 and
    /// RecomputedArea at 0.
    /// </summary>
    public static AdjustParcelApplyResult CreateFailure(string message)
        => new(false, message, string.Empty);
}
