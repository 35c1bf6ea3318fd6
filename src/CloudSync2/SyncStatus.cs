using GalriNor.App.Services.Cloud;

namespace CloudSync2;

/// <summary>
/// 클라우드 동기화 상태와 현재 실행 세션 정보를 보관하는 레코드.
/// </summary>
public sealed record SyncStatus(
    CloudSyncState Kind,
    CloudSyncActivityKind ActivityKind,
    string Text,
    string? SyncRootPath,
    string? DisplaySyncRootPath,
    SeltaNoFolderValidationResult? FolderValidation,
    int SyncedFiles,
    int PendingFiles,
    int ConflictCount,
    DateTimeOffset? LastPushedAt,
    DateTimeOffset? LastPulledAt,
    string? LastError);
