/*
 * Holds one immutable snapshot of the cloud sync panel: the sync root paths, account and OAuth
 * status, folder structure checks with their checklist, and sync counts with the last-sync text.
 */
using System.Collections.Generic;

namespace GalriNor.App.ViewModels;

public sealed record CloudSyncPanelState(
    string SyncRootPath,
    string SyncRootDisplayPath,
    bool AccountConnected,
    string AccountEmail,
    string OAuthStatusMessage,
    string FolderStructureStatus,
    string FolderStructureWarning,
    bool IsFolderValid,
    bool CanCreateMissingFolders,
    IReadOnlyList<CloudSyncChecklistItemViewModel> FolderChecklist,
    string SyncActivityStatus,
    int SyncedFileCount,
    int ConflictCount,
    string LastSyncText)
{
    /// <summary>
    /// Shared starting state. Only the OAuth and sync-activity messages carry text. Every other
    /// string is empty, the flags are false, the counts are zero and the checklist is an empty
    /// list.
    /// </summary>
    public static CloudSyncPanelState Empty { get; } = new(
        SyncRootPath: string.Empty,
        SyncRootDisplayPath: string.Empty,
        AccountConnected: false,
        AccountEmail: string.Empty,
        OAuthStatusMessage: "구글 계정 미연결",
        FolderStructureStatus: string.Empty,
        FolderStructureWarning: string.Empty,
        IsFolderValid: false,
        CanCreateMissingFolders: false,
        FolderChecklist: [],
        SyncActivityStatus: "동기화 대기",
        SyncedFileCount: 0,
        ConflictCount: 0,
        LastSyncText: string.Empty);
}
