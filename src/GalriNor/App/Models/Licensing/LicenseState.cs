/*
 * Immutable license status with factories for the uninitialized, snapshot-based,
 * compatibility-mode and blocked states. CanRunCommands decides whether commands may run. Each
 * factory leaves BlockKind at None whenever CanRunCommands is true.
 */
namespace GalriNor.App.Models.Licensing;

public sealed record LicenseState(
    bool IsInitialized,
    bool CanRunCommands,
    string Reason,
    StandaloneLicenseSnapshot? Snapshot,
    DateTimeOffset LastUpdatedUtc,
    LicenseBlockKind BlockKind = LicenseBlockKind.None)
{
    /// <summary>
    /// Placeholder used before any check finishes: it is not initialized, commands are refused, and
    /// LastUpdatedUtc is DateTimeOffset.MinValue.
    /// </summary>
    public static LicenseState Uninitialized { get; } = new(
        false,
        false,
        "Validating license...",
        null,
        DateTimeOffset.MinValue);

    public static LicenseState FromSnapshot(StandaloneLicenseSnapshot snapshot, DateTimeOffset nowUtc)
    {
        // An inactive snapshot passes its own BlockKind through; an active one gets None whatever
        // snapshot.BlockKind holds.
        return new LicenseState(
            IsInitialized: true,
            CanRunCommands: snapshot.IsActive,
            Reason: snapshot.Summary,
            Snapshot: snapshot,
            LastUpdatedUtc: nowUtc,
            BlockKind: snapshot.IsActive ? LicenseBlockKind.None : snapshot.BlockKind);
    }

    /// <summary>
    /// Allows commands without any snapshot and reports compatibility mode as the reason.
    /// </summary>
    public static LicenseState CreateActive(DateTimeOffset nowUtc)
    {
        return new LicenseState(
            IsInitialized: true,
            CanRunCommands: true,
            Reason: "License subsystem unavailable. Running in compatibility mode.",
            Snapshot: null,
            LastUpdatedUtc: nowUtc);
    }

    /// <summary>
    /// Refuses commands without any snapshot; BlockKind is UnknownError unless the caller supplies
    /// another.
    /// </summary>
    public static LicenseState CreateBlocked(
        string reason,
        DateTimeOffset nowUtc,
        LicenseBlockKind blockKind = LicenseBlockKind.UnknownError)
    {
        return new LicenseState(
            IsInitialized: true,
            CanRunCommands: false,
            Reason: reason,
            Snapshot: null,
            LastUpdatedUtc: nowUtc,
            BlockKind: blockKind);
    }
}
