/*
 * Holds a license gate decision; the Allow factory gives a result that opens no dashboard and has
 * no block kind, while Block always asks to open the dashboard.
 */
namespace GalriNor.App.Services.Licensing;

using GalriNor.App.Models.Licensing;
public sealed record LicenseGateResult(
    bool IsAllowed,
    string Reason,
    bool ShouldOpenLicenseDashboard,
    LicenseBlockKind BlockKind = LicenseBlockKind.None)
{
    public static LicenseGateResult Allow(string reason = "License gate allowed command.") =>
        new(true, reason, false, LicenseBlockKind.None);

    /// <summary>
    /// When no kind is given, the block is reported as InternalError.
    /// </summary>
    public static LicenseGateResult Block(
        string reason,
        LicenseBlockKind blockKind = LicenseBlockKind.InternalError) =>
        new(false, reason, true, blockKind);
}
