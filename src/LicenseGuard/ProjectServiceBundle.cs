namespace LicenseGuard;

/// <summary>
/// The project services handed to the main window model. The bundle serves as the licence gate
/// when no gate is passed in.
/// </summary>
public interface ProjectServiceBundle : ILicenseGate
{
}
