/*
 * Holds the outcome of a run as a success flag, counts, warnings and error text.
 */
using System.Collections.Generic;

namespace GalriNor.App.Services.Survey;

/// <summary>
/// Outcome of a Lot-description run.
/// </summary>
public sealed record LotDescriptionResult(
    bool Succeeded,
    int LotsProcessed,
    int PagesGenerated,
    int EntitiesGenerated,
    IReadOnlyList<string> Warnings,
    bool ConformanceApplied,
    string? ErrorMessage)
{
    /// <summary>
    /// Sets every count to zero, warnings to empty and conformance to false, so only the message
    /// carries information.
    /// </summary>
    public static LotDescriptionResult Failure(string message) =>
        new(false, 0, 0, 0, System.Array.Empty<string>(), false, message);
}
