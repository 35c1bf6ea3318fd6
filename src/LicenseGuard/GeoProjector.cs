/*
 * Turns a live location fix into planar easting and northing on one of five zones. The fix is
 * first moved onto the Clarke 1866 ellipsoid, by a translation or by a seven-parameter transform
 * depending on the chosen datum. It is then projected with a transverse Mercator series. TryLocate
 * is the only public entry point and reads the current Settings. Each failure comes back as false
 * with a user-facing status message rather than as an exception.
 */
using System;
using Core;
using ParcelImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Services.Location;

namespace LicenseGuard;

public sealed class GeoProjector : IParcelLocator
{
    /// <summary>
    /// Ellipsoid parameters. The WGS pair describes the incoming fix and the Clarke 1866 pair
    /// describes the target ellipsoid of every datum path.
    /// </summary>
    private const double WgsSemiMajorAxisMeters = 6378137.0;
    private const double WgsInverseFlattening = 298.257223563;
    private const double Clarke1866SemiMajorAxisMeters = 6378206.4;
    private const double Clarke1866InverseFlattening = 294.9786982;
    /// <summary>
    /// Multiplies every projected distance, both northing and easting, in
    /// ProjectToTransverseMercator.
    /// </summary>
    private const double ZoneScaleFactor = 0.99995;
    private const double FalseEasting = 500000.0;
    private const double FalseNorthing = 0.0;

    /// <summary>
    /// Must be set, and report IsComplete, before TryLocate can succeed.
    /// </summary>
    public LocationProjectionSettings? Settings { get; set; }

    /// <summary>
    /// Checks run in order: fix present, then settings complete, then zone known. Each check
    /// returns before any arithmetic is done.
    /// </summary>
    public bool TryLocate(LocationFix sample, out PositionFix? projectedSample, out string statusMessage)
    {
        projectedSample = null;

        if (!sample.HasFix)
        {
            statusMessage = "Live cursor projection is unavailable until a current GPS fix is present.";
            return false;
        }

        // Read once into a local so every later check and use sees the same settings object.
        LocationProjectionSettings? settings = Settings;
        if (settings is null || !settings.IsComplete)
        {
            statusMessage = "Live coordinate needed for covered-area plans: select datum and RSO zone.";
            return false;
        }

        if (!TryGetZoneCentralMeridian(settings.Zone, out double centralMeridianDegrees))
        {
            statusMessage = "Live coordinate needed for covered-area plans: select datum and RSO zone.";
            return false;
        }

        // Any exception raised by the datum or projection math becomes a false result with a
        // generic message, so callers never see it.
        try
        {
            // A missing altitude becomes 0 m. Height only affects the cartesian step, because the
            // result keeps latitude and longitude only.
            GeodeticPoint targetPosition = ConvertDatum(
                sample.Latitude,
                sample.Longitude,
                sample.AltitudeMeters.GetValueOrDefault(),
                settings.Datum);
            (double northing, double easting) = ProjectToTransverseMercator(targetPosition.LatitudeDegrees, targetPosition.LongitudeDegrees, centralMeridianDegrees);

            // The point is (easting, northing, 0) narrowed to float. The final flag is true only
            // when the source name matches the active CAD source name, ignoring case.
            projectedSample = new PositionFix(
                new ScPoint((float)easting, (float)northing, 0f),
                sample.AccuracyMeters,
                sample.HeadingDegrees,
                sample.SourceName,
                sample.SourceName.Equals(LocationSourceNames.ActiveCad, StringComparison.OrdinalIgnoreCase));
            // When accuracy is present it wins, for example "±2.4 m". Otherwise the fix status
            // text is appended if it has content.
            statusMessage = sample.AccuracyMeters.HasValue
                ? $"{sample.SourceName} fix at ±{sample.AccuracyMeters.Value:0.0} m"
                : string.IsNullOrWhiteSpace(sample.FixStatusText)
                    ? $"{sample.SourceName} fix"
                    : $"{sample.SourceName} fix {sample.FixStatusText}";
            return true;
        }
        catch
        {
            statusMessage = "Live projection failed for the current coordinate sample.";
            return false;
        }
    }

