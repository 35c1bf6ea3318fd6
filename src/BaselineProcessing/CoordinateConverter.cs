/*
 * Converts between geodetic latitude/longitude/height and Earth-centred (ECEF) coordinates on the
 * WGS 84 ellipsoid, and turns an ECEF difference into local east/north/up offsets.
 * ApplyKnownEcefCoordinates passes a station's known geodetic values through GeodeticToEcef and
 * writes the result back onto the station. EcefDeltaToEnu first gets the reference point's
 * latitude and longitude from EcefToGeodetic, then rotates the difference into that local frame.
 */
using GalriNor.App.Models.Gnss;

namespace BaselineProcessing;

/// <summary>
/// Converts station-known geodetic coordinates to ECEF-type station coordinates.
///
/// The values are stored on <see cref="GnssStation"/> as the known station
/// coordinate metadata.
/// </summary>
public static class CoordinateConverter
{
    /// <summary>
    /// WGS 84 semi-major axis and flattening; every conversion derives the squared eccentricity
    /// from these two values.
    /// </summary>
    private const double SemiMajorAxisMeters = 6_378_137.0;
    private const double Flattening = 1.0 / 298.257223563;

    public static void ApplyKnownEcefCoordinates(GnssStation station)
    {
        // The station is left unchanged unless it has both latitude and longitude; a missing
        // ellipsoidal height is treated as 0 m.
        if (station.KnownLatitude is null || station.KnownLongitude is null)
            return;

        var (x, y, z) = GeodeticToEcef(
            station.KnownLatitude.Value,
            station.KnownLongitude.Value,
            station.KnownEllipsoidalHeight ?? 0);

        station.KnownEcefX = x;
        station.KnownEcefY = y;
        station.KnownEcefZ = z;
    }

    public static (double X, double Y, double Z) GeodeticToEcef(
        double latitudeDegrees,
        double longitudeDegrees,
        double ellipsoidalHeightMeters)
    {
        double latitude = DegreesToRadians(latitudeDegrees);
        double longitude = DegreesToRadians(longitudeDegrees);
        // e² = 2f − f², about 0.00669438. N, the prime-vertical radius, equals a at the equator
        // and grows toward the poles. Example: latitude 0, longitude 0, height 0 gives N = a and
        // the point (6378137, 0, 0).
        double eccentricitySquared = 2 * Flattening - Flattening * Flattening;
        double sinLatitude = Math.Sin(latitude);
        double cosLatitude = Math.Cos(latitude);
        double primeVerticalRadius = SemiMajorAxisMeters / Math.Sqrt(1 - eccentricitySquared * sinLatitude * sinLatitude);

        double x = (primeVerticalRadius + ellipsoidalHeightMeters) * cosLatitude * Math.Cos(longitude);
        double y = (primeVerticalRadius + ellipsoidalHeightMeters) * cosLatitude * Math.Sin(longitude);
        double z = (primeVerticalRadius * (1 - eccentricitySquared) + ellipsoidalHeightMeters) * sinLatitude;
        return (x, y, z);
    }

    public static (double East, double North, double Up) EcefDeltaToEnu(
        double currentX,
        double currentY,
        double currentZ,
        double referenceX,
        double referenceY,
        double referenceZ)
    {
        // Only the reference point's latitude and longitude orient the local frame; its height is
        // discarded. Example: reference (6378137, 0, 0) is latitude 0, longitude 0, so dx = 1 m
        // gives up = 1, east = 0, north = 0.
        var (referenceLatitude, referenceLongitude, _) = EcefToGeodetic(referenceX, referenceY, referenceZ);
        double latitude = DegreesToRadians(referenceLatitude);
        double longitude = DegreesToRadians(referenceLongitude);
        double dx = currentX - referenceX;
        double dy = currentY - referenceY;
        double dz = currentZ - referenceZ;
        double sinLatitude = Math.Sin(latitude);
        double cosLatitude = Math.Cos(latitude);
        double sinLongitude = Math.Sin(longitude);
        double cosLongitude = Math.Cos(longitude);

        double east = -sinLongitude * dx + cosLongitude * dy;
        double north = -sinLatitude * cosLongitude * dx - sinLatitude * sinLongitude * dy + cosLatitude * dz;
        double up = cosLatitude * cosLongitude * dx + cosLatitude * sinLongitude * dy + sinLatitude * dz;
        return (east, north, up);
    }

    public static (double Latitude, double Longitude, double Height) EcefToGeodetic(
        double x,
        double y,
        double z)
    {
        double eccentricitySquared = 2 * Flattening - Flattening * Flattening;
        double longitude = Math.Atan2(y, x);
        double p = Math.Sqrt(x * x + y * y);
        // The starting guess ignores height. Each pass refines latitude using N from the previous
        // estimate, and the loop always runs exactly eight times with no convergence test.
        double latitude = Math.Atan2(z, p * (1 - eccentricitySquared));
        const int iterations = 8;

        for (int i = 0; i < iterations; i++)
        {
            double sinLatitude = Math.Sin(latitude);
            double primeVerticalRadius = SemiMajorAxisMeters / Math.Sqrt(1 - eccentricitySquared * sinLatitude * sinLatitude);
            latitude = Math.Atan2(z + eccentricitySquared * primeVerticalRadius * sinLatitude, p);
        }

        double finalSinLatitude = Math.Sin(latitude);
        double finalPrimeVerticalRadius = SemiMajorAxisMeters / Math.Sqrt(1 - eccentricitySquared * finalSinLatitude * finalSinLatitude);
        // Height is measured along the ellipsoid normal from the final latitude. Longitude comes
        // straight from Atan2, so it lies between −180 and 180 degrees.
        double height = p / Math.Cos(latitude) - finalPrimeVerticalRadius;
        return (RadiansToDegrees(latitude), RadiansToDegrees(longitude), height);
    }

    private static double DegreesToRadians(double degrees)
    {
        return degrees * Math.PI / 180.0;
    }

    private static double RadiansToDegrees(double radians)
    {
        return radians * 180.0 / Math.PI;
    }
}
