/*
 * Creates coordinate annotations in a CAD drawing. One kind is a single multiline text with a
 * point's raw X and Y. The other is a geographic group: a marker point, latitude and/or longitude
 * text, and a line beside each text. For the geographic group, the selected point first becomes
 * latitude and longitude. Latitude/longitude drawings use a linear tie-point mapping; projected
 * drawings use an inverse transverse Mercator series, followed by an ellipsoid-to-ellipsoid
 * transformation when the Gauss target is chosen. The angles are then formatted, text height comes
 * from plot scale and text factor, and all entities go into the drawing in one undoable call.
 */
using CadImport;
using Localization;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models;

namespace Geometry;

/// <summary>
/// Geo-ETIQUETA 坐标标注生成器。
/// </summary>
public sealed class GeoLabelBuilder
{
    /// <summary>
    /// Instance used only for CreateMText and CreateText; the other LabelFactory helpers used here
    /// are static.
    /// </summary>
    private readonly LabelFactory labelFactory = new();

    /// <summary>
    /// 在选中点上生成坐标（X、Y）文字标注。
    /// </summary>
    public int CreatePointLabel(CadDrawing document, ScPoint selectedPoint, ScPoint labelAnchorPoint)
    {
        // Both values use three decimals and the current culture's number format. The separator
        // between them comes from StringTable.dgU().
        string content = $"X={selectedPoint.X.ToString("0.000")}{StringTable.dgU()}{selectedPoint.Y.ToString("0.000")}";

        // The MText uses the drawing's default text height. Its width is eleven times that height,
        // and it is anchored by its top-left corner at labelAnchorPoint, not at the selected
        // point.
        document.AddEntityWithUndo(labelFactory.CreateMText(
            document,
            labelAnchorPoint,
            content,
            LabelFactory.GetDefaultTextHeight(document) * 11f,
            new LabelCreationOptions(
                StringTable.aXa(),
                LabelFactory.GetDefaultTextHeight(document),
                StringTable.bHx(),
                TextAttachmentPoint.TopLeft,
                0f,
                StringTable.aXa())));

        // The constant 1 matches the single entity added above.
        return 1;
    }

