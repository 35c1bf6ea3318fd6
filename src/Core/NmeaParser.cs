/*
 * Turns one NMEA text sentence into a LocationFix. TryParse trims the line, requires a leading
 * '$', checks the optional XOR checksum, strips the checksum, splits on commas and dispatches on
 * the last three letters of the first field to the GGA or RMC reader. Both readers return true
 * with HasFix false when a coordinate is missing, so a sentence without a position still reports
 * status. A false result means the text was rejected or is another sentence type. Numbers are read
 * with the invariant culture, and a missing time or date falls back to the current UTC value.
 */
using System;
using System.Globalization;

namespace Core;

public sealed class NmeaParser
{
    public bool TryParse(string sentence, out LocationFix location, string sourceName = "Bluetooth NMEA")
    {
        location = null;
        if (string.IsNullOrWhiteSpace(sentence))
        {
            return false;
        }

        var trimmed = sentence.Trim();
        // A sentence with no '*' passes the checksum test, so input without a checksum is
        // accepted.
        if (!trimmed.StartsWith('$') || !HasValidChecksum(trimmed))
        {
            return false;
        }

        var checksumSeparator = trimmed.IndexOf('*');
        var payload = checksumSeparator < 0
            ? trimmed[1..]
            : trimmed[1..checksumSeparator];
        var parts = payload.Split(',');
        if (parts.Length == 0)
        {
            return false;
        }

        // Using the last three characters ignores the talker prefix, so "GPGGA" and "GNGGA" both
        // become "GGA"; a shorter field is compared whole.
        var sentenceType = parts[0].Length >= 3 ? parts[0][^3..] : parts[0];
        return sentenceType switch
        {
            "GGA" => ParseGga(parts, sourceName, out location),
            "RMC" => ParseRmc(parts, sourceName, out location),
            _ => false
        };
    }

    private static bool ParseGga(string[] parts, string sourceName, out LocationFix location)
    {
        location = null;
        // Fields up to index 9 (altitude) are read below, so shorter sentences are rejected.
        if (parts.Length < 10)
        {
            return false;
        }

        // Field 6 is the quality indicator, and 0 or unparsable text counts as no fix; field 8 is
        // HDOP, used only in the status text.
        var qualityValid = TryParseInt(parts[6], out var qualityCode) && qualityCode > 0;
        var hdop = TryParseDouble(parts[8], out var hdopValue) ? hdopValue : (double?)null;
        // A blank or malformed coordinate still yields a sample with no position, whose status
        // depends on whether the quality was non-zero.
        if (!TryParseCoordinate(parts[2], parts[3], isLatitude: true, out var latitude) ||
            !TryParseCoordinate(parts[4], parts[5], isLatitude: false, out var longitude))
        {
            location = new LocationFix
            {
                SourceName = sourceName,
                TimestampUtc = ParseUtcTimestamp(parts[1], null) ?? DateTime.UtcNow,
                HasFix = false,
                FixStatusText = qualityValid ? "Waiting for position lock" : "No fix"
            };
            return true;
        }

        // With coordinates present but quality 0, the position is still filled in, but HasFix is
        // false.
        location = new LocationFix
        {
            Latitude = latitude,
            Longitude = longitude,
            AltitudeMeters = TryParseDouble(parts[9], out var altitudeValue) ? altitudeValue : null,
            TimestampUtc = ParseUtcTimestamp(parts[1], null) ?? DateTime.UtcNow,
            SourceName = sourceName,
            HasFix = qualityValid,
            FixStatusText = BuildFixStatus(qualityCode, hdop)
        };
        return true;
    }

    /// <summary>
    /// Maps GGA quality codes to labels; unknown codes keep their number in the text.
    /// </summary>
    public static string DescribeFixQuality(int quality) => quality switch
    {
        0 => "No fix",
        1 => "Single point",
        2 => "DGNSS",
        3 => "PPS fix",
        4 => "RTK fix",
        5 => "RTK float",
        6 => "Estimated",
        _ => $"Quality {quality}"
    };

    private static string BuildFixStatus(int quality, double? hdop)
    {
        var baseText = DescribeFixQuality(quality);
        // HDOP is appended only for a real fix, e.g. quality 1 with HDOP 0.92 gives "Single point
        // | HDOP 0.9".
        return quality > 0 && hdop is { } value
            ? $"{baseText} | HDOP {value:F1}"
            : baseText;
    }