    /// <summary>
    /// Each known zone key maps to a central meridian two degrees apart, from 117° to 125°. Null or
    /// unknown keys produce NaN, which the return value turns into false.
    /// </summary>
    private static bool TryGetZoneCentralMeridian(string? zone, out double centralMeridianDegrees)
    {
        switch (zone)
        {
            case LocationCrsCatalog.RssoZone1Key:
                centralMeridianDegrees = 117.0;
                break;
            case LocationCrsCatalog.RssoZone2Key:
                centralMeridianDegrees = 119.0;
                break;
            case LocationCrsCatalog.RssoZone3Key:
                centralMeridianDegrees = 121.0;
                break;
            case LocationCrsCatalog.RssoZone4Key:
                centralMeridianDegrees = 123.0;
                break;
            case LocationCrsCatalog.RssoZone5Key:
                centralMeridianDegrees = 125.0;
                break;
            default:
                centralMeridianDegrees = double.NaN;
                break;
        }

        return !double.IsNaN(centralMeridianDegrees);
    }

    /// <summary>
    /// Only an exact match, ignoring case, with the GRS80 key takes the translation-only path. Any
    /// other datum string gets the seven-parameter transform.
    /// </summary>
    private static GeodeticPoint ConvertDatum(double latitudeDegrees, double longitudeDegrees, double heightMeters, string targetDatum)
    {
        if (targetDatum.Equals(LocationCrsCatalog.Grs80Datum, StringComparison.OrdinalIgnoreCase))
        {
            return ShiftToClarke1866(latitudeDegrees, longitudeDegrees, heightMeters);
        }

        return TransformToClarke1866(latitudeDegrees, longitudeDegrees, heightMeters);
    }

    /// <summary>
    /// Converts to earth-centred cartesian, adds a fixed metre offset on each axis, then converts
    /// back on the Clarke ellipsoid.
    /// </summary>
    private static GeodeticPoint ShiftToClarke1866(double latitudeDegrees, double longitudeDegrees, double heightMeters)
    {
        (double sourceX, double sourceY, double sourceZ) = ToEarthCenteredCartesian(
            latitudeDegrees,
            longitudeDegrees,
            heightMeters,
            WgsSemiMajorAxisMeters,
            WgsInverseFlattening);

        return FromEarthCenteredCartesian(sourceX + 133.63, sourceY + 77.62, sourceZ + 51.28, Clarke1866SemiMajorAxisMeters, Clarke1866InverseFlattening);
    }

    private static GeodeticPoint TransformToClarke1866(double latitudeDegrees, double longitudeDegrees, double heightMeters)
    {
        (double sourceX, double sourceY, double sourceZ) = ToEarthCenteredCartesian(
            latitudeDegrees,
            longitudeDegrees,
            heightMeters,
            WgsSemiMajorAxisMeters,
            WgsInverseFlattening);

        // Translations are in metres. Rotations are given in arc-seconds and converted to radians
        // below. The scale is applied as a multiplier.
        const double translationX = 127.62195;
        const double translationY = 67.24478;
        const double translationZ = 47.04305;
        double rotationX = ArcSecondsToRadians(-3.067062);
        double rotationY = ArcSecondsToRadians(4.90291);
        double rotationZ = ArcSecondsToRadians(1.5779);
        const double scale = 1.00000106002;

        // Small-angle rotation matrix: each axis mixes in the other two scaled by the rotation
        // angles. This is only valid because the angles are a few arc-seconds.
        double targetX = translationX + scale * (sourceX + sourceY * rotationZ - sourceZ * rotationY);
        double targetY = translationY + scale * (-sourceX * rotationZ + sourceY + sourceZ * rotationX);
        double targetZ = translationZ + scale * (sourceX * rotationY - sourceY * rotationX + sourceZ);

        return FromEarthCenteredCartesian(targetX, targetY, targetZ, Clarke1866SemiMajorAxisMeters, Clarke1866InverseFlattening);
    }