    /// <summary>
    /// 在选中点上生成地理坐标标注集合。
    /// </summary>
    public GeoLabelCreationResult CreateGeoLabel(
        CadDrawing document,
        ScPoint selectedPoint,
        GeoLabelOptions options)
    {
        (double latitude, double longitude) = ConvertTargetCoordinates(selectedPoint, options);

        // Both strings are built whatever ContentMode is, so the result always carries both even
        // when only one is drawn.
        string latitudeText = FormatCoordinate(latitude, true, options.CoordinateFormat);
        string longitudeText = FormatCoordinate(longitude, false, options.CoordinateFormat);

        // Runs before any entity is built. The same StringTable.aXa() value is passed into every
        // entity and option set below.
        LabelFactory.EnsureLayer(document, StringTable.aXa(), StringTable.bHV(), false);

        // With the default option values, 1000 × 2 / 1000 gives a text height of 2 drawing units.
        float textHeight = CalculateGeoLabelTextHeight(options);

        // Everything goes into one list so the whole group is added, and undone, as a single step.
        List<ScEntity> geoLabelEntities = [];

        ScPointEntity pointEntity = new(
            selectedPoint,
            StringTable.aXa(),
            StringTable.bHx(),
            document.CurrentLineTypeName,
            document.CurrentLineWeight,
            null,
            0d);
        // The marker point carries XData tagged with StringTable.dgu() and no items.
        pointEntity.SetXData(LabelFactory.BuildXData(StringTable.dgu(), Array.Empty<CadXDataItem>()));
        geoLabelEntities.Add(pointEntity);

        // Latitude text sits right of and above the point. With height 2 and the point at (100,
        // 50), the text is left-attached at (103, 51).
        if (options.ContentMode is GeoLabelContentMode.Both or GeoLabelContentMode.LatitudeOnly)
        {
            ScDText latitudeEntity = labelFactory.CreateText(
                document,
                new ScPoint(selectedPoint.PreciseX + (textHeight * 1.5d), selectedPoint.PreciseY + (textHeight * 0.5d), 0),
                latitudeText,
                new LabelCreationOptions(
                    StringTable.aXa(),
                    textHeight,
                    StringTable.bHx(),
                    TextAttachmentPoint.Left,
                    0f,
                    StringTable.aXa()));
            geoLabelEntities.Add(latitudeEntity);

            // The horizontal line starts one text height right of the point and runs for the
            // estimated text length. For a 12-character string at height 2, that is 2 × 12 × 0.8 =
            // 19.2 units.
            geoLabelEntities.Add(CreateGeoLabelLine(
                selectedPoint.PreciseX + textHeight,
                selectedPoint.PreciseY,
                selectedPoint.PreciseX + textHeight + CalculateGeoLabelTextLength(textHeight, latitudeText),
                selectedPoint.PreciseY,
                document));
        }

        if (options.ContentMode is GeoLabelContentMode.Both or GeoLabelContentMode.LongitudeOnly)
        {
            // Longitude text is rotated 90 degrees and placed left of and below the point, at (x −
            // 0.5h, y − 1.5h).
            ScDText longitudeEntity = labelFactory.CreateText(
                document,
                new ScPoint(selectedPoint.PreciseX - (textHeight * 0.5d), selectedPoint.PreciseY - (textHeight * 1.5d), 0),
                longitudeText,
                new LabelCreationOptions(
                    StringTable.aXa(),
                    textHeight,
                    StringTable.bHx(),
                    TextAttachmentPoint.Right,
                    90f,
                    StringTable.aXa()));
            // Right/baseline justification puts the end of the rotated string at its anchor, so
            // the text runs downward from there, beside the vertical line added next.
            longitudeEntity.SetJustification(TextHorizontalJustification.Right, TextVerticalJustification.Baseline);
            geoLabelEntities.Add(longitudeEntity);

            geoLabelEntities.Add(CreateGeoLabelLine(
                selectedPoint.PreciseX,
                selectedPoint.PreciseY - textHeight,
                selectedPoint.PreciseX,
                selectedPoint.PreciseY - textHeight - CalculateGeoLabelTextLength(textHeight, longitudeText),
                document));
        }

        // The count includes the marker point. Both modes give 5 entities; LatitudeOnly or
        // LongitudeOnly gives 3 (point, text and line).
        document.AddEntitiesWithUndo(geoLabelEntities, StringTable.dgV());
        return new GeoLabelCreationResult(
            geoLabelEntities.Count,
            latitudeText,
            longitudeText);
    }

    /// <summary>
    /// Picks the conversion path from the options and returns degrees as (latitude, longitude).
    /// </summary>
    private static (double Latitude, double Longitude) ConvertTargetCoordinates(
        ScPoint selectedPoint,
        GeoLabelOptions options)
    {
        // Drawings already in latitude/longitude units skip the projection maths and the Gauss
        // step entirely.
        if (options.DrawingCoordinateSystem == GeoLabelDrawingCoordinateSystem.LatitudeLongitude)
            return ConvertFromLatitudeLongitudeDrawing(selectedPoint, options);

        // Drawing X is treated as easting and drawing Y as northing.
        ProjectionZone zone = ResolveProjectedZone(options.Zone);
        (double latitude, double longitude) = ConvertUtmToLatLon(
            selectedPoint.PreciseX,
            selectedPoint.PreciseY,
            zone);

        // The Gauss step only runs after the projected-coordinate inverse, and it overwrites both
        // values in place.
        if (options.TargetCoordinateSystem == GeoLabelTargetCoordinateSystem.Gauss)
            ConvertLatLonToGauss(ref latitude, ref longitude);

        return (latitude, longitude);
    }

