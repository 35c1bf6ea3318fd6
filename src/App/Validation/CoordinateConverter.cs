/*
 * Converts single survey points between two geodetic datums, and between geographic
 * latitude/longitude and projected grid northing/easting. ConvertPoint is the way in:
 * TryGetConversionKind maps the source and destination names to one of four kinds, and each kind
 * has a private converter. That converter parses the point's text fields and runs the math
 * helpers, either a seven-parameter transform through geocentric coordinates or a Transverse
 * Mercator series in one direction or the other. It then formats the results and can write a text
 * report to the temporary folder. The class holds no fields and every helper is static, so calls
 * need no particular order.
 */
using GalriNor.App.Models;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace App.Validation;

public sealed class CoordinateConverter
{
    /// <summary>
    /// These four names are the only strings TryGetConversionKind matches, and it compares them
    /// with ordinal equality, so callers must pass them exactly as written.
    /// </summary>
    public const string PrsDatumName = "Philippine Reference System 1992";
    public const string Wgs84DatumName = "World Geodetic System 1984";
    public const string GridCoordinatesName = "Grid Coordinates";
    public const string GeographicCoordinatesName = "Geographic Coordinates";

    /// <summary>
    /// Semi-major axes in metres and flattenings handed to GeographicToGeographic. The WGS pair is
    /// the source ellipsoid for WgsToPh and the target for PhToWgs, and the other pair is the
    /// reverse.
    /// </summary>
    private const double WgsA = 6378137.0;
    private const double WgsF = 1 / 298.257223563;
    private const double Ph1992A = 6378206.4;
    private const double Ph1992F = 0.0033900753040885176;

    public static readonly string[] CoordinateSystemNames = [PrsDatumName, Wgs84DatumName, GridCoordinatesName, GeographicCoordinatesName];
    /// <summary>
    /// Each entry is matched by exact string in GetGridParameters to choose a central meridian and
    /// scale factor; a name absent from that switch falls back to meridian 121.
    /// </summary>
    public static readonly string[] PhilippineZoneNames =
    [
        "Luzon 1911",
        "Indian",
        "WGS 72",
        "WGS 84",
        "PRS 92",
        "GRS 80",
        "Clarke 1880 (RGS)",
        "Old Philippine Datum",
        "Philippine Reference Datum 1992"
    ];

    /// <summary>
    /// Only four ordered pairs succeed; any other pair, including a datum name paired with a grid
    /// name or the same name twice, returns false. kind is set before the checks because an out
    /// parameter must be assigned on every path, so on false it holds WgsToPh and must be ignored.
    /// </summary>
    public static bool TryGetConversionKind(string source, string destination, out GeographicConversionKind kind)
    {
        kind = GeographicConversionKind.WgsToPh;
        if (source == Wgs84DatumName && destination == PrsDatumName)
        {
            kind = GeographicConversionKind.WgsToPh;
            return true;
        }

        if (source == PrsDatumName && destination == Wgs84DatumName)
        {
            kind = GeographicConversionKind.PhToWgs;
            return true;
        }

        if (source == GridCoordinatesName && destination == GeographicCoordinatesName)
        {
            kind = GeographicConversionKind.WgsGridToGeographic;
            return true;
        }

        if (source == GeographicCoordinatesName && destination == GridCoordinatesName)
        {
            kind = GeographicConversionKind.WgsGeographicToGrid;
            return true;
        }

        return false;
    }

    public GeographicConversionResult ConvertPoint(GeographicPoint point, GeographicConversionOptions options)
    {
        // An unsupported pair throws InvalidOperationException instead of returning a failure, so
        // callers wanting a soft check call TryGetConversionKind first.
        if (!TryGetConversionKind(options.SourceCoordinateSystem, options.DestinationCoordinateSystem, out var kind))
        {
            throw new InvalidOperationException("Unsupported coordinate system pair.");
        }

        // RequireDatum runs only in the two grid branches. A blank PhilippineDatum is accepted for
        // datum-to-datum conversions and rejected with InvalidOperationException for grid work.
        return kind switch
        {
            GeographicConversionKind.WgsToPh => ConvertWgsToPh(point, options.GenerateReport),
            GeographicConversionKind.PhToWgs => ConvertPhToWgs(point, options.GenerateReport),
            GeographicConversionKind.WgsGeographicToGrid => ConvertWgsGeographicToGrid(point, RequireDatum(options.PhilippineDatum), options.GenerateReport),
            GeographicConversionKind.WgsGridToGeographic => ConvertWgsGridToGeographic(point, RequireDatum(options.PhilippineDatum), options.GenerateReport),
            _ => throw new InvalidOperationException("Unsupported conversion mode.")
        };
    }


