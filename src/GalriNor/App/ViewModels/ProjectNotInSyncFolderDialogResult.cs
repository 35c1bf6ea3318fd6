/*
 * Lists the choices offered when a project lies outside the sync folder.
 */
namespace GalriNor.App.ViewModels;

public enum ProjectNotInSyncFolderDialogResult
{
    MoveToDocuments,
    KeepLocation,
    Cancel,
    AllowAll,
    MoveAndRetry,
    MoveCopyOriginalAndStop,
    ThisTime
}
