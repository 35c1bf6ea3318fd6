/*
 * Decides whether CAD commands may run by keeping one shared LicenseState that refresh paths
 * replace and every check reads. InitializeAsync fills the state once, RefreshAsync reloads it
 * from the authority's cached license, and ShutdownAsync fetches a fresh snapshot but gives up
 * without waiting if another shutdown fetch is running. IsCommandAllowed and EvaluateAsync let
 * through commands that need no license and otherwise require an initialized state that can run
 * commands. BuildMessage turns a blocked result into user text. The state is swapped as a whole
 * reference with volatile reads and writes, so a reader sees either the old state or the new one.
 */
namespace LicenseGuard;

using Checks;
using CloudSync2;
using Core;
using Localization;
using GalriNor.App.Models.Licensing;
using GalriNor.App.Services.Commands;
using GalriNor.App.Services.Licensing;
using System.Diagnostics;
public class LicenseGate : ILicenseGate
{
    /// <summary>
    /// Source of snapshots: refreshes read its cached license, and ShutdownAsync asks it for a new
    /// snapshot.
    /// </summary>
    private readonly ILicenseClient _authority;
    /// <summary>
    /// Passed to ResolveEnforcement on each check; a false value here still ends in enforcement
    /// because ShouldEnforce does not allow disabling.
    /// </summary>
    private readonly bool? _enforcementOverride;
    private readonly Func<DateTimeOffset> _utcNowProvider;
    /// <summary>
    /// Serializes InitializeAsync and RefreshAsync, the only callers of RefreshInternalAsync, so
    /// two refreshes never write the state at the same time.
    /// </summary>
    private readonly SemaphoreSlim _initializeLock = new(1, 1);
    /// <summary>
    /// Taken only by ShutdownAsync, with a zero timeout, so a second concurrent shutdown skips its
    /// fetch instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    /// <summary>
    /// Starts uninitialized, so licensed commands are refused until a refresh sets a state.
    /// </summary>
    private LicenseState _state = LicenseState.Uninitialized;
    public LicenseGate(
        ILicenseClient? authority = null,
        bool? enforcementOverride = null,
        Func<DateTimeOffset>? utcNowProvider = null)
    {
        // Without an injected client, a LicenseService is built with every dependency null.
        _authority = authority ?? new LicenseService(null, null, null, null, null, null);
        _enforcementOverride = enforcementOverride;
        // The clock stamps each new state, so tests can fix the time; the default is the system
        // UTC clock.
        _utcNowProvider = utcNowProvider ?? (() => DateTimeOffset.UtcNow);
    }
    public LicenseState CurrentState => Volatile.Read(ref _state);
    public static bool IsLicenseExempt(CadCommandInfo command) => !command.RequiresLicense;
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        if (CurrentState.IsInitialized)
        {
            return;
        }
        await _initializeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again inside the lock because another caller may have finished initializing
            // while this one waited.
            if (CurrentState.IsInitialized)
            {
                return;
            }
            await RefreshInternalAsync(StringTable.FPG(), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _initializeLock.Release();
        }
    }
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // Shares the initialize lock, so it waits for any initialization in progress and always
        // reloads, even when a state already exists.
        await _initializeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await RefreshInternalAsync(StringTable.FPl(), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _initializeLock.Release();
        }
    }
    public async Task ShutdownAsync(CancellationToken cancellationToken = default)
    {
        if (!ShouldEnforce())
        {
            SetState(LicenseState.CreateActive(_utcNowProvider().ToUniversalTime()));
            return;
        }
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        // A zero timeout returns false at once if another shutdown holds the lock; that call only
        // logs and leaves the state unchanged.
        if (!await _refreshLock.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            AppLogger.WriteLog(StringTable.FPj());
            return;
        }
        Stopwatch stopwatch = Stopwatch.StartNew();
        try
        {
            try
            {
                // Asks the authority for a snapshot instead of reading the cached license as the
                // refresh path does.
                StandaloneLicenseSnapshot snapshot = await _authority.GetLicenseSnapshotAsync(cancellationToken).ConfigureAwait(false);
                SetState(LicenseState.FromSnapshot(
                    snapshot,
                    _utcNowProvider().ToUniversalTime()));
                AppLogger.WriteLog(string.Concat(StringTable.FPK(), stopwatch.ElapsedMilliseconds, StringTable.efE(), snapshot.IsActive, StringTable.dpQ(), snapshot.Summary));
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                // The state is replaced only while it is still uninitialized, so a state set
                // earlier survives a failed fetch. Exceptions raised after cancellation was
                // requested skip this handler and propagate.
                if (!CurrentState.IsInitialized)
                {
                    SetState(LicenseState.CreateBlocked(
                        string.Concat(StringTable.FPk(), ex.Message),
                        _utcNowProvider().ToUniversalTime(),
                        LicenseBlockKind.InternalError));
                }
                AppLogger.LogException(ex, StringTable.FPL());
            }
        }
        finally
        {
            stopwatch.Stop();
            // Released in finally so the next shutdown can proceed even after a failure or
            // cancellation.
            _refreshLock.Release();
        }
    }
    private async Task RefreshInternalAsync(string reason, CancellationToken cancellationToken)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        try
        {
            if (!ShouldEnforce())
            {
                SetState(LicenseState.CreateActive(_utcNowProvider().ToUniversalTime()));
                AppLogger.WriteLog(string.Concat(StringTable.FPg(), reason, StringTable.FPH(), stopwatch.ElapsedMilliseconds, StringTable.FPh()));
                return;
            }
            // Reads the cached license on a thread-pool thread; the token cancels the work only if
            // it is cancelled before the work starts.
            var snapshot = await Task.Run<StandaloneLicenseSnapshot>(GetSnapshotForRefresh, cancellationToken).ConfigureAwait(false);
            SetState(LicenseState.FromSnapshot(
                snapshot,
                _utcNowProvider().ToUniversalTime()));
            AppLogger.WriteLog(string.Concat(StringTable.FPg(), reason, StringTable.FPH(), stopwatch.ElapsedMilliseconds, StringTable.efI(), StringTable.FPI(), snapshot.IsActive, StringTable.dpQ(), snapshot.Summary));
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // Any failure other than a requested cancellation records a blocked InternalError
            // state that carries the exception message.
            SetState(LicenseState.CreateBlocked(
                string.Concat(StringTable.FPi(), ex.Message),
                _utcNowProvider().ToUniversalTime(),
                LicenseBlockKind.InternalError));
            AppLogger.LogException(ex, string.Concat(StringTable.FPg(), reason, StringTable.FPJ()));
        }
        finally
        {
            stopwatch.Stop();
        }
    }
    public bool IsCommandAllowed(CadCommandInfo command)
    {
        // Commands whose RequiresLicense is false pass without looking at the state.
        if (!ShouldEnforce() || IsLicenseExempt(command))
        {
            return true;
        }
        LicenseState state = CurrentState;
        // An uninitialized state is refused whatever CanRunCommands says.
        return state.IsInitialized && state.CanRunCommands;
    }
    public Task<LicenseGateResult> EvaluateAsync(CadCommandInfo command, CancellationToken cancellationToken = default)
    {
        if (!ShouldEnforce() || IsLicenseExempt(command))
        {
            return Task.FromResult(LicenseGateResult.Allow(StringTable.eca()));
        }
        // The reason and block kind come from this single read, while IsCommandAllowed reads the
        // state again.
        LicenseState state = CurrentState;
        if (IsCommandAllowed(command))
        {
            return Task.FromResult(LicenseGateResult.Allow(state.Reason));
        }
        return Task.FromResult(LicenseGateResult.Block(state.Reason, state.BlockKind));
    }
    /// <summary>
    /// True only while enforcement applies and the current state cannot run commands.
    /// </summary>
    public bool IsActivated() => ShouldEnforce() && !CurrentState.CanRunCommands;
    public string BuildMessage(CadCommandInfo command, LicenseGateResult result)
    {
        // An expired paid period gets a message built around the snapshot's paid-until date, with
        // a fallback label when no date is known.
        if (result.BlockKind == LicenseBlockKind.PaidUntilExpired)
        {
            DateTimeOffset? paidUntil = CurrentState.Snapshot?.PaidUntilUtc;
            string paidUntilLabel = paidUntil.HasValue
                ? string.Concat(StringTable.ecb(), paidUntil.Value.ToUniversalTime().ToString(), StringTable.ecC())
                : StringTable.ecB();
            return string.Concat(command.Name, StringTable.ecc(), paidUntilLabel, StringTable.ecD());
        }
        // Other blocks name the license feature when the command has one, and add the reason only
        // when it is not blank.
        string featureLabel = string.IsNullOrWhiteSpace(command.LicenseFeatureName)
            ? StringTable.ecE()
            : string.Concat(StringTable.ecd(), command.LicenseFeatureName, StringTable.Y());
        string reason = string.IsNullOrWhiteSpace(result.Reason) ? string.Empty : string.Concat(StringTable.ece(), result.Reason);
        return string.Concat(command.Name, StringTable.ecF(), featureLabel, StringTable.aRH(), reason);
    }
    /// <summary>
    /// An override wins unless it is false and disabling is not allowed; then enforcement stays on.
    /// Without an override, enforcement is off only when the environment value matches either of
    /// two strings, ignoring case, and disabling is allowed. For example, an override of false with
    /// allowsDisabling false gives true.
    /// </summary>
    internal static bool ResolveEnforcement(bool? enforcementOverride, string? environmentValue, bool allowsDisabling)
    {
        if (enforcementOverride.HasValue)
        {
            if (!allowsDisabling && !enforcementOverride.Value)
            {
                return true;
            }
            return enforcementOverride.Value;
        }
        return !string.Equals(environmentValue, StringTable.n(), StringComparison.OrdinalIgnoreCase)
            && !string.Equals(environmentValue, StringTable.bLg(), StringComparison.OrdinalIgnoreCase)
            || !allowsDisabling;
    }
    private bool ShouldEnforce()
    {
        // The environment is read on every call, but because allowsDisabling is false the result
        // is enforcement whatever the variable or the override holds.
        string? environmentValue = Environment.GetEnvironmentVariable(StringTable.ecf());
        return ResolveEnforcement(_enforcementOverride, environmentValue, allowsDisabling: false);
    }
    /// <summary>
    /// The volatile write makes the new state reference visible to threads reading CurrentState.
    /// </summary>
    private void SetState(LicenseState state) => Volatile.Write(ref _state, state);
    /// <summary>
    /// Synchronous so that it can run inside Task.Run; it returns the authority's cached license
    /// and does not fetch a new one.
    /// </summary>
    private StandaloneLicenseSnapshot GetSnapshotForRefresh() => _authority.GetCachedLicense();
}
