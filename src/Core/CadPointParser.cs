/*
 * Turns typed CAD point text into a coordinate, a distance, a keyword or an error message.
 * ParseInput is the full entry point. It removes whitespace, then tries the keyword-assignment
 * form, letters-only keywords and a bare positive distance, and passes anything else to
 * ResolvePointInput. ResolvePointInput handles @-relative offsets, polar distance<angle input
 * against a base point, and absolute x,y pairs. Angles go through TryParseAzimuthToken, which
 * accepts decimal degrees, degree-minute-second text and N/S…E/W bearings, and converts bearings
 * with AdjustAzimuthByDirection. The class keeps no state: every method works only on its
 * arguments, and RunSelfTests runs the parsers on fixed inputs.
 */
namespace Core;

using GalriNor.App.CAD.Entities;
using GalriNor.App.Models.Input;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>MF互換のCAD座標入力解釈。</summary>
public static class CadPointParser
{
    /// <summary>MF互換の種別判定付きCAD座標入力を解釈する。</summary>
    /// <param name="text">入力値。</param>
    /// <param name="basePoint"><c>@</c>または極座標入力の基準点。</param>
    /// <returns>座標、距離、キーワードまたはエラー。</returns>
    public static CadPointInputResult ParseInput(string text, ScPoint? basePoint)
    {
        // Whitespace anywhere is removed, so " 1 0 , 5 " is read as "10,5"; the two keyword checks
        // below still receive the raw text.
        var normalized = Normalize(text);
        // Blank input is not an error here and yields the Empty result, while ResolvePointInput
        // treats the same input as a cancellation failure.
        if (string.IsNullOrWhiteSpace(normalized)) return CadPointInputResult.Empty();

        if (TryParseMfKeyword(text, basePoint, out var keywordPoint, out var keywordError)) return CadPointInputResult.ForRelativePoint(keywordPoint);
        // Any text whose first non-blank character is N or S is claimed by the keyword form. If it
        // did not parse as one, the error from TryParseMfKeyword is returned, so "NEXT" fails
        // instead of becoming a keyword.
        if (HasMfKeywordPrefix(text)) return CadPointInputResult.Failure(keywordError);

        // Letters-only input such as "undo" becomes the keyword "UNDO"; char.IsLetter also accepts
        // non-Latin letters.
        if (IsLettersOnly(normalized))
            return CadPointInputResult.ForKeyword(normalized.ToUpperInvariant());

        // A bare number with no @ and no comma is a distance: "25" gives 25, while "0" or "-3"
        // fail. Text like "10<45" fails the number parse and falls through to point resolution.
        if (!normalized.StartsWith('@') && !normalized.Contains(',') && TryParseDouble(normalized, out var distance))
        {
            return distance > 0
                ? CadPointInputResult.ForDistance(distance)
                : CadPointInputResult.Failure(PointInputMessages.CadPointBadMove);
        }

        return ResolvePointInput(text, basePoint);
    }

    /// <summary>MF互換のCAD座標入力を解釈する。</summary>
    public static bool TryParseInput(string text, ScPoint? basePoint, out ScPoint point, out string errorMessage)
    {
        // Calls ResolvePointInput directly, so a bare distance or a letters-only keyword is
        // reported as a failure here rather than as a distance or keyword.
        var result = ResolvePointInput(text, basePoint);
        point = result.Point;
        errorMessage = result.ErrorMessage;
        return result.Success;
    }