    /// <summary>
    /// Rewrites a coordinate string into the marker form ParseDms can split, trying three cases in
    /// order. Text already carrying °, ' or " is returned unchanged. Text containing any d, m or s
    /// letter, in either case, has every such letter replaced by °, ' and ". Otherwise the text
    /// must parse as a number and is rewritten as DMS, so "14.5" becomes 14°30'0.00000". Anything
    /// else throws FormatException.
    /// </summary>
    public static string NormalizeCoordinateText(string value)
    {
        // This character looks like a degree sign and is mapped to it first, so both spellings
        // take the first branch.
        value = value.Replace("º", "°", StringComparison.Ordinal);
        if (value.Contains('°', StringComparison.Ordinal) || value.Contains('\'', StringComparison.Ordinal) || value.Contains('"', StringComparison.Ordinal))
        {
            return value;
        }

        if (value.Contains('d', StringComparison.OrdinalIgnoreCase) || value.Contains('m', StringComparison.OrdinalIgnoreCase) || value.Contains('s', StringComparison.OrdinalIgnoreCase))
        {
            return value
                .Replace("d", "°", StringComparison.OrdinalIgnoreCase)
                .Replace("m", "'", StringComparison.OrdinalIgnoreCase)
                .Replace("s", "\"", StringComparison.OrdinalIgnoreCase);
        }

        // Invariant culture is tried before the current culture, so "14.5" reads as fourteen and a
        // half even where a comma is the decimal separator.
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var inputDeg) || double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out inputDeg))
        {
            return FormatSeconds(inputDeg);
        }

        throw new FormatException("Input must be decimal degrees or DMS.");
    }

    /// <summary>
    /// Returns decimal degrees from either plain decimal text or degrees, minutes and seconds. Grid
    /// northing and easting are also read through here and succeed on the plain-number path.
    /// </summary>
    public static double ParseDegrees(string coordinate)
    {
        var text = coordinate.Trim();
        // A lone trailing degree sign, as in "14.5°", is still read as decimal degrees.
        if (text.EndsWith('°') && TryParseInvariant(text.TrimEnd('°'), out var decimalDegrees))
        {
            return decimalDegrees;
        }

        if (TryParseInvariant(text, out decimalDegrees))
        {
            return decimalDegrees;
        }

        // From here the text is treated as DMS, and letter markers become symbols so one pattern
        // covers both spellings.
        var dms = text.Replace("º", "°", StringComparison.Ordinal)
            .Replace("d", "°", StringComparison.OrdinalIgnoreCase)
            .Replace("m", "'", StringComparison.OrdinalIgnoreCase)
            .Replace("s", "\"", StringComparison.OrdinalIgnoreCase);
        // The minus is stripped and reapplied to the total, so it covers minutes and seconds too:
        // "-14d30m36s" gives -(14 + 30/60 + 36/3600) = -14.51.
        var negative = dms.StartsWith("-", StringComparison.Ordinal);
        var normalized = negative ? dms[1..] : dms;
        // All three numbers are required while the markers are optional, so "14 30 36" also
        // matches. Groups 1 to 3 are the named deg, min and sec groups because every other group
        // is non-capturing.
        var match = Regex.Match(normalized, "(?<deg>\\d+(?:\\.\\d+)?)\\s*°?\\s*(?<min>\\d+(?:\\.\\d+)?)\\s*'?\\s*(?<sec>\\d+(?:\\.\\d+)?)\\s*(?:\\\")?$");
        if (!match.Success)
        {
            throw new FormatException("Could not parse geographic coordinate: " + coordinate);
        }

        var degrees = ParseInvariant(match.Groups[1].Value);
        var minutes = ParseInvariant(match.Groups[2].Value);
        var seconds = ParseInvariant(match.Groups[3].Value);
        var converted = degrees + minutes / 60d + seconds / 3600d;
        return negative ? -converted : converted;
    }

    /// <summary>
    /// Splits decimal degrees into whole degrees, whole minutes and seconds, using invariant
    /// formatting and fractionDigits for the seconds. For 14.5925 this gives degrees 14 and minutes
    /// floor(60 × 0.5925) = 35. Seconds come to 3600 × (0.5925 − 35/60) = 33.0, so the text is
    /// 14°35'33.0000" at four digits. The sign rides on the degree part only.
    /// </summary>
    public static string FormatDmsWithDigits(double value, int fractionDigits)
    {
        var degrees = (int)Math.Floor(Math.Abs(value)) * Math.Sign(value);
        var minutes = (int)Math.Floor(60 * Math.Abs(value - degrees));
        var seconds = 3600 * (Math.Abs(value - degrees) - (minutes / 60d));
        return string.Create(CultureInfo.InvariantCulture, $"{degrees}°{minutes}'{seconds.ToString("F" + fractionDigits, CultureInfo.InvariantCulture)}\"");
    }

    /// <summary>
    /// Transforms a WGS point to the Philippine datum. Height is mandatory, and latitude and
    /// longitude must end up as three-part DMS because ParseDms accepts nothing else.
    /// </summary>
    private GeographicConversionResult ConvertWgsToPh(GeographicPoint point, bool generateReport)
    {
        // Height is checked first, so a missing height fails before any coordinate parsing.
        var antennaHeight = RequireHeight(point.Height);
        var latitudeText = NormalizeCoordinateText(point.LatitudeOrNorthing.Trim());
        var longitudeText = NormalizeCoordinateText(point.LongitudeOrEasting.Trim());
        var latitudeDegrees = ParseDms(latitudeText);
        var longitudeDegrees = ParseDms(longitudeText);

        // As GeographicToGeographic reads them, the seven trailing arguments are translations in
        // metres, rotations in arc-seconds and a scale in parts per million.
        var (geographicPhlLatitude, geographicPhlLongitude, elevationPhl) = GeographicToGeographic(
            latitudeDegrees,
            longitudeDegrees,
            antennaHeight,
            WgsA,
            WgsF,
            Ph1992A,
            Ph1992F,
            127.62195,
            67.24478,
            47.04305,
            -3.067062,
            4.90291,
            1.5779,
            1.06002);
        var geographicPhlLatitudeText = FormatDms(geographicPhlLatitude);
        var geographicPhlLongitudeText = FormatDms(geographicPhlLongitude);
        // Elevation is rounded to millimetres once, and that same rounded value feeds the report,
        // the numeric result and its F3 text.
        var roundedElevationPhl = Math.Round(elevationPhl, 3);
        // The report receives the raw input strings, not the normalized ones. The path is null
        // when no report is requested.
        var exportedPath = generateReport
            ? WriteDatumConversionReport("Processed Geographic Coordinates Computations", "PRS-92 ", "GeodeticInputParameters", point.Name, point.LatitudeOrNorthing, point.LongitudeOrEasting, antennaHeight, geographicPhlLatitudeText, geographicPhlLongitudeText, roundedElevationPhl, geographicPhlLatitude, geographicPhlLongitude)
            : null;

        // The two null slots are the grid northing and easting, which the grid conversions fill
        // instead.
        return new GeographicConversionResult(
            GeographicConversionKind.WgsToPh,
            point.Name,
            geographicPhlLatitude,
            geographicPhlLongitude,
            roundedElevationPhl,
            null,
            null,
            geographicPhlLatitudeText,
            geographicPhlLongitudeText,
            roundedElevationPhl.ToString("F3", CultureInfo.InvariantCulture),
            exportedPath);
    }

    private GeographicConversionResult ConvertPhToWgs(GeographicPoint point, bool generateReport)
    {
        var antennaHeight = RequireHeight(point.Height);
        var latitudeText = NormalizeCoordinateText(point.LatitudeOrNorthing.Trim());
        var longitudeText = NormalizeCoordinateText(point.LongitudeOrEasting.Trim());
        var latitudeDegrees = ParseDms(latitudeText);
        var longitudeDegrees = ParseDms(longitudeText);

        // The reverse direction swaps the ellipsoids and negates all seven parameters instead of
        // solving the forward transform backwards.
        var (geographicWgsLatitude, geographicWgsLongitude, elevationWgs) = GeographicToGeographic(
            latitudeDegrees,
            longitudeDegrees,
            antennaHeight,
            Ph1992A,
            Ph1992F,
            WgsA,
            WgsF,
            -127.62195,
            -67.24478,
            -47.04305,
            3.067062,
            -4.90291,
            -1.5779,
            -1.06002);
        var geographicWgsLatitudeText = FormatDms(geographicWgsLatitude);
        var geographicWgsLongitudeText = FormatDms(geographicWgsLongitude);
        var roundedElevationWgs = Math.Round(elevationWgs, 3);
        var exportedPath = generateReport
            ? WriteDatumConversionReport("Processed PRS-92 to Geographic Coordinates Computations", "WGS-84 ", "PRS92_to_Geographic_Input_Parameters", point.Name, point.LatitudeOrNorthing, point.LongitudeOrEasting, antennaHeight, geographicWgsLatitudeText, geographicWgsLongitudeText, roundedElevationWgs, geographicWgsLatitude, geographicWgsLongitude)
            : null;

        return new GeographicConversionResult(
            GeographicConversionKind.PhToWgs,
            point.Name,
            geographicWgsLatitude,
            geographicWgsLongitude,
            roundedElevationWgs,
            null,
            null,
            geographicWgsLatitudeText,
            geographicWgsLongitudeText,
            roundedElevationWgs.ToString("F3", CultureInfo.InvariantCulture),
            exportedPath);
    }

    /// <summary>
    /// Projects geographic coordinates to grid with the projection chosen by datum. No height is
    /// read, so Height may be blank here.
    /// </summary>
    private GeographicConversionResult ConvertWgsGeographicToGrid(GeographicPoint point, string datum, bool generateReport)
    {
        var latitude = ParseDegrees(point.LatitudeOrNorthing);
        var longitude = ParseDegrees(point.LongitudeOrEasting);
        var parameters = GetGridParameters(datum);
        var (northing, easting) = GeographicToGrid(latitude, longitude, parameters);

        // The text fields carry northing and easting to three decimals in the latitude and
        // longitude slots; the elevation text is empty.
        var latitudeText = northing.ToString("F3", CultureInfo.InvariantCulture);
        var longitudeText = easting.ToString("F3", CultureInfo.InvariantCulture);
        var exportedPath = generateReport
            ? WriteWgsGeographicToGridReport(point.Name, latitude, longitude, datum, parameters, northing, easting)
            : null;

        return new GeographicConversionResult(
            GeographicConversionKind.WgsGeographicToGrid,
            point.Name,
            latitude,
            longitude,
            null,
            northing,
            easting,
            latitudeText,
            longitudeText,
            string.Empty,
            exportedPath);
    }

    private GeographicConversionResult ConvertWgsGridToGeographic(GeographicPoint point, string datum, bool generateReport)
    {
        // Northing and easting pass through ParseDegrees, which returns plain numbers as they are,
        // and must then pass the range check before the inverse projection runs.
        var northing = ParseDegrees(point.LatitudeOrNorthing);
        var easting = ParseDegrees(point.LongitudeOrEasting);
        ValidateGridCoordinates(northing, easting);
        var parameters = GetGridParameters(datum);
        var (latitude, longitude) = GridToGeographic(northing, easting, parameters);

        // Output DMS here uses four second digits, against five in the datum conversions.
        var latitudeText = FormatDmsWithDigits(latitude, 4);
        var longitudeText = FormatDmsWithDigits(longitude, 4);
        var exportedPath = generateReport
            ? WriteWgsGridToGeographicReport(point.Name, northing, easting, datum, parameters, latitude, longitude)
            : null;

        return new GeographicConversionResult(
            GeographicConversionKind.WgsGridToGeographic,
            point.Name,
            latitude,
            longitude,
            null,
            northing,
            easting,
            latitudeText,
            longitudeText,
            string.Empty,
            exportedPath);
    }

    /// <summary>
    /// Converts geodetic latitude, longitude and height on ellipsoid 1 to geocentric X, Y, Z, then
    /// applies rotation, scale and translation. It converts the result back to geodetic on
    /// ellipsoid 2. Rotations arrive in arc-seconds and are turned into radians. The scale arrives
    /// in parts per million and is added to one, so 1.06002 becomes 1.00000106002.
    /// </summary>
    private static (double Latitude, double Longitude, double Height) GeographicToGeographic(
        double inputLatitude,
        double inputLongitude,
        double inputHeight,
        double semiMajor1,
        double flattening1,
        double semiMajor2,
        double flattening2,
        double deltaX,
        double deltaY,
        double deltaZ,
        double rotationX,
        double rotationY,
        double rotationZ,
        double scaleFactor)
    {
        // e12 is the first eccentricity squared, 2f − f², of the source ellipsoid.
        var e12 = (2 * flattening1) - Math.Pow(flattening1, 2);
        var latitude = inputLatitude * 3.141592653589793 / 180;
        var longitude = inputLongitude * 3.141592653589793 / 180;
        // n1 is the prime-vertical radius of curvature at the input latitude, needed for the
        // geocentric X, Y and Z.
        var n1 = semiMajor1 / Math.Sqrt(1 - e12 * Math.Pow(Math.Sin(latitude), 2));
        var xGeocentric = (n1 + inputHeight) * Math.Cos(latitude) * Math.Cos(longitude);
        var yGeocentric = (n1 + inputHeight) * Math.Cos(latitude) * Math.Sin(longitude);
        var zGeocentric = (n1 * (1 - e12) + inputHeight) * Math.Sin(latitude);
        var rotationXRadians = rotationX / 3600.0 * 3.141592653589793 / 180;
        var rotationYRadians = rotationY / 3600.0 * 3.141592653589793 / 180;
        var rotationZRadians = rotationZ / 3600.0 * 3.141592653589793 / 180;
        var scaleFactorValue = (scaleFactor / 1000000.0) + 1;
        // Rotation uses the linearised matrix, with the angles as small off-diagonal terms, and it
        // is applied before scaling and translation.
        var targetX = xGeocentric + (rotationZRadians * yGeocentric) + (-rotationYRadians * zGeocentric);
        var targetY = (-rotationZRadians * xGeocentric) + yGeocentric + (rotationXRadians * zGeocentric);
        var targetZ = (rotationYRadians * xGeocentric) + (-rotationXRadians * yGeocentric) + zGeocentric;
        var finalX = deltaX + (scaleFactorValue * targetX);
        var finalY = deltaY + (scaleFactorValue * targetY);
        var finalZ = deltaZ + (scaleFactorValue * targetZ);
        var d12 = (2 * flattening2) - Math.Pow(flattening2, 2);
        var targetP = Math.Sqrt(Math.Pow(finalX, 2) + Math.Pow(finalY, 2));
        // Atan2 keeps longitude in the right quadrant over the full −180 to 180 range.
        var longitudeOut = Math.Atan2(finalY, finalX) * 180 / 3.141592653589793;
        // Latitude is computed once from atan2(Z, p(1 − e²)) without iteration. Height then
        // follows as p / cos(latitude) − N at that latitude.
        var newLatitude = Math.Atan2(finalZ, targetP * (1 - d12)) * 180 / 3.141592653589793;
        var n2 = semiMajor2 / Math.Sqrt(1 - d12 * Math.Pow(Math.Sin(newLatitude * 3.141592653589793 / 180), 2));
        var heightOut = (targetP / Math.Cos(newLatitude * 3.141592653589793 / 180)) - n2;
        return (newLatitude, longitudeOut, heightOut);
    }

    /// <summary>
    /// Forward Transverse Mercator by the Krüger series in the third flattening n. Latitude becomes
    /// conformal latitude through sigma, then Gauss-Schreiber coordinates eta and nu. Six harmonic
    /// terms correct these before scaling by the scale factor times A.
    /// </summary>
    private static (double Northing, double Easting) GeographicToGrid(double latitude, double longitude, ProjectionParameters parameters)
    {
        var e = Math.Sqrt(1 - Math.Pow(parameters.SemiMinor / parameters.SemiMajor, 2));
        var n = (parameters.SemiMajor - parameters.SemiMinor) / (parameters.SemiMajor + parameters.SemiMinor);
        var a = ComputeA(parameters.SemiMajor, n);
        var latitudeRadians = latitude * 3.141592653589793 / 180;
        var deltaLongitude = (longitude - parameters.CentralMeridian) * 3.141592653589793 / 180;
        var t = Math.Tan(latitudeRadians);
        // t / √(1 + t²) equals sin φ, so sigma is sinh(e · atanh(e · sin φ)); this feeds the
        // conformal latitude on the next line.
        var sigma = Math.Sinh((e * Atanh(e * t / Math.Sqrt(1 + Math.Pow(t, 2)))));
        var transformedLatitude = Math.Atan((t * Math.Sqrt(1 + sigma * sigma)) - (sigma * Math.Sqrt(1 + t * t)));
        var eta = Math.Atan(Math.Tan(transformedLatitude) / Math.Cos(deltaLongitude));
        var nu = Asinh(Math.Sin(deltaLongitude) / Math.Sqrt(Math.Pow(Math.Tan(transformedLatitude), 2) + Math.Pow(Math.Cos(deltaLongitude), 2)));
        var etaPrime = eta;
        var nuPrime = nu;
        // coefficients[k − 1] is the k-th series term, a polynomial in n.
        var coefficients = new[]
        {
            0.5 * n - (2.0 / 3.0) * Math.Pow(n, 2) + (5.0 / 16.0) * Math.Pow(n, 3) + (41.0 / 180.0) * Math.Pow(n, 4),
            (13.0 / 48.0) * Math.Pow(n, 2) - (3.0 / 5.0) * Math.Pow(n, 3) + (557.0 / 1440.0) * Math.Pow(n, 4),
            (61.0 / 240.0) * Math.Pow(n, 3) - (103.0 / 140.0) * Math.Pow(n, 4),
            (49561.0 / 161280.0) * Math.Pow(n, 4),
            (34729.0 / 80640.0) * Math.Pow(n, 5),
            0.6650675310896665 * Math.Pow(n, 6)
        };

        for (var k = 1; k <= 6; k++)
        {
            etaPrime += coefficients[k - 1] * Math.Sin(2 * k * eta) * Math.Cosh(2 * k * nu);
            nuPrime += coefficients[k - 1] * Math.Cos(2 * k * eta) * Math.Sinh(2 * k * nu);
        }

        var easting = parameters.ScaleFactor * a * nuPrime;
        var northing = parameters.ScaleFactor * a * etaPrime;
        // A northing of zero or less gets 10,000,000 added, so −1,000 m becomes 9,999,000 m.
        // Easting is offset by the false easting, so the central meridian maps to 500,000.
        return (northing > 0 ? northing : 10000000.0 + northing, parameters.FalseEasting + easting);
    }

    /// <summary>
    /// Inverse of GeographicToGrid. It uses two series terms to undo the projection, then three
    /// Newton steps to recover geodetic latitude from conformal latitude. Northing is used directly
    /// as distance from the equator with no false northing removed; the grid converter checks it
    /// first with ValidateGridCoordinates.
    /// </summary>
    private static (double Latitude, double Longitude) GridToGeographic(double northing, double easting, ProjectionParameters parameters)
    {
        var e = Math.Sqrt(1 - Math.Pow(parameters.SemiMinor / parameters.SemiMajor, 2));
        var n = (parameters.SemiMajor - parameters.SemiMinor) / (parameters.SemiMajor + parameters.SemiMinor);
        var a = ComputeA(parameters.SemiMajor, n);
        var eta1 = northing / (parameters.ScaleFactor * a);
        var nu1 = (easting - parameters.FalseEasting) / (parameters.ScaleFactor * a);
        var alpha1 = (0.5 * n) - ((2.0 / 3.0) * Math.Pow(n, 2)) + ((37.0 / 96.0) * Math.Pow(n, 3)) - ((1.0 / 360.0) * Math.Pow(n, 4)) - ((81.0 / 512.0) * Math.Pow(n, 5)) + ((96199.0 / 604800.0) * Math.Pow(n, 6));
        var alpha2 = (1.0 / 48.0) * Math.Pow(n, 2) + ((1.0 / 15.0) * Math.Pow(n, 3)) - ((437.0 / 1440.0) * Math.Pow(n, 4)) + ((46.0 / 105.0) * Math.Pow(n, 5)) - ((1118711.0 / 3870720.0) * Math.Pow(n, 6));
        var etaPrime = eta1 - (alpha1 * Math.Sin(2 * eta1) * Math.Cosh(2 * nu1) + alpha2 * Math.Sin(4 * eta1) * Math.Cosh(4 * nu1));
        var nuPrime = nu1 - (alpha1 * Math.Cos(2 * eta1) * Math.Sinh(2 * nu1) + alpha2 * Math.Cos(4 * eta1) * Math.Sinh(4 * nu1));
        var deltaLongitude = Math.Atan(Math.Sinh(nuPrime) / Math.Cos(etaPrime));
        // tl is the tangent of the conformal latitude, and it also seeds the iteration for the
        // geodetic tangent.
        var tl = Math.Sin(etaPrime) / Math.Sqrt(Math.Pow(Math.Sinh(nuPrime), 2) + Math.Pow(Math.Cos(etaPrime), 2));
        var tlbar = tl;
        // The loop runs a fixed three steps with no convergence test. Each step applies Newton's
        // method to f(τ) = τ√(1+σ²) − σ√(1+τ²) − tl.
        for (var i = 0; i < 3; i++)
        {
            var sigma = Math.Sinh(e * Atanh(e * tlbar / Math.Sqrt(1 + Math.Pow(tlbar, 2))));
            var fPrime = (tlbar * Math.Sqrt(1 + Math.Pow(sigma, 2))) - (sigma * Math.Sqrt(1 + Math.Pow(tlbar, 2))) - tl;
            var fPrimePrime = ((Math.Sqrt((1 + Math.Pow(sigma, 2)) * (1 + Math.Pow(tlbar, 2))) - (sigma * tlbar)) * (1 - Math.Pow(e, 2)) * Math.Sqrt(1 + Math.Pow(tlbar, 2))) / (1 + (1 - Math.Pow(e, 2)) * Math.Pow(tlbar, 2));
            tlbar -= fPrime / fPrimePrime;
        }

        var latitudeOut = Math.Atan(tlbar) * 180 / 3.141592653589793;
        var longitudeOut = parameters.CentralMeridian + deltaLongitude * 180 / 3.141592653589793;
        return (latitudeOut, longitudeOut);
    }

    /// <summary>
    /// Both bounds are inclusive, so exactly 0, 2,000,000, 200,000 or 800,000 passes. Values
    /// outside throw ArgumentOutOfRangeException naming the argument.
    /// </summary>
    public static void ValidateGridCoordinates(double northing, double easting)
    {
        if (northing < 0 || northing > 2000000)
        {
            throw new ArgumentOutOfRangeException(nameof(northing), "Northing value is out of the valid range (0 to 2000000).");
        }

        if (easting < 200000 || easting > 800000)
        {
            throw new ArgumentOutOfRangeException(nameof(easting), "Easting value is out of the valid range (200000 to 800000).");
        }
    }

    /// <summary>
    /// Writes a plain-text report for a datum conversion and returns its path. Inputs appear
    /// exactly as typed and the height with invariant formatting. The output appears both as DMS
    /// text and as decimal degrees to eight places. outputLabel is prefixed to the output latitude
    /// and longitude labels.
    /// </summary>
    private static string WriteDatumConversionReport(string title, string outputLabel, string namePrefix, string stationName, string latitudeStr, string longitudeStr, double antennaHeight, string outputLatitude, string outputLongitude, double roundedHeight, double outputLatitudeDegrees, double outputLongitudeDegrees)
    {
        var exportPath = CreateReportPath(namePrefix);
        // StreamWriter opens in overwrite mode, so a report with the same prefix in the same
        // second replaces the earlier file. The using declaration closes the file when the method
        // returns.
        using var writer = new StreamWriter(exportPath);
        writer.WriteLine(title);
        writer.WriteLine("Vendor-aligned implementation of the datum transformation algorithms available at http://www.geodesy.inf.fi/mangenls2/");
        writer.WriteLine($"Computed {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        writer.WriteLine("*******************************************************************************");
        writer.WriteLine("=========================");
        writer.WriteLine("Station Name: " + stationName);
        writer.WriteLine("Latitude (DDM.MMSSSSSSSS): " + latitudeStr);
        writer.WriteLine("Longitude (DDM.MMSSSSSSSS): " + longitudeStr);
        writer.WriteLine("Antenna Height: " + antennaHeight.ToString(CultureInfo.InvariantCulture) + " meter(s)");
        writer.WriteLine("Output Coordinates (Vendor-aligned algorithm):");
        writer.WriteLine("=========================");
        writer.WriteLine("Station Name: " + stationName);
        writer.WriteLine(outputLabel + "Latitude (DDM.MMSSSSSSSS): " + outputLatitude);
        writer.WriteLine(outputLabel + "Longitude (DDM.MMSSSSSSSS): " + outputLongitude);
        writer.WriteLine($"Antenna Height: {roundedHeight:F3} meter(s)");
        writer.WriteLine("Decimal Degrees:");
        writer.WriteLine("=========================");
        writer.WriteLine($"Latitude: {outputLatitudeDegrees:F8}°");
        writer.WriteLine($"Longitude: {outputLongitudeDegrees:F8}°");
        return exportPath;
    }

    /// <summary>
    /// Latitude and longitude are reformatted as four-digit DMS, and the projection parameters are
    /// listed alongside the result.
    /// </summary>
    private static string WriteWgsGeographicToGridReport(string stationName, double latitude, double longitude, string datum, ProjectionParameters parameters, double northing, double easting)
    {
        var exportPath = CreateReportPath("WGSGeographicToGridInputParameters");
        using var writer = new StreamWriter(exportPath);
        writer.WriteLine("Processed Geographic to Grid Conversion Computations");
        writer.WriteLine("Vendor-aligned implementation of the datum transformation algorithms available at http://www.geodesy.inf.fi/mangenls2/");
        writer.WriteLine($"Computed {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        writer.WriteLine("*******************************************************************************");
        writer.WriteLine("=========================");
        writer.WriteLine("Station Name: " + stationName);
        writer.WriteLine("Latitude (DDM.MMSSSSSSSS): " + FormatDmsWithDigits(latitude, 4));
        writer.WriteLine("Longitude (DDM.MMSSSSSSSS): " + FormatDmsWithDigits(longitude, 4));
        writer.WriteLine("Datum: " + datum);
        writer.WriteLine($"Central Meridian: {parameters.CentralMeridian}°");
        writer.WriteLine("Output Coordinates (Vendor-aligned algorithm):");
        writer.WriteLine("=========================");
        writer.WriteLine($"Northing: {northing:F3} meter(s)");
        writer.WriteLine($"Easting: {easting:F3} meter(s)");
        writer.WriteLine("*******************************************************************************");
        writer.WriteLine("Projection Parameters:");
        writer.WriteLine($"Semi-Major Axis (a): {parameters.SemiMajor:F3} meter(s)");
        writer.WriteLine($"Semi-Minor Axis (b): {parameters.SemiMinor:F3} meter(s)");
        writer.WriteLine($"Scale Factor: {parameters.ScaleFactor}");
        writer.WriteLine($"False Easting: {parameters.FalseEasting} meter(s)");
        return exportPath;
    }

    /// <summary>
    /// Mirrors the geographic-to-grid report with input and output swapped, giving the output as
    /// both DMS and decimal degrees.
    /// </summary>
    private static string WriteWgsGridToGeographicReport(string stationName, double northing, double easting, string datum, ProjectionParameters parameters, double latitude, double longitude)
    {
        var exportPath = CreateReportPath("WGSGridToGeographicInputParameters");
        using var writer = new StreamWriter(exportPath);
        writer.WriteLine("Processed Grid to Geographic Conversion Computations");
        writer.WriteLine("Vendor-aligned implementation of the datum transformation algorithms available at http://www.geodesy.inf.fi/mangenls2/");
        writer.WriteLine($"Computed {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        writer.WriteLine("*******************************************************************************");
        writer.WriteLine("=========================");
        writer.WriteLine("Station Name: " + stationName);
        writer.WriteLine($"Northing: {northing:F3} meter(s)");
        writer.WriteLine($"Easting: {easting:F3} meter(s)");
        writer.WriteLine("Datum: " + datum);
        writer.WriteLine("Output Coordinates (Vendor-aligned algorithm):");
        writer.WriteLine("=========================");
        writer.WriteLine("Station Name: " + stationName);
        writer.WriteLine("Latitude: " + FormatDmsWithDigits(latitude, 4));
        writer.WriteLine("Longitude: " + FormatDmsWithDigits(longitude, 4));
        writer.WriteLine($"Latitude (Decimal Degrees): {latitude:F8}°");
        writer.WriteLine($"Longitude (Decimal Degrees): {longitude:F8}°");
        writer.WriteLine("*******************************************************************************");
        writer.WriteLine("Projection Parameters:");
        writer.WriteLine($"Semi-Major Axis (a): {parameters.SemiMajor:F3} meter(s)");
        writer.WriteLine($"Semi-Minor Axis (b): {parameters.SemiMinor:F3} meter(s)");
        writer.WriteLine($"Scale Factor: {parameters.ScaleFactor}");
        writer.WriteLine($"False Easting: {parameters.FalseEasting} meter(s)");
        writer.WriteLine($"Central Meridian: {parameters.CentralMeridian}°");
        return exportPath;
    }

    /// <summary>
    /// Blank or whitespace datums throw. Any other string passes, even one GetGridParameters does
    /// not list.
    /// </summary>
    private static string RequireDatum(string datum)
    {
        if (string.IsNullOrWhiteSpace(datum))
        {
            throw new InvalidOperationException("Select a Philippine datum.");
        }

        return datum;
    }

    /// <summary>
    /// Null, empty or whitespace throws FormatException. Otherwise the whole text must parse as a
    /// number, so "1.5 m" fails inside ParseInvariant.
    /// </summary>
    private static double RequireHeight(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new FormatException("Antenna height is required for datum conversion.");
        }

        return ParseInvariant(value);
    }

    private static double ParseDms(string value)
    {
        // The input must split into exactly three numeric pieces on d, m, s, °, ' or ". Every part
        // is added to the absolute degrees, and a minus sign on the degrees applies to the whole value.
        var parts = value.Trim().ToLowerInvariant().Split(['d', 'm', 's', '°', '\'', '"'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 3)
        {
            throw new ArgumentException("Invalid DMS input. Use 'DdMmS\"'.");
        }

        var degrees = ParseInvariant(parts[0]);
        var minutes = ParseInvariant(parts[1]);
        var seconds = ParseInvariant(parts[2]);
        var total = Math.Abs(degrees) + (minutes / 60d) + (seconds / 3600d);
        // The sign is read from the text rather than from degrees, so "-0d30m0s" still yields -0.5
        // even though "-0" parses to zero.
        return parts[0].TrimStart().StartsWith('-') ? -total : total;
    }

    /// <summary>
    /// Five fractional digits of seconds, formatted with the current culture through plain
    /// interpolation.
    /// </summary>
    private static string FormatDms(double value)
    {
        var (degrees, minutes, seconds) = DecomposeDms(value);
        return $"{degrees}°{minutes}'{seconds:F5}\"";
    }

    /// <summary>
    /// Same split as FormatDmsWithDigits except the sign is applied before the int cast. Seconds
    /// are left unrounded for the caller.
    /// </summary>
    private static (int Degrees, int Minutes, double Seconds) DecomposeDms(double value)
    {
        var degrees = (int)(Math.Floor(Math.Abs(value)) * Math.Sign(value));
        var minutes = (int)Math.Floor(60 * Math.Abs(value - degrees));
        var seconds = 3600 * (Math.Abs(value - degrees) - (minutes / 60d));
        return (degrees, minutes, seconds);
    }

    /// <summary>
    /// Takes every part from the absolute value and writes the sign once in front, so -0.5 becomes
    /// -0°30'0.00000". Seconds keep five fractional digits.
    /// </summary>
    private static string FormatSeconds(double value)
    {
        var wholeDegrees = (int)Math.Floor(Math.Abs(value));
        var remainingMinutes = (Math.Abs(value) - wholeDegrees) * 60d;
        var wholeMinutes = (int)Math.Floor(remainingMinutes);
        var seconds = (remainingMinutes - wholeMinutes) * 60d;
        var sign = value < 0 ? "-" : string.Empty;
        return $"{sign}{wholeDegrees}°{wholeMinutes}'{seconds:F5}\"";
    }

    /// <summary>
    /// Every name shares the same axes, whose semi-major equals Ph1992A, and a 500,000 m false
    /// easting; only the central meridian and scale factor vary. Unknown names get meridian 121 and
    /// scale 0.99995.
    /// </summary>
    private static ProjectionParameters GetGridParameters(string datum)
    {
        double centralMeridian = datum switch
        {
            "Luzon 1911" => 117,
            "Indian" => 119,
            "WGS 72" => 121,
            "WGS 84" => 123,
            "PRS 92" => 125,
            "GRS 80" => 127,
            "Clarke 1880 (RGS)" => 118,
            "Old Philippine Datum" => 117,
            "Philippine Reference Datum 1992" => 123,
            _ => 121
        };

        // Only these two names use 0.9996.
        var scaleFactor = datum is "Old Philippine Datum" or "Philippine Reference Datum 1992" ? 0.9996 : 0.99995;
        return new ProjectionParameters(6378206.4, 6356583.8, 500000, scaleFactor, centralMeridian);
    }

    /// <summary>
    /// Rectifying-radius series: semiMajor / (1 + x) times a polynomial in even powers of x. Both
    /// callers pass the third flattening n as x.
    /// </summary>
    private static double ComputeA(double semiMajor, double flattening)
    {
        return (semiMajor / (1 + flattening)) * (1 + (Math.Pow(flattening, 2) / 4) + (Math.Pow(flattening, 4) / 64) + (Math.Pow(flattening, 6) / 256) + (0.00152587890625 * Math.Pow(flattening, 8)) + (0.0007476806640625 * Math.Pow(flattening, 10)));
    }

    /// <summary>
    /// Returns the parsed number, or throws FormatException quoting the text.
    /// </summary>
    private static double ParseInvariant(string value)
    {
        if (TryParseInvariant(value, out var result))
        {
            return result;
        }

        throw new FormatException("Invalid numeric value: " + value);
    }

    /// <summary>
    /// Trims, then tries the invariant culture before the current one. "14,5" fails the invariant
    /// pass and is read as 14.5 only under a culture whose decimal separator is a comma.
    /// </summary>
    private static bool TryParseInvariant(string value, out double result)
    {
        return double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result)
            || double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out result);
    }

    /// <summary>
    /// Reports go to the temporary folder, named by the prefix followed by the local time as
    /// yyyyMMdd_HHmmss in parentheses.
    /// </summary>
    private static string CreateReportPath(string namePrefix)
    {
        var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        return Path.Combine(Path.GetTempPath(), namePrefix + "(" + timestamp + ").txt");
    }

    /// <summary>
    /// Logarithmic form of the inverse hyperbolic sine, defined for every real input.
    /// </summary>
    private static double Asinh(double value)
    {
        return Math.Log(value + Math.Sqrt(value * value + 1));
    }

    /// <summary>
    /// Logarithmic inverse hyperbolic tangent, finite only for |value| &lt; 1. Callers pass e times
    /// a sine, which stays below one.
    /// </summary>
    private static double Atanh(double value)
    {
        return 0.5 * Math.Log((1 + value) / (1 - value));
    }

    /// <summary>
    /// Axes and false easting are in metres, the scale factor applies on the central meridian, and
    /// the central meridian is in degrees east.
    /// </summary>
    private sealed record ProjectionParameters(double SemiMajor, double SemiMinor, double FalseEasting, double ScaleFactor, double CentralMeridian);
}
