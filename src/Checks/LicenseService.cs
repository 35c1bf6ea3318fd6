/*
 * Decides whether this device may use the app by combining a locally stored license record, a
 * signed lease and calls to the licensing backend. Online paths (RefreshLicenseAsync,
 * RegisterByEmailAsync, ValidateDeviceAsync) send the device hash, platform, app version and
 * hardware signals. They merge the reply into the record through ApplyValidateResponse or
 * ApplyRecoveryResponse, save it, then judge it offline with EvaluateCachedEligibility.
 * EvaluateLicense and GetDiagnostics use only the offline judgement. A record that goes backwards
 * in time (LastObservedUtc) is shared by every evaluation, so a rolled-back system clock cannot
 * stretch the lease or grace window. Each outcome is logged and turned into a
 * StandaloneLicenseSnapshot by ComposeSnapshot.
 */
using CloudSync2;
using Collections;
using Core;
using Localization;
using GalriNor.App.Models.Licensing;
using GalriNor.App.Services.Licensing;

namespace Checks;

public sealed class LicenseService : ILicenseClient
{
    /// <summary>
    /// How far the system clock may fall behind the last observed time before the cached time is
    /// used instead. Small backward jumps, up to ten minutes, are accepted as they are.
    /// </summary>
    private static readonly TimeSpan TransientClockRegressionTolerance = TimeSpan.FromMinutes(10);
    /// <summary>
    /// The lease stays usable for this many days after the server time stamped in it. The remaining
    /// days are counted from that server time, not from the local validation time.
    /// </summary>
    public const int GraceDays = 30;

    private readonly DeviceFingerprint _identity;
    private readonly LicenseStore _store;
    private readonly LicensingApiClient _api;
    private readonly LeaseVerifier _leaseVerifier;
    private readonly ProofStore _proofStore;
    /// <summary>
    /// Injectable clock. All eligibility and observed-time logic reads the time through it, so
    /// tests can move time forward or backward.
    /// </summary>
    private readonly Func<DateTimeOffset> _utcNow;

    private const string OwnershipRecoveryMessage = "We couldn't match this device to your license. This usually happens after a factory reset or major hardware change. If your subscription is still active, contact support to restore it on this device.";

