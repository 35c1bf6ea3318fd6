/*
 * Reads a text position-solution file and turns each data line into an epoch record, copying
 * epochs into EpochSummary for display. TryLoadSolution reads all lines through a shared, retrying
 * open and keeps each line TryParseEpochLine accepts. Each line's layout is found by checking
 * whether its first two tokens form a time prefix. Coordinates, quality, satellite count and
 * deviations then follow at fixed offsets from that prefix. Latitude/longitude/height triples are
 * converted so stored coordinates are ECEF.
 */
using System.Globalization;
using GalriNor.App.Models.Gnss;

namespace BaselineProcessing;

public sealed class PosFileReader
{
    /// <summary>The solution status an epoch with quality 1 (fixed) gets.</summary>
    public const string FixedStatus = "Fix";

    /// <summary>
    /// Unparseable lines are skipped, so one good line is enough for success; false comes back only
    /// for a missing file or zero parsed epochs.
    /// </summary>
    public bool TryLoadSolution(string filePath, out GnssPosSolution solution, out string message)
    {
        solution = new GnssPosSolution
        {
            SourcePath = filePath
        };
        message = string.Empty;

        if (!File.Exists(filePath))
        {
            message = "F:\u0001?????RTKLIB?POS?????????";
            return false;
        }

        var lines = ReadSharedLines(filePath);

        foreach (var line in lines)
        {
            if (!TryParseEpochLine(line, out var epoch))
            {
                continue;
            }

            solution.Epochs.Add(epoch);
        }

        if (solution.Epochs.Count == 0)
        {
            message = "F:\u0001Solution ?????????RTKLIB?POS?????????";
            return false;
        }

        return true;
    }

    /// <summary>
    /// ReadWrite and Delete sharing lets a file another process still holds open be read. An
    /// IOException is retried after 100 ms up to four times; on the fifth attempt the filter is
    /// false and the exception reaches the caller.
    /// </summary>
    private static IReadOnlyList<string> ReadSharedLines(string filePath)
    {
        for (var attempt = 1; attempt <= 5; attempt++)
        {
            try
            {
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var sr = new StreamReader(fs);
                var buffer = new List<string>();
                while (sr.ReadLine() is { } line)
                {
                    buffer.Add(line);
                }

                return buffer;
            }
            catch (IOException) when (attempt < 5)
            {
                Thread.Sleep(100);
            }
        }

        return Array.Empty<string>();
    }

    public bool TryLoadLastEpochSummary(string filePath, out EpochSummary values, out string message)
    {
        values = new EpochSummary();
        if (!TryLoadSolution(filePath, out var solution, out message))
        {
            return false;
        }

        var last = solution.LastEpoch;
        // A null last epoch also fails, with message left empty.
        if (last is null)
        {
            return false;
        }

        values = BuildDisplayValues(last);
        return true;
    }

    /// <summary>
    /// Parses one line without any file access; values stays a default summary on failure.
    /// </summary>
    public bool TryLoadEpochSummary(string line, out EpochSummary values)
    {
        values = new EpochSummary();
        if (!TryParseEpochLine(line, out var epoch))
        {
            return false;
        }

        values = BuildDisplayValues(epoch);
        return true;
    }

    public bool TryParseEpochLine(string? line, out GnssEpochSolution epoch)
    {
        epoch = new GnssEpochSolution();

        // Blank lines and lines starting with '%' after leading spaces carry no epoch.
        if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith("%", StringComparison.Ordinal))
        {
            return false;
        }

        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var timePrefix = DetectEpochColumnCount(parts);
        // The three coordinates must directly follow the time prefix; with prefix 2, tokens 2, 3
        // and 4 must parse as doubles.
        if (parts.Length < timePrefix + 3 || !TryParseDouble(parts[timePrefix], out var x) || !TryParseDouble(parts[timePrefix + 1], out var y) || !TryParseDouble(parts[timePrefix + 2], out var z))
        {
            return false;
        }

        // Values within ±90, ±180 and under 200000 are treated as latitude, longitude and height;
        // 35.6 139.7 40.2 is converted, while an X of -3961904 fails the first test and is kept.
        var (ecefX, ecefY, ecefZ) = IsGeodeticCoordinate(x, y, z) ? CoordinateConverter.GeodeticToEcef(x, y, z) : (x, y, z);

        ApplyTimeFields(parts, timePrefix, epoch);

