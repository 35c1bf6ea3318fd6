/*
 * Carries a read-only snapshot of standalone license state: storage paths, whether each record
 * exists and is readable, the migration outcome, validity dates, remaining grace days and the
 * validation result.
 */
using System;

namespace GalriNor.App.Models.Licensing;

/// <summary>
/// The last three parameters have defaults, so callers may leave out device-proof and
/// hardware-signal details.
/// </summary>
public sealed record StandaloneLicenseDiagnostics(
    string Platform,
    string StorePath,
    string ProtectedRecordPath,
    string LegacyRecordPath,
    bool ProtectedRecordExists,
    bool LegacyRecordExists,
    bool ProtectedRecordReadable,
    bool LegacyRecordReadable,
    bool MigrationAttempted,
    bool MigrationSuccessful,
    string MigrationSourcePath,
    string DeviceIdHashPrefix,
    DateTimeOffset? PaidUntilUtc,
    DateTimeOffset? LastValidatedAtUtc,
    int? OfflineGraceRemainingDays,
    string ValidationResult,
    string BlockingReason,
    bool DeviceProofPresent = false,
    string? DeviceProofPath = null,
    string HardwareSignals = "")
{
}