    /// <summary>MF互換のCAD座標入力を解釈する。</summary>
    /// <param name="text">入力値。</param>
    /// <param name="basePoint"><c>@</c>または極座標入力の基準点。</param>
    /// <returns>座標またはエラー。</returns>
    public static CadPointInputResult ResolvePointInput(string text, ScPoint? basePoint)
    {
        var normalized = Normalize(text);
        if (string.IsNullOrWhiteSpace(normalized)) return CadPointInputResult.Failure(PointInputMessages.MfPointInputCancelled);

        if (TryParseMfKeyword(text, basePoint, out var keywordPoint, out var keywordError)) return CadPointInputResult.ForRelativePoint(keywordPoint);
        if (HasMfKeywordPrefix(text)) return CadPointInputResult.Failure(keywordError);

        // The relative branch handles all @ text and, when a base point exists, comma-free text
        // containing '<'. Without a base, "10<45" skips this branch and fails as an absolute pair.
        if (normalized.StartsWith('@') || (basePoint is not null && normalized.Contains('<') && !normalized.Contains(',')))
        {
            // Only @ text can arrive here without a base point, and it fails with the no-base
            // message.
            if (basePoint is not { } relativeBase) return CadPointInputResult.Failure(PointInputMessages.MfPointNoBase);
            var relativeText = normalized.StartsWith('@') ? normalized[1..] : normalized;
            // "@dx,dy" adds the pair to the base: base (1,2) with "@10,5" gives (11,7). A third z
            // value is parsed but dropped.
            if (relativeText.Contains(','))
            {
                if (!TryParsePointPair(relativeText, out var delta)) return CadPointInputResult.Failure(PointInputMessages.MfPointBadDelta);
                return CadPointInputResult.ForRelativePoint(new ScPoint(relativeBase.PreciseX + delta.PreciseX, relativeBase.PreciseY + delta.PreciseY));
            }

            var at = relativeText.IndexOf('<');
            // The '<' needs text on both sides, so "<45" and "10<" are rejected.
            if (at <= 0 || at == relativeText.Length - 1) return CadPointInputResult.Failure(PointInputMessages.MfPointBadPolar);
            var distanceText = relativeText[..at];
            var azimuthText = relativeText[(at + 1)..];
            if (!TryParseDouble(distanceText, out var distance) || !TryParseAzimuthToken(azimuthText, out var azimuth))
                return CadPointInputResult.Failure(PointInputMessages.MfPointBadPolar);

            // The angle is measured from +X toward +Y: base (0,0) with "10<90" gives about (0,10),
            // and "10<0" gives (10,0).
            var radians = azimuth * Math.PI / 180d;
            var x = relativeBase.PreciseX + distance * Math.Cos(radians);
            var y = relativeBase.PreciseY + distance * Math.Sin(radians);
            return CadPointInputResult.ForRelativePoint(new ScPoint(x, y));
        }

        // Plain "x,y" or "x,y,z" text is taken as an absolute point.
        if (TryParsePointPair(normalized, out var absolute))
            return CadPointInputResult.ForPoint(absolute);
        return CadPointInputResult.Failure(PointInputMessages.MfPointBadInput);
    }

    /// <summary>MF互換のCAD座標入力として受理できるか判定する。</summary>
    /// <param name="text">入力値。</param>
    /// <returns>受理できる場合は<c>true</c>。</returns>
    public static bool LooksLikePoint(string text)
    {
        var normalized = Normalize(text);
        // This is a cheap pre-check. It returns true for @ text, any comma, text starting with N
        // or S, or a positive number; polar text like "10<45" returns false.
        return normalized.StartsWith('@')
               || normalized.Contains(',')
               || HasMfKeywordPrefix(text)
               || IsPositiveNumber(normalized);
    }

    /// <summary>正の数値入力か判定する。</summary>
    public static bool IsPositiveNumber(string text)
    {
        var normalized = Normalize(text);
        // Float parsing in the invariant culture allows a sign, a decimal point and an exponent,
        // so "1e3" counts while "0" and "-2" do not.
        return normalized.Length > 0
               && !normalized.StartsWith('@')
               && !normalized.Contains(',')
               && TryParseDouble(normalized, out var distance)
               && distance > 0;
    }

    /// <summary>英字のみの入力か判定する。</summary>
    public static bool IsLettersOnly(string text)
    {
        var normalized = Normalize(text);
        // At least one character must remain after whitespace is removed.
        return normalized.Length > 0 && normalized.All(ch => char.IsLetter(ch));
    }