    private static (double Latitude, double Longitude) ConvertFromLatitudeLongitudeDrawing(
        ScPoint selectedPoint,
        GeoLabelOptions options)
    {
        // Unparsable tie-point offsets fall back to 20 000. Unparsable tie-point angles become 0,
        // as ParseCoordinate returns.
        double tiePointNorthing = ParseDouble(options.TiePointNorthing, 20_000);
        double tiePointEasting = ParseDouble(options.TiePointEasting, 20_000);
        double tiePointLatitude = ParseCoordinate(options.TiePointLatitude);
        double tiePointLongitude = ParseCoordinate(options.TiePointLongitude);
        double parallelConstant = ParseDouble(options.ParallelConstant, 1);
        double meridianConstant = ParseDouble(options.MeridianConstant, 1);
        // A zero constant is replaced by 1, so the divisions below never divide by zero.
        if (Math.Abs(parallelConstant) < double.Epsilon)
            parallelConstant = 1;
        if (Math.Abs(meridianConstant) < double.Epsilon)
            meridianConstant = 1;

        // Drawing offsets are divided by the constant and by 3600, treating units per arc-second.
        // Example: Y = 20 360, tie northing 20 000, constant 1 gives 360 / 3600 = 0.1 degrees
        // added to the tie latitude.
        double latitude = tiePointLatitude + ((selectedPoint.PreciseY - tiePointNorthing) / parallelConstant / 3600d);
        double longitude = tiePointLongitude + ((selectedPoint.PreciseX - tiePointEasting) / meridianConstant / 3600d);
        return (latitude, longitude);
    }

    private static ProjectionZone ResolveProjectedZone(string? zone)
    {
        // The zone string is compared against StringTable entries to choose a central meridian in
        // degrees. Anything matching none of them falls to 121.
        int centralMeridian = zone switch
        {
            _ when zone == StringTable.byw() => 117,
            _ when zone == StringTable.byx() => 119,
            _ when zone == StringTable.byZ() => 121,
            _ when zone == StringTable.byY() => 123,
            _ when zone == StringTable.byX() => 125,
            _ when zone == StringTable.byy() => 127,
            _ when zone == StringTable.byz() => 118,
            _ => 121
        };

        // Only the central meridian varies. The axes, scale factor 0.99995 and false easting 500
        // 000 are fixed, and no false northing is stored.
        return new ProjectionZone(
            6_378_206.4,
            6_356_583.8,
            0.99995,
            500_000,
            centralMeridian);
    }

