namespace LicenseGuard;

/// <summary>
/// Zone keys and datum names of the location coordinate systems.
/// </summary>
public static class LocationCrsCatalog
{
    public const string Grs80Datum = "Grs80Datum";
    // The zone keys are LocationProjectionSettings.KnownZones, in their order.
    public const string RssoZone1Key = "Luzon 1911 / Philippines";
    public const string RssoZone2Key = "Luzon 1911 / Before - Ph";
    public const string RssoZone3Key = "Luzon 1911 / Luzon - Ph";
    public const string RssoZone4Key = "Luzon 1911 / After - Ph";
    public const string RssoZone5Key = "WGS 84 / Philippines";
}
