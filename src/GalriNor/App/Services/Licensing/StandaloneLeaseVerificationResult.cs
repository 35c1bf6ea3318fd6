/*
 * Carries the outcome of a lease check. A valid result has times, status and the perpetual flag;
 * an invalid result carries only a reason, with the other fields null or false. The two factories
 * build these two shapes, and Deconstruct unpacks all seven values by position.
 */
using Localization;

namespace GalriNor.App.Services.Licensing;

public sealed record StandaloneLeaseVerificationResult
{
    public StandaloneLeaseVerificationResult(bool isValid, string reason, DateTimeOffset? serverTimeUtc, DateTimeOffset? leaseExpiresAtUtc, DateTimeOffset? paidUntilUtc, string? licenseStatus, bool isPerpetual = false)
    {
        IsValid = isValid;
        Reason = reason;
        ServerTimeUtc = serverTimeUtc;
        LeaseExpiresAtUtc = leaseExpiresAtUtc;
        PaidUntilUtc = paidUntilUtc;
        LicenseStatus = licenseStatus;
        IsPerpetual = isPerpetual;
    }

    public bool IsValid { get; init; }

    public string Reason { get; init; }

    /// <summary>
    /// LeaseVerifier fills this from the token's issued-at time.
    /// </summary>
    public DateTimeOffset? ServerTimeUtc { get; init; }

    public DateTimeOffset? LeaseExpiresAtUtc { get; init; }

    public DateTimeOffset? PaidUntilUtc { get; init; }

    public string? LicenseStatus { get; init; }

    public bool IsPerpetual { get; init; }

    public static StandaloneLeaseVerificationResult CreateValid(DateTimeOffset serverTimeUtc, DateTimeOffset leaseExpiresAtUtc, DateTimeOffset? paidUntilUtc, string licenseStatus, bool isPerpetual = false)
    {
        // Valid results always carry the reason text from StringTable.cqU().
        return new StandaloneLeaseVerificationResult(true, StringTable.cqU(), serverTimeUtc, leaseExpiresAtUtc, paidUntilUtc, licenseStatus, isPerpetual);
    }

    public static StandaloneLeaseVerificationResult CreateInvalid(string reason)
    {
        // isPerpetual keeps its default of false, so invalid results never report a perpetual
        // lease.
        return new StandaloneLeaseVerificationResult(default(bool), reason, default(DateTimeOffset?), default(DateTimeOffset?), default(DateTimeOffset?), default(string));
    }

    public void Deconstruct(out bool isValid, out string reason, out DateTimeOffset? serverTimeUtc, out DateTimeOffset? leaseExpiresAtUtc, out DateTimeOffset? paidUntilUtc, out string? licenseStatus, out bool isPerpetual)
    {
        isValid = IsValid;
        reason = Reason;
        serverTimeUtc = ServerTimeUtc;
        leaseExpiresAtUtc = LeaseExpiresAtUtc;
        paidUntilUtc = PaidUntilUtc;
        licenseStatus = LicenseStatus;
        isPerpetual = IsPerpetual;
    }
}