    /// <summary>
    /// Inverts the transverse Mercator projection with a tenth-order series in n, then refines
    /// latitude with three Newton steps.
    /// </summary>
    private static (double Latitude, double Longitude) ConvertUtmToLatLon(double easting, double northing, ProjectionZone zone)
    {
        // First eccentricity from the two semi-axes, e = sqrt(1 − (b/a)²).
        double eccentricity = Math.Sqrt(1 - Math.Pow(zone.SemiMinorAxis / zone.SemiMajorAxis, 2));
        // Third flattening n = (a − b)/(a + b); every series below is a power series in it.
        double n = (zone.SemiMajorAxis - zone.SemiMinorAxis) / (zone.SemiMajorAxis + zone.SemiMinorAxis);
        // Rectifying radius: a/(1 + n) times a series in even powers of n.
        double a = (zone.SemiMajorAxis / (1 + n)) *
                   (1 + (Math.Pow(n, 2) / 4) + (Math.Pow(n, 4) / 64) + (Math.Pow(n, 6) / 256) +
                    (25 * Math.Pow(n, 8) / 16384) + (49 * Math.Pow(n, 10) / 65536));

        // Northing and shifted easting are normalised by scale factor times rectifying radius,
        // giving the dimensionless coordinates the series works on.
        double psi = northing / (zone.ScaleFactor * a);
        double psiPrime = (easting - zone.FalseEasting) / (zone.ScaleFactor * a);

        // dTmp1 to dTmp6 are the inverse-series coefficients for the sine/hyperbolic terms of
        // orders 2 to 12. They depend only on n.
        double dTmp1 =
            (0.5 * n) -
            (2d / 3d * Math.Pow(n, 2)) +
            (37d / 96d * Math.Pow(n, 3)) -
            (1d / 360d * Math.Pow(n, 4)) -
            (81d / 512d * Math.Pow(n, 5)) +
            (96199d / 604800d * Math.Pow(n, 6)) -
            (5406467d / 38707200d * Math.Pow(n, 7)) +
            (7944359d / 67737600d * Math.Pow(n, 8)) -
            (7378753d / 97542144d * Math.Pow(n, 9)) +
            (0.031220110524583594d * Math.Pow(n, 10));

        double dTmp2 =
            (1d / 48d * Math.Pow(n, 2)) +
            (1d / 15d * Math.Pow(n, 3)) -
            (437d / 1440d * Math.Pow(n, 4)) +
            (46d / 105d * Math.Pow(n, 5)) -
            (1118711d / 3870720d * Math.Pow(n, 6)) +
            (51841d / 1209600d * Math.Pow(n, 7)) +
            (0.07104472954787625d * Math.Pow(n, 8)) -
            (115295683d / 1397088000d * Math.Pow(n, 9)) +
            (0.10655334542825998d * Math.Pow(n, 10));

        double dTmp3 =
            (17d / 480d * Math.Pow(n, 3)) -
            (37d / 840d * Math.Pow(n, 4)) -
            (209d / 4480d * Math.Pow(n, 5)) +
            (0.06138668430335097d * Math.Pow(n, 6)) +
            (0.15952069210207231d * Math.Pow(n, 7)) -
            (0.3639893916847042d * Math.Pow(n, 8)) +
            (0.26628241074442655d * Math.Pow(n, 9)) -
            (0.04074740799829801d * Math.Pow(n, 10));

        double dTmp4 =
            (4397d / 161280d * Math.Pow(n, 4)) -
            (11d / 504d * Math.Pow(n, 5)) -
            (830251d / 7257600d * Math.Pow(n, 6)) +
            (466511d / 2494800d * Math.Pow(n, 7)) +
            (324154477d / 7664025600d * Math.Pow(n, 8)) -
            (937932223d / 3891888000d * Math.Pow(n, 9)) -
            (0.017036401873367607d * Math.Pow(n, 10));

        double dTmp5 =
            (4583d / 161280d * Math.Pow(n, 5)) -
            (108847d / 3991680d * Math.Pow(n, 6)) -
            (8005831d / 63866880d * Math.Pow(n, 7)) +
            (22894433d / 124540416d * Math.Pow(n, 8)) +
            (0.20204924280973116d * Math.Pow(n, 9)) -
            (0.5153270518502853d * Math.Pow(n, 10));

        double dTmp6 =
            (20648693d / 638668800d * Math.Pow(n, 6)) -
            (16363163d / 518918400d * Math.Pow(n, 7)) -
            (2204645983d / 12915302400d * Math.Pow(n, 8)) +
            (0.2501531511367821d * Math.Pow(n, 9)) +
            (0.3279611048084538d * Math.Pow(n, 10));

        // latRadians and lonRadians are the normalised coordinates after subtracting the series
        // terms. They are not yet geographic angles.
        double latRadians =
            psi -
            (dTmp1 * Math.Sin(2 * psi) * Math.Cosh(2 * psiPrime)) -
            (dTmp2 * Math.Sin(4 * psi) * Math.Cosh(4 * psiPrime)) -
            (dTmp3 * Math.Sin(6 * psi) * Math.Cosh(6 * psiPrime)) -
            (dTmp4 * Math.Sin(8 * psi) * Math.Cosh(8 * psiPrime)) -
            (dTmp5 * Math.Sin(10 * psi) * Math.Cosh(10 * psiPrime)) -
            (dTmp6 * Math.Sin(12 * psi) * Math.Cosh(12 * psiPrime));

        double lonRadians =
            psiPrime -
            (dTmp1 * Math.Cos(2 * psi) * Math.Sinh(2 * psiPrime)) -
            (dTmp2 * Math.Cos(4 * psi) * Math.Sinh(4 * psiPrime)) -
            (dTmp3 * Math.Cos(6 * psi) * Math.Sinh(6 * psiPrime)) -
            (dTmp4 * Math.Cos(8 * psi) * Math.Sinh(8 * psiPrime)) -
            (dTmp5 * Math.Cos(10 * psi) * Math.Sinh(10 * psiPrime)) -
            (dTmp6 * Math.Cos(12 * psi) * Math.Sinh(12 * psiPrime));

        // Longitude difference from the central meridian, in radians, added to CentralMeridian
        // below.
        double phiStar = Math.Atan(Math.Sinh(lonRadians) / Math.Cos(latRadians));
        // Tangent of the conformal latitude. It is both the target value and the starting guess
        // for the Newton steps.
        double tauPrime = Math.Sin(latRadians) / Math.Sqrt(Math.Pow(Math.Sinh(lonRadians), 2) + Math.Pow(Math.Cos(latRadians), 2));
        // Each step computes the conformal tangent implied by the current guess. dTmp8 is its
        // difference from tauPrime and dTmp9 is the derivative, so the guess moves by
        // −dTmp8/dTmp9.
        double dTmp7 = Math.Sinh(eccentricity * ArcTanh(eccentricity * tauPrime / Math.Sqrt(1 + Math.Pow(tauPrime, 2))));
        double dTmp8 = (tauPrime * Math.Sqrt(1 + Math.Pow(dTmp7, 2))) - (dTmp7 * Math.Sqrt(1 + Math.Pow(tauPrime, 2))) - tauPrime;
        double dTmp9 =
            (Math.Sqrt((1 + Math.Pow(dTmp7, 2)) * (1 + Math.Pow(tauPrime, 2))) - (dTmp7 * tauPrime)) *
            (1 - Math.Pow(eccentricity, 2)) *
            Math.Sqrt(1 + Math.Pow(tauPrime, 2)) /
            (1 + ((1 - Math.Pow(eccentricity, 2)) * Math.Pow(tauPrime, 2)));

        // The second and third steps repeat the same update. There is no convergence test; exactly
        // three steps run.
        double dTauI1Prime = tauPrime - dTmp8 / dTmp9;
        double dTmpA7 = Math.Sinh(eccentricity * ArcTanh(eccentricity * dTauI1Prime / Math.Sqrt(1 + Math.Pow(dTauI1Prime, 2))));
        double dTmpA8 = (dTauI1Prime * Math.Sqrt(1 + Math.Pow(dTmpA7, 2))) - (dTmpA7 * Math.Sqrt(1 + Math.Pow(dTauI1Prime, 2))) - tauPrime;
        double dTmpA9 =
            (Math.Sqrt((1 + Math.Pow(dTmpA7, 2)) * (1 + Math.Pow(dTauI1Prime, 2))) - (dTmpA7 * dTauI1Prime)) *
            (1 - Math.Pow(eccentricity, 2)) *
            Math.Sqrt(1 + Math.Pow(dTauI1Prime, 2)) /
            (1 + ((1 - Math.Pow(eccentricity, 2)) * Math.Pow(dTauI1Prime, 2)));
        double dTauI2Prime = dTauI1Prime - dTmpA8 / dTmpA9;

        double dTmpB7 = Math.Sinh(eccentricity * ArcTanh(eccentricity * dTauI2Prime / Math.Sqrt(1 + Math.Pow(dTauI2Prime, 2))));
        double dTmpB8 = (dTauI2Prime * Math.Sqrt(1 + Math.Pow(dTmpB7, 2))) - (dTmpB7 * Math.Sqrt(1 + Math.Pow(dTauI2Prime, 2))) - tauPrime;
        double dTmpB9 =
            (Math.Sqrt((1 + Math.Pow(dTmpB7, 2)) * (1 + Math.Pow(dTauI2Prime, 2))) - (dTmpB7 * dTauI2Prime)) *
            (1 - Math.Pow(eccentricity, 2)) *
            Math.Sqrt(1 + Math.Pow(dTauI2Prime, 2)) /
            (1 + ((1 - Math.Pow(eccentricity, 2)) * Math.Pow(dTauI2Prime, 2)));

        double dTauI3Prime = dTauI2Prime - dTmpB8 / dTmpB9;
        // CentralMeridian is in degrees, so only the offset is converted from radians.
        double longitude = zone.CentralMeridian + (phiStar * 180d / Math.PI);
        double latitude = Math.Atan(dTauI3Prime) * 180d / Math.PI;

        return (latitude, longitude);
    }

