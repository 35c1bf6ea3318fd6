namespace GalriNor.App.Services.Survey;

/// <summary>
/// Positional record: equality is by value, and with-expressions and deconstruction come from the
/// compiler, so field order matters to callers.
/// </summary>
public sealed record TableTitleTechDescResult(
    bool Success,
    string Message,
    int RecordCount,
    int EntityCount)
{
    /// <summary>Creates a result representing a failure with the specified reason.</summary>
    public static TableTitleTechDescResult Failure(string message, int recordCount, int entityCount) =>
        new(false, message, recordCount, entityCount);
}
