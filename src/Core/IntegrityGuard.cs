/*
 * Evaluates whether the application should be blocked. EvaluateGuard installs the default checks
 * once and gets the manifest kind, which is computed a single time and then cached. It passes that
 * kind, together with the policy switches, to Decide and logs the reason when the result is Block.
 * The Set methods replace the checks, and replacing the manifest check clears the cached kind so
 * the next evaluation runs the check again. Exceptions from either check are logged and turned
 * into a non-blocking result instead of being propagated.
 */
using Checks;
using CloudSync2;
using Localization;

namespace Core;

public static class IntegrityGuard
{
    private static readonly object SyncRoot = new();
    private static ILicenseProvider? _manifestCheck;
    private static ILicenseCheck? _debugProbe;
    /// <summary>
    /// Stays 0 until EnsureDefaults first runs; Interlocked.Exchange flips it to 1 so the defaults
    /// are installed only once.
    /// </summary>
    private static int _defaultsInitialized;
    /// <summary>
    /// Set to 1 on the first debugger detection, so the detection is logged once per process
    /// however often Decide runs.
    /// </summary>
    private static int _debugDetectionLogged;
    /// <summary>
    /// Null means the kind has not been computed yet; otherwise it holds the last manifest result
    /// until SetManifestCheck clears it.
    /// </summary>
    private static LicenseKind? _cachedManifestKind;

    public static void SetManifestCheck(ILicenseProvider check)
    {
        _manifestCheck = check ?? throw new ArgumentNullException(StringTable.cqZ());

        lock (SyncRoot)
        {
            _cachedManifestKind = null;
        }

        AppLogger.WriteLog(StringTable.cqz() + check.Name + StringTable.bKp());
    }

    public static void SetDebugProbe(ILicenseCheck probe)
    {
        _debugProbe = probe ?? throw new ArgumentNullException(StringTable.cqZ());
        AppLogger.WriteLog(StringTable.cRA() + probe.Name + StringTable.bKp());
    }

    public static bool EvaluateGuard(out string reason)
    {
        EnsureDefaults();

        var decision = Decide(
            GuardPolicy.IntegrityEnforced,
            GetManifestKind(AppLogger.WriteLog),
            GuardPolicy.AntiDebugDetectionEnabled,
            GuardPolicy.AntiDebugFailsClosed,
            _debugProbe,
            AppLogger.WriteLog);

        reason = decision.Reason;

        if (decision.Blocked)
        {
            AppLogger.WriteLog(StringTable.cRa() + reason);
        }

        return decision.Blocked;
    }

    private static LicenseKind GetManifestKind(Action<string>? log)
    {
        // Reads the cache once without the lock for the common case, then reads it again under
        // SyncRoot, so concurrent callers run the check at most once per cache reset.
        var cached = _cachedManifestKind;

        if (cached.HasValue)
        {
            return cached.Value;
        }

        lock (SyncRoot)
        {
            cached = _cachedManifestKind;

            if (cached.HasValue)
            {
                return cached.Value;
            }

            var check = _manifestCheck;
            // With no check installed the result is Second, which Decide does not block on, and
            // that result is cached as well.
            var kind = check == null ? LicenseKind.Second : RunManifestCheck(check, log);
            _cachedManifestKind = kind;

            log?.Invoke($"{StringTable.cRB()}{kind}" +
                (check == null ? StringTable.cRb() : StringTable.bKD() + check.Name + StringTable.bKp()));

            return kind;
        }
    }

    internal static GuardDecision Decide(
        bool integrityEnforced,
        LicenseKind manifestKind,
        bool antiDebugEnabled,
        bool antiDebugFailsClosed,
        ILicenseCheck? debugProbe,
        Action<string>? log)
    {
        // Only FirstAlt blocks; First and Second pass. The manifest step comes first, so a blocked
        // manifest returns before the debug probe ever runs.
        if (integrityEnforced && manifestKind == LicenseKind.FirstAlt)
        {
            return GuardDecision.Block(StringTable.cRC());
        }

        if (antiDebugEnabled && debugProbe != null && RunDebugProbe(debugProbe, log))
        {
            if (Interlocked.Exchange(ref _debugDetectionLogged, 1) == 0 && log != null)
            {
                log(StringTable.cRc() + debugProbe.Name + StringTable.cRD() +
                    (antiDebugFailsClosed ? StringTable.cRE() : StringTable.cRd()));
            }

            // With fails-closed off, as GuardPolicy sets it, a detection falls through to Allow
            // after being logged.
            if (antiDebugFailsClosed)
            {
                return GuardDecision.Block(StringTable.cRe());
            }
        }

        return GuardDecision.Allow;
    }

    internal static LicenseKind RunManifestCheck(ILicenseProvider check, Action<string>? log)
    {
        try
        {
            return check.GetKind();
        }
        catch (Exception ex)
        {
            log?.Invoke(
                $"{StringTable.cRF()}{check.Name}{StringTable.cRf()}{ex.GetType().Name}{StringTable.bIz()}{ex.Message}{StringTable.cRG()}");

            // A throwing check becomes Second rather than FirstAlt, so an exception alone never
            // blocks.
            return LicenseKind.Second;
        }
    }

    private static bool RunDebugProbe(ILicenseCheck probe, Action<string>? log)
    {
        try
        {
            return probe.IsValid();
        }
        catch (Exception ex)
        {
            log?.Invoke(
                $"{StringTable.cRg()}{probe.Name}{StringTable.cRf()}{ex.GetType().Name}{StringTable.bIz()}{ex.Message}{StringTable.cRH()}");

            // A throwing probe counts as no detection.
            return false;
        }
    }

    private static void EnsureDefaults()
    {
        if (Interlocked.Exchange(ref _defaultsInitialized, 1) != 0)
        {
            return;
        }

        // The ??= operator keeps any check set through SetDebugProbe or SetManifestCheck before
        // the first evaluation; only missing checks get defaults.
        _debugProbe ??= new DebuggerProbe();
        _manifestCheck ??= new IntegrityManifestCheck();
    }
}
