namespace TiePoints;

/// <summary>
/// Converts Philippine projected grid coordinates to WGS84 geodetic coordinates.
/// </summary>
public sealed class PhilippineGridConverter
{
    /// <summary>
    /// Philippine Reference System of 1992.
    /// </summary>
    public const string Prs92DatumName = "Philippine Reference System of 1992";

    /// <summary>
    /// Short code of the Philippine Reference System of 1992.
    /// </summary>
    public const string Prs92DatumCode = "PRS92";

    /// <summary>
    /// Luzon 1911 datum.
    /// </summary>
    public const string Luzon1911DatumName = "Luzon 1911 / Philippines";

    /// <summary>
    /// Supported horizontal datum names.
    /// </summary>
    public static readonly IReadOnlyList<string> SupportedDatums =
    [
        Prs92DatumName,
        Luzon1911DatumName
    ];

    /// <summary>
    /// Supported PRS92/Luzon projection zone grid names.
    /// </summary>
    public static readonly IReadOnlyList<string> SupportedZones =
    [
        PrsZone2Degree.Zone3Code,
        PrsZone2Degree.Zone4Code,
        PrsZone2Degree.Zone5Code,
        PrsZone2Degree.Zone6Code,
        PrsZone2Degree.Zone7Code,
        PrsZone2Degree.Zone8Code
    ];

    /// <summary>
    /// The flattening constants hold inverse flattening; every user divides 1.0 by them before use.
    /// </summary>
    private const double Luzon1911SemiMajorAxis = 6378206.4;
    private const double Luzon1911Flattening = 294.9786982;
    private const double GrsOrWgs84SemiMajorAxis = 6378137.0;
    private const double GrsOrWgs84Flattening = 298.257223563;
    /// <summary>
    /// Grid scale on the central meridian; false easting is 500000 m and there is no false
    /// northing, so northing is measured from the equator.
    /// </summary>
    private const double ProjectionScaleFactor = 0.99995;
    private const double FalseEasting = 500000.0;

    /// <summary>
    /// Converts a projected position to WGS84 geodetic coordinates.
    /// </summary>
    /// <param name="easting">Easting in meters.</param>
    /// <param name="northing">Northing in meters.</param>
    /// <param name="horizontalRegion">Horizontal datum, such as PRS92 or Luzon 1911.</param>
    /// <param name="horizontalZone">Projection zone token.</param>
    /// <returns>The converted latitude and longitude in decimal degrees.</returns>
    public GeodeticCoordinate GridToGeographic(
        double easting,
        double northing,
        string horizontalRegion,
        string horizontalZone)
    {
        var centralMeridian = GetCentralMeridian(horizontalZone);
        // The inverse projection always uses the Clarke 1866 axes, whichever datum is chosen; the
        // datum only decides the shift applied afterwards.
        var modifiedTransverseMercator = ConvertProjectedToPrs92(
            easting,
            northing,
            centralMeridian);

        // Any datum string other than the Luzon 1911 name takes the PRS92 path, including unknown
        // values, so callers should check IsKnownDatum first.
        if (!IsLuzon1911Datum(horizontalRegion))
        {
            return TransXY(
                modifiedTransverseMercator.Latitude,
                modifiedTransverseMercator.Longitude);
        }

        return ConvertLuzon1911ToWgs84(
            modifiedTransverseMercator.Latitude,
            modifiedTransverseMercator.Longitude);
    }

    /// <summary>
    /// Gets the central meridian longitude from a supported PRS92 zone token.
    /// </summary>
    /// <param name="horizontalZone">Projection zone token.</param>
    /// <returns>The central meridian in decimal degrees.</returns>
    public double GetCentralMeridian(string horizontalZone)
    {
        // Zones are 2 degrees apart, from 117 to 127 degrees east; an unlisted token throws
        // instead of falling back to a default.
        return horizontalZone switch
        {
            PrsZone2Degree.Zone3Code => 117.0,
            PrsZone2Degree.Zone4Code => 119.0,
            PrsZone2Degree.Zone5Code => 121.0,
            PrsZone2Degree.Zone6Code => 123.0,
            PrsZone2Degree.Zone7Code => 125.0,
            PrsZone2Degree.Zone8Code => 127.0,
            _ => throw new ArgumentException(
                $"Unsupported PRS92/Luzon projection zone: {horizontalZone}",
                nameof(horizontalZone))
        };
    }

