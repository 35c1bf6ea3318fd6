/*
 * Immutable point-in-time view of a local license: flags for whether one exists and is active, the
 * device and platform it is tied to, nullable UTC timestamps and display strings for account and
 * status.
 */
#nullable enable

using System;

namespace GalriNor.App.Models.Licensing
{
    /// <summary>
    /// BlockKind and IsPerpetual are optional positional parameters, defaulting to None and false
    /// when callers omit them.
    /// </summary>
    public sealed record StandaloneLicenseSnapshot(
        bool HasLocalLicense,
        bool IsActive,
        string DeviceIdHash,
        string Platform,
        string LicenseType,
        DateTimeOffset? ActivatedAtUtc,
        DateTimeOffset? PaidUntilUtc,
        DateTimeOffset? LeaseExpiresAtUtc,
        DateTimeOffset? LastServerTimeUtc,
        DateTimeOffset? LastValidatedAtUtc,
        string Email,
        string Organization,
        string Plan,
        string LicenseStatus,
        string Summary,
        LicenseBlockKind BlockKind = LicenseBlockKind.None,
        bool IsPerpetual = false);
}