    /// <summary>MF互換の自システム専用CAD入力テストケース。</summary>
    public static IReadOnlyList<string> RunSelfTests()
    {
        // Each failed case adds one description, so an empty list means every case matched.
        var failures = new List<string>();
        // The base is the origin, so polar expectations can come from PolarToPoint, which also
        // starts at the origin.
        var basePoint = new ScPoint(0f, 0f);

        void Check(string text, ScPoint? anchor, ScPoint expected)
        {
            var result = ResolvePointInput(text, anchor);
            // The parse must succeed, and both coordinates must be within 0.001 of the expected
            // values.
            if (!result.Success || Math.Abs(result.Point.PreciseX - expected.PreciseX) > 0.001 || Math.Abs(result.Point.PreciseY - expected.PreciseY) > 0.001)
                failures.Add($"{text}: {result.Point} expected {expected}");
        }

        void CheckRejected(string text, ScPoint? anchor)
        {
            var result = ResolvePointInput(text, anchor);
            // The case passes only when resolving fails.
            if (result.Success)
                failures.Add($"{text}: {result.Point}");
        }

        void CheckKeyword(string text, CadPointInputKind expectedKind)
        {
            var result = ParseInput(text, basePoint);
            // Goes through ParseInput, so the result kind is checked rather than a point.
            if (!result.Success || result.Kind != expectedKind)
                failures.Add($"{text}: {result.Kind} expected {expectedKind}");
        }

        void CheckEnter(string text)
        {
            var result = ParseInput(text, basePoint);
            // Requires the Enter kind and a keyword equal to the input in upper case.
            if (!result.Success
                || result.Kind != CadPointInputKind.Enter
                || result.Keyword != text.ToUpperInvariant())
            {
                failures.Add(text + ": expected Enter");
            }
        }

        Check("1000,1000", null, new ScPoint(1000f, 1000f));
        Check("10<0", basePoint, new ScPoint(10f, 0f));
        Check("10,10", basePoint, new ScPoint(10f, 10f));
        Check("1000,1000", null, new ScPoint(1000f, 1000f));
        Check("-1000,500", null, new ScPoint(-1000f, 500f));
        Check("1000.250,500.750", null, new ScPoint(1000.25f, 500.75f));
        Check("10<45", basePoint, PolarToPoint(10, 45));
        Check("10<0", basePoint, PolarToPoint(10, 0));
        Check("10<90", basePoint, PolarToPoint(10, 90));
        Check("10<-45", basePoint, PolarToPoint(10, -45));
        Check("10<45d45", basePoint, PolarToPoint(10, 45.75));
        Check("10<44d3'24", basePoint, PolarToPoint(10.23f, 44.06666666666667));
        Check("10<44d3'24\"", basePoint, PolarToPoint(10.23f, 44.06666666666667));
        Check("10<S44d3'24\"E", basePoint, PolarToPoint(10.23f, 135.93333333333334));
        Check("10<S44d3'24\"W", basePoint, PolarToPoint(10.23f, 315.93333333333334));
        Check("10<N44d3'24\"W", basePoint, PolarToPoint(10.23f, 224.06666666666666));
        Check("10<N44d45'N", basePoint, PolarToPoint(10, 44.75));
        Check("10<N44d45'E", basePoint, PolarToPoint(10, 315.25));
        Check("10<S44d45'E", basePoint, PolarToPoint(10, 135.25));
        Check("10<S44d45'W", basePoint, PolarToPoint(10, 224.75));
        Check("10<NS-44d45", basePoint, PolarToPoint(10, 44.75));
        Check("10<NS-44d45W", basePoint, PolarToPoint(10, 224.75));
        Check("10<NS-44d-45", basePoint, PolarToPoint(10, 44.75));
        Check("10<NS-44d-44'30", basePoint, PolarToPoint(10, 44.74166666666667));
        Check("10<NS-44d-45'30", basePoint, PolarToPoint(10, 45.25833333333333));
        Check("10<NS-44d-45'-30", basePoint, PolarToPoint(10, 45.25833333333333));
        Check("10<45d45", basePoint, PolarToPoint(10, 45.75));
        Check("100<44d30'", basePoint, PolarToPoint(100, 44.5));
        Check("100<44d30'0", basePoint, PolarToPoint(100, 44.5));
        Check("100<044d30\"0", basePoint, PolarToPoint(100, 44.5));
        Check("25.5<111d51'16", basePoint, PolarToPoint(25.5, 259.74444444444447));
        CheckRejected("C=20,20", basePoint);
        CheckRejected("CT=40,30", basePoint);
        CheckRejected("F=1,2", basePoint);
        CheckRejected("T=6,9", basePoint);
        CheckKeyword("C=7.5", CadPointInputKind.Double);
        CheckEnter("F=7.5");
        CheckEnter("T=7.5");
        CheckEnter("LT=7.5");
        CheckKeyword(string.Empty, CadPointInputKind.None);
        return failures;
    }