    /// <summary>
    /// Determines whether a datum value is one of the supported datums.
    /// </summary>
    /// <param name="horizontalRegion">Horizontal datum value.</param>
    /// <returns><c>true</c> when the value represents PRS92 or Luzon 1911.</returns>
    public bool IsKnownDatum(string horizontalRegion)
    {
        return IsPrs92Datum(horizontalRegion) || IsLuzon1911Datum(horizontalRegion);
    }

    /// <summary>
    /// Describes a projection zone for the given datum.
    /// </summary>
    /// <param name="horizontalRegion">Horizontal datum value.</param>
    /// <param name="horizontalZone">Projection zone token.</param>
    /// <returns>A description naming the datum and the central meridian.</returns>
    public string DescribeZone(string horizontalRegion, string horizontalZone)
    {
        // The zone is resolved first, so an unsupported zone throws even when the datum text is
        // valid.
        var centralMeridian = GetCentralMeridian(horizontalZone);
        // The "0.##" format drops trailing zeros, so 121.0 prints as "121".
        var meridianText = centralMeridian.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        if (IsLuzon1911Datum(horizontalRegion))
        {
            return "Luzon 1911 TM zone, central meridian " + meridianText + " deg";
        }

        return "PRS92 TM zone, central meridian " + meridianText + " deg";
    }

    /// <summary>
    /// Converts modified transverse Mercator coordinates on the Clarke 1866 ellipsoid to geodetic coordinates.
    /// </summary>
    /// <param name="easting">Projected east-west coordinate in meters.</param>
    /// <param name="northing">Projected north-south coordinate in meters.</param>
    /// <param name="centralMeridianLongitude">Projection central meridian longitude in decimal degrees.</param>
    /// <returns>The converted latitude and longitude in decimal degrees.</returns>
    private static GeodeticCoordinate ConvertProjectedToPrs92(
        double easting,
        double northing,
        double centralMeridianLongitude)
    {
        var semiMinorAxis = Luzon1911SemiMajorAxis * (1.0 - (1.0 / Luzon1911Flattening));
        var eccentricity = Math.Sqrt(1.0 - Math.Pow(semiMinorAxis / Luzon1911SemiMajorAxis, 2.0));
        var thirdFlattening =
            (Luzon1911SemiMajorAxis - semiMinorAxis) /
            (Luzon1911SemiMajorAxis + semiMinorAxis);
        // Rectifying radius from the series in the third flattening, taken up to the tenth power.
        var rectifyingRadius = (Luzon1911SemiMajorAxis / (1.0 + thirdFlattening)) *
            (1.0 +
                (0.25 * Math.Pow(thirdFlattening, 2.0)) +
                ((1.0 / 64.0) * Math.Pow(thirdFlattening, 4.0)) +
                ((1.0 / 256.0) * Math.Pow(thirdFlattening, 6.0)) +
                ((25.0 / 16384.0) * Math.Pow(thirdFlattening, 8.0)) +
                ((49.0 / 65536.0) * Math.Pow(thirdFlattening, 10.0)));

        var geodeticLatitudeFactor =
            northing / (ProjectionScaleFactor * rectifyingRadius);
        // Example: an easting of 500000 gives a factor of 0, so the longitude delta is 0 and the
        // point lies on the central meridian, for instance 121.0 degrees before the datum shift.
        var transverseMercatorFactor =
            (easting - FalseEasting) / (ProjectionScaleFactor * rectifyingRadius);
        var modifiedTransverseMercatorLatitude =
            geodeticLatitudeFactor;
        var modifiedTransverseMercatorLongitude =
            transverseMercatorFactor;
        // The six coefficients pair with multiples 2, 4, up to 12 of the angle, which is why the
        // loop index starts at 1.
        var fourier = CalculateFourierCoefficients(thirdFlattening);

        for (var i = 1; i <= fourier.Length; i += 1)
        {
            modifiedTransverseMercatorLatitude -=
                (fourier[i - 1] *
                    Math.Sin(2.0 * i * geodeticLatitudeFactor) *
                    Math.Cosh(2.0 * i * transverseMercatorFactor));
            modifiedTransverseMercatorLongitude -=
                (fourier[i - 1] *
                    Math.Cos(2.0 * i * geodeticLatitudeFactor) *
                    Math.Sinh(2.0 * i * transverseMercatorFactor));
        }

        // Atan rather than Atan2 is enough because within a zone the longitude offset stays well
        // inside plus or minus 90 degrees.
        var longitudeAngle =
            Math.Atan(Math.Sinh(modifiedTransverseMercatorLongitude) /
                Math.Cos(modifiedTransverseMercatorLatitude));
        // The result is the geodetic latitude tangent from SinInverseHelper turned into degrees
        // through Atan.
        var latitude = ConvertToDegrees(
            Math.Atan(
                SinInverseHelper(
                    Math.Sin(modifiedTransverseMercatorLatitude) /
                    Math.Sqrt(
                        Math.Pow(Math.Sinh(modifiedTransverseMercatorLongitude), 2) +
                        Math.Pow(Math.Cos(modifiedTransverseMercatorLatitude), 2)),
                    eccentricity)));
        var longitudeDelta = ConvertToDegrees(longitudeAngle);

        // The delta is relative to the central meridian, so the zone must match the one the grid
        // coordinates were made in.
        return new GeodeticCoordinate(
            latitude,
            centralMeridianLongitude + longitudeDelta);
    }

