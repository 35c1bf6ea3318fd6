/*
 * Lists the results of the license reminder at startup. Skip is the default.
 */
namespace GalriNor.App.Services.Licensing;

public enum LicenseStartupReminderResult
{
    Skip,
    AcknowledgedEvaluation,
    Dismiss,
    DontShowAgain,
    None,
    Purchase,
    RenewalRequested
}
