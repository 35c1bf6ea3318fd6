namespace GalriNor.App.Services.Licensing;

public enum LicenseStartupReminderResult
{
    Skip,
    AcknowledgedEvaluation
}
