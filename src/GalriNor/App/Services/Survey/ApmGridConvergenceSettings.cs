/*
 * Mutable inputs for the convergence calculation, normally built from a string dictionary by
 * FromDictionary. GetValue treats a missing, null or whitespace entry as absent and uses a
 * fallback instead. Some settings try a second key before falling back to the default. ParseDouble
 * reads numbers in invariant culture and returns 0, or 30.87 for the two scales, when the text
 * does not parse. The calculator reads the zone, drawing coordinate system and rotation direction.
 * It reads the tie-point values and scales only when the tie-point path is taken.
 */
using System.Collections.Generic;
using System.Globalization;
using Localization;

namespace GalriNor.App.Services.Survey;

internal sealed class ApmGridConvergenceSettings
{
    /// <summary>
    /// Tie-point numbers default to 0 both here and when their dictionary entries are missing or
    /// unparsable.
    /// </summary>
    private double tiePointNorthing;
    private double tiePointEasting;
    private double tiePointLatitudeDeg;
    private double tiePointLongitudeDeg;

    public string DrawingCoordinateSystem
    {
        get => drawingCoordinateSystem;
        set => drawingCoordinateSystem = value;
    }


    private string drawingCoordinateSystem = StringTable.fQ();
    public string TargetCoordinateSystem
    {
        get => targetCoordinateSystem;
        set => targetCoordinateSystem = value;
    }

    private string targetCoordinateSystem = StringTable.bOU();
    public string Zone
    {
        get => zone;
        set => zone = value;
    }

    private string zone = StringTable.boD();
    public string TiePointDescription
    {
        get => tiePointDescription;
        set => tiePointDescription = value;
    }

    private string tiePointDescription = string.Empty;
    public string TiePointProjection
    {
        get => tiePointProjection;
        set => tiePointProjection = value;
    }

    private string tiePointProjection = string.Empty;

    public double TiePointNorthing
    {
        get => tiePointNorthing;
        set => tiePointNorthing = value;
    }

    public double TiePointEasting
    {
        get => tiePointEasting;
        set => tiePointEasting = value;
    }

    public double TiePointLatitudeDeg
    {
        get => tiePointLatitudeDeg;
        set => tiePointLatitudeDeg = value;
    }

    public double TiePointLongitudeDeg
    {
        get => tiePointLongitudeDeg;
        set => tiePointLongitudeDeg = value;
    }

    /// <summary>
    /// Metres per arc-second of latitude. The calculator throws if this is within 1e-9 of zero
    /// while the tie-point path is in use.
    /// </summary>
    public double MetersPerSecondLatitude
    {
        get => metersPerSecondLatitude;
        set => metersPerSecondLatitude = value;
    }


    /// <summary>
    /// 30.87 m per arc-second equals 111132 m per degree (30.87 × 3600). The same default is used
    /// as the parse fallback in FromDictionary.
    /// </summary>
    private double metersPerSecondLatitude = 30.87;
    public double MetersPerSecondLongitude
    {
        get => metersPerSecondLongitude;
        set => metersPerSecondLongitude = value;
    }

    private double metersPerSecondLongitude = 30.87;
    public string RotationDirection
    {
        get => rotationDirection;
        set => rotationDirection = value;
    }


    private string rotationDirection = StringTable.bod();
    /// <summary>
    /// Each property reads its own key through GetValue, so a blank value behaves exactly like a
    /// missing key and never overrides the default.
    /// </summary>
    public static ApmGridConvergenceSettings FromDictionary(IReadOnlyDictionary<string, string> values)
    {
        return new ApmGridConvergenceSettings
        {
            DrawingCoordinateSystem = GetValue(values, StringTable.bOs(), StringTable.fQ()),
            TargetCoordinateSystem = GetValue(values, StringTable.bOT(), GetValue(values, StringTable.qM(), StringTable.bOU())),
            Zone = GetValue(values, StringTable.qO(), StringTable.boD()),
            RotationDirection = GetValue(values, StringTable.aHk(), StringTable.bod()),
            TiePointDescription = GetValue(values, StringTable.hm(), string.Empty),
            TiePointProjection = GetValue(values, StringTable.bOu(), string.Empty),
            TiePointNorthing = ParseDouble(GetValue(values, StringTable.hk(), string.Empty)),
            TiePointEasting = ParseDouble(GetValue(values, StringTable.hl(), string.Empty)),
            TiePointLatitudeDeg = ParseDouble(GetValue(values, StringTable.bOv(), GetValue(values, StringTable.ZJ(), string.Empty))),
            TiePointLongitudeDeg = ParseDouble(GetValue(values, StringTable.bOW(), GetValue(values, StringTable.ZK(), string.Empty))),
            MetersPerSecondLatitude = ParseDouble(GetValue(values, StringTable.aHI(), string.Empty), 30.87d),
            MetersPerSecondLongitude = ParseDouble(GetValue(values, StringTable.aHJ(), string.Empty), 30.87d)
        };
    }

    /// <summary>
    /// Returns the fallback when the key is missing or its value is null, empty or whitespace.
    /// </summary>
    private static string GetValue(IReadOnlyDictionary<string, string> values, string key, string fallback)
    {
        return values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : fallback;
    }

    /// <summary>
    /// NumberStyles.Float allows surrounding whitespace, a sign, a decimal point and an exponent,
    /// but no thousands separators. Invariant culture means "1.5" parses while "1,5" falls back.
    /// </summary>
    private static double ParseDouble(string value, double fallback = 0d)
    {
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : fallback;
    }
}
