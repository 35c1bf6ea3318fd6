/*
 * Declares storage roots for projects, support files, sync, backups, logs and temp, plus four path
 * helpers that take fileNameOrPath and an EnsurePaths call returning AppPathEnsureResult.
 */
namespace TiePoints;

public enum KmlExportScope
{
    Local = 0,
    Remote = 1,
    Cache = 2,
    Backup = 3,
}

public interface IStorageRoots
{
    string SeltaNoRoot { get; }

    string ProjectsRoot { get; }

    string SupportFilesRoot { get; }

    string SyncRoot { get; }

    string BackupsRoot { get; }

    string LogsRoot { get; }

    string TempRoot { get; }

    bool IsInsideProjectsFolder(string filePath);

    string ResolvePath(string fileNameOrPath);

    string GetProjectFilePath(string fileNameOrPath);

    GalriNor.App.Services.Storage.AppPathEnsureResult EnsurePaths();

    string GetFullPath(string fileNameOrPath);
}

/// <summary>
/// Five values with Default at zero, so an unset value reads as Default.
/// </summary>
public enum ImageryProviderKind
{
    Default = 0,
    Readonly = 1,
    ReadWrite = 2,
    Shared = 3,
    Exclusive = 4,
}
