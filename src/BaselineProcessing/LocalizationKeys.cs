namespace GalriNor.App.Infrastructure;

/// <summary>
/// Datum ids, names and ellipsoids of the GNSS coordinate tools, and their range message.
/// </summary>
public static class LocalizationKeys
{
    public const string Gnss_Datum_Wgs84 = "WGS84";
    public const string Gnss_Datum_Wgs84_Name = "World Geodetic System 1984";
    public const string Gnss_Ellipsoid_Wgs84 = "WGS 84";

    public const string Gnss_Datum_Prs92 = "PRS92";
    public const string Gnss_Datum_Prs92_Name = "Philippine Reference System 1992";

    public const string Gnss_Datum_Pgd2020 = "PGD2020";
    public const string Gnss_Datum_Pgd2020_Name = "Philippine Geodetic Datum 2020";

    public const string Gnss_Datum_Ld1911 = "LD1911";
    public const string Gnss_Datum_Ld1911_Name = "Luzon Datum 1911";

    public const string Gnss_Ellipsoid_Clarke1880Benoit = "Clarke 1880 (Benoit)";
    public const string Gnss_Ellipsoid_Clarke1866 = "Clarke 1866";

    public const string Gnss_Error_UtmZone1To60 = nameof(Gnss_Error_UtmZone1To60);
}