    private static bool TryParsePointPair(string text, out ScPoint point)
    {
        point = new ScPoint();
        // Empty pieces are dropped, so "1,,2" still counts as two parts. Exactly two or three
        // parts are accepted, each must parse, and only x and y are kept.
        var parts = text.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if ((parts.Length != 2 && parts.Length != 3)
            || !TryParseDouble(parts[0], out var x)
            || !TryParseDouble(parts[1], out var y)
            || (parts.Length == 3 && !TryParseDouble(parts[2], out _)))
        {
            return false;
        }

        point = new ScPoint(x, y);
        return true;
    }

    /// <summary>
    /// A leading N or S and a trailing E or W mark a bearing. A leading E/W or a trailing N/S
    /// rejects the text.
    /// </summary>
    private static bool TryParseAzimuthToken(string text, out double degrees)
    {
        degrees = 0;
        var value = text.Trim();
        char? prefix = null;
        char? suffix = null;
        if (value.Length > 0 && IsLatitudeDirection(value[0]))
        {
            prefix = char.ToUpperInvariant(value[0]);
            value = value[1..];
        }
        else if (value.Length > 0 && IsLongitudeDirection(value[0]))
        {
            return false;
        }

        if (value.Length > 0 && IsLongitudeDirection(value[^1]))
        {
            suffix = char.ToUpperInvariant(value[^1]);
            value = value[..^1];
        }
        else if (value.Length > 0 && IsLatitudeDirection(value[^1]))
        {
            return false;
        }

        // The bearing letters must come as a pair, so "N45" or "45E" alone fail.
        if (prefix is not null != suffix is not null) return false;
        // Text with no degree, minute or second marks, no inner minus and no spaces is read as
        // decimal degrees: "45" gives 45 and "-45" gives -45.
        if (value.IndexOf('d', StringComparison.OrdinalIgnoreCase) < 0
            && !value.Contains('°')
            && !value.Contains('\'')
            && !value.Contains('"')
            && (value.Length < 2 || value.IndexOf('-', 1) < 0)
            && value.All(ch => !char.IsWhiteSpace(ch)))
        {
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var decimalDegrees))
                return false;
            degrees = AdjustAzimuthByDirection(decimalDegrees, prefix, suffix);
            return true;
        }

        // The separator-split form reads "44d30'" as 44.5. That form strips minus signs, so the
        // sign comes from a leading '-': "-44d30" gives -44.5.
        if (TryParseAzimuthDistance(value, out var mfAngle))
        {
            degrees = AdjustAzimuthByDirection(value.StartsWith('-') ? -mfAngle : mfAngle, prefix, suffix);
            return true;
        }

        // This is reached only when the split form fails. It splits at the first d or °, takes
        // minutes before the first apostrophe, and takes seconds after it with trailing double
        // quotes trimmed.
        value = value.Replace('°', 'd');
        var dIndex = value.IndexOf('d', StringComparison.OrdinalIgnoreCase);
        if (dIndex <= 0) return false;
        var degreesText = value[..dIndex];
        var rest = value[(dIndex + 1)..];
        if (!double.TryParse(degreesText, NumberStyles.Float, CultureInfo.InvariantCulture, out var sign)) return false;
        double minutes = 0;
        double seconds = 0;
        if (!string.IsNullOrEmpty(rest))
        {
            var apostrophe = rest.IndexOf('\'');
            var minuteText = apostrophe >= 0 ? rest[..apostrophe] : rest;
            var secondText = apostrophe >= 0 ? rest[(apostrophe + 1)..].TrimEnd('"') : string.Empty;
            if (!string.IsNullOrEmpty(minuteText) && !double.TryParse(minuteText, NumberStyles.Float, CultureInfo.InvariantCulture, out minutes)) return false;
            if (!string.IsNullOrEmpty(secondText) && !double.TryParse(secondText, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds)) return false;
        }
        // Minutes and seconds must each lie in [0, 60).
        if (minutes < 0 || minutes >= 60 || seconds < 0 || seconds >= 60) return false;
        var magnitude = Math.Abs(sign) + minutes / 60 + seconds / 3600;
        // The sign of the degree part applies to the whole value, so -10 degrees with 30 minutes
        // gives -10.5.
        var decimalAzimuth = (sign < 0 ? -1 : 1) * magnitude;
        degrees = AdjustAzimuthByDirection(decimalAzimuth, prefix, suffix);
        return true;
    }

    private static bool TryParseMfKeyword(
        string text,
        ScPoint? basePoint,
        out ScPoint point,
        out string errorMessage)
    {
        point = new ScPoint();
        // This message is returned whenever matching or later checks fail; only the missing-base
        // case replaces it.
        errorMessage = "MFIN 既存CAD座標入力は中継専用です。standalone BufferPointInputService を使用してください。";
        // The pattern needs one of CT, LT, C, F or T, an equals sign with optional spaces, and a
        // bearing or number-pair argument running to the end of the text. It ignores case and is
        // not anchored at the start.
        var match = Regex.Match(text, @"(?<keyword>CT|LT|C|F|T)\s*=\s*(?<point>NS-[0-9]+(?:\.[0-9]*)?d[0-9]+(?:d|'|′)[0-9]+(?:\.[0-9]*)?'?[EWSN]|N[0-9]+(?:\.[0-9]*)?d[0-9]+(?:d|'|′)[0-9]+(?:\.[0-9]*)?'?[EWSN]|S[0-9]+(?:\.[0-9]*)?d[0-9]+(?:d|'|′)[0-9]+(?:\.[0-9]*)?'?[EWSN]|[NS][0-9]+(?:\.[0-9]*)?d[0-9]+(?:\.[0-9]*)?'?[EW]|[0-9]+(?:\.[0-9]*)?d[0-9]+(?:\.[0-9]*)?'?[EWSN]|[0-9]+(?:\.[0-9]*)?d[0-9]+(?:d|'|′)[0-9]+(?:\.[0-9]*)?'?|[0-9]+(?:\.[0-9]*)?[EW]-[0-9]+(?:\.[0-9]*)?d[0-9]+(?:\.[0-9]*)?'?|[0-9]+(?:\.[0-9]*)?,[0-9]+(?:\.[0-9]*)?)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!match.Success) return false;

        // A matched assignment with no base point fails with its own message.
        if (basePoint is not { } anchor)
        {
            errorMessage = "F/T/C/LT/CT 入力には基準点が必要です。";
            return false;
        }

        var argument = match.Groups["point"].Value;
        // Keyword and axis both take the first letter of the keyword, so CT and C both give 'C'
        // and LT gives 'L'.
        var keyword = char.ToUpperInvariant(match.Groups["keyword"].Value[0]);
        var axis = char.ToUpperInvariant(match.Groups["keyword"].Value[0]);
        // The argument angle must lie in [0, 90] degrees, and the scale must parse as a positive
        // number.
        if (!TryParseAzimuthDistance(argument, out var azimuth)
            || azimuth < 0
            || azimuth > 90
            || !TryParseDouble(match.Groups["scale"].Value, out var scale)
            || scale <= 0)
        {
            return false;
        }

        // With prefix letters C, L, F or T, the direction switch takes its default arm, so the
        // angle is only normalized before the polar offset from the anchor.
        var radians = AdjustAzimuthByDirection(azimuth, keyword, axis) * Math.PI / 180d;
        point = new ScPoint(
            anchor.PreciseX + scale * Math.Cos(radians),
            anchor.PreciseY + scale * Math.Sin(radians));
        errorMessage = string.Empty;
        return true;
    }

    private static bool TryParseDouble(string text, out double value) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// Every whitespace character is removed, not just those at the ends.
    /// </summary>
    private static string Normalize(string text) =>
        new(text.Trim().Where(ch => !char.IsWhiteSpace(ch)).ToArray());

    private static bool HasMfKeywordPrefix(string text)
    {
        // Only the first non-blank character matters: N or S in either case.
        var trimmed = text.TrimStart();
        return trimmed.Length > 0 && IsLatitudeDirection(trimmed[0]);
    }

    private static bool TryParseAzimuthDistance(string text, out double azimuth)
    {
        azimuth = 0;
        // °, d, D, quotes and minus signs all act as separators, and up to three numbers are read
        // as degrees, minutes and seconds. For example, "25d30'36" gives 25 + 0.5 + 0.01 = 25.51.
        // Because minus is a separator, the result is non-negative, and callers restore the sign.
        var parts = text.Replace('°', ' ').Replace('d', ' ').Replace('D', ' ')
            .Replace('\'', ' ')
            .Replace('"', ' ')
            .Replace('-', ' ')
            .Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // Empty text, or more than three numbers, fails.
        if (parts.Length is 0 or > 3) return false;
        if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var degrees)) return false;
        double minutes = 0;
        double seconds = 0;
        if (parts.Length > 1 && !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out minutes)) return false;
        if (parts.Length > 2 && !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds)) return false;
        if (minutes < 0 || minutes >= 60 || seconds < 0 || seconds >= 60) return false;
        var sign = degrees < 0 ? -1d : 1d;
        azimuth = sign * (Math.Abs(degrees) + minutes / 60 + seconds / 3600);
        return true;
    }

    private static bool IsLatitudeDirection(char value)
    {
        var upper = char.ToUpperInvariant(value);
        return upper is 'N' or 'S';
    }

    private static bool IsLongitudeDirection(char value)
    {
        var upper = char.ToUpperInvariant(value);
        return upper is 'E' or 'W';
    }

    /// <summary>
    /// Turns a bearing into an angle from +X using its magnitude θ: N θ E gives 90−θ, N θ W gives
    /// 90+θ, S θ E gives 270+θ, and S θ W gives 270−θ. So N30W gives 120, and S44d45'E gives
    /// 314.75. Without a prefix the angle is returned unchanged and unnormalized.
    /// </summary>
    private static double AdjustAzimuthByDirection(double degrees, char? prefix, char? suffix)
    {
        if (prefix is null) return degrees;
        var magnitude = Math.Abs(degrees);
        // Any other letter pair keeps the signed input, which is then normalized.
        var adjusted = prefix switch
        {
            'N' when suffix == 'E' => 90d - magnitude,
            'N' when suffix == 'W' => 90d + magnitude,
            'S' when suffix == 'E' => 270d + magnitude,
            'S' when suffix == 'W' => 270d - magnitude,
            _ => degrees
        };
        return NormalizeAzimuth(adjusted);
    }

    private static double NormalizeAzimuth(double degrees)
    {
        // % keeps the sign of the dividend, so -45 stays -45 and is shifted to 315; 370 becomes 10
        // and 360 becomes 0.
        var value = degrees % 360;
        return value < 0 ? value + 360 : value;
    }

    /// <summary>
    /// Offsets from the origin rather than from a base point: (10, 90) gives about (0, 10).
    /// </summary>
    internal static ScPoint PolarToPoint(double distance, double azimuth)
    {
        var radians = azimuth * Math.PI / 180d;
        return new ScPoint(distance * Math.Cos(radians), distance * Math.Sin(radians));
    }
}
