namespace LicenseGuard;

/// <summary>
/// The services a host hands to the main window in one object. It answers licence questions
/// itself, so the main window uses it as its licence gate when no separate gate is given.
/// </summary>
public interface ProjectServiceBundle : ILicenseGate
{
}