        epoch.EcefX = ecefX;
        epoch.EcefY = ecefY;
        epoch.EcefZ = ecefZ;
        // A missing or non-numeric optional column gives null instead of rejecting the line.
        epoch.QualityCode = TryParseInt(parts, timePrefix + 3);
        epoch.SolutionStatus = GetSolutionStatus(parts, timePrefix + 3);
        epoch.SatelliteCount = TryParseInt(parts, timePrefix + 4);
        epoch.StdX = TryParseNullableDouble(parts, timePrefix + 5);
        epoch.StdY = TryParseNullableDouble(parts, timePrefix + 6);
        epoch.StdZ = TryParseNullableDouble(parts, timePrefix + 7);
        epoch.Rms = CalculateRms(epoch.StdX, epoch.StdY, epoch.StdZ);
        // Ratio comes from the final token, whatever the column count.
        epoch.Ratio = TryParseNullableDouble(parts, parts.Length - 1);
        return true;
    }

    private static EpochSummary BuildDisplayValues(GnssEpochSolution epoch)
    {
        return new EpochSummary
        {
            EcefX = epoch.EcefX,
            EcefY = epoch.EcefY,
            EcefZ = epoch.EcefZ,
            SolutionStatus = epoch.SolutionStatus,
            SatelliteCount = epoch.SatelliteCount,
            StdX = epoch.StdX,
            StdY = epoch.StdY,
            StdZ = epoch.StdZ,
            Rms = epoch.Rms,
            Ratio = epoch.Ratio
        };
    }

    /// <summary>
    /// A valid week/seconds prefix fills the GPST fields, e.g. 2200 and 345600.50 give text "2200
    /// 345600.5". Any other two-token prefix is copied as raw text; with no prefix the time stays
    /// unset.
    /// </summary>
    private static void ApplyTimeFields(IReadOnlyList<string> parts, int timePrefix, GnssEpochSolution epoch)
    {
        if (timePrefix == 2 && parts.Count >= 2 &&
            int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var gpsWeek) &&
            TryParseDouble(parts[1], out var gpsSeconds) &&
            gpsWeek > 0 &&
            gpsWeek < 10000 &&
            gpsSeconds >= 0 &&
            gpsSeconds < 7.0 * 24.0 * 3600.0)
        {
            epoch.GpstWeek = gpsWeek;
            epoch.GpstSeconds = gpsSeconds;
            epoch.TimeText = $"{gpsWeek} {gpsSeconds:0.###}";
            return;
        }

        if (timePrefix == 2 && parts.Count >= 2)
        {
            epoch.TimeText = $"{parts[0]} {parts[1]}";
        }
    }

    /// <summary>
    /// Returns 2 for a token with '/' or '-' followed by one with ':', or for a week in 1–9999
    /// followed by seconds in [0, 604800); otherwise 0. Both cases need five or more tokens.
    /// </summary>
    private static int DetectEpochColumnCount(IReadOnlyList<string> parts)
    {
        if (parts.Count >= 5 && LooksLikeDate(parts[0]) && LooksLikeTimeOfDay(parts[1]))
        {
            return 2;
        }

        if (parts.Count >= 5 &&
            int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var gpsWeek) &&
            TryParseDouble(parts[1], out var gpsSeconds) &&
            gpsWeek > 0 &&
            gpsWeek < 10000 &&
            gpsSeconds >= 0 &&
            gpsSeconds < 7.0 * 24.0 * 3600.0)
        {
            return 2;
        }

        return 0;
    }

    private static bool LooksLikeDate(string value)
    {
        return value.Contains('/', StringComparison.Ordinal) || value.Contains('-', StringComparison.Ordinal);
    }

    private static bool LooksLikeTimeOfDay(string value)
    {
        return value.Contains(':', StringComparison.Ordinal);
    }

    /// <summary>
    /// Codes outside 1–6, or a missing column, map to the placeholder.
    /// </summary>
    private static string GetSolutionStatus(IReadOnlyList<string> parts, int qualityIndex)
    {
        var quality = TryParseInt(parts, qualityIndex);
        return quality switch
        {
            1 => FixedStatus,
            2 => "Float",
            3 => "SBAS",
            4 => "DGPS",
            5 => "Single",
            6 => "PPP",
            _ => "????"
        };
    }

    private static double? TryParseNullableDouble(IReadOnlyList<string> parts, int index)
    {
        // An index outside the list or an unparseable token gives null, so short lines never
        // throw.
        return index < 0 || index >= parts.Count || !TryParseDouble(parts[index], out var value)
            ? null
            : value;
    }

    private static int? TryParseInt(IReadOnlyList<string> parts, int index)
    {
        return index < 0 || index >= parts.Count || !int.TryParse(parts[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? null
            : value;
    }

    private static bool TryParseDouble(string value, out double result)
    {
        // Invariant culture keeps '.' as the decimal point on any locale.
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
    }

    private static bool IsGeodeticCoordinate(double x, double y, double z)
    {
        return Math.Abs(x) <= 90 && Math.Abs(y) <= 180 && Math.Abs(z) < 200000;
    }

    private static double? CalculateRms(double? stdX, double? stdY, double? stdZ)
    {
        // Root-sum-square, e.g. 3, 4 and 12 give 13; null if any deviation is missing.
        return stdX.HasValue && stdY.HasValue && stdZ.HasValue
            ? Math.Sqrt((stdX.Value * stdX.Value) + (stdY.Value * stdY.Value) + (stdZ.Value * stdZ.Value))
            : null;
    }
}