    private static (double northingMeters, double eastingMeters) ProjectToTransverseMercator(double latitudeDegrees, double longitudeDegrees, double centralMeridianDegrees)
    {
        // The Clarke 1866 semi-minor axis is written as a literal. It agrees with a*(1-1/f) from
        // the class constants to within about a millimetre.
        const double a = Clarke1866SemiMajorAxisMeters;
        const double b = 6356583.799998981;
        double e = Math.Sqrt(1.0 - Math.Pow(b / a, 2.0));
        double n = (a - b) / (a + b);
        // Rectifying radius as a power series in n. It scales the conformal coordinates into
        // metres.
        double aPrime = a / (1.0 + n) * (1.0 + Math.Pow(n, 2.0) / 4.0 + Math.Pow(n, 4.0) / 64.0 + Math.Pow(n, 6.0) / 256.0 + 25.0 * Math.Pow(n, 8.0) / 16384.0 + 49.0 * Math.Pow(n, 10.0) / 65536.0);

        double phi = DegreesToRadians(latitudeDegrees);
        double lambdaDelta = DegreesToRadians(longitudeDegrees - centralMeridianDegrees);

        // Equals phi for any latitude strictly between -90° and 90°.
        double phiStar = Math.Atan(Math.Tan(phi));
        double sinhTerm = Math.Sinh(e * Math.Atanh(e * Math.Tan(phiStar) / Math.Sqrt(1.0 + Math.Pow(Math.Tan(phiStar), 2.0))));
        // Conformal latitude, from the tangent form with e·atanh(e·sinφ) built from tan(phiStar).
        double psiPrime = Math.Atan(Math.Tan(phiStar) * Math.Sqrt(1.0 + Math.Pow(sinhTerm, 2.0)) - sinhTerm * Math.Sqrt(1.0 + Math.Pow(Math.Tan(phiStar), 2.0)));
        // Here eta runs along the meridian and xi runs east. They become northing and easting
        // respectively.
        double etaPrime = Math.Atan(Math.Tan(psiPrime) / Math.Cos(lambdaDelta));
        double xiPrime = Math.Asinh(Math.Sin(lambdaDelta) / Math.Sqrt(Math.Pow(Math.Tan(psiPrime), 2.0) + Math.Pow(Math.Cos(lambdaDelta), 2.0)));

        double eta = etaPrime;
        double xi = xiPrime;
        double[] alpha = ComputeSeriesCoefficients(n);
        // Six harmonic corrections, one per coefficient. Index k uses alpha[k-1] with arguments
        // 2k·etaPrime and 2k·xiPrime.
        for (int index = 1; index <= 6; index++)
        {
            eta += alpha[index - 1] * Math.Sin(2.0 * index * etaPrime) * Math.Cosh(2.0 * index * xiPrime);
            xi += alpha[index - 1] * Math.Cos(2.0 * index * etaPrime) * Math.Sinh(2.0 * index * xiPrime);
        }

        double rssNorth = ZoneScaleFactor * aPrime * eta;
        double rssEast = ZoneScaleFactor * aPrime * xi;

        // Southern points, and the equator exactly at 0, get 10,000,000 m added. For example,
        // latitude -1° on the central meridian gives a raw northing of about -110,570 m and a
        // final northing of about 9,889,430 m. Easting is always offset by 500,000 m, so points
        // west of the meridian stay positive.
        return rssNorth > 0.0
            ? (FalseNorthing + rssNorth, FalseEasting + rssEast)
            : (10000000.0 + rssNorth, FalseEasting + rssEast);
    }

