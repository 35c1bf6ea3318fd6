namespace LicenseGuard;

/// <summary>
/// Zone keys and datum names of the location coordinate systems.
/// </summary>
public static class LocationCrsCatalog
{
    public const string Grs80Datum = "Grs80Datum";
    public const string RssoZone1Key = "RssoZone1Key";
    public const string RssoZone2Key = "RssoZone2Key";
    public const string RssoZone3Key = "RssoZone3Key";
    public const string RssoZone4Key = "RssoZone4Key";
    public const string RssoZone5Key = "RssoZone5Key";
}
