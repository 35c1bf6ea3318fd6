/*
 * Immutable records pass cloud sync state between layers: mail connection status, progress with a
 * derived percentage, operation outcome counts, and descriptions of remote items and files.
 */
using System;
using System.Text.Json.Serialization;

namespace CloudSync2
{
    public sealed record MailSettings(
        bool IsConfigured,
        bool IsConnected,
        string Email,
        string Message);

    public sealed record SyncProgress(
        string Title,
        string CurrentItem,
        int CompletedFiles,
        int TotalFiles)
    {
        /// <summary>
        /// Returns 0 when TotalFiles is zero or negative, avoiding division by zero, and clamps
        /// otherwise. For example, 3 of 4 gives 75 and 5 of 4 gives 100.
        /// </summary>
        public double Percent =>
            TotalFiles <= 0
                ? 0
                : Math.Clamp(CompletedFiles * 100d / TotalFiles, 0, 100);
    }
}

namespace GalriNor.App.Services.Cloud
{
    /// <summary>
    /// Counts default to zero and ProjectFilePath to null, so a result can be built from Succeeded
    /// and Message alone.
    /// </summary>
    public sealed record CloudOperationResult(
        bool Succeeded,
        string Message,
        int Uploaded = 0,
        int Updated = 0,
        int Downloaded = 0,
        int Skipped = 0,
        int Conflicts = 0,
        string ProjectFilePath = null);
}

namespace CloudSync2
{
    public sealed record CloudItemInfo(
        string Name,
        string FolderId,
        DateTimeOffset? ModifiedAt,
        long? SizeBytes,
        string LocalStatus,
        string LocalProjectFilePath);

    /// <summary>
    /// ModifiedAt and SizeBytes are nullable, so they may be absent.
    /// </summary>
    public sealed record CloudFileInfo(
        string RelativePath,
        string FileId,
        string Name,
        string ParentFolderId,
        DateTimeOffset? ModifiedAt,
        long? SizeBytes,
        string Md5Checksum);
}
