/*
 * Forwards the optional license client and enforcement override to the LicenseGate constructor,
 * adding nothing else.
 */
using Core;
using LicenseGuard;

namespace ReminderAdapters;

public sealed class StartupReminderService : LicenseGate, ProjectServiceBundle, ILicenseGate
{
    public StartupReminderService(ILicenseClient licenseClient = null, bool? enforcementOverride = null)
        : base(licenseClient, enforcementOverride, null)
    {
    }
}
