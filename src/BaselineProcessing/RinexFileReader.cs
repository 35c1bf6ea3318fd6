/*
 * Reads the header of a RINEX observation file into a GnssRinexFile and copies the result onto a
 * GnssStation. ReadFileAsync scans up to 512 header lines, matching on the label found from column
 * 60 onward. If the observation start or end is still missing, it fills it first from epoch lines
 * after the header and then from a name pattern parsed by TryParseFileName, and it records which
 * source supplied the times. Problems come back as warnings on the result rather than as
 * exceptions, apart from cancellation. CopyHeaderToStation takes the finished result; it keeps
 * some station values the user already filled in and overwrites others.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalriNor.App.Models.Gnss;
using GalriNor.App.Services.Gnss;

namespace BaselineProcessing;

public sealed class RinexFileReader
{
    /// <summary>
    /// Cancellation surfaces as OperationCanceledException from the read loops. A missing file or a
    /// malformed header ends up as warnings in the returned object instead.
    /// </summary>
    public async Task<GnssRinexFile> ReadFileAsync(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        var rinexFile = new GnssRinexFile
        {
            FilePath = filePath
        };

        // Returns early with only FilePath and one warning, so no header field, time source or
        // marker-name fallback is set in this case.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            rinexFile.Warnings.Add("RINEX file path is missing or does not exist.");
            return rinexFile;
        }

        using var reader = new StreamReader(filePath);
        var lineNumber = 0;
        var hasObservationStart = false;
        var hasObservationEnd = false;

        // The 512-line cap bounds the header scan. A file whose END OF HEADER lies beyond that
        // limit is treated as having an incomplete header.
        while (!reader.EndOfStream && lineNumber < 512)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var line = await reader.ReadLineAsync(cancellationToken) ?? string.Empty;
            lineNumber++;

            // Header data sits in columns 0–59 and the label starts at column 60. A line shorter
            // than 60 characters gets an empty label and matches no branch below.
            var content = line.Length >= 60 ? line[..60] : line;
            var label = line.Length < 60
                ? string.Empty
                : line[60..].Trim();

            if (label.Equals("MARKER NAME", StringComparison.OrdinalIgnoreCase))
            {
                rinexFile.MarkerName = content.Trim();
            }
            else if (label.Equals("REC # / TYPE / VERS", StringComparison.OrdinalIgnoreCase))
            {
                // Receiver type is taken from columns 20–39 of the data part. A shorter line falls
                // back to the whole trimmed text.
                rinexFile.ReceiverType = content.Length >= 40 ? content[20..40].Trim() : content.Trim();
            }
            else if (label.Equals("ANT # / TYPE", StringComparison.OrdinalIgnoreCase))
            {
                // Serial is columns 0–19 and type is columns 20–39. Both are mirrored into
                // AntennaInfo so readers of either place see the same values.
                rinexFile.AntennaSerial = content.Length >= 20 ? content[..20].Trim() : string.Empty;
                rinexFile.AntennaType = content.Length >= 40 ? content[20..40].Trim() : content.Trim();
                rinexFile.AntennaInfo.AntennaType = rinexFile.AntennaType;
                rinexFile.AntennaInfo.AntennaSerial = rinexFile.AntennaSerial;
            }
            else if (label.Equals("APPROX POSITION XYZ", StringComparison.OrdinalIgnoreCase))
            {
                // ParseDoubles drops tokens that fail to parse, so values[0..2] are the first
                // three numeric tokens, not necessarily the first three fields.
                var values = ParseDoubles(content);
                if (values.Length >= 3)
                {
                    rinexFile.ApproxEcefX = values[0];
                    rinexFile.ApproxEcefY = values[1];
                    rinexFile.ApproxEcefZ = values[2];
                }
            }
            else if (label.Equals("ANTENNA: DELTA H/E/N", StringComparison.OrdinalIgnoreCase))
            {
                var values = ParseDoubles(content);
                if (values.Length >= 3)
                {
                    rinexFile.AntennaInfo.DeltaH = values[0];
                    rinexFile.AntennaInfo.DeltaE = values[1];
                    rinexFile.AntennaInfo.DeltaN = values[2];
                }
            }
            else if (label.Equals("TIME OF FIRST OBS", StringComparison.OrdinalIgnoreCase))
            {
                rinexFile.ObservationStart = ParseRinexTime(content);
                // The flag records only a successful parse. An unparsable time leaves
                // ObservationStart null and the flag false.
                hasObservationStart = rinexFile.ObservationStart.HasValue;
            }
            else if (label.Equals("TIME OF LAST OBS", StringComparison.OrdinalIgnoreCase))
            {
                rinexFile.ObservationEnd = ParseRinexTime(content);
                hasObservationEnd = rinexFile.ObservationEnd.HasValue;
            }
            else if (label.Equals("END OF HEADER", StringComparison.OrdinalIgnoreCase))
            {
                // Reaching END OF HEADER is the only thing that marks the file valid. The break
                // leaves the reader positioned at the first line after the header, where the epoch
                // scan below continues.
                rinexFile.IsValidObservationFile = true;
                break;
            }
        }

        if (hasObservationStart && hasObservationEnd)
        {
            rinexFile.ObservationTimeSource = "RINEX_HEADER";
        }

        // Runs only for a valid header with a missing time. It reads the entire rest of the file,
        // so its cost grows with file size.
        if (rinexFile.IsValidObservationFile &&
            (!rinexFile.ObservationStart.HasValue || !rinexFile.ObservationEnd.HasValue))
        {
            DateTimeOffset? firstEpoch = null;
            DateTimeOffset? lastEpoch = null;

            while (!reader.EndOfStream)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var line = await reader.ReadLineAsync(cancellationToken) ?? string.Empty;
                // Any line whose first six tokens, after an optional ">", parse as a date counts
                // as an epoch. The first match sets firstEpoch and each later match overwrites
                // lastEpoch.
                if (TryParseObservationEpochLine(line, out var epoch))
                {
                    firstEpoch ??= epoch;
                    lastEpoch = epoch;
                }
            }

            // Only a missing value is filled here; a time already taken from the header is kept.
            if (!rinexFile.ObservationStart.HasValue && firstEpoch.HasValue)
            {
                rinexFile.ObservationStart = firstEpoch;
                rinexFile.ObservationTimeSource = "FileName/ToolDetected";
            }

            if (!rinexFile.ObservationEnd.HasValue && lastEpoch.HasValue)
            {
                rinexFile.ObservationEnd = lastEpoch;
                rinexFile.ObservationTimeSource = "FileName/ToolDetected";
            }
        }

        // The interval is not read from the header here, so for a valid file this branch tries the
        // file name whenever the interval is still unset, even if both times are present.
        if (rinexFile.IsValidObservationFile &&
            (!rinexFile.ObservationStart.HasValue ||
             !rinexFile.ObservationEnd.HasValue ||
             !rinexFile.ObservationIntervalSeconds.HasValue) &&
            TryParseFileName(filePath, out var filenameTimes))
        {
            // Captured before the ??= assignments, so the label becomes FileName only if the name
            // supplied a start or end, not when it supplied just an interval.
            var changedTimeMetadata = !rinexFile.ObservationStart.HasValue ||
                !rinexFile.ObservationEnd.HasValue;
            rinexFile.ObservationStart ??= filenameTimes.Start;
            rinexFile.ObservationEnd ??= filenameTimes.End;
            rinexFile.ObservationIntervalSeconds ??= filenameTimes.IntervalSeconds;
            if (changedTimeMetadata)
            {
                rinexFile.ObservationTimeSource = "FileName";
            }
        }

        if (!rinexFile.IsValidObservationFile)
        {
            rinexFile.Warnings.Add("RINEX observation file header is incomplete.");
        }

        if (string.IsNullOrWhiteSpace(rinexFile.MarkerName))
        {
            rinexFile.MarkerName = Path.GetFileNameWithoutExtension(filePath);
            rinexFile.Warnings.Add("MARKER NAME is missing; file name was used.");
        }

        // Fallback label when no earlier step set one: any time present yields RINEX_HEADER, and
        // no time at all yields YEAR_DOY_ONLY.
        if (string.IsNullOrWhiteSpace(rinexFile.ObservationTimeSource))
        {
            rinexFile.ObservationTimeSource = rinexFile.ObservationStart.HasValue || rinexFile.ObservationEnd.HasValue
                ? "RINEX_HEADER"
                : "YEAR_DOY_ONLY";
        }

        return rinexFile;
    }

    /// <summary>
    /// Station name, antenna type and antenna serial are kept when already filled. Receiver type,
    /// approximate coordinates, header copies and observation times are overwritten even when the
    /// RINEX value is null.
    /// </summary>
    public static void CopyHeaderToStation(GnssStation station, GnssRinexFile rinexFile)
    {
        if (string.IsNullOrWhiteSpace(station.StationName))
        {
            station.StationName = rinexFile.MarkerName;
        }

        station.RinexObservationPath = rinexFile.FilePath;
        station.AntennaType = string.IsNullOrWhiteSpace(station.AntennaType) ? rinexFile.AntennaType : station.AntennaType;
        station.AntennaSerial = string.IsNullOrWhiteSpace(station.AntennaSerial) ? rinexFile.AntennaSerial : station.AntennaSerial;
        station.ReceiverType = rinexFile.ReceiverType;
        station.ApproxEcefX = rinexFile.ApproxEcefX;
        station.ApproxEcefY = rinexFile.ApproxEcefY;
        station.ApproxEcefZ = rinexFile.ApproxEcefZ;
        station.HeaderMarkerName = rinexFile.MarkerName;
        station.HeaderAntennaType = rinexFile.AntennaType;
        station.HeaderAntennaDeltaH = rinexFile.AntennaInfo.DeltaH;
        station.HeaderAntennaDeltaE = rinexFile.AntennaInfo.DeltaE;
        station.HeaderAntennaDeltaN = rinexFile.AntennaInfo.DeltaN;

        // The working coordinate and its source change only when all three approximate components
        // exist, so a partial header leaves the station's previous coordinate in place.
        if (rinexFile.ApproxEcefX.HasValue &&
            rinexFile.ApproxEcefY.HasValue &&
            rinexFile.ApproxEcefZ.HasValue)
        {
            station.CoordinateSource = GnssCoordinateSource.RinexApproximate;
            station.EcefX = rinexFile.ApproxEcefX;
            station.EcefY = rinexFile.ApproxEcefY;
            station.EcefZ = rinexFile.ApproxEcefZ;
            station.EcefCoordinate.X = rinexFile.ApproxEcefX;
            station.EcefCoordinate.Y = rinexFile.ApproxEcefY;
            station.EcefCoordinate.Z = rinexFile.ApproxEcefZ;
        }

        station.ObservationStart = rinexFile.ObservationStart;
        station.ObservationEnd = rinexFile.ObservationEnd;
        station.ObservationIntervalSeconds = rinexFile.ObservationIntervalSeconds;
        // Duration is end minus start in seconds; for example, a one-hour span gives 3600. If
        // either time is missing, or end is not after start, the previous value stays.
        station.OccupationDurationSeconds = rinexFile.ObservationStart.HasValue &&
            rinexFile.ObservationEnd.HasValue &&
            rinexFile.ObservationEnd.Value > rinexFile.ObservationStart.Value
                ? (rinexFile.ObservationEnd.Value - rinexFile.ObservationStart.Value).TotalSeconds
                : station.OccupationDurationSeconds;

        // A zero height is treated as unset and is filled from the header's DeltaH as a vertical
        // height to the ARP. A non-zero existing height is not replaced.
        if (Math.Abs(station.AntennaHeight) <= double.Epsilon &&
            rinexFile.AntennaInfo.DeltaH is { } deltaH)
        {
            station.AntennaHeight = deltaH;
            station.AntennaHeightType = GnssAntennaHeightType.Vertical.ToString();
            station.AntennaReferencePoint = GnssReportTextTable.ARPLabelValue;
        }

        // A valid file gets the RINEXObserved status even when warnings exist, such as the
        // marker-name fallback. Otherwise the status text is the warnings joined with "; ".
        station.Status = rinexFile.IsValidObservationFile
            ? GnssResultStatus.RINEXObserved.ToString()
            : string.Join("; ", rinexFile.Warnings);
    }

    /// <summary>
    /// Splits on spaces only and keeps tokens that parse as invariant-culture doubles; for example,
    /// "  4.1 x 5.2" yields [4.1, 5.2].
    /// </summary>
    private static double[] ParseDoubles(string content)
    {
        return content
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(value => double.TryParse(
                value,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var parsed) ? parsed : double.NaN)
            .Where(value => !double.IsNaN(value))
            .ToArray();
    }

    /// <summary>
    /// Reads year, month, day, hour, minute and a fractional second from the first six tokens.
    /// Fewer tokens, a parse failure or an impossible date returns null. The year is used as
    /// written, with no two-digit expansion.
    /// </summary>
    private static DateTimeOffset? ParseRinexTime(string content)
    {
        var parts = content.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 6 ||
            !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var year) ||
            !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var month) ||
            !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var day) ||
            !int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var hour) ||
            !int.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out var minute) ||
            !double.TryParse(parts[5], NumberStyles.Float, CultureInfo.InvariantCulture, out var second))
        {
            return null;
        }

        var wholeSecond = (int)Math.Floor(second);
        // The fraction is rounded to whole milliseconds. For example, 12.9996 gives 12 and
        // round(999.6) = 1000, which carries over to second 13 and millisecond 0.
        var millisecond = (int)Math.Round((second - wholeSecond) * 1000.0);
        if (millisecond >= 1000)
        {
            wholeSecond++;
            millisecond -= 1000;
        }

        try
        {
            return new DateTimeOffset(
                year,
                month,
                day,
                hour,
                minute,
                wholeSecond,
                millisecond,
                TimeSpan.Zero);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Accepts RINEX 3 epoch lines that start with "&gt;" as well as lines without it, by shifting
    /// the token offset by one. Lines shorter than 26 characters are rejected at once.
    /// </summary>
    private static bool TryParseObservationEpochLine(
        string line,
        out DateTimeOffset epoch)
    {
        epoch = default;
        if (string.IsNullOrWhiteSpace(line) || line.Length < 26)
        {
            return false;
        }

        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var offset = parts.Length > 0 && parts[0].Equals(">", StringComparison.Ordinal) ? 1 : 0;
        if (parts.Length < offset + 6 ||
            !int.TryParse(parts[offset], NumberStyles.Integer, CultureInfo.InvariantCulture, out var year) ||
            !int.TryParse(parts[offset + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var month) ||
            !int.TryParse(parts[offset + 2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var day) ||
            !int.TryParse(parts[offset + 3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var hour) ||
            !int.TryParse(parts[offset + 4], NumberStyles.Integer, CultureInfo.InvariantCulture, out var minute) ||
            !double.TryParse(parts[offset + 5], NumberStyles.Float, CultureInfo.InvariantCulture, out var second))
        {
            return false;
        }

        // Two-digit years pivot at 80: 95 becomes 1995 and 5 becomes 2005.
        if (year is >= 0 and < 100)
        {
            year += year >= 80 ? 1900 : 2000;
        }

        // These range checks discard lines whose leading numbers parse but cannot be a date. Day
        // 31 in a shorter month still passes here and is rejected by the constructor's exception
        // below.
        if (year < 1900 || year > 2099 ||
            month < 1 || month > 12 ||
            day < 1 || day > 31 ||
            hour < 0 || hour > 23 ||
            minute < 0 || minute > 59)
        {
            return false;
        }

        var wholeSecond = (int)Math.Floor(second);
        var millisecond = (int)Math.Round((second - wholeSecond) * 1000.0);
        if (millisecond >= 1000)
        {
            wholeSecond++;
            millisecond -= 1000;
        }

        try
        {
            epoch = new DateTimeOffset(year, month, day, hour, minute, wholeSecond, millisecond, TimeSpan.Zero);
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    /// <summary>
    /// Expects underscore-separated names with "MO" as the last part, a year-day-hour-minute
    /// third part, a duration fourth part and an interval fifth part. The last part must end in
    /// "O".
    /// </summary>
    public static bool TryParseFileName(
        string filePath,
        out TimeInterval interval)
    {
        interval = default;
        var parts = Path.GetFileNameWithoutExtension(filePath)
            .Split('_', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length < 5 ||
            !parts[^1].Equals("MO", StringComparison.OrdinalIgnoreCase) ||
            !parts[^1].EndsWith("O", StringComparison.OrdinalIgnoreCase) ||
            !TryParseFileNameYearDoyHour(parts[2], out var start) ||
            !TryParseFileNameDuration(parts[3], out var durationSeconds))
        {
            return false;
        }

        double? intervalSeconds = null;
        // The interval part is optional: if it fails to parse, the name still succeeds with a null
        // interval.
        if (TryParseFileNameDuration(parts[4], out var parsedInterval))
        {
            intervalSeconds = parsedInterval;
        }

        // End is the last epoch, one interval before start plus duration. With duration 01D (86400
        // s) and interval 30S, end = start + 86370 s. Without a usable interval, end is start plus
        // the full duration.
        var end = intervalSeconds.HasValue && intervalSeconds.Value > 0.0
            ? start.AddSeconds(durationSeconds - intervalSeconds.Value)
            : start.AddSeconds(durationSeconds);
        if (end < start)
        {
            return false;
        }

        interval = new TimeInterval(start, end, intervalSeconds);
        return true;
    }

    /// <summary>
    /// Reads the first 11 characters as a four-digit year, a three-digit day of year, and a
    /// two-digit hour and minute; any further characters are ignored.
    /// </summary>
    private static bool TryParseFileNameYearDoyHour(
        string text,
        out DateTimeOffset value)
    {
        value = default;
        if (text.Length < 11 ||
            !int.TryParse(text[..4], NumberStyles.Integer, CultureInfo.InvariantCulture, out var year) ||
            !int.TryParse(text.Substring(4, 3), NumberStyles.Integer, CultureInfo.InvariantCulture, out var dayOfYear) ||
            !int.TryParse(text.Substring(7, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out var hour) ||
            !int.TryParse(text.Substring(9, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out var minute) ||
            year is < 1900 or > 2099 ||
            dayOfYear is < 1 or > 366 ||
            hour is < 0 or > 23 ||
            minute is < 0 or > 59)
        {
            return false;
        }

        try
        {
            // The day of year is added to January 1. Day 366 in a non-leap year rolls into the
            // next year, so the Year comparison returns false.
            value = new DateTimeOffset(year, 1, 1, hour, minute, 0, TimeSpan.Zero).AddDays(dayOfYear - 1);
            return value.Year == year;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    private static bool TryParseFileNameDuration(
        string text,
        out double seconds)
    {
        seconds = 0.0;
        if (text.Length < 2)
        {
            return false;
        }

        // The last character is the unit and the rest is a positive magnitude: "15M" gives 900 s
        // and "01D" gives 86400 s. An unknown unit yields 0, so the method returns false.
        var suffix = char.ToUpperInvariant(text[^1]);
        if (!double.TryParse(
                text[..^1],
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var magnitude) ||
            magnitude <= 0.0)
        {
            return false;
        }

        seconds = suffix switch
        {
            'D' => magnitude * 86400.0,
            'H' => magnitude * 3600.0,
            'M' => magnitude * 60.0,
            'S' => magnitude,
            _ => 0.0
        };
        return seconds > 0.0;
    }
}