    /// <summary>
    /// Converts geodetic degrees on one ellipsoid to Cartesian coordinates, applies shifts, small
    /// rotations and a scale, and converts back on a second ellipsoid. Both ref arguments are
    /// overwritten.
    /// </summary>
    private static void ConvertLatLonToGauss(ref double latitude, ref double longitude)
    {
        double latRadians = latitude * Math.PI / 180d;
        double lonRadians = longitude * Math.PI / 180d;
        // These axis and flattening values must stay consistent with ResolveProjectedZone. 1 − 6
        // 356 583.8 / 6 378 206.4 gives the same flattening of about 0.00339.
        const double semiMajorAxis = 6_378_206.4d;
        const double ellipsoidicity = 0.0033900753040885176d;
        double esquared = (2 * ellipsoidicity) - Math.Pow(ellipsoidicity, 2);
        double nu = semiMajorAxis / Math.Sqrt(1d - (esquared * Math.Sin(latRadians) * Math.Sin(latRadians)));
        // Cartesian coordinates with ellipsoidal height taken as zero.
        double dX = nu * Math.Cos(latRadians) * Math.Cos(lonRadians);
        double dY = nu * Math.Cos(latRadians) * Math.Sin(lonRadians);
        double dZ = nu * (1d - esquared) * Math.Sin(latRadians);

        // Shifts are in metres and rotations in radians. dDs is the scale factor 1 − 1.06 × 10⁻⁶.
        const double dDx = -127.62d;
        const double dDy = -67.24d;
        const double dDz = -47.04d;
        double drx = 1.4874083736440565e-05d;
        double dry = -2.377041478480055e-05d;
        double drz = -7.650359887908477e-06d;
        const double dDs = 1 - 0.00000106d;

        // Small-angle rotation form: each axis mixes in the other two multiplied by the rotation
        // angles, then is scaled and shifted.
        double dXKrasovsky = (dDs * (dX + (dY * drz) - (dZ * dry))) + dDx;
        double dYKrasovsky = (dDs * ((-dX * drz) + dY + (dZ * drx))) + dDy;
        double dZKrasovsky = (dDs * ((dX * dry) - (dY * drx) + dZ)) + dDz;

        const double semiMajorAxisKrassovsky = 6_378_137d;
        const double ellipsoidicityKrassovsky = 0.0033528106647474805d;
        double semiMinorAxisKrassovsky = semiMajorAxisKrassovsky * (1d - ellipsoidicityKrassovsky);
        double esquaredKrassovsky = (2 * ellipsoidicityKrassovsky) - Math.Pow(ellipsoidicityKrassovsky, 2);
        // Converts back to geodetic coordinates in closed form, using a parametric-latitude
        // estimate without iteration.
        double hypotenuse = Math.Sqrt(Math.Pow(dXKrasovsky, 2) + Math.Pow(dYKrasovsky, 2));
        double arc = Math.Atan2(dZKrasovsky * semiMajorAxisKrassovsky, hypotenuse * semiMinorAxisKrassovsky);

        longitude = Math.Atan2(dYKrasovsky, dXKrasovsky) * 180d / Math.PI;
        latitude = Math.Atan2(
            dZKrasovsky + ((esquaredKrassovsky / (1d - esquaredKrassovsky)) * semiMinorAxisKrassovsky * Math.Pow(Math.Sin(arc), 3d)),
            hypotenuse - (esquaredKrassovsky * semiMajorAxisKrassovsky * Math.Pow(Math.Cos(arc), 3d))) * 180d / Math.PI;

        // Both results are rounded to eight decimal places of a degree.
        latitude = Math.Round(latitude, 8);
        longitude = Math.Round(longitude, 8);
    }