    /// <summary>
    /// Standard geodetic-to-cartesian formula. nu is the prime vertical radius, and e2 = 2f - f² is
    /// the first eccentricity squared.
    /// </summary>
    private static (double x, double y, double z) ToEarthCenteredCartesian(double latitudeDegrees, double longitudeDegrees, double heightMeters, double a, double inverseFlattening)
    {
        double f = 1.0 / inverseFlattening;
        double e2 = 2.0 * f - Math.Pow(f, 2.0);
        double phi = DegreesToRadians(latitudeDegrees);
        double lambda = DegreesToRadians(longitudeDegrees);
        double nu = a / Math.Sqrt(1.0 - e2 * Math.Pow(Math.Sin(phi), 2.0));

        return (
            (nu + heightMeters) * Math.Cos(phi) * Math.Cos(lambda),
            (nu + heightMeters) * Math.Cos(phi) * Math.Sin(lambda),
            (nu * (1.0 - e2) + heightMeters) * Math.Sin(phi));
    }

    /// <summary>
    /// Height is dropped: only latitude and longitude are returned. Longitude comes directly from
    /// atan2, which handles every quadrant.
    /// </summary>
    private static GeodeticPoint FromEarthCenteredCartesian(double x, double y, double z, double a, double inverseFlattening)
    {
        double f = 1.0 / inverseFlattening;
        double b = a * (1.0 - f);
        double e2 = 1.0 - Math.Pow(b / a, 2.0);
        double lambda = Math.Atan2(y, x);
        double p = Math.Sqrt(x * x + y * y);
        // Starting guess for latitude that ignores height. The loop then refines it.
        double phi = Math.Atan2(z, p * (1.0 - e2));

        // A fixed eight passes with no convergence test. Each pass recomputes nu from the previous
        // latitude.
        for (int iteration = 0; iteration < 8; iteration++)
        {
            double nu = a / Math.Sqrt(1.0 - e2 * Math.Pow(Math.Sin(phi), 2.0));
            phi = Math.Atan2(z + e2 * nu * Math.Sin(phi), p);
        }

        return new GeodeticPoint(RadiansToDegrees(phi), RadiansToDegrees(lambda));
    }

    /// <summary>
    /// Returns exactly six coefficients, matching the projection loop's bound of 6. The first three
    /// are truncated at n⁴ and the last three are single leading terms.
    /// </summary>
    private static double[] ComputeSeriesCoefficients(double n)
    {
        return
        [
            0.5 * n - (2.0 / 3.0) * Math.Pow(n, 2.0) + (5.0 / 16.0) * Math.Pow(n, 3.0) + (41.0 / 180.0) * Math.Pow(n, 4.0),
            (13.0 / 48.0) * Math.Pow(n, 2.0) - (3.0 / 5.0) * Math.Pow(n, 3.0) + (557.0 / 1440.0) * Math.Pow(n, 4.0),
            (61.0 / 240.0) * Math.Pow(n, 3.0) - (103.0 / 140.0) * Math.Pow(n, 4.0),
            (49561.0 / 161280.0) * Math.Pow(n, 4.0),
            (34729.0 / 80640.0) * Math.Pow(n, 5.0),
            (212378941.0 / 319334400.0) * Math.Pow(n, 6.0),
        ];
    }

    private static double DegreesToRadians(double value) => value * Math.PI / 180.0;

    private static double RadiansToDegrees(double value) => value * 180.0 / Math.PI;

    /// <summary>
    /// 3600 arc-seconds make one degree, so -3.067062″ becomes about -1.487e-5 rad.
    /// </summary>
    private static double ArcSecondsToRadians(double value) => DegreesToRadians(value / 3600.0);

    /// <summary>
    /// Carries no height, so datum conversions lose the ellipsoidal height they compute.
    /// </summary>
    private sealed record GeodeticPoint(double LatitudeDegrees, double LongitudeDegrees);
}
