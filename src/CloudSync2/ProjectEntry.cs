/*
 * Immutable record pairing a sync state, display text and project path.
 */
namespace CloudSync2;

public sealed record ProjectEntry(CloudSyncState Kind, string Text, string ProjectPath);