    private static bool ParseRmc(string[] parts, string sourceName, out LocationFix location)
    {
        location = null;
        if (parts.Length < 10)
        {
            return false;
        }

        // Field 2 is the RMC status: "A" in any case means an active lock, and anything else means
        // void.
        var isLocked = string.Equals(parts[2], "A", StringComparison.OrdinalIgnoreCase);
        if (!TryParseCoordinate(parts[3], parts[4], isLatitude: true, out var latitude) ||
            !TryParseCoordinate(parts[5], parts[6], isLatitude: false, out var longitude))
        {
            location = new LocationFix
            {
                SourceName = sourceName,
                TimestampUtc = ParseUtcTimestamp(parts[1], parts[9]) ?? DateTime.UtcNow,
                HasFix = false,
                FixStatusText = isLocked ? "RMC lock pending" : "RMC void"
            };
            return true;
        }

        location = new LocationFix
        {
            Latitude = latitude,
            Longitude = longitude,
            HeadingDegrees = TryParseDouble(parts[8], out var headingDegrees) ? NormalizeDegrees(headingDegrees) : null,
            TimestampUtc = ParseUtcTimestamp(parts[1], parts[9]) ?? DateTime.UtcNow,
            SourceName = sourceName,
            HasFix = isLocked,
            FixStatusText = isLocked ? "RMC active lock" : "RMC void"
        };
        return true;
    }

    private static bool TryParseCoordinate(string value, string hemisphere, bool isLatitude, out double coordinate)
    {
        coordinate = 0;
        if (string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(hemisphere))
        {
            return false;
        }

        // Latitude is written as ddmm.mmmm and longitude as dddmm.mmmm, so the first 2 or 3
        // characters are whole degrees and the rest are minutes.
        var degreeWidth = isLatitude ? 2 : 3;
        if (value.Length <= degreeWidth)
        {
            return false;
        }

        if (!double.TryParse(value[..degreeWidth], NumberStyles.Integer, CultureInfo.InvariantCulture, out var degrees) ||
            !double.TryParse(value[degreeWidth..], NumberStyles.Float, CultureInfo.InvariantCulture, out var minutes))
        {
            return false;
        }

        // Example: "4807.038" with "N" gives 48 + 7.038/60 ≈ 48.1173; a hemisphere of "S" or "W"
        // makes it negative.
        coordinate = degrees + (minutes / 60.0);
        if (hemisphere.Equals("S", StringComparison.OrdinalIgnoreCase) ||
            hemisphere.Equals("W", StringComparison.OrdinalIgnoreCase))
        {
            coordinate = -coordinate;
        }

        return true;
    }

    private static bool HasValidChecksum(string sentence)
    {
        var checksumIndex = sentence.IndexOf('*');
        if (checksumIndex < 0)
        {
            return true;
        }

        // Two hex digits must follow the '*'.
        if (checksumIndex + 3 > sentence.Length)
        {
            return false;
        }

        if (!int.TryParse(sentence.AsSpan(checksumIndex + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var expected))
        {
            return false;
        }

        var actual = 0;
        // XOR of every character strictly between '$' and '*'.
        for (var i = 1; i < checksumIndex; i++)
        {
            actual ^= sentence[i];
        }

        return actual == expected;
    }

    private static DateTime? ParseUtcTimestamp(string timeText, string? dateText)
    {
        // The time field is hhmmss with optional fractional seconds, so anything under six
        // characters is rejected.
        if (timeText.Length < 6)
        {
            return null;
        }

        if (!int.TryParse(timeText.AsSpan(0, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out var hours) ||
            !int.TryParse(timeText.AsSpan(2, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes) ||
            !double.TryParse(timeText[4..], NumberStyles.Float, CultureInfo.InvariantCulture, out var secondsBlock))
        {
            return null;
        }

        // Example: "123519.456" gives 12 h, 35 min, seconds 19 and milliseconds 456; seconds are
        // clamped to 0–59 and milliseconds to 0–999.
        var seconds = Math.Clamp((int)Math.Floor(secondsBlock), 0, 59);
        var milliseconds = Math.Clamp((int)Math.Round((secondsBlock - seconds) * 1000d), 0, 999);
        var utcDate = DateTime.UtcNow.Date;

        if (!string.IsNullOrWhiteSpace(dateText) && dateText.Length == 6 &&
            int.TryParse(dateText.AsSpan(0, 2), out var day) &&
            int.TryParse(dateText.AsSpan(2, 2), out var month) &&
            int.TryParse(dateText.AsSpan(4, 2), out var yearTwoDigit))
        {
            // The date is ddmmyy, and years 80–99 map to the 1900s with the rest in the 2000s, so
            // "230394" gives 23 March 1994; an impossible day or month keeps today's date.
            var year = yearTwoDigit >= 80 ? 1900 + yearTwoDigit : 2000 + yearTwoDigit;
            if (month is >= 1 and <= 12 && day >= 1 && day <= DateTime.DaysInMonth(year, month))
            {
                utcDate = new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Utc);
            }
        }

        return utcDate.AddHours(hours).AddMinutes(minutes).AddSeconds(seconds).AddMilliseconds(milliseconds);
    }

    private static bool TryParseDouble(string text, out double value)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    private static bool TryParseInt(string text, out int value)
        => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

    private static double NormalizeDegrees(double degrees)
    {
        degrees = degrees % 360d;
        return degrees < 0d ? degrees + 360d : degrees;
    }
}