    /// <summary>
    /// Solves the conformal latitude tangent for the geodetic latitude tangent by Newton iteration.
    /// </summary>
    /// <param name="sinValue">Conformal latitude tangent to invert.</param>
    /// <param name="eccentricity">Ellipsoid eccentricity.</param>
    /// <returns>The geodetic latitude tangent.</returns>
    private static double SinInverseHelper(double sinValue, double eccentricity)
    {
        // Newton iteration starts from the conformal tangent itself, which is close because the
        // eccentricity is small.
        var value = sinValue;

        // The iteration count is fixed at five with no convergence test; each pass costs the same
        // whatever the input.
        for (var iteration = 0; iteration < 5; iteration++)
        {
            // The ArcTanhHelper argument stays inside (-1, 1) because the eccentricity is below 1
            // and t/sqrt(1+t^2) is below 1 in magnitude.
            var ei = Math.Sinh(
                eccentricity *
                ArcTanhHelper((eccentricity * value) / Math.Sqrt(1.0 + value * value)));
            var fi = (value * Math.Sqrt(1.0 + ei * ei)) -
                (ei * Math.Sqrt(1.0 + value * value)) - sinValue;
            var fip = ((Math.Sqrt((1.0 + ei * ei) * (1.0 + value * value)) -
                (ei * value)) *
                (1.0 - Math.Pow(eccentricity, 2.0)) *
                Math.Sqrt(1.0 + value * value)) /
                (1.0 + ((1.0 - Math.Pow(eccentricity, 2.0)) *
                    Math.Pow(value, 2.0)));
            value -= fi / fip;
        }

        return value;
    }

    /// <summary>
    /// Calculates Fourier series coefficients for modified transverse Mercator inverse projection.
    /// </summary>
    /// <param name="rectificationFactor">Third flattening of the ellipsoid.</param>
    /// <returns>Fourier series coefficient terms.</returns>
    private static double[] CalculateFourierCoefficients(double rectificationFactor)
    {
        // Six coefficients, each a series in the third flattening up to the sixth power; the order
        // must match the multiples used in the summation loop.
        return
        [
            (0.5 * rectificationFactor) -
            ((2.0 / 3.0) * Math.Pow(rectificationFactor, 2.0)) +
            ((37.0 / 96.0) * Math.Pow(rectificationFactor, 3.0)) -
            ((1.0 / 360.0) * Math.Pow(rectificationFactor, 4.0)) -
            ((81.0 / 512.0) * Math.Pow(rectificationFactor, 5.0)) +
            ((96199.0 / 604800.0) * Math.Pow(rectificationFactor, 6.0)),
            ((1.0 / 48.0) * Math.Pow(rectificationFactor, 2.0)) +
            ((1.0 / 15.0) * Math.Pow(rectificationFactor, 3.0)) -
            ((437.0 / 1440.0) *
                Math.Pow(rectificationFactor, 4.0)) +
            ((46.0 / 105.0) * Math.Pow(rectificationFactor, 5.0)) -
            ((1118711.0 / 3870720.0) * Math.Pow(rectificationFactor, 6.0)),
            ((17.0 / 480.0) * Math.Pow(rectificationFactor, 3.0)) -
            ((37.0 / 840.0) * Math.Pow(rectificationFactor, 4.0)) -
            ((209.0 / 4480.0) * Math.Pow(rectificationFactor, 5.0)) +
            ((5569.0 / 90720.0) * Math.Pow(rectificationFactor, 6.0)),
            ((4397.0 / 161280.0) * Math.Pow(rectificationFactor, 4.0)) -
            ((11.0 / 504.0) * Math.Pow(rectificationFactor, 5.0)) -
            ((830251.0 / 7257600.0) * Math.Pow(rectificationFactor, 6.0)),
            ((4583.0 / 161280.0) * Math.Pow(rectificationFactor, 5.0)) -
            ((108847.0 / 3991680.0) * Math.Pow(rectificationFactor, 6.0)),
            (20648693.0 / 638668800.0) * Math.Pow(rectificationFactor, 6.0)
        ];
    }

