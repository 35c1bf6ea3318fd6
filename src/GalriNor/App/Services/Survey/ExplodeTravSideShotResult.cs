namespace GalriNor.App.Services.Survey;

/// <summary>
/// Traverse side shot Block の結果
/// </summary>
public sealed record class ExplodeTravSideShotResult(
    bool Success,
    string Message,
    int ExplodedEntityCount,
    int RemovedCleanupReferenceCount,
    int PurgedBlockDefinitionCount);
