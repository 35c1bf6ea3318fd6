/*
 * Packages a load outcome: success flag, message, boundary rows and source.
 */
using TiePoints;

namespace GalriNor.App.Services.Survey;

public sealed record TitleTechDescAdjoiningLoadResult(
    bool Success,
    string Message,
    IReadOnlyList<ParcelBoundary> Rows,
    string Source)
{
    /// <summary>
    /// Failures get an empty, non-null row list and an optional source.
    /// </summary>
    public static TitleTechDescAdjoiningLoadResult Failure(string message, string source = "") =>
        new(false, message, Array.Empty<ParcelBoundary>(), source);
}
