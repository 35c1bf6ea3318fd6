/*
 * Turns numeric drawing values into display text according to one set of drawing-unit settings.
 * UnitFormatters takes the settings, calls Clone and ClampPrecisions on them, and builds a length,
 * an angle and a coordinate formatter from the result. CadValueFormatter wraps UnitFormatters so
 * callers can format lengths, coordinates and angles through one object. Angles are wrapped into
 * the 0 to 360 range, then written as decimal degrees, degrees-minutes-seconds, gradians, radians
 * or surveyor bearings. Lengths are written as decimals, or as feet and inches with reduced
 * power-of-two fractions.
 */
using System.Globalization;
using GalriNor.App.CAD.Models;

namespace CadImport;

public sealed class AngleFormatter
{
    private readonly CadDrawingUnitsSettings _settings;

    public AngleFormatter(CadDrawingUnitsSettings settings)
    {
        // Clamping is applied to the object Clone returns. Its AnglePrecision feeds the F-format
        // of the gradian, radian and default arms and the seconds rounding in FormatDms.
        _settings = settings.Clone();
        _settings.ClampPrecisions();
    }

    public string FormatAngle(double angleDegrees)
    {
        // Clockwise settings negate the angle before wrapping, so 30 becomes -30 and then 330;
        // values outside the range also wrap, so 450 becomes 90.
        double normalized = Normalize(_settings.ClockwiseAngles ? -angleDegrees : angleDegrees);
        // Gradians scale by 10/9, so 90 degrees gives 100 gons. The default arm writes plain
        // decimal degrees with no unit suffix.
        return _settings.AngleType switch
        {
            CadAngleType.DegreesMinutesSeconds => FormatDms(normalized),
            CadAngleType.Gradians => (normalized * 10.0 / 9.0).ToString($"F{_settings.AnglePrecision}", CultureInfo.InvariantCulture) + " Gons",
            CadAngleType.Radians => (normalized * Math.PI / 180.0).ToString($"F{_settings.AnglePrecision}", CultureInfo.InvariantCulture) + " rad",
            CadAngleType.SurveyorUnits => FormatSurveyorsBearing(normalized),
            _ => normalized.ToString($"F{_settings.AnglePrecision}", CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// The angle is measured from the north or south axis toward east or west, so Atan2 of the two
    /// absolute values always lies between 0 and 90 degrees.
    /// </summary>
    public string FormatQuadrantBearing(double easting, double northing)
    {
        // A displacement this short has no usable direction, so a fixed text is returned instead
        // of one computed from it.
        if (Math.Abs(easting) <= 0.000001 && Math.Abs(northing) <= 0.000001)
        {
            return "N 0° 0 0 E";
        }

        char ns = northing >= 0 ? 'N' : 'S';
        char ew = easting >= 0 ? 'E' : 'W';
        // Example: E=1, N=-1 gives 'S' and 'E', and Atan2(1,1) is 45 degrees, so at precision 0
        // the result is "S 45°00′00″ E".
        double angle = Math.Atan2(Math.Abs(easting), Math.Abs(northing)) * 180.0 / Math.PI;
        return $"{ns} {FormatDms(angle)} {ew}";
    }

    private string FormatSurveyorsBearing(double mathematicalDegrees)
    {
        // Converts a mathematical angle, counterclockwise from east, to an azimuth, clockwise from
        // north. For example, 120 gives 90-120 = -30, which wraps to 330.
        double bearing = Normalize(90.0 - mathematicalDegrees);
        double angle;
        char ns;
        char ew;

        // Each branch reduces the azimuth to an angle off the north or south axis, so an azimuth
        // of 330 lands in the last branch and prints as N 30 W. Boundary values fall into the
        // lower branch, so an azimuth of exactly 180 prints as S 0 E.
        if (bearing <= 90.0)
        {
            ns = 'N';
            ew = 'E';
            angle = bearing;
        }
        else if (bearing <= 180.0)
        {
            ns = 'S';
            ew = 'E';
            angle = 180.0 - bearing;
        }
        else if (bearing <= 270.0)
        {
            ns = 'S';
            ew = 'W';
            angle = bearing - 180.0;
        }
        else
        {
            ns = 'N';
            ew = 'W';
            angle = 360.0 - bearing;
        }

        return $"{ns} {FormatDms(angle)} {ew}";
    }

    /// <summary>
    /// Splits decimal degrees into whole degrees, whole minutes and seconds; only the seconds are
    /// rounded, to AnglePrecision places.
    /// </summary>
    private string FormatDms(double decimalDegrees)
    {
        string sign = decimalDegrees < 0 ? "-" : string.Empty;
        double abs = Math.Abs(decimalDegrees);
        int degrees = (int)Math.Floor(abs);
        double minutesDecimal = (abs - degrees) * 60.0;
        int minutes = (int)Math.Floor(minutesDecimal);
        double seconds = (minutesDecimal - minutes) * 60.0;
        // Rounding can reach 60 and must carry upward. Example: 29.99999 at precision 0 gives 29
        // degrees, 59 minutes and 59.964 seconds. The seconds round to 60, which resets them to 0
        // and lifts the minutes to 60. That in turn resets the minutes to 0 and lifts the degrees
        // to 30.
        seconds = Math.Round(seconds, _settings.AnglePrecision, MidpointRounding.AwayFromZero);
        if (seconds >= 60.0)
        {
            seconds = 0.0;
            minutes++;
        }

        if (minutes >= 60)
        {
            minutes = 0;
            degrees++;
        }

        // Seconds always show at least two integer digits plus AnglePrecision decimals; precision
        // 2 gives the format "00.00".
        string secondsFormat = _settings.AnglePrecision == 0 ? "00" : "00." + new string('0', _settings.AnglePrecision);
        return $"{sign}{degrees}°{minutes:00}′{seconds.ToString(secondsFormat, CultureInfo.InvariantCulture)}″";
    }

    private static double Normalize(double angle)
    {
        // C# % keeps the sign of the dividend (-30 % 360 is -30), so negative remainders are
        // shifted up by 360.
        double normalized = angle % 360.0;
        return normalized < 0.0 ? normalized + 360.0 : normalized;
    }
}

/// <summary>
/// Writes points as two or three length strings through a single LengthFormatter built from the
/// given settings.
/// </summary>
public sealed class CoordinateFormatter
{
    private readonly LengthFormatter _lengthFormatter;

    public CoordinateFormatter(CadDrawingUnitsSettings settings)
    {
        _lengthFormatter = new LengthFormatter(settings);
    }

    public string FormatPoint(GalriNor.App.CAD.Entities.ScPoint point)
    {
        return _lengthFormatter.FormatLength(point.PreciseX) + ", " + _lengthFormatter.FormatLength(point.PreciseY);
    }

    /// <summary>
    /// The Z value comes from the elevation argument, which defaults to 0, not from the point.
    /// </summary>
    public string FormatPointWithZ(GalriNor.App.CAD.Entities.ScPoint point, double elevation = 0.0)
    {
        return $"E {_lengthFormatter.FormatLength(point.PreciseX)}, N {_lengthFormatter.FormatLength(point.PreciseY)}, Z {_lengthFormatter.FormatLength(elevation)}";
    }
}

public sealed class LengthFormatter
{
    private readonly CadDrawingUnitsSettings _settings;

    public LengthFormatter(CadDrawingUnitsSettings settings)
    {
        _settings = settings.Clone();
        _settings.ClampPrecisions();
    }

    /// <summary>
    /// Fractional and Architectural share one path that writes the value as whole units plus a
    /// fraction. Feet and US_Feet both split the value into feet and inches and differ only in the
    /// trailing inch mark.
    /// </summary>
    public string FormatLength(double length)
    {
        return _settings.LengthType switch
        {
            CadLengthType.Feet => Format(length, feetAndInches: true),
            CadLengthType.US_Feet => Format(length, feetAndInches: false),
            CadLengthType.Architectural => FormatArchitectural(length),
            CadLengthType.Fractional => FormatArchitectural(length),
            _ => length.ToString($"F{_settings.LengthPrecision}", CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// The input is taken as inches. For example, 30.5 with LengthPrecision 1 gives 2 feet and 6.5
    /// inches. That is written "2'-6 1/2″" for Feet and "2'-6 1/2" for US_Feet.
    /// </summary>
    private string Format(double length, bool feetAndInches)
    {
        string sign = length < 0 ? "-" : string.Empty;
        double abs = Math.Abs(length);
        int feet = (int)Math.Floor(abs / 12.0);
        double inches = abs - feet * 12.0;
        string inchText = FormatArchitectural(inches);
        if (!feetAndInches)
        {
            return $"{sign}{feet}'-{inchText}";
        }

        return $"{sign}{feet}'-{inchText}″";
    }

    private string FormatArchitectural(double inches)
    {
        string sign = inches < 0 ? "-" : string.Empty;
        double abs = Math.Abs(inches);
        int whole = (int)Math.Floor(abs);
        // LengthPrecision chooses the finest fraction as a power of two: 0 means whole inches, 4
        // means sixteenths, and values are capped at 8, which means 1/256.
        int denominator = 1 << Math.Clamp(_settings.LengthPrecision, 0, 8);
        if (denominator <= 1)
        {
            return sign + Math.Round(abs, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);
        }

        // Example at precision 4: 3.375 gives 0.375 × 16 = 6, which the gcd of 2 reduces to 3/8,
        // so the result is "3 3/8". A fraction of 0.97 rounds to 16/16 and is carried into the
        // whole number instead.
        int numerator = (int)Math.Round((abs - whole) * denominator, MidpointRounding.AwayFromZero);
        if (numerator >= denominator)
        {
            whole++;
            numerator = 0;
        }

        if (numerator == 0)
        {
            return sign + whole.ToString(CultureInfo.InvariantCulture);
        }

        int divisor = Gcd(numerator, denominator);
        numerator /= divisor;
        denominator /= divisor;
        return whole == 0
            ? $"{sign}{numerator}/{denominator}"
            : $"{sign}{whole} {numerator}/{denominator}";
    }

    /// <summary>
    /// This is Euclid's algorithm. The Max keeps the result at least 1, so the divisions after the
    /// call cannot divide by zero.
    /// </summary>
    private static int Gcd(int a, int b)
    {
        while (b != 0)
        {
            (a, b) = (b, a % b);
        }

        return Math.Max(a, 1);
    }
}

/// <summary>
/// Holds the settings after Clone and ClampPrecisions, plus the three formatters built from them.
/// Each formatter calls Clone and ClampPrecisions again on what it receives.
/// </summary>
public sealed class UnitFormatters
{
    public UnitFormatters(CadDrawingUnitsSettings settings)
    {
        Settings = settings.Clone();
        Settings.ClampPrecisions();
        Length = new LengthFormatter(Settings);
        Angle = new AngleFormatter(Settings);
        Coordinate = new CoordinateFormatter(Settings);
    }

    public CadDrawingUnitsSettings Settings { get; }

    public LengthFormatter Length { get; }

    public AngleFormatter Angle { get; }

    public CoordinateFormatter Coordinate { get; }

    public static UnitFormatters Create(CadDrawingUnitsSettings settings)
    {
        return new UnitFormatters(settings);
    }
}

/// <summary>
/// FormatLength, FormatDistance and FormatMeasurement all go through the same LengthFormatter call,
/// so choosing one name over another at a call site does not change the output.
/// </summary>
public sealed class CadValueFormatter
{
    private readonly UnitFormatters _formatter;

    public CadValueFormatter(CadDrawingUnitsSettings settings)
    {
        _formatter = UnitFormatters.Create(settings);
    }

    public string FormatLength(double value)
    {
        return _formatter.Length.FormatLength(value);
    }

    public string FormatDistance(double value)
    {
        return _formatter.Length.FormatLength(value);
    }

    public string FormatPoint(GalriNor.App.CAD.Entities.ScPoint point)
    {
        // Unlike CoordinateFormatter.FormatPointWithZ, this method takes Z from the point's own
        // PreciseZ.
        return FormatCoordinates(point.PreciseX, point.PreciseY, point.PreciseZ);
    }

    public string FormatCoordinates(double x, double y, double z = 0.0)
    {
        return $"E {FormatDistance(x)}, N {FormatDistance(y)}, Z {FormatDistance(z)}";
    }

    public string FormatMeasurement(double value)
    {
        return _formatter.Length.FormatLength(value);
    }

    public string FormatAngle(double value)
    {
        return _formatter.Angle.FormatAngle(value);
    }
}
