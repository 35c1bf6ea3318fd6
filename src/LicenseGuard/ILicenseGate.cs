namespace LicenseGuard;

using GalriNor.App.Models.Licensing;
using GalriNor.App.Services.Commands;
using GalriNor.App.Services.Licensing;

/// <summary>
/// The licence gate as its callers use it: the current state, its load, refresh and shutdown, and
/// the per-command decision and message. LicenseGate implements it.
/// </summary>
public interface ILicenseGate
{
    LicenseState CurrentState { get; }

    Task InitializeAsync(CancellationToken cancellationToken = default);

    Task RefreshAsync(CancellationToken cancellationToken = default);

    Task ShutdownAsync(CancellationToken cancellationToken = default);

    bool IsCommandAllowed(CadCommandInfo command);

    Task<LicenseGateResult> EvaluateAsync(CadCommandInfo command, CancellationToken cancellationToken = default);

    bool IsActivated();

    string BuildMessage(CadCommandInfo command, LicenseGateResult result);
}
