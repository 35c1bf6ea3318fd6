/*
 * Reports the outcome of parcel creation as a success flag, a message and the CAD entities.
 */
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Services.Survey;

public sealed record LdcParcelCreationResult(
    bool Success,
    string Message,
    IReadOnlyList<ScEntity> Entities)
{
    /// <summary>
    /// A failure result always has an empty entity list.
    /// </summary>
    public static LdcParcelCreationResult Failure(string message) =>
        new(false, message, []);
}
