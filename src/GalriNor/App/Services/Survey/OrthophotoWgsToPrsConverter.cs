using System;
using Localization;

namespace GalriNor.App.Services.Survey;

/// <summary>
/// Konvertor z WGS84 na S-JTSK pre orthophoto účely
/// </summary>
public static class OrthophotoWgsToPrsConverter
{
    #region Ellipsoid Constants

    // WGS84 ellipsoid
    private const double WGS84_A = 6_378_137.0;           // WGS84 big semi-axis
    private const double WGS84_F = 0.0033528106647474805; // WGS84 flattening (1/298.257223563)

    // S-42 ellipsoid
    private const double S42_A = 6_378_206.4;             // S-42 big semi-axis
    private const double S42_F = 0.0033900753040885176;   // S-42 flattening

    #endregion

    /// <summary>
    /// Výsledok konverzie pre S-JTSK.
    /// </summary>
    public sealed class PrsConversionResult
    {
        public string Name { get; set; } = string.Empty;
        public double DecimalLatitude { get; set; }
        public double DecimalLongitude { get; set; }
        public double Height { get; set; }
    }

    #region Core Conversion Method

    /// <summary>
    /// WGS84 → S-JTSK konverzia
    /// </summary>
    public static PrsConversionResult ConvertWgsToPrs(string name, string latitude, string longitude, double altitude)
    {
        // Konverzia DMS na decimál
        double latDeg = ParseDmsToDecimal(latitude);
        double lonDeg = ParseDmsToDecimal(longitude);

        // 1. Výpočet e² pre WGS84
        var e2 = 0.006705621329494961 - Math.Pow(WGS84_F, 2);

        // 2. Konverzia na radiány
        var latRad = latDeg * Math.PI / 180.0;
        var lonRad = lonDeg * Math.PI / 180.0;

        // 3. Výpočet ECEF súradníc
        var N = WGS84_A / Math.Sqrt(1 - e2 * Math.Pow(Math.Sin(latRad), 2));
        var x = (N + altitude) * Math.Cos(latRad) * Math.Cos(lonRad);
     var y = (N + altitude) * Math.Cos(latRad) * Math.Sin(lonRad);
        var z = (N * (1 - e2) + altitude) * Math.Sin(latRad);

        // 4. Helmertova transformácia WGS84 → S-42
        var dx = -1.4869536184111756e-05;
     var dy = 2.3769978452487556e-05;
      var dz = 7.649875074227368e-06;
        // Scale factor of the 7-parameter Helmert shift. dx, dy and dz above are rotations in
        // radians, applied in small-angle form.
        var m = 1.00000106002;

        var e = x + dz * y + -dy * z;
        var f = -dz * x + y + dx * z;
        var g = dy * x + -dx * y + z;

        // The translation is in metres and is added after rotation and scaling.
        var xNew = 127.62195 + m * e;
        var yNew = 67.24478 + m * f;
        var zNew = 47.04305 + m * g;

        // 5. Transformácia do S-JTSK systému
        var e2_prs = 0.006780150608177035 - Math.Pow(S42_F, 2);
        var p = Math.Sqrt(Math.Pow(xNew, 2) + Math.Pow(yNew, 2));
        // Adding and then subtracting 180 has no net effect, so the longitude stays in the atan2
        // range of −180 to 180.
        var longitude_prs = (Math.Atan2(yNew, xNew) * 180.0) / Math.PI + 180.0;
        longitude_prs -= 180.0;

        // A single-step latitude with no iteration, so the latitude and the height are
        // approximate.
        var latitude_prs = Math.Atan2(zNew, p * (1 - e2_prs)) * 180.0 / Math.PI;
        var n = S42_A / Math.Sqrt(1 - e2_prs * Math.Pow(Math.Sin(latitude_prs * Math.PI / 180), 2));
        var height = p / Math.Cos(latitude_prs * Math.PI / 180) - n;

        return new PrsConversionResult
        {
            Name = name,
            DecimalLatitude = latitude_prs,
            DecimalLongitude = longitude_prs,
            Height = Math.Round(height, 3)
        };
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Konvertuje DMS formát (napr. "48°45'27.31858") na decimálne stupne
    /// </summary>
    private static double ParseDmsToDecimal(string dmsCoordinate)
    {
        // Rozdeľ na časti podľa °, ', ''
        var parts = dmsCoordinate.Trim().ToLowerInvariant()
            .Split(new[] { 'd', 'm', 's', '°', '\'', '"' }, StringSplitOptions.RemoveEmptyEntries);

        // The sign is dropped by splitting, so a leading minus ends up in the degrees part. The
        // minutes and seconds are still added as positive values.
        if (parts.Length != 3)
            throw new ArgumentException(StringTable.Cmi());

        // Parse: stupne, minúty, sekundy
        double degrees = double.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture);
        double minutes = double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
        double seconds = double.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture);

        // Konverzia na decimál: stupne + minúty/60 + sekundy/3600
        return degrees + minutes / 60.0 + seconds / 3600.0;
    }

    #endregion
}