    /// <summary>
    /// Applies the seven-parameter PRS92 to WGS84 transformation.
    /// </summary>
    /// <param name="latitude">Latitude value in decimal degrees.</param>
    /// <param name="longitude">Longitude value in decimal degrees.</param>
    /// <returns>The transformed WGS84 latitude and longitude in decimal degrees.</returns>
    private static GeodeticCoordinate TransXY(
        double latitude,
        double longitude)
    {
        // Height is fixed at zero, and XYZtoBLH returns no height, so only the horizontal position
        // survives the shift.
        var (x, y, z) = BLHtoXYZ(
            latitude,
            longitude,
            0.0,
            Luzon1911SemiMajorAxis,
            Luzon1911Flattening);
        // Rotation angles are in arcseconds; GetNewmapValue turns them into radians for the
        // small-angle rotation terms below.
        var rotationX = GetNewmapValue(3.068);
        var rotationY = GetNewmapValue(-4.903);
        var rotationZ = GetNewmapValue(-1.578);
        // 0.99999894 is the scale term, about -1.06 parts per million; the added constants are
        // translations in meters.
        var transformedX = (0.99999894 * (x + (y * rotationZ) - (z * rotationY))) + -127.62;
        var transformedY = (0.99999894 * (-(x * rotationZ) + y + (z * rotationX))) + -67.24;
        var transformedZ = (0.99999894 * ((x * rotationY) - (y * rotationX) + z)) + -47.04;

        return XYZtoBLH(
            transformedX,
            transformedY,
            transformedZ,
            GrsOrWgs84SemiMajorAxis,
            GrsOrWgs84Flattening);
    }

    /// <summary>
    /// Applies the three-parameter Luzon 1911 to WGS84 shift.
    /// </summary>
    /// <param name="latitude">Latitude value in decimal degrees.</param>
    /// <param name="longitude">Longitude value in decimal degrees.</param>
    /// <returns>The transformed WGS84 latitude and longitude in decimal degrees.</returns>
    private static GeodeticCoordinate ConvertLuzon1911ToWgs84(
        double latitude,
        double longitude)
    {
        // Translation only, with no rotation or scale; both the start and target ellipsoids are
        // fixed here.
        var (x, y, z) = BLHtoXYZ(
            latitude,
            longitude,
            0.0,
            Luzon1911SemiMajorAxis,
            Luzon1911Flattening);

        return XYZtoBLH(
            x - 133.63,
            y - 77.62,
            z - 51.28,
            GrsOrWgs84SemiMajorAxis,
            GrsOrWgs84Flattening);
    }

    /// <summary>
    /// Converts geodetic coordinates to earth-centred cartesian coordinates.
    /// </summary>
    /// <param name="latitude">Latitude value in decimal degrees.</param>
    /// <param name="longitude">Longitude value in decimal degrees.</param>
    /// <param name="height">Ellipsoidal height in meters.</param>
    /// <param name="semiMajorAxis">Ellipsoid semi-major axis in meters.</param>
    /// <param name="flattening">Ellipsoid inverse flattening.</param>
    /// <returns>The cartesian coordinates in meters.</returns>
    private static (double X, double Y, double Z) BLHtoXYZ(
        double latitude,
        double longitude,
        double height,
        double semiMajorAxis,
        double flattening)
    {
        // The flattening argument is inverse flattening, so it is inverted here; for WGS84,
        // 298.257223563 gives f of about 0.0033528.
        var f = 1.0 / flattening;
        var eccentricityFirstSquared = (2.0 * f) - (f * f);
        var phi = ConvertToRadians(latitude);
        var lambda = ConvertToRadians(longitude);
        var primeVerticalRadius = semiMajorAxis /
            Math.Sqrt(1.0 - (eccentricityFirstSquared * Math.Pow(Math.Sin(phi), 2.0)));

        return (
            (primeVerticalRadius + height) * Math.Cos(phi) * Math.Cos(lambda),
            (primeVerticalRadius + height) * Math.Cos(phi) * Math.Sin(lambda),
            (primeVerticalRadius * (1.0 - eccentricityFirstSquared) + height) * Math.Sin(phi));
    }