    /// <summary>
    /// Every dependency is optional and falls back to a default instance, so callers can replace
    /// only the parts they need to control.
    /// </summary>
    public LicenseService(
        DeviceFingerprint? identity = null,
        LicenseStore? store = null,
        LicensingApiClient? api = null,
        LeaseVerifier? leaseVerifier = null,
        Func<DateTimeOffset>? utcNow = null,
        ProofStore? proofStore = null)
    {
        _identity = identity ?? new DeviceFingerprint();
        _store = store ?? new LicenseStore(null);
        _api = api ?? new LicensingApiClient(null, null);
        _leaseVerifier = leaseVerifier ?? new LeaseVerifier(null);
        _proofStore = proofStore ?? new ProofStore(null);
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Rebuilt from the fingerprint on every read and never cached. The same holds for DeviceIdHash
    /// and Platform.
    /// </summary>
    public string RequestCode => _identity.BuildRawFingerprint();

    public string DeviceIdHash => _identity.ComputeHash();

    public string Platform => _identity.GetPlatform();

    public string BackendBaseUrl => _api.BackendBaseUrl;

    /// <summary>
    /// Only checks that the service can be reached. It touches no license state.
    /// </summary>
    public Task<bool> CheckBackendReachable(CancellationToken cancellationToken = default)
        => _api.IsServiceReachableAsync(cancellationToken);

    /// <summary>
    /// Starts a subscription on the backend, then writes the reply into the existing local record,
    /// or a new one. The record is saved only once a device token is available.
    /// </summary>
    public async Task<StandaloneLicenseRecord> CreateSubscriptionAsync(
        string email,
        string plan,
        string? organization = null,
        CancellationToken cancellationToken = default)
    {
        var appVersion = typeof(LicenseService).Assembly.GetName().Version?.ToString() ?? "0.0.0";
        var normalizedPlan = NormalizePlan(plan);
        var trimmedOrganization = string.IsNullOrWhiteSpace(organization) ? null : organization.Trim();
        var response = await _api.CreateSubscriptionAsync(
            email.Trim(),
            DeviceIdHash,
            Platform,
            normalizedPlan,
            appVersion,
            trimmedOrganization,
            cancellationToken).ConfigureAwait(false);

        // Reuses the stored record so that fields the reply does not carry, such as lease data or
        // a prior token, are kept.
        var record = _store.LoadLicense() ?? new StandaloneLicenseRecord();
        record.DeviceIdHash = DeviceIdHash;
        record.Platform = Platform;
        record.Email = email.Trim();
        // A blank organization keeps the earlier value instead of clearing it.
        record.Organization = trimmedOrganization ?? record.Organization;
        record.Plan = response.Plan;
        record.SubscriptionId = response.SubscriptionId;
        record.PaymongoSubscriptionId = response.PaymongoSubscriptionId;
        record.LicenseStatus = response.Status;
        record.LastCheckoutUrl = string.IsNullOrWhiteSpace(response.CheckoutUrl) ? null : response.CheckoutUrl;
        record.LastManageUrl = string.IsNullOrWhiteSpace(response.NextActionUrl) ? null : response.NextActionUrl;
        // Set only the first time, and read from DateTimeOffset.UtcNow directly rather than from
        // the injected clock.
        record.ActivatedAtUtc ??= DateTimeOffset.UtcNow;
        // A new token replaces the stored one. With no new token and none stored, the method
        // throws before SaveLicense, so nothing is persisted.
        if (!string.IsNullOrWhiteSpace(response.DeviceToken))
        {
            record.ProtectedDeviceToken = _store.ProtectText(response.DeviceToken);
        }
        else if (string.IsNullOrWhiteSpace(record.ProtectedDeviceToken))
        {
            throw new InvalidOperationException("The subscription was accepted but the device token could not be stored safely.");
        }

        // The caller gets the same instance that was saved.
        _store.SaveLicense(record);
        return record;
    }

    /// <summary>
    /// Needs a stored record and a readable device token, or RequireRecord throws. Sends them to
    /// the backend's DeactivateSubscriptionAsync endpoint and keeps the returned status and
    /// paid-until date.
    /// </summary>
    public async Task<SubscriptionActionResponse> RefreshSubscriptionAsync(CancellationToken cancellationToken = default)
    {
        var record = RequireRecord(out var deviceToken);
        var appVersion = typeof(LicenseService).Assembly.GetName().Version?.ToString() ?? "0.0.0";
        var response = await _api.DeactivateSubscriptionAsync(
            DeviceIdHash,
            Platform,
            deviceToken,
            record.Email,
            appVersion,
            cancellationToken).ConfigureAwait(false);

        // A missing status is replaced by a fixed table value. A missing PaidUntil keeps the
        // stored date.
        record.LicenseStatus = response.Status ?? StringTable.ERC();
        record.PaidUntilUtc = response.PaidUntil ?? record.PaidUntilUtc;
        _store.SaveLicense(record);
        return response;
    }

    /// <summary>
    /// Asks the backend for the next subscription action and stores its URL. The explicit
    /// CancelSubscriptionAsync implementation routes here.
    /// </summary>
    public async Task<SubscriptionActionResponse> ManageSubscriptionAsync(CancellationToken cancellationToken = default)
    {
        var record = RequireRecord(out var deviceToken);
        var appVersion = typeof(LicenseService).Assembly.GetName().Version?.ToString() ?? "0.0.0";
        var response = await _api.RequestSubscriptionActionAsync(
            DeviceIdHash,
            Platform,
            deviceToken,
            record.Email,
            appVersion,
            cancellationToken).ConfigureAwait(false);

        // Overwritten even when the reply has no URL, unlike the status on the next line, which
        // keeps its old value.
        record.LastManageUrl = response.NextActionUrl;
        record.LicenseStatus = response.Status ?? record.LicenseStatus;
        _store.SaveLicense(record);
        return response;
    }

    /// <summary>
    /// Registers this device by email only when no usable device token is stored yet. Otherwise the
    /// email is ignored and a normal refresh runs.
    /// </summary>
    public async Task<StandaloneLicenseSnapshot> RegisterByEmailAsync(string? email, CancellationToken cancellationToken = default)
    {
        var currentRecord = _store.LoadLicense();
        var currentDeviceToken = currentRecord == null ? null : _store.UnprotectText(currentRecord.ProtectedDeviceToken);
        // Having a token means the device is already registered, so the lookup below is skipped.
        if (!string.IsNullOrWhiteSpace(currentDeviceToken))
        {
            return await RefreshLicenseAsync(cancellationToken).ConfigureAwait(false);
        }

        // A blank email is sent as null, so the backend can also look up by device hash and
        // signals alone.
        var response = await _api.LookupLicenseAsync(
            string.IsNullOrWhiteSpace(email) ? null : email.Trim(),
            DeviceIdHash,
            Platform,
            typeof(LicenseService).Assembly.GetName().Version?.ToString() ?? "0.0.0",
            _identity.GetSignals(),
            cancellationToken).ConfigureAwait(false);

        // Fails when the license is inactive, when the error or message matches an ownership
        // pattern, or when the backend explicitly disallows the device. A null DeviceAllowed does
        // not fail.
        if (!response.Active ||
            LooksLikeOwnershipStatus(response.Error) ||
            LooksLikeOwnershipStatus(response.Message) ||
            response.DeviceAllowed == false)
        {
            // For this specific error a lease-based ownership recovery is tried first. Its
            // snapshot is returned whatever IsActive it has.
            if (string.Equals(response.Error, StringTable.cQf(), StringComparison.OrdinalIgnoreCase))
            {
                var recovered = await ValidateDeviceAsync(cancellationToken).ConfigureAwait(false);
                if (recovered != null)
                {
                    return recovered;
                }
            }

            // The log gets the raw message or error. The snapshot gets text mapped through
            // DescribeFailure.
            var failure = response.Message ?? response.Error ?? StringTable.FPS();
            LogEntitlementEvent(StringTable.FPs(), currentRecord, false, failure);
            return ComposeSnapshot(currentRecord, false, DescribeFailure(response.Message, response.Error, StringTable.FPS()));
        }

        // An active reply without a token cannot be stored, so the device stays unlicensed and the
        // record is left unchanged.
        if (string.IsNullOrWhiteSpace(response.DeviceToken))
        {
            var missingToken = StringTable.FPT();
            LogEntitlementEvent(StringTable.FPt(), currentRecord, false, missingToken);
            return ComposeSnapshot(currentRecord, false, missingToken);
        }

        // Applies the reply, stores the protected token and saves before evaluating, so the new
        // lease is persisted even if it is judged invalid.
        var record = currentRecord ?? new StandaloneLicenseRecord();
        ApplyRecoveryResponse(record, response, _utcNow().ToUniversalTime());
        record.ProtectedDeviceToken = _store.ProtectText(response.DeviceToken);
        _store.SaveLicense(record);
        // Judged against the injected clock directly, not through GetCachedAuthorityTimeUtc.
        var evaluation = EvaluateCachedEligibility(record, _utcNow().ToUniversalTime());
        var allowed = evaluation.IsAllowed;
        var message = allowed ? StringTable.FPu() : string.Concat(StringTable.FPU(), evaluation.Reason, ".");
        LogEntitlementEvent(allowed ? StringTable.FPv() : StringTable.FPV(), record, allowed, message);
        return ComposeSnapshot(record, allowed, message, evaluation.Reason);
    }

    /// <summary>
    /// Tries to reclaim ownership of the license with a stored signed lease. Returns null, instead
    /// of throwing, whenever recovery does not apply or fails, so callers can fall back to their
    /// own result.
    /// </summary>
    public async Task<StandaloneLicenseSnapshot?> ValidateDeviceAsync(CancellationToken cancellationToken = default)
    {
        var currentRecord = _store.LoadLicense();
        // The proof store takes priority. The lease embedded in the record is used only when the
        // proof store is empty.
        var leaseJson = _proofStore.Load();
        if (string.IsNullOrWhiteSpace(leaseJson))
        {
            leaseJson = currentRecord?.SignedLeaseJson;
        }

        // Without any lease there is nothing to present, so no backend call is made.
        if (string.IsNullOrWhiteSpace(leaseJson))
        {
            return null;
        }

        // The current token is sent when one can be unprotected, and null otherwise.
        var deviceToken = currentRecord == null ? null : _store.UnprotectText(currentRecord.ProtectedDeviceToken);
        var appVersion = typeof(LicenseService).Assembly.GetName().Version?.ToString() ?? "0.0.0";
        LicenseRecoveryResponse response;
        // Any exception from the backend call, cancellation included, is logged and turned into
        // null.
        try
        {
            response = await _api.ActivateDeviceAsync(
                DeviceIdHash,
                Platform,
                appVersion,
                _identity.GetSignals(),
                leaseJson,
                deviceToken,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLogger.LogException(ex, StringTable.FPo());
            return null;
        }

        // Recovery counts only when the reply is active, its Recover field is exactly "ownership"
        // (ignoring case) and it carries a token. Anything else returns null.
        if (!response.Active ||
            !string.Equals(response.Recover, "ownership", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(response.DeviceToken))
        {
            // One other Recover value is logged as an entitlement event before the method returns
            // null.
            if (string.Equals(response.Recover, StringTable.ecK(), StringComparison.OrdinalIgnoreCase))
            {
                LogEntitlementEvent(StringTable.FPP(), _store.LoadLicense(), false, response.Message ?? StringTable.FPp());
            }

            return null;
        }

        // The record is loaded again rather than reusing the earlier copy, then merged, given the
        // new token and saved before it is evaluated.
        var record = _store.LoadLicense() ?? new StandaloneLicenseRecord();
        ApplyRecoveryResponse(record, response, _utcNow().ToUniversalTime());
        record.ProtectedDeviceToken = _store.ProtectText(response.DeviceToken);
        _store.SaveLicense(record);
        // As in RegisterByEmailAsync, a recovered device may still be denied here, for example
        // when the lease has expired. The snapshot then reports that reason.
        var evaluation = EvaluateCachedEligibility(record, _utcNow().ToUniversalTime());
        var allowed = evaluation.IsAllowed;
        var message = allowed ? "Recovered device ownership and refreshed lease." : string.Concat("Recovered device ownership: ", evaluation.Reason, ".");
        LogEntitlementEvent(allowed ? StringTable.FPr() : StringTable.FPR(), record, allowed, message);
        return ComposeSnapshot(record, allowed, message, evaluation.Reason);
    }

    /// <summary>
    /// Main online check. The order is: integrity guard, local record, stored token, cached offline
    /// decision, backend call. The cached decision is worked out before the call so it can act as a
    /// grace fallback when the backend fails or reports the license inactive.
    /// </summary>
    public async Task<StandaloneLicenseSnapshot> RefreshLicenseAsync(CancellationToken cancellationToken = default)
    {
        // When the guard trips, the device is denied without reading the token or calling the
        // backend.
        if (IntegrityGuard.EvaluateGuard(out var guardReason))
        {
            LogEntitlementEvent(StringTable.FPw(), _store.LoadLicense(), false, guardReason);
            return ComposeSnapshot(_store.LoadLicense(), false, string.Concat("License override active: ", guardReason, "."), guardReason);
        }

        // A missing record first attempts lease-based recovery, which can rebuild the record from
        // the proof store alone.
        var record = _store.LoadLicense();
        if (record == null)
        {
            var recovered = await ValidateDeviceAsync(cancellationToken).ConfigureAwait(false);
            if (recovered != null)
            {
                return recovered;
            }

            LogEntitlementEvent(StringTable.FPX(), null, false, "missing_local_record");
            return ComposeSnapshot(null, false, "No local license record.");
        }

        // A record whose token cannot be unprotected, for example one copied from another machine,
        // is denied without a network call.
        var deviceToken = _store.UnprotectText(record.ProtectedDeviceToken);
        if (string.IsNullOrWhiteSpace(deviceToken))
        {
            LogEntitlementEvent(StringTable.FPx(), record, false, "device_token_unavailable");
            return ComposeSnapshot(record, false, "The stored device token is unavailable on this machine.");
        }

        // nowUtc is stamped as LastValidatedAtUtc. authorityTimeUtc may be the later cached time
        // when the clock went backwards.
        var nowUtc = _utcNow().ToUniversalTime();
        var authorityTimeUtc = GetCachedAuthorityTimeUtc(record, nowUtc);
        // The cached decision is logged before the call, so the log shows the offline state even
        // when the backend fails.
        var cached = EvaluateCachedEligibility(record, authorityTimeUtc);
        AppLogger.WriteLog(string.Concat(
            StringTable.FPY(),
            $"{StringTable.cQk()}{Platform}{StringTable.cQL()}{_store.CurrentStoreDirectory}{StringTable.FPy()}{cached.IsAllowed}{StringTable.bIZ()}",
            $"{StringTable.dYF()}{cached.Reason}{StringTable.FPZ()}{FormatTimestamp(record.PaidUntilUtc)}{StringTable.bIZ()}",
            $"{StringTable.cQo()}{FormatTimestamp(record.LastValidatedAtUtc)}{StringTable.FPz()}{cached.GraceRemainingDays}"));

        ValidateLicenseResponse response;
        try
        {
            // Only exceptions raised while cancellation is not requested are caught below. A
            // cancelled refresh propagates its exception to the caller.
            response = await _api.ValidateLicenseAsync(
                DeviceIdHash,
                Platform,
                deviceToken,
                record.Email,
                typeof(LicenseService).Assembly.GetName().Version?.ToString() ?? "0.0.0",
                _identity.GetSignals(),
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // Offline with a still-valid cached lease: access stays allowed for the remaining
            // grace days, and the record is not changed.
            if (cached.IsAllowed)
            {
                var graceMessage = FormatGraceMessage(cached);
                LogEntitlementEvent(StringTable.FpA(), record, true, ex.Message);
                AppLogger.LogException(ex, StringTable.Fpa());
                return ComposeSnapshot(record, true, graceMessage);
            }

            LogEntitlementEvent(StringTable.FpB(), record, false, ex.Message);
            AppLogger.LogException(ex, StringTable.Fpb());
            return ComposeSnapshot(record, false, string.Concat(StringTable.FpC(), cached.Reason, "."), cached.Reason);
        }

        // A lease-based recovery is tried only when the cached state is already denied. It wins
        // only if it returns an active snapshot. Otherwise the checks below run on the original
        // reply.
        if (string.Equals(response.Error, StringTable.cQf(), StringComparison.OrdinalIgnoreCase) && !cached.IsAllowed)
        {
            var recovered = await ValidateDeviceAsync(cancellationToken).ConfigureAwait(false);
            if (recovered != null && recovered.IsActive)
            {
                return recovered;
            }
        }

        // An ownership mismatch is saved into the record. Because LicenseStatus then matches
        // LooksLikeOwnershipStatus, later offline evaluations keep denying until ownership is
        // restored.
        if (ShouldRecoverFromDeviceMismatch(response))
        {
            ApplyValidateResponse(record, response, nowUtc);
            _store.SaveLicense(record);
            var status = response.LicenseStatus ?? StringTable.Fpc();
            var detail = response.Message ?? response.Error ?? status;
            LogEntitlementEvent(StringTable.FpD(), record, false, detail);
            return ComposeSnapshot(record, false, DescribeFailure(response.Message, response.Error, status));
        }

        // An inactive reply does not override a valid cached lease. The grace snapshot is returned
        // and the reply is not applied, so the local lease stays as it was.
        if (!response.Active)
        {
            if (cached.IsAllowed)
            {
                var graceMessage = FormatGraceMessage(cached);
                LogEntitlementEvent(StringTable.Fpd(), record, true, response.Message ?? response.Error ?? StringTable.FpE());
                return ComposeSnapshot(record, true, graceMessage);
            }

            // The inactive reply is applied only when the cached state was already denied.
            ApplyValidateResponse(record, response, nowUtc);
            _store.SaveLicense(record);
            var inactiveMessage = response.Message ?? StringTable.Fpe();
            LogEntitlementEvent(StringTable.FpF(), record, false, inactiveMessage);
            return ComposeSnapshot(record, false, inactiveMessage);
        }

        // Active reply: the record is merged and saved, then re-evaluated at nowUtc. So access
        // depends on the fresh signed lease and not on the backend's Active flag alone.
        ApplyValidateResponse(record, response, nowUtc);
        _store.SaveLicense(record);
        var evaluation = EvaluateCachedEligibility(record, nowUtc);
        if (evaluation.IsAllowed)
        {
            LogEntitlementEvent(StringTable.Fpf(), record, true, StringTable.FpG());
            return ComposeSnapshot(record, true, StringTable.Fpg());
        }

        // On denial, the lease is checked again with the final flag false to find a more specific
        // cause. When that check also fails, both reasons are combined into the message.
        var lease = VerifyLeaseNow(record);
        var rejection = !lease.IsValid
            ? $"{StringTable.FpH()}{evaluation.Reason}{StringTable.Fph()}{lease.Reason}."
            : string.Concat(StringTable.FpI(), evaluation.Reason, ".");
        LogEntitlementEvent(StringTable.Fpi(), record, false, rejection);
        return ComposeSnapshot(record, false, rejection, evaluation.Reason);
    }

    /// <summary>
    /// Offline-only evaluation used for the cached snapshot. It makes no network call, but
    /// GetCachedAuthorityTimeUtc may still save the record to advance LastObservedUtc.
    /// </summary>
    public StandaloneLicenseSnapshot EvaluateLicense()
    {
        if (IntegrityGuard.EvaluateGuard(out var reason))
        {
            var overrideRecord = _store.LoadLicense();
            LogEntitlementEvent("build_snapshot", overrideRecord, false, reason);
            return ComposeSnapshot(overrideRecord, false, $"License override active: {reason}.", rawReason: reason);
        }

        var record = _store.LoadLicense();
        if (record == null)
        {
            LogEntitlementEvent("build_snapshot", null, false, "missing_local_record");
            return ComposeSnapshot(null, false, "No local license record.");
        }

        var protectedToken = _store.UnprotectText(record.ProtectedDeviceToken);
        if (string.IsNullOrWhiteSpace(protectedToken))
        {
            LogEntitlementEvent("build_snapshot", record, false, "device_token_unavailable");
            return ComposeSnapshot(record, false, "The stored device token is unavailable on this machine.");
        }

        // The guard, missing-record and missing-token branches mirror RefreshLicenseAsync, so
        // offline and online checks deny in the same cases.
        var nowUtc = _utcNow().ToUniversalTime();
        var authorityTimeUtc = GetCachedAuthorityTimeUtc(record, nowUtc);
        var evaluation = EvaluateCachedEligibility(record, authorityTimeUtc);
        if (evaluation.IsAllowed)
        {
            LogEntitlementEvent("build_snapshot", record, true, evaluation.Reason);
            return ComposeSnapshot(record, true, $"Eligible for {evaluation.GraceRemainingDays} more day(s).");
        }

        LogEntitlementEvent("build_snapshot", record, false, evaluation.Reason);
        return ComposeSnapshot(record, false, $"License unavailable: {evaluation.Reason}.", rawReason: evaluation.Reason);
    }

    /// <summary>
    /// Builds a read-only diagnostic view. When no snapshot is passed, it first runs
    /// EvaluateLicense, which can itself save the record.
    /// </summary>
    public StandaloneLicenseDiagnostics GetDiagnostics(StandaloneLicenseSnapshot? snapshot = null)
    {
        snapshot ??= EvaluateLicense();
        var migration = _store.LastDiagnostics;
        var record = _store.LoadLicense();
        // LastDiagnostics is read after LoadLicense, so the paths and migration flags describe
        // that load.
        migration = _store.LastDiagnostics;
        var nowUtc = _utcNow().ToUniversalTime();
        // With no record, a fixed denial reason is used. DescribeReason maps that reason back to
        // the no-license text.
        var evaluation = record == null
            ? AccessDecision.Denied(StringTable.ecX())
            : EvaluateCachedEligibility(record, GetCachedAuthorityTimeUtc(record, nowUtc));
        var hasToken = record != null && !string.IsNullOrWhiteSpace(_store.UnprotectText(record.ProtectedDeviceToken));
        var availability = snapshot.IsActive ? StringTable.ecx() : StringTable.cYV();
        // Preference order: confirmed access, then no record, then a reason-based explanation when
        // the token is readable, then the unreadable-credential text.
        var nextAction = snapshot.IsActive
            ? "Access has been confirmed for this device."
            : record == null
                ? DescribeReason(null, evaluation.Reason)
                : hasToken
                    ? DescribeReason(record, evaluation.Reason)
                    : "Stored refresh credential is unavailable on this machine.";

        return new StandaloneLicenseDiagnostics(
            Platform,
            migration.StorePath,
            migration.ProtectedRecordPath,
            migration.LegacyRecordPath,
            migration.ProtectedRecordExists,
            migration.LegacyRecordExists,
            migration.ProtectedRecordReadable,
            migration.LegacyRecordReadable,
            migration.MigrationAttempted,
            migration.MigrationSuccessful,
            migration.MigrationSourcePath,
            FormatDeviceHash(DeviceIdHash),
            record?.PaidUntilUtc,
            record?.LastValidatedAtUtc,
            evaluation.IsAllowed ? evaluation.GraceRemainingDays : null,
            availability,
            nextAction,
            _proofStore.Exists,
            _proofStore.ProofPath,
            FormatHardwareProfile(_identity.GetSignals()));
    }

    /// <summary>
    /// Shows only the first 12 characters of each hardware signal, through ShortenHash.
    /// </summary>
    private static string FormatHardwareProfile(HardwareProfile profile)
    {
        return $"Machine {ShortenHash(profile.Uuid)}, handle {ShortenHash(profile.Board)}, disk {ShortenHash(profile.Disk)}";
    }

    /// <summary>
    /// Deletes the whole local record, not just the token, so later evaluations report a missing
    /// record.
    /// </summary>
    public void ClearDeviceToken()
    {
        _store.DeleteLicense();
    }

    /// <summary>
    /// True only when a record exists and its protected token can be unprotected to a non-blank
    /// value on this machine.
    /// </summary>
    public bool HasDeviceToken()
    {
        var record = _store.LoadLicense();
        if (record == null)
        {
            return false;
        }

        return !string.IsNullOrWhiteSpace(_store.UnprotectText(record.ProtectedDeviceToken));
    }

    /// <summary>
    /// Sends an image for text recognition under this device's credentials. Needs a stored record
    /// and token.
    /// </summary>
    public async Task<GoogleVisionOcrResponse> RecognizeTextAsync(
        byte[] imageBytes,
        string mimeType,
        string languageHint,
        CancellationToken cancellationToken = default)
    {
        // An empty image is rejected before the license check.
        if (imageBytes.Length == 0)
        {
            throw new InvalidOperationException("Selected image is empty.");
        }

        // Called for the token alone. It throws when no record or token is available, so no
        // request goes out.
        RequireRecord(out var deviceToken);

        var response = await _api.ReadTextWithGoogleVisionAsync(
            DeviceIdHash,
            Platform,
            deviceToken,
            Convert.ToBase64String(imageBytes),
            mimeType,
            languageHint,
            new SingleItemList<string>(StringTable.eCF()),
            cancellationToken).ConfigureAwait(false);

        return response;
    }

    /// <summary>
    /// Shared precondition for backend actions that need credentials. Throws
    /// InvalidOperationException rather than returning null.
    /// </summary>
    private StandaloneLicenseRecord RequireRecord(out string deviceToken)
    {
        var record = _store.LoadLicense();
        if (record == null)
        {
            throw new InvalidOperationException("No local subscription record was found on this device.");
        }

        // A null result is turned into an empty string so the out value is never null, and the
        // whitespace check below then rejects it.
        deviceToken = _store.UnprotectText(record.ProtectedDeviceToken) ?? string.Empty;
        if (string.IsNullOrWhiteSpace(deviceToken))
        {
            throw new InvalidOperationException("The stored device token is unavailable on this machine.");
        }

        return record;
    }

    /// <summary>
    /// Turns a decision into the public snapshot. rawReason drives the block kind, while reason is
    /// the display text. Callers that omit rawReason get Unlicensed for any denial.
    /// </summary>
    private StandaloneLicenseSnapshot ComposeSnapshot(
        StandaloneLicenseRecord? record,
        bool isActive,
        string reason,
        string? rawReason = null)
    {
        // The free plan is detected by an exact match, ignoring case, on the stored plan id.
        var isFreePlan = string.Equals(record?.Plan, StringTable.cqk(), StringComparison.OrdinalIgnoreCase);
        var planCatalog = SubscriptionPlanCatalog.GetPlan(record?.Plan);
        var hasLocalRecord = record is not null;
        var allowed = isActive;
        // Falls back to the current device's hash and platform when the record lacks them or is
        // null.
        var deviceHash = string.IsNullOrEmpty(record?.DeviceIdHash) ? DeviceIdHash : record!.DeviceIdHash;
        var platform = string.IsNullOrEmpty(record?.Platform) ? Platform : record!.Platform;
        // Free plans get a fixed label and a null paid-until date. Others get the catalog label.
        var effectivePlan = isFreePlan ? StringTable.eDB() : planCatalog.Label;

        return new StandaloneLicenseSnapshot(
            hasLocalRecord,
            allowed,
            deviceHash,
            platform,
            effectivePlan,
            record?.ActivatedAtUtc,
            isFreePlan ? null : record?.PaidUntilUtc,
            record?.LeaseExpiresAtUtc,
            record?.LastServerTimeUtc,
            record?.LastValidatedAtUtc,
            record?.Email,
            record?.Organization,
            record?.Plan,
            record?.LicenseStatus,
            reason,
            ClassifyBlockKind(isActive, rawReason),
            isFreePlan);
    }

    /// <summary>
    /// Maps a raw denial reason to a block kind. Only the reason EvaluateCachedEligibility emits
    /// for a passed paid-until date counts as Expired, and two other reasons count as Revoked.
    /// Every other denial is Unlicensed.
    /// </summary>
    internal static LicenseBlockKind ClassifyBlockKind(bool isActive, string? reason)
    {
        if (isActive)
        {
            return LicenseBlockKind.None;
        }

        if (reason == StringTable.ERh())
        {
            return LicenseBlockKind.Expired;
        }

        if (reason == StringTable.cRC() || reason == StringTable.cRe())
        {
            return LicenseBlockKind.Revoked;
        }

        return LicenseBlockKind.Unlicensed;
    }

    /// <summary>
    /// Verifies against the injected clock with the final flag false, while
    /// EvaluateCachedEligibility passes true. This gives a second opinion on why an active reply
    /// was still denied.
    /// </summary>
    private StandaloneLeaseVerificationResult VerifyLeaseNow(StandaloneLicenseRecord record)
    {
        return _leaseVerifier.VerifySignedLease(record.SignedLeaseJson, DeviceIdHash, Platform, _utcNow().ToUniversalTime(), false);
    }

    /// <summary>
    /// Offline decision, checked in this order: integrity guard, ownership status, lease validity,
    /// paid-until date, then the grace window. The first failing step gives the denial reason.
    /// </summary>
    private AccessDecision EvaluateCachedEligibility(StandaloneLicenseRecord record, DateTimeOffset authorityTimeUtc)
    {
        // Checked here as well as by the callers, so every evaluation path honors the guard.
        if (IntegrityGuard.EvaluateGuard(out var guardReason))
        {
            return AccessDecision.Denied(guardReason);
        }

        // A stored ownership status blocks access even if the lease itself would verify.
        if (LooksLikeOwnershipStatus(record.LicenseStatus))
        {
            return AccessDecision.Denied(StringTable.eDb());
        }

        var lease = _leaseVerifier.VerifySignedLease(record.SignedLeaseJson, DeviceIdHash, Platform, authorityTimeUtc, true);
        if (!lease.IsValid)
        {
            return AccessDecision.Denied(lease.Reason);
        }

        // Perpetual leases skip the paid-until check but still need the grace window below.
        if (!lease.IsPerpetual)
        {
            var paidUntilUtc = lease.PaidUntilUtc?.ToUniversalTime();
            if (!paidUntilUtc.HasValue)
            {
                return AccessDecision.Denied(StringTable.eDC());
            }

            // A paid-until equal to the authority time already counts as expired.
            if (paidUntilUtc.Value <= authorityTimeUtc)
            {
                return AccessDecision.Denied(StringTable.ERh());
            }
        }

        // The null-forgiving access assumes every valid lease carries a server time.
        var serverTimeUtc = lease.ServerTimeUtc!.Value.ToUniversalTime();
        var graceExpiresAtUtc = serverTimeUtc.AddDays(GraceDays);
        if (graceExpiresAtUtc <= authorityTimeUtc)
        {
            return AccessDecision.Denied(StringTable.ERJ());
        }

        // Partial days round up. For example, a server time 9.5 days before the authority time
        // leaves 20.5 days, reported as 21. A server time exactly 30 days back is already denied
        // above, since the comparison is less-than-or-equal.
        var graceRemainingDays = Math.Max(0, (int)Math.Ceiling((graceExpiresAtUtc - authorityTimeUtc).TotalDays));
        return AccessDecision.Allowed(StringTable.eDc(), graceRemainingDays, graceExpiresAtUtc);
    }

    /// <summary>
    /// Returns the time to judge leases against and moves LastObservedUtc forward. Example: last
    /// observed 12:00 and now 11:55 returns 11:55, within tolerance, and stores nothing. Now 11:45
    /// returns 12:00 and logs the regression.
    /// </summary>
    private DateTimeOffset GetCachedAuthorityTimeUtc(StandaloneLicenseRecord record, DateTimeOffset nowUtc)
    {
        var lastObservedUtc = record.LastObservedUtc?.ToUniversalTime();
        if (lastObservedUtc.HasValue && nowUtc < lastObservedUtc.Value - TransientClockRegressionTolerance)
        {
            AppLogger.WriteLog(string.Concat(
                StringTable.eDD(),
                $"{StringTable.eDd()}{FormatTimestamp(nowUtc)}{StringTable.eDE()}{FormatTimestamp(lastObservedUtc)}{StringTable.eDe()}"));
            return lastObservedUtc.Value;
        }

        // Only a later time is stored, so LastObservedUtc never moves backward here.
        if (!lastObservedUtc.HasValue || nowUtc > lastObservedUtc.Value)
        {
            record.LastObservedUtc = nowUtc;
            try
            {
                // A failed save is logged and ignored, so an evaluation never fails because the
                // store is read-only.
                _store.SaveLicense(record);
            }
            catch (Exception ex)
            {
                AppLogger.LogException(ex, StringTable.eDF());
            }
        }

        return nowUtc;
    }

    /// <summary>
    /// Merges a validation reply into the record. Null reply fields keep the stored values, while
    /// device hash, platform and LastValidatedAtUtc are always overwritten. Callers must save the
    /// record themselves.
    /// </summary>
    private void ApplyValidateResponse(StandaloneLicenseRecord record, ValidateLicenseResponse response, DateTimeOffset validatedAtUtc)
    {
        record.DeviceIdHash = DeviceIdHash;
        record.Platform = Platform;
        record.Email = response.Email ?? record.Email;
        record.Plan = response.Plan ?? record.Plan;
        record.LicenseStatus = response.LicenseStatus ?? record.LicenseStatus;
        record.PaidUntilUtc = response.PaidUntil ?? record.PaidUntilUtc;
        record.LeaseExpiresAtUtc = response.LeaseExpiresAt ?? record.LeaseExpiresAtUtc;
        record.LastServerTimeUtc = response.ServerTime ?? record.LastServerTimeUtc;
        record.LastValidatedAtUtc = validatedAtUtc;
        AdvanceObservedTime(record, validatedAtUtc, response.ServerTime);
        // Without a new lease the old one is kept. Either way it is written to the proof store,
        // which keeps ValidateDeviceAsync able to recover.
        record.SignedLeaseJson = response.SignedLease.HasValue ? response.SignedLease.Value.GetRawText() : record.SignedLeaseJson;
        _proofStore.Save(record.SignedLeaseJson);
    }

    /// <summary>
    /// Same merge as ApplyValidateResponse, for recovery and lookup replies.
    /// </summary>
    private void ApplyRecoveryResponse(StandaloneLicenseRecord record, LicenseRecoveryResponse response, DateTimeOffset validatedAtUtc)
    {
        record.DeviceIdHash = DeviceIdHash;
        record.Platform = Platform;
        record.Email = response.Email ?? record.Email;
        record.Plan = response.Plan ?? record.Plan;
        record.LicenseStatus = response.LicenseStatus ?? record.LicenseStatus;
        record.PaidUntilUtc = response.PaidUntil ?? record.PaidUntilUtc;
        record.LeaseExpiresAtUtc = response.LeaseExpiresAt ?? record.LeaseExpiresAtUtc;
        record.LastServerTimeUtc = response.ServerTime ?? record.LastServerTimeUtc;
        record.LastValidatedAtUtc = validatedAtUtc;
        AdvanceObservedTime(record, validatedAtUtc, response.ServerTime);
        record.SignedLeaseJson = response.SignedLease.HasValue ? response.SignedLease.Value.GetRawText() : record.SignedLeaseJson;
        _proofStore.Save(record.SignedLeaseJson);
    }

    /// <summary>
    /// Moves LastObservedUtc to the later of the local validation time and the server time, and
    /// never backward. A server clock ahead of the local one thus raises the floor used by
    /// GetCachedAuthorityTimeUtc.
    /// </summary>
    private static void AdvanceObservedTime(StandaloneLicenseRecord record, DateTimeOffset observedUtc, DateTimeOffset? serverTime)
    {
        var latest = observedUtc;
        if (serverTime.HasValue && serverTime.Value.ToUniversalTime() > latest)
        {
            latest = serverTime.Value.ToUniversalTime();
        }

        if (!record.LastObservedUtc.HasValue || latest > record.LastObservedUtc.Value.ToUniversalTime())
        {
            record.LastObservedUtc = latest;
        }
    }

    /// <summary>
    /// An explicit false DeviceAllowed, or an ownership pattern in the status, error or message,
    /// counts as a mismatch. A null DeviceAllowed does not.
    /// </summary>
    private static bool ShouldRecoverFromDeviceMismatch(ValidateLicenseResponse response)
    {
        return response.DeviceAllowed == false || LooksLikeOwnershipStatus(response.LicenseStatus) || LooksLikeOwnershipStatus(response.Error) || LooksLikeOwnershipStatus(response.Message);
    }

    /// <summary>
    /// Null or blank input is never an ownership status. Otherwise the trimmed, lowercased text is
    /// searched for any of eight substrings with ordinal comparison.
    /// </summary>
    private static bool LooksLikeOwnershipStatus(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var normalized = value.Trim().ToLowerInvariant();
        return normalized.Contains(StringTable.cqr(), StringComparison.Ordinal)
               || normalized.Contains(StringTable.cqR(), StringComparison.Ordinal)
               || normalized.Contains(StringTable.cqS(), StringComparison.Ordinal)
               || normalized.Contains(StringTable.cqs(), StringComparison.Ordinal)
               || normalized.Contains(StringTable.CDt(), StringComparison.Ordinal)
               || normalized.Contains(StringTable.cQf(), StringComparison.Ordinal)
               || normalized.Contains(StringTable.eDf(), StringComparison.Ordinal)
               || normalized.Contains(StringTable.eDG(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Picks the first non-null value in this order: mapped error, mapped message, raw message, raw
    /// error, fallback.
    /// </summary>
    private static string DescribeFailure(string? message, string? error, string fallback)
    {
        return MapKnownError(error) ?? MapKnownError(message) ?? message ?? error ?? fallback;
    }

    /// <summary>
    /// Matches exactly, after trimming and lowercasing, against two table values. It returns null
    /// for null input or anything else.
    /// </summary>
    private static string? MapKnownError(string? value)
    {
        var normalized = value?.Trim().ToLowerInvariant();
        if (normalized == StringTable.cQf() || normalized == StringTable.eDg())
        {
            return StringTable.eDH();
        }

        return null;
    }

    /// <summary>
    /// Used on both grace paths in RefreshLicenseAsync, with the days from the cached decision.
    /// </summary>
    private static string FormatGraceMessage(AccessDecision decision)
    {
        return $"{StringTable.eDh()}{decision.GraceRemainingDays} more day(s).";
    }

    /// <summary>
    /// Turns a denial reason into user-facing guidance. A null record always gives the no-license
    /// text. An unknown non-blank reason is returned unchanged, and a blank one gives a generic
    /// table message.
    /// </summary>
    private static string DescribeReason(StandaloneLicenseRecord? record, string? reason)
    {
        if (record == null)
        {
            return "No license is stored for this device yet.";
        }

        if (reason == StringTable.eDb())
        {
            return StringTable.eDJ();
        }

        if (reason == StringTable.eDC())
        {
            return StringTable.eDj();
        }

        if (reason == StringTable.ERh())
        {
            return record.PaidUntilUtc.HasValue
                ? string.Concat(StringTable.eDk(), record.PaidUntilUtc.Value.ToUniversalTime().ToString(), StringTable.ecC())
                : StringTable.eDK();
        }

        if (reason == StringTable.eDi())
        {
            return StringTable.eDL();
        }

        if (reason == StringTable.ERJ())
        {
            return StringTable.eDl();
        }

        if (reason == StringTable.ecX())
        {
            return "No license is stored for this device yet.";
        }

        if (reason == StringTable.cqa())
        {
            return StringTable.eDM();
        }

        if (reason == StringTable.cqf())
        {
            return StringTable.eDm();
        }

        if (reason == StringTable.cqh())
        {
            return StringTable.eDN();
        }

        if (reason == StringTable.cqi())
        {
            return StringTable.eDn();
        }

        if (reason == StringTable.cqN())
        {
            return StringTable.eDO();
        }

        if (reason == StringTable.cqj())
        {
            return StringTable.eDo();
        }

        // Reached when no known reason matched.
        return string.IsNullOrWhiteSpace(reason) ? StringTable.eDP() : reason;
    }

    /// <summary>
    /// Keeps at most the first 12 characters. Null or whitespace gives "not recorded", unlike
    /// ShortenHash, which passes whitespace through.
    /// </summary>
    private static string FormatDeviceHash(string? hash)
    {
        return string.IsNullOrWhiteSpace(hash)
            ? "not recorded"
            : hash.Substring(0, Math.Min(12, hash.Length));
    }

    /// <summary>
    /// Writes one log line with the platform, event, outcome, detail, store directory, whether a
    /// record is present, its key timestamps and its status.
    /// </summary>
    private void LogEntitlementEvent(string eventName, StandaloneLicenseRecord? record, bool allowed, string? detail)
    {
        AppLogger.WriteLog(string.Concat(
            StringTable.eDp(),
            $"{StringTable.cQk()}{Platform}{StringTable.eDQ()}{eventName}{StringTable.eDq()}{allowed}{StringTable.dpQ()}{detail}{StringTable.bIZ()}",
            $"{StringTable.eDR()}{_store.CurrentStoreDirectory}{StringTable.eDr()}{record != null}{StringTable.bIZ()}",
            $"{StringTable.cQn()}{FormatTimestamp(record?.PaidUntilUtc)}{StringTable.cQO()}{FormatTimestamp(record?.LeaseExpiresAtUtc)}{StringTable.bIZ()}",
            StringTable.cQo(),
            FormatTimestamp(record?.LastValidatedAtUtc),
            StringTable.cQP(),
            string.IsNullOrWhiteSpace(record?.LicenseStatus) ? "not recorded" : record!.LicenseStatus));
    }

    /// <summary>
    /// Converted to UTC, then formatted with the default DateTimeOffset.ToString, which follows the
    /// current culture.
    /// </summary>
    private static string FormatTimestamp(DateTimeOffset? value)
    {
        if (!value.HasValue)
        {
            return "not recorded";
        }

        return value.Value.ToUniversalTime().ToString();
    }

    /// <summary>
    /// Plan ids are normalized by the catalog before they are sent to the backend.
    /// </summary>
    private static string NormalizePlan(string plan)
    {
        return SubscriptionPlanCatalog.NormalizePlanId(plan);
    }

    /// <summary>
    /// Empty or null gives a table placeholder. Otherwise it keeps at most 12 characters, so a
    /// 5-character value is returned whole.
    /// </summary>
    internal static string ShortenHash(string? hash)
    {
        if (!string.IsNullOrEmpty(hash))
        {
            return hash.Substring(0, Math.Min(12, hash.Length));
        }

        return StringTable.CaO();
    }

    /// <summary>
    /// The interface's cached read maps to the offline EvaluateLicense.
    /// </summary>
    StandaloneLicenseSnapshot ILicenseClient.GetCachedLicense() => EvaluateLicense();

    /// <summary>
    /// CheckActivationAsync only tests reachability. It does not validate a license.
    /// </summary>
    Task<bool> ILicenseClient.CheckActivationAsync(CancellationToken cancellationToken) => CheckBackendReachable(cancellationToken);

    /// <summary>
    /// The interface's email refresh maps to RegisterByEmailAsync, which ignores the email once a
    /// token is stored.
    /// </summary>
    Task<StandaloneLicenseSnapshot> ILicenseClient.RefreshLicenseAsync(string email, CancellationToken cancellationToken) => RegisterByEmailAsync(email, cancellationToken);

    Task<StandaloneLicenseRecord> ILicenseClient.ActivateAsync(string email, string plan, string organization, CancellationToken cancellationToken) => CreateSubscriptionAsync(email, plan, organization, cancellationToken);

    Task<SubscriptionActionResponse> ILicenseClient.CancelSubscriptionAsync(CancellationToken cancellationToken) => ManageSubscriptionAsync(cancellationToken);

    void ILicenseClient.ClearCachedLicense() => ClearDeviceToken();

    Task<SubscriptionActionResponse> ILicenseClient.GetSubscriptionStatusAsync(CancellationToken cancellationToken) => RefreshSubscriptionAsync(cancellationToken);

    Task<StandaloneLicenseSnapshot> ILicenseClient.GetLicenseSnapshotAsync(CancellationToken cancellationToken) => RefreshLicenseAsync(cancellationToken);

    /// <summary>
    /// Result of the offline evaluation. A denial always has zero grace days and no grace expiry.
    /// </summary>
    private sealed record AccessDecision(bool IsAllowed, string Reason, int GraceRemainingDays, DateTimeOffset? GraceExpiresAtUtc)
    {
        public static AccessDecision Allowed(string reason, int graceRemainingDays, DateTimeOffset graceExpiresAtUtc) =>
            new(true, reason, graceRemainingDays, graceExpiresAtUtc);

        public static AccessDecision Denied(string reason) =>
            new(false, reason, 0, null);
    }
}
