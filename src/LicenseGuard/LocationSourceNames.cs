namespace LicenseGuard;

/// <summary>
/// Names of the location sources a position sample can come from.
/// </summary>
public static class LocationSourceNames
{
    public const string ActiveCad = "ActiveCad";
}
