namespace GalriNor.App.Services.Storage;

/// <summary>
/// Lists the folders that a path check created and those that already existed.
/// </summary>
public sealed record AppPathEnsureResult(
    IReadOnlyList<string> CreatedFolders,
    IReadOnlyList<string> ExistingFolders);
