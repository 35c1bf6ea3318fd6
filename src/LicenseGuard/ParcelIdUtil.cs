namespace LicenseGuard;

/// <summary>
/// Placeholder shown for a parcel value that is not assigned.
/// </summary>
public static class ParcelIdUtil
{
    public const string NotAssigned = "NotAssigned";
}
