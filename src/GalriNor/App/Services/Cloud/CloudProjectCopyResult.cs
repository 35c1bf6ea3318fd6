/*
 * Bundles the name and paths describing one copied cloud project.
 */
namespace GalriNor.App.Services.Cloud;

public sealed record CloudProjectCopyResult(
    string ProjectName,
    string ProjectFolder,
    string ProjectFilePath,
    string SyncMetadataPath);
