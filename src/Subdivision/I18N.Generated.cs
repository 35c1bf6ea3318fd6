/*
 * Computes plane bearings and distances between two easting/northing points and turns them into
 * display text and degree-minute-second values. Measure is the main path. It takes the raw length
 * from Distance and the clockwise-from-north azimuth from Bearing, and lets an optional corrected
 * segment override either one. It then formats the azimuth as quadrant text and the length with a
 * precision read from the settings dictionary. Both the bearing text and the DMS values fold an
 * azimuth into a quadrant angle of at most 90 degrees, with direction labels taken from the string
 * table. NormalizeAngle brings angles into range first, and settings are parsed through
 * FormattingCulture, which is the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Services.Survey;
using R = Localization.StringTable;

namespace Subdivision;

public static class GeoMath
{
    public const string DmsPattern = "DD°MM'";
    private const string DegreeSymbol = "\u00b0";
    public static BearingDistance Measure(ScPoint start, ScPoint end, IReadOnlyDictionary<string, string> settings, LdcCorrectedSegmentData? correction = default) => Measure(start.PreciseX, start.PreciseY, end.PreciseX, end.PreciseY, settings, correction);

    public static BearingDistance Measure(double startEasting, double startNorthing, double endEasting, double endNorthing, IReadOnlyDictionary<string, string> settings, LdcCorrectedSegmentData? correction = default)
    {
        var distance = Distance(startEasting, startNorthing, endEasting, endNorthing);
        var azimuth = Bearing(startEasting, startNorthing, endEasting, endNorthing);
        if (correction.HasValue)
        {
            var correctedSegment = correction.GetValueOrDefault();

            if (correctedSegment.HasDistanceCorrection)
            {
                distance = correctedSegment.Distance;
            }

            // The corrected azimuth is used only after ResolveBearing orients it. If it points
            // more than 90 degrees away from the computed start-to-end direction, it is turned by
            // 180, so a correction azimuth stated for the opposite direction matches this
            // segment's direction.
            if (correctedSegment.HasBearingCorrection && correctedSegment.Bearing != null)
            {
                azimuth = ResolveBearing(correctedSegment.Bearing.Azimuth, azimuth);
            }
        }
        // Distance is rounded only in the text; the numeric Distance member keeps full precision.
        var distanceDecimals = ReadPrecision(settings);

        return new BearingDistance(
            distance,
            azimuth,
            FormatQuadrantBearing(azimuth, settings),
            FormatRounded(distance, distanceDecimals)
        );
    }

    public static double Distance(ScPoint start, ScPoint end) =>
        Distance(start.PreciseX, start.PreciseY, end.PreciseX, end.PreciseY);

    public static double Distance(double startEasting, double startNorthing, double endEasting, double endNorthing)
    {
        var deltaEasting = endEasting - startEasting;
        var deltaNorthing = endNorthing - startNorthing;
        return Math.Sqrt((deltaEasting * deltaEasting) + (deltaNorthing * deltaNorthing));
    }

    public static double Bearing(ScPoint start, ScPoint end) =>
        Bearing(start.PreciseX, start.PreciseY, end.PreciseX, end.PreciseY);

    /// <summary>
    /// Atan2 gets the easting difference first and the northing difference second, so the angle is
    /// measured clockwise from north. A step of (dE 0, dN -1) gives 180; (dE -1, dN 0) gives -90,
    /// which NormalizeAngle turns into 270. Coincident points give 0.
    /// </summary>
    public static double Bearing(double startEasting, double startNorthing, double endEasting, double endNorthing)
    {
        var deltaEasting = endEasting - startEasting;
        var deltaNorthing = endNorthing - startNorthing;
        var azimuth = Math.Atan2(deltaEasting, deltaNorthing) * 180.0 / Math.PI;
        return NormalizeAngle(azimuth);
    }

    public static double RotateBearing(double azimuth, ScPoint start, ScPoint end) =>
        ResolveBearing(azimuth, Bearing(start, end));

    /// <summary>
    /// Compares directions without regard to orientation, because AngularDifference treats opposite
    /// azimuths as equal; the default tolerance is 5 degrees.
    /// </summary>
    public static bool IsWithinTolerance(double azimuth, ScPoint start, ScPoint end, double toleranceDegrees = 5.0) =>
        AngularDifference(Bearing(start, end), azimuth) <= toleranceDegrees;

    public static bool IsWithinTolerance(double azimuth, double candidateAzimuth, double toleranceDegrees = 5.0) =>
        AngularDifference(candidateAzimuth, azimuth) <= toleranceDegrees;

    /// <summary>
    /// The result lies between 0 and 90 because the last step also measures against the reverse
    /// direction. For 10 and 190 the first delta is 180, which becomes min(180, 0) = 0, so the two
    /// lines count as parallel.
    /// </summary>
    public static double AngularDifference(double firstAzimuth, double secondAzimuth)
    {
        var delta = Math.Abs(NormalizeAngle(firstAzimuth) - NormalizeAngle(secondAzimuth)) % 360.0;
        if (delta > 180.0)
            delta = 360.0 - delta;
        return Math.Min(delta, Math.Abs(180.0 - delta));
    }
    public static double ResolveBearing(double referenceAzimuth, double candidateAzimuth)
    {
        var refAzimuth = NormalizeAngle(referenceAzimuth);
        var candidate = NormalizeAngle(candidateAzimuth);
        // Gives the smallest angle between the two azimuths, from 0 to 180. Adding 540 keeps the
        // left operand of % positive, since both inputs are already in [0, 360). Example:
        // reference 10 and candidate 200 give (10 - 200 + 540) % 360 = 350, minus 180 is 170,
        // which is above 90, so 190 is returned.
        var delta = Math.Abs((refAzimuth - candidate + 540.0) % 360.0 - 180.0);

        return delta > 90.0 ? NormalizeAngle(refAzimuth + 180.0) : refAzimuth;
    }


    /// <summary>
    /// An azimuth within 1e-07 of 90, 180 or 270 returns a single table string. Otherwise the angle
    /// is measured from the nearer of 0/360 or 180. Example: 135 falls in the second branch and
    /// formats 180 - 135 = 45 between R.bPK() and R.bPJ(). Degrees and minutes come from
    /// FormatDegreeMinutes with the setting under key R.Bnb().
    /// </summary>
    public static string FormatQuadrantBearing(double azimuth, IReadOnlyDictionary<string, string> settings)
    {
        var normalizedAzimuth = NormalizeAngle(azimuth);

        if (normalizedAzimuth < 90.0 - 1e-07)
            return $"{R.bPi()}{FormatDegreeMinutes(normalizedAzimuth, settings, R.Bnb())}{R.bPJ()}";

        if (Math.Abs(normalizedAzimuth - 90.0) <= 1e-07)
            return R.bPj();

        if (normalizedAzimuth < 180.0 - 1e-07)
            return $"{R.bPK()}{FormatDegreeMinutes(180.0 - normalizedAzimuth, settings, R.Bnb())}{R.bPJ()}";

        if (Math.Abs(normalizedAzimuth - 180.0) <= 1e-07)
            return R.bPk();

        if (normalizedAzimuth < 270.0 - 1e-07)
            return $"{R.bPK()}{FormatDegreeMinutes(normalizedAzimuth - 180.0, settings, R.Bnb())}{R.bPL()}";

        if (Math.Abs(normalizedAzimuth - 270.0) <= 1e-07)
            return R.bPl();

        return $"{R.bPi()}{FormatDegreeMinutes(360.0 - normalizedAzimuth, settings, R.Bnb())}{R.bPL()}";
    }

    public static DegreeMinuteSecond MeasureDms(ScPoint start, ScPoint end, bool squareSeconds = true) =>
        MeasureDms(start.PreciseX, start.PreciseY, end.PreciseX, end.PreciseY, squareSeconds);

    public static DegreeMinuteSecond MeasureDms(double startEasting, double startNorthing, double endEasting, double endNorthing, bool squareSeconds = true)
    {
        var deltaEasting = endEasting - startEasting;
        var deltaNorthing = endNorthing - startNorthing;
        // Coincident points (within 1e-12 on both axes) skip Atan2 and take the 0-azimuth result
        // from QuadrantToDms.
        if (Math.Abs(deltaEasting) <= 1e-12 && Math.Abs(deltaNorthing) <= 1e-12)
            return QuadrantToDms(0.0, squareSeconds);

        // Each label is chosen by the sign of its difference, with zero counting as non-negative.
        // The absolute differences give an angle from 0 to 90 measured from the northing axis.
        var ns = deltaNorthing < 0.0 ? R.BBT() : R.aHG();
        var ew = deltaEasting < 0.0 ? R.BBp() : R.aHg();
        var angle = Math.Atan2(Math.Abs(deltaEasting), Math.Abs(deltaNorthing)) * 180.0 / Math.PI;
        return ComposeBearingData(ns, angle, ew, squareSeconds);
    }

    public static string FormatDegreeMinutes(double angle, IReadOnlyDictionary<string, string> settings, string settingKey)
    {
        // The unit text comes from the setting named by settingKey, falling back to R.bPM(). It
        // passes through StripSymbols before the substring checks below.
        var angleUnit = StripSymbols(ResolveOptionalSetting(settings, settingKey, R.bPM()));
        var showSeconds = angleUnit.IndexOf(R.CDc(), StringComparison.OrdinalIgnoreCase) >= 0;
        var isDecimalUnit =
            angleUnit.IndexOf(R.CDD(), StringComparison.OrdinalIgnoreCase) >= 0 ||
            angleUnit.Contains('.', StringComparison.Ordinal);
        // Decimal mode prints the angle unrounded with angle.ToString(), which has no culture
        // argument and so follows the current culture.
        if (isDecimalUnit)
            return $"{angle.ToString()}{R.X()}";

        // The cast truncates toward zero, which equals the floor for the non-negative quadrant
        // angles that the callers pass.
        var degree = (int)angle;
        var decimalPart = angle - degree;

        if (showSeconds)
        {
            var minutesWithFraction = decimalPart * 60.0;
            var minute = (int)minutesWithFraction;
            var second = (int)Math.Round((minutesWithFraction - minute) * 60.0);
            // Rounded seconds can reach 60 and must carry upward. Example: 45.99999 gives 59.9994
            // minutes, so minute is 59 and second is round(59.964) = 60. That becomes second 0 and
            // minute 60, then minute 0 and degree 46.
            if (second >= 60)
            {
                second = 0;
                minute++;
            }
            if (minute >= 60)
            {
                minute = 0;
                degree++;
            }
            return $"{degree.ToString()}{R.X()}{minute.ToString()}{R.Y()}{second.ToString()}{R.BBK()}";
        }
        else
        {
            // Without seconds the minutes are rounded directly. For 12.9999, round(59.994) = 60,
            // which carries to degree 13 and minute 0.
            var minute = (int)Math.Round(decimalPart * 60.0);
            if (minute >= 60)
            {
                degree += minute / 60;
                minute %= 60;
            }
            return $"{degree.ToString()}{R.X()}{minute.ToString()}{R.Y()}";
        }
    }

    /// <summary>
    /// squareSeconds chooses between whole minutes, with seconds fixed at 0, and whole seconds.
    /// Both modes round half to even and carry any overflow into the next unit.
    /// </summary>
    private static DegreeMinuteSecond ComposeBearingData(string ns, double angle, string ew, bool squareSeconds = true)
    {
        var degree = (int)Math.Floor(angle);
        var minutesWithFraction = (angle - degree) * 60.0;

        if (!squareSeconds)
        {
            // ToEven sends a half-minute to the even neighbour: 30.5 minutes becomes 30, and 31.5
            // becomes 32.
            var minute = (int)Math.Round(minutesWithFraction, MidpointRounding.ToEven);
            if (minute >= 60)
            {
                minute -= 60;
                degree++;
            }

            return new DegreeMinuteSecond(ns, degree, minute, 0, ew);
        }

        // Minutes are floored here rather than rounded, so the remainder is exactly the fractional
        // part that feeds the seconds.
        var minuteAutoCad = (int)Math.Floor(minutesWithFraction);
        var second = (int)Math.Round((minutesWithFraction - minuteAutoCad) * 60.0, MidpointRounding.ToEven);
        if (second >= 60)
        {
            second -= 60;
            minuteAutoCad++;
        }

        if (minuteAutoCad >= 60)
        {
            minuteAutoCad -= 60;
            degree++;
        }

        return new DegreeMinuteSecond(ns, degree, minuteAutoCad, second, ew);
    }

    public static DegreeMinuteSecond QuadrantToDms(double angle, bool squareSeconds = true)
    {
        var normalizedAngle = NormalizeAngle(angle);
        string ns;
        string ew;
        double quadrantAngle;

        // The bounds are inclusive, so 90 stays in the first branch with a quadrant angle of 90,
        // 180 lands in the second with 0, and 270 in the third with 90. An input of 360 has
        // already been normalized to 0.
        if (normalizedAngle <= 90.0)
        {
            ns = R.aHG();
            ew = R.aHg();
            quadrantAngle = normalizedAngle;
        }
        else if (normalizedAngle <= 180.0)
        {
            ns = R.BBT();
            ew = R.aHg();
            quadrantAngle = 180.0 - normalizedAngle;
        }
        else if (normalizedAngle <= 270.0)
        {
            ns = R.BBT();
            ew = R.BBp();
            quadrantAngle = normalizedAngle - 180.0;
        }
        else
        {
            ns = R.aHG();
            ew = R.BBp();
            quadrantAngle = 360.0 - normalizedAngle;
        }

        return ComposeBearingData(ns, quadrantAngle, ew, squareSeconds);
    }
    public static string FormatRounded(double value, int decimals)
    {
        // Decimals outside 0 to 10 are clamped. The value is first rounded as a double to one
        // extra place. It is then converted through its invariant string to decimal and rounded
        // half to even at the target place. Example with 2 decimals: 2.345 stays 2.345 after the
        // first step, and decimal rounding gives 2.34.
        decimals = Math.Clamp(decimals, 0, 10);
        var rounded = Math.Round(value, decimals + 1);
        var rounder = decimal.Parse(rounded.ToString(FormattingCulture), FormattingCulture);
        return decimal.Round(rounder, decimals, MidpointRounding.ToEven).ToString(FormattingCulture);
    }

    /// <summary>
    /// Key R.BNZ() wins. If it is missing or not an integer, R.BnF() is tried, and then the default
    /// of 2.
    /// </summary>
    public static int ReadPrecision(IReadOnlyDictionary<string, string> settings) =>
        ResolveIntegerSetting(settings, R.BNZ(), ResolveIntegerSetting(settings, R.BnF(), 2));

    /// <summary>
    /// Blank input yields R.bPM(). Otherwise R.CIu() is matched ignoring case and the next three
    /// are matched ordinally; all four become R.X(), and R.bDQ() is removed.
    /// </summary>
    public static string StripSymbols(string separator)
    {
        if (string.IsNullOrWhiteSpace(separator))
            return R.bPM();

        return separator.Replace(R.CIu(), R.X(), StringComparison.OrdinalIgnoreCase).Replace(R.CuY(), R.X(), StringComparison.Ordinal).Replace(R.Cuy(), R.X(), StringComparison.Ordinal).Replace(R.CuZ(), R.X(), StringComparison.Ordinal).Replace(R.CIw(), R.X(), StringComparison.Ordinal).Replace(R.bDQ(), string.Empty, StringComparison.Ordinal);
    }

    public static double NormalizeAngle(double azimuth)
    {
        // C# % keeps the dividend's sign, so -90 % 360 is -90, and adding 360 gives 270.
        var normalized = azimuth % 360.0;
        return normalized < 0.0 ? normalized + 360.0 : normalized;
    }

    private static int ResolveIntegerSetting(IReadOnlyDictionary<string, string> settings, string key, int fallback)
    {
        // NumberStyles.Integer accepts a leading sign and surrounding whitespace. Any lookup or
        // parse failure returns fallback.
        return settings.TryGetValue(key, out var rawValue) &&
            int.TryParse(rawValue, NumberStyles.Integer, FormattingCulture, out var parsedValue)
                ? parsedValue
                : fallback;
    }

    private static string ResolveOptionalSetting(IReadOnlyDictionary<string, string> settings, string key, string fallback)
    {
        // Whitespace-only values count as absent, and present values are trimmed.
        return settings.TryGetValue(key, out var rawValue) && !string.IsNullOrWhiteSpace(rawValue)
            ? rawValue.Trim()
            : fallback;
    }

    /// <summary>
    /// As the only non-constant static field, it is set by static initialization before any method
    /// of the class can run, even though it is declared last.
    /// </summary>
    private static readonly CultureInfo FormattingCulture = CultureInfo.InvariantCulture;
}

/// <summary>
/// Result of Measure, pairing the numeric distance and azimuth with their formatted text. Equality,
/// hashing, deconstruction and ToString all cover the same four members.
/// </summary>
public readonly struct BearingDistance : IEquatable<BearingDistance>
{
    public BearingDistance(double distance, double azimuth, string bearingText, string distanceText)
    {
        Distance = distance;
        Azimuth = azimuth;
        BearingText = bearingText;
        DistanceText = distanceText;
    }

    public double Distance { get; init; }

    public double Azimuth { get; init; }

    public string BearingText { get; init; }

    public string DistanceText { get; init; }

    /// <summary>
    /// Writes R.Cuz() and R.BYi(), then the members, a space and a closing brace. The space is
    /// always added because PrintMembers returns true.
    /// </summary>
    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append(R.Cuz());
        builder.Append(R.BYi());
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append(R.CbN());
        // The numbers here use ToString() without a culture, so the output follows the current
        // culture.
        builder.Append(Distance.ToString());
        builder.Append(R.Cbt());
        builder.Append(Azimuth.ToString());
        builder.Append(R.CVA());
        builder.Append(BearingText);
        builder.Append(R.CVa());
        builder.Append(DistanceText);
        return true;
    }

    public void Deconstruct(out double distance, out double azimuth, out string bearingText, out string distanceText)
    {
        distance = Distance;
        azimuth = Azimuth;
        bearingText = BearingText;
        distanceText = DistanceText;
    }

    public static bool operator !=(BearingDistance left, BearingDistance right) => !(left == right);

    public static bool operator ==(BearingDistance left, BearingDistance right) => left.Equals(right);

    /// <summary>
    /// Combines the member hashes with the multiplier -1521134295 in declaration order, over the
    /// same four members that Equals compares.
    /// </summary>
    public override int GetHashCode() => (((((EqualityComparer<double>.Default.GetHashCode(Distance) * -1521134295) + EqualityComparer<double>.Default.GetHashCode(Azimuth)) * -1521134295) + EqualityComparer<string>.Default.GetHashCode(BearingText)) * -1521134295) + EqualityComparer<string>.Default.GetHashCode(DistanceText);

    public override bool Equals(object? x) => x is BearingDistance ? Equals((BearingDistance)x) : false;

    /// <summary>
    /// EqualityComparer&lt;double&gt;.Default uses double.Equals, so here NaN equals NaN and 0.0
    /// equals -0.0.
    /// </summary>
    public bool Equals(BearingDistance other) => (((EqualityComparer<double>.Default.Equals(Distance, other.Distance) && EqualityComparer<double>.Default.Equals(Azimuth, other.Azimuth)) && EqualityComparer<string>.Default.Equals(BearingText, other.BearingText)) && EqualityComparer<string>.Default.Equals(DistanceText, other.DistanceText));
}

/// <summary>
/// Quadrant-style angle built by ComposeBearingData: whole degrees, minutes and seconds between the
/// two direction labels. Value equality and ToString follow the same pattern as BearingDistance.
/// </summary>
public readonly struct DegreeMinuteSecond : IEquatable<DegreeMinuteSecond>
{
    public DegreeMinuteSecond(string ns, int degree, int minute, int second, string ew)
    {
        NS = ns;
        Degree = degree;
        Minute = minute;
        Second = second;
        EW = ew;
    }

    public string NS { get; init; }

    public int Degree { get; init; }

    public int Minute { get; init; }

    public int Second { get; init; }

    public string EW { get; init; }

    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append(R.CVB());
        builder.Append(R.BYi());
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append(R.Cbs());
        builder.Append(NS);
        builder.Append(R.bwM());
        builder.Append(Degree.ToString());
        builder.Append(R.CVb());
        builder.Append(Minute.ToString());
        builder.Append(R.CVC());
        builder.Append(Second.ToString());
        builder.Append(R.CbT());
        builder.Append(EW);
        return true;
    }

    public void Deconstruct(out string ns, out int degree, out int minute, out int second, out string ew)
    {
        ns = NS;
        degree = Degree;
        minute = Minute;
        second = Second;
        ew = EW;
    }

    public static bool operator !=(DegreeMinuteSecond left, DegreeMinuteSecond right) => !(left == right);

    public static bool operator ==(DegreeMinuteSecond left, DegreeMinuteSecond right) => left.Equals(right);

    /// <summary>
    /// The hash combines NS, Degree, Minute, Second and EW in that order, using the same multiplier
    /// as BearingDistance.
    /// </summary>
    public override int GetHashCode() => (((((((EqualityComparer<string>.Default.GetHashCode(NS) * -1521134295) + EqualityComparer<int>.Default.GetHashCode(Degree)) * -1521134295) + EqualityComparer<int>.Default.GetHashCode(Minute)) * -1521134295) + EqualityComparer<int>.Default.GetHashCode(Second)) * -1521134295) + EqualityComparer<string>.Default.GetHashCode(EW);

    public override bool Equals(object? x) => x is DegreeMinuteSecond ? Equals((DegreeMinuteSecond)x) : false;

    public bool Equals(DegreeMinuteSecond other) => ((((EqualityComparer<string>.Default.Equals(NS, other.NS) && EqualityComparer<int>.Default.Equals(Degree, other.Degree)) && EqualityComparer<int>.Default.Equals(Minute, other.Minute)) && EqualityComparer<int>.Default.Equals(Second, other.Second)) && EqualityComparer<string>.Default.Equals(EW, other.EW));
}