    private static string FormatCoordinate(
        double value,
        bool isLatitude,
        GeoLabelCoordinateFormat coordinateFormat)
    {
        // Zero counts as north or east.
        string suffix = isLatitude
            ? value >= 0 ? "°N" : "°S"
            : value >= 0 ? "°E" : "°W";
        double absValue = Math.Abs(value);

        // Decimal output uses six decimals in the current culture's number format.
        if (coordinateFormat == GeoLabelCoordinateFormat.DecimalDegrees)
            return $"{absValue.ToString("0.000000")}°{suffix}";

        // Truncates to degrees, then minutes. Example: 23.5125 gives 23 degrees, 0.5125 × 60 =
        // 30.75, so 30 minutes and 0.75 × 60 = 45.0 seconds.
        int degrees = (int)absValue;
        double minutesAndSeconds = (absValue - degrees) * 60;
        int minutes = (int)minutesAndSeconds;
        double seconds = (minutesAndSeconds - minutes) * 60;
        return $"{degrees}°{minutes}'{seconds.ToString("0.0")}\"{suffix}";
    }

    private static double ParseDouble(string value, double fallback)
    {
        // Invariant culture is tried first, then the current culture. With Float style, "1,5"
        // fails invariant parsing but can succeed under a comma-decimal culture. A null string
        // returns the fallback.
        return double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double result)
               || double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out result)
            ? result
            : fallback;
    }

    private static double ParseCoordinate(string value)
    {
        // A plain decimal number is returned as-is, so signed decimal degrees need no further
        // handling.
        if (double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double directValue)
            || double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out directValue))
        {
            return directValue;
        }

        string normalized = value.Trim().ToUpperInvariant();
        // The sign comes from an S or W anywhere in the text, or a leading minus.
        bool isNegative = normalized.Contains('S') ||
                          normalized.Contains('W') ||
                          normalized.StartsWith("-", StringComparison.Ordinal);
        // Degree signs, hemisphere suffixes, apostrophes and the two StringTable tokens all become
        // spaces. The remaining tokens are then split out.
        string[] parts = normalized
            .Replace("°N", " ", StringComparison.OrdinalIgnoreCase)
            .Replace("°S", " ", StringComparison.OrdinalIgnoreCase)
            .Replace("°E", " ", StringComparison.OrdinalIgnoreCase)
            .Replace("°W", " ", StringComparison.OrdinalIgnoreCase)
            .Replace("°", " ", StringComparison.OrdinalIgnoreCase)
            .Replace(StringTable.BBt(), " ")
            .Replace("'", " ", StringComparison.OrdinalIgnoreCase)
            .Replace(StringTable.BBK(), " ")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // With fewer than three tokens, or any of the first three not numeric, this returns
        // directValue, which the failed TryParse calls left at 0.
        if (parts.Length < 3 ||
            !double.TryParse(parts[0].Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double degrees) ||
            !double.TryParse(parts[1].Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double minutes) ||
            !double.TryParse(parts[2].Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double seconds))
        {
            return directValue;
        }

        // Degrees use their absolute value, so the sign is applied once. Example: 12, 30, 36 with
        // S gives −(12 + 0.5 + 0.01) = −12.51.
        double parsedValue = Math.Abs(degrees) + (minutes / 60d) + (seconds / 3600d);
        return isNegative ? -parsedValue : parsedValue;
    }

    private static float CalculateGeoLabelTextHeight(GeoLabelOptions options)
    {
        // Plot scale defaults to 1000 and text factor to 2. The result is floored at 0.001 so text
        // never gets zero height.
        double plotScale = ParsePositiveDouble(options.PlotScale, 1000);
        double textScale = ParsePositiveDouble(options.TextFactor, 2d);
        return (float)Math.Max((plotScale * textScale) / 1000d, 0.001d);
    }

    private static double CalculateGeoLabelTextLength(double textHeight, string text)
    {
        // A width estimate of 0.8 text heights per character, not a measured font width.
        return textHeight * text.Length * 0.8d;
    }

    private static ScLine CreateGeoLabelLine(
        double startX,
        double startY,
        double endX,
        double endY,
        CadDrawing document)
    {
        // Lines lie at Z = 0 and use the drawing's current line type and weight, like the marker
        // point.
        return new ScLine(
            new ScPoint(startX, startY, 0),
            new ScPoint(endX, endY, 0),
            StringTable.aXa(),
            StringTable.bHx(),
            document.CurrentLineTypeName,
            document.CurrentLineWeight);
    }

    /// <summary>
    /// Projection parameters for ConvertUtmToLatLon. Axes and false easting are in metres,
    /// CentralMeridian is in degrees.
    /// </summary>
    private sealed record ProjectionZone(
        double SemiMajorAxis,
        double SemiMinorAxis,
        double ScaleFactor,
        double FalseEasting,
        double CentralMeridian);

    private static double ParsePositiveDouble(string value, double fallback)
    {
        double parsedValue = ParseDouble(value, fallback);
        // Zero, negative, NaN and infinite values all fall back.
        return double.IsFinite(parsedValue) && parsedValue > 0 ? parsedValue : fallback;
    }

    private static double ArcTanh(double x)
    {
        // Needs |x| < 1. The callers pass e × τ / sqrt(1 + τ²), whose magnitude stays below e,
        // which is below 1.
        return Math.Log((1 + x) / (1 - x)) / 2;
    }
}
