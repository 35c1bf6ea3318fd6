/*
 * Outcome of an enlarge run, built through two factories so that success and failure each fill the
 * fields consistently.
 */
namespace GalriNor.App.CAD.Services;

/// <summary>
/// Outcome record of the enlarge operation.
/// </summary>
public sealed record EnlargeDwgResult(
    bool Succeeded,
    int CreatedEntityCount,
    string Message,
    string? RelabelMessage)
{
    /// <summary>
    /// Success always carries a fixed completion message, and relabelMessage may be null.
    /// </summary>
    public static EnlargeDwgResult Succeed(int createdEntityCount, string? relabelMessage) =>
        new(Succeeded: true, CreatedEntityCount: createdEntityCount, Message: "enlargedwg Fertigstellt.", RelabelMessage: relabelMessage);

    /// <summary>
    /// Failure always reports zero created entities and no relabel message.
    /// </summary>
    public static EnlargeDwgResult Fail(string message) =>
        new(Succeeded: false, CreatedEntityCount: 0, Message: message, RelabelMessage: null);
}