    /// <summary>
    /// Converts earth-centred cartesian coordinates to geodetic coordinates.
    /// </summary>
    /// <param name="x">X value in meters.</param>
    /// <param name="y">Y value in meters.</param>
    /// <param name="z">Z value in meters.</param>
    /// <param name="semiMajorAxis">Ellipsoid semi-major axis in meters.</param>
    /// <param name="flattening">Ellipsoid inverse flattening.</param>
    /// <returns>The latitude and longitude in decimal degrees.</returns>
    private static GeodeticCoordinate XYZtoBLH(
        double x,
        double y,
        double z,
        double semiMajorAxis,
        double flattening)
    {
        var f = 1.0 / flattening;
        // Despite the name, eps is the semi-minor axis and eps2 is the first eccentricity squared.
        var eps = semiMajorAxis * (1.0 - f);
        var eps2 = 1.0 - Math.Pow(eps / semiMajorAxis, 2.0);
        var lambda = Math.Atan2(y, x);
        var rho = Math.Sqrt((x * x) + (y * y));
        // Starting value that treats the point as lying on the surface; the loop then refines
        // latitude with the prime vertical radius.
        var phi = Math.Atan2(z, rho * (1.0 - eps2));

        // Eight fixed passes with no convergence test; near-surface points settle well before
        // that.
        for (var i = 0; i < 8; i++)
        {
            var v = semiMajorAxis / Math.Sqrt(1.0 - (eps2 * Math.Pow(Math.Sin(phi), 2.0)));
            phi = Math.Atan2(z + eps2 * v * Math.Sin(phi), rho);
        }

        return new GeodeticCoordinate(
            ConvertToDegrees(phi),
            ConvertToDegrees(lambda));
    }

    /// <summary>
    /// Determines whether a datum value represents PRS92.
    /// </summary>
    /// <param name="horizontalRegion">Horizontal datum value.</param>
    /// <returns><c>true</c> when the value represents PRS92.</returns>
    private static bool IsPrs92Datum(string horizontalRegion)
    {
        // PRS92 matches either the full name or the short code, ignoring case; Luzon 1911 matches
        // only its full name.
        return horizontalRegion.Equals(Prs92DatumName, StringComparison.OrdinalIgnoreCase) ||
            horizontalRegion.Equals(Prs92DatumCode, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Determines whether a datum value represents Luzon 1911.
    /// </summary>
    /// <param name="horizontalRegion">Horizontal datum value.</param>
    /// <returns><c>true</c> when the value represents Luzon 1911.</returns>
    private static bool IsLuzon1911Datum(string horizontalRegion)
    {
        return horizontalRegion.Equals(Luzon1911DatumName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Converts decimal degrees to radians.
    /// </summary>
    /// <param name="value">Value to interpret.</param>
    /// <returns>The converted value.</returns>
    private static double ConvertToRadians(double value)
    {
        return value * Math.PI / 180.0;
    }

    /// <summary>
    /// Converts radians to decimal degrees.
    /// </summary>
    /// <param name="value">Value to interpret.</param>
    /// <returns>The converted value.</returns>
    private static double ConvertToDegrees(double value)
    {
        return value * 180.0 / Math.PI;
    }

    /// <summary>
    /// Converts arc seconds to radians.
    /// </summary>
    /// <param name="value">Value to interpret.</param>
    /// <returns>The calculated result.</returns>
    private static double GetNewmapValue(double value)
    {
        // Arcseconds are divided by 3600 to give degrees before the radian conversion; for
        // example, 3.068 arcseconds is about 1.487e-5 radians.
        var result = ConvertToRadians(value / 3600.0);

        return result;
    }

    /// <summary>
    /// Performs the arc tanh helper operation.
    /// </summary>
    /// <param name="value">Value to interpret.</param>
    /// <returns>The calculated result.</returns>
    private static double ArcTanhHelper(double value)
    {
        // Closed-form inverse hyperbolic tangent; it is defined only for magnitudes below 1, and
        // the callers keep the argument in that range.
        return 0.5 * Math.Log((1.0 + value) / (1.0 - value));
    }
}
