/*
 * Rebuilds RINEX 3 observation text from a compact form in which each epoch line arrives as
 * character changes against the previous one, and each observation arrives as integer differences.
 * ReadHeader copies the header from its third line onward and records how many observation types
 * each satellite system declares. ConvertLinesToRinex then walks the epochs: it merges each epoch
 * line, formats the clock offset and hands every satellite's line to BuildObservationLine.
 * Per-satellite SatelliteState objects keep their flags and ObservationSmoother integrators across
 * epochs until a line starting with '&' clears them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BaselineProcessing
{
    public sealed class RinexSmoother
    {
        /// <summary>
        /// Highest difference order an observation arc may use; ObservationSmoother sizes its
        /// buffer to this plus one.
        /// </summary>
        private const int MaxDifferenceOrder = 6;

        /// <summary>
        /// Case-insensitive substring test on the name alone: any name containing "mo" or "gnss" in
        /// any case matches, and null or empty yields false.
        /// </summary>
        public static bool ContainsMarker(string fileName) =>
            !string.IsNullOrEmpty(fileName) &&
            (fileName.Contains("MO",  StringComparison.OrdinalIgnoreCase) ||
             fileName.Contains("GNSS", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The output file is created or overwritten before any input is read, so a failing or
        /// cancelled conversion leaves a partial file. The conversion itself runs synchronously on
        /// the calling thread; only the final flush is awaited.
        /// </summary>
        public async Task SmoothFileAsync(string inputPath, string outputPath, CancellationToken cancellationToken = default)
        {
            await using var input = File.OpenRead(inputPath);
            await using var output = File.Create(outputPath);
            using var reader = new StreamReader(input);
            // UTF-8 without a byte-order mark and "\n" line endings, matching what Smooth
            // produces.
            await using var writer = new StreamWriter(output, new UTF8Encoding(false)) { NewLine = "\n" };
            ConvertLinesToRinex(reader, writer, cancellationToken);
            await writer.FlushAsync(cancellationToken);
        }

        /// <summary>
        /// Same conversion as SmoothFileAsync but on a string and without cancellation. The builder
        /// starts at three times the input length as a capacity guess, since the expanded text is
        /// longer than its compact input.
        /// </summary>
        public string Smooth(string mixedObsContent)
        {
            using var reader = new StringReader(mixedObsContent);
            var writer = new StringBuilder(mixedObsContent.Length * 3);
            using var stringWriter = new StringWriter(writer) { NewLine = "\n" };
            ConvertLinesToRinex(reader, stringWriter);
            return writer.ToString();
        }

        /// <summary>
        /// comment holds the last rebuilt epoch line, against which the next compact epoch line is
        /// merged. satelliteStates holds per-PRN integrators. Cancellation is checked per epoch and
        /// per satellite, so a throw can leave the writer holding part of an epoch.
        /// </summary>
        private void ConvertLinesToRinex(TextReader reader, TextWriter writer, CancellationToken cancellationToken = default)
        {
            var observationCounts = ReadHeader(reader, writer);
            var comment = string.Empty;
            var satelliteStates = new Dictionary<string, SatelliteState>(StringComparer.Ordinal);

            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var rawLine = reader.ReadLine();
                if (rawLine == null)
                    break;
                // Empty lines carry no epoch and are skipped without touching any state.
                if (rawLine.Length == 0)
                    continue;

                // A reset line: the epoch line after it is taken whole instead of merged, and
                // every satellite restarts with fresh integrators and blank flags. The '&' line
                // itself is not written.
                if (rawLine[0] == '&')
                {
                    comment = string.Empty;
                    satelliteStates.Clear();
                    rawLine = reader.ReadLine();
                    if (rawLine == null)
                        break;
                }

                // Example: previous "ABCD" and incoming "  X&" give "ABX ". A blank keeps the old
                // character, '&' erases it, and anything else replaces it.
                comment = MergeLine(comment, rawLine);
                // Epochs whose flag digit at column 31 is above 1 are passed through unchanged,
                // with no clock line and no smoothing.
                if (ReadEpochFlag(comment) > 1)
                {
                    CopyDataBlock(reader, writer, comment);
                    continue;
                }

                var satelliteCount = ReadSatelliteCount(comment);
                // The line after the epoch line is always consumed as the clock line. When it is
                // blank or unparsable, the epoch is written without an offset.
                var clkLine = ReadClockOffsetLine(reader.ReadLine());
                // The clock offset goes after the first 41 columns of the epoch record; shorter
                // records are padded to keep it aligned.
                var epochLine = comment.Length >= 41 ? comment.Substring(0, 41) : comment.PadRight(41);
                writer.WriteLine((epochLine + clkLine).TrimEnd());

                for (var i = 0; i < satelliteCount; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var rawPrn = ReadPrn(comment, i);
                    // The observation line is read before the PRN check so the reader stays in
                    // step even when the PRN field is cut short.
                    var rawObservation = reader.ReadLine();
                    if (rawPrn.Length == 0)
                        continue;

                    // A system letter not declared in the header gets only its PRN written, and
                    // its observation line is dropped.
                    if (!observationCounts.TryGetValue(rawPrn[0], out var observationCount))
                    {
                        writer.WriteLine(rawPrn);
                        continue;
                    }

                    var satelliteState = GetSatelliteState(satelliteStates, rawPrn, observationCount);
                    writer.WriteLine(BuildObservationLine(rawPrn, rawObservation ?? string.Empty, observationCount, satelliteState));
                }
            }
        }

        /// <summary>
        /// Requires a first line whose first non-blank character is '3'. Neither that line nor the
        /// second is copied, so output starts with the third header line. Each later line is
        /// written right-trimmed until the label from column 60 reads END OF HEADER; running out of
        /// lines first throws InvalidDataException.
        /// </summary>
        private static Dictionary<char, int> ReadHeader(TextReader reader, TextWriter writer)
        {
            var typeLine = reader.ReadLine() ?? throw new InvalidDataException("Invalid RINEX file: missing header");
            if (!typeLine.TrimStart().StartsWith('3'))
                throw new NotSupportedException("This code only supports RINEX 3.04 files");
            reader.ReadLine();

            var indices = new Dictionary<char, int>();
            char observationType;
            string markerLabel;
            do
            {
                var headerLine = reader.ReadLine() ?? throw new InvalidDataException("Invalid RINEX file: missing header separator");
                // The count parse below needs the SYS / # / OBS TYPES label, so it only ever sees
                // lines of at least 60 columns. A later line for the same system letter overwrites
                // the earlier count.
                markerLabel = headerLine.Length >= 60
                    ? headerLine[60..].Trim()
                    : string.Empty;
                observationType = '\0';
                // A count is recorded only from an observation-type line that starts with its
                // system letter; continuation lines start with a blank and are skipped.
                if (markerLabel.Equals("SYS / # / OBS TYPES", StringComparison.Ordinal) &&
                    headerLine.Length > 0 && headerLine[0] != ' ' &&
                    int.TryParse(headerLine.AsSpan(3, 3), NumberStyles.Integer, CultureInfo.InvariantCulture, out var observationCount))
                {
                    observationType = headerLine[0];
                    indices[observationType] = observationCount;
                }
                writer.WriteLine(headerLine.TrimEnd());
            } while (!markerLabel.Equals("END OF HEADER", StringComparison.Ordinal));

            return indices;
        }

        /// <summary>
        /// Splits the compact line on single spaces into observationCount fields, so two adjacent
        /// spaces mean an empty (missing) field. Example with three fields: "a  b" gives "a", "",
        /// "b" and no flag text. Whatever follows the last field is flag text. Each value is
        /// written as 14 columns plus a loss-of-lock and a signal-strength character taken from the
        /// satellite's stored flags.
        /// </summary>
        private static string BuildObservationLine(string prn, string observationLine, int observationCount,
            SatelliteState satelliteState)
        {
            var observations = new string[observationCount];
            var position = 0;
            for (var i = 0; i < observationCount; i++)
            {
                if (position > observationLine.Length)
                {
                    observations[i] = string.Empty;
                    continue;
                }

                var nextBlank = observationLine.IndexOf(' ', position);
                if (nextBlank < 0)
                {
                    observations[i] = observationLine[position..];
                    // Moving one past the end marks the line as used up, so any remaining fields
                    // and the flag text become empty.
                    position = observationLine.Length + 1;
                }
                else
                {
                    observations[i] = observationLine[position..nextBlank];
                    position = nextBlank + 1;
                }
            }

            var rawFlags = position > observationLine.Length ? string.Empty : observationLine[position..];
            // Stored flags keep their length of two characters per observation. Longer flag text
            // is cut off, and blanks leave earlier flags unchanged.
            satelliteState.Flags = MergeFlags(satelliteState.Flags, rawFlags);
            var convertedLine = new StringBuilder(prn.Length + observationCount * 16);
            convertedLine.Append(prn);

            for (var i = 0; i < observationCount; i++)
            {
                // A failed sample prints sixteen blanks; this happens for a blank field, a value
                // before any arc start, or unparsable text.
                if (satelliteState.Observations[i].TryAddSample(observations[i], out var observation))
                {
                    var lli = 2 * i < satelliteState.Flags.Length ? satelliteState.Flags[2 * i] : ' ';
                    var signal = 2 * i + 1 < satelliteState.Flags.Length ? satelliteState.Flags[2 * i + 1] : ' ';
                    convertedLine.Append(FormatObservation(observation)).Append(lli).Append(signal);
                }
                else
                {
                    // Sixteen blanks fill the width of a formatted value plus its two flag
                    // columns, so later columns stay aligned.
                    convertedLine.Append(' ', 16);
                }
            }

            return TrimTrailingBlanks(convertedLine);
        }

        /// <summary>
        /// Values are in thousandths and printed with three decimals, dropping a zero integral
        /// part: -12345 gives "-12.345", 500 gives ".500" and -5 gives "-.005". Shorter results are
        /// right-aligned in 14 columns; longer ones are not cut. Math.Abs throws OverflowException
        /// for long.MinValue.
        /// </summary>
        private static string FormatObservation(long value)
        {
            var isNegative = value < 0;
            var absoluteValue = Math.Abs(value);
            var integralPart = absoluteValue / 1000;
            var fractionalPart = absoluteValue % 1000;
            var formatted = (isNegative ? "-" : string.Empty) +
                (integralPart == 0 ? string.Empty : integralPart.ToString(CultureInfo.InvariantCulture)) + "." +
                fractionalPart.ToString("000", CultureInfo.InvariantCulture);
            return formatted.Length < 14 ? formatted.PadLeft(14) : formatted;
        }

        /// <summary>
        /// Takes the text after the first '&amp;', if any, as an integer and divides it by 10^12.
        /// It is printed with twelve decimals, right-aligned in 15 columns: 123456789 becomes "
        /// 0.000123456789". Blank or unparsable input returns an empty string.
        /// </summary>
        private static string ReadClockOffsetLine(string? clockLine)
        {
            if (string.IsNullOrWhiteSpace(clockLine))
                return string.Empty;

            var clockText = clockLine.Trim();
            var separatorIndex = clockText.IndexOf('&');
            var offsetText = separatorIndex < 0 ? clockText : clockText[(separatorIndex + 1)..];
            if (!long.TryParse(offsetText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var clockOffset))
                return string.Empty;

            var seconds = clockOffset / 1_000_000_000_000d;
            return seconds.ToString("0.000000000000", CultureInfo.InvariantCulture).PadLeft(15);
        }

        /// <summary>
        /// The result is as long as the longer input; positions past the end of the incoming line
        /// keep the previous characters.
        /// </summary>
        private static string MergeLine(string existingFlags, string incomingFlags)
        {
            var length = Math.Max(existingFlags.Length, incomingFlags.Length);
            var merged = new char[length];
            for (var i = 0; i < length; i++)
            {
                var existing = i < existingFlags.Length ? existingFlags[i] : ' ';
                merged[i] = i >= incomingFlags.Length
                    ? existing
                    : incomingFlags[i] switch
                    {
                        ' ' => existing,
                        '&' => ' ',
                        var flag => flag
                    };
            }

            return new string(merged);
        }
        /// <summary>
        /// Unlike MergeLine, the result always has the length of existingFlags, and extra incoming
        /// characters are ignored. Example: "1 2 " merged with " 3&amp;" gives "13  ".
        /// </summary>
        private static string MergeFlags(string existingFlags, string incomingFlags)
        {
            var merged = existingFlags.ToCharArray();
            var count = Math.Min(incomingFlags.Length, merged.Length);
            for (var i = 0; i < count; i++)
            {
                var incoming = incomingFlags[i];
                if (incoming != ' ')
                    merged[i] = incoming == '&' ? ' ' : incoming;
            }

            return new string(merged);
        }

        /// <summary>
        /// A missing column 31 or a non-digit there counts as 0, a normal epoch.
        /// </summary>
        private static int ReadEpochFlag(string dataLine) =>
            dataLine.Length > 31 &&
            int.TryParse(dataLine.AsSpan(31, 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var count)
                ? count
                : 0;

        /// <summary>
        /// Columns 32 to 34 hold the satellite count. A line too short for them, an unparsable
        /// value or a negative value yields 0, so the epoch has no satellite lines.
        /// </summary>
        private static int ReadSatelliteCount(string dataLine) =>
            dataLine.Length >= 35 &&
            int.TryParse(dataLine.AsSpan(32, 3), NumberStyles.Integer, CultureInfo.InvariantCulture, out var count)
                ? Math.Max(count, 0)
                : 0;

        /// <summary>
        /// Example: index 2 reads columns 47 to 49. A field running past the line end yields "",
        /// which the caller skips.
        /// </summary>
        private static string ReadPrn(string dataLine, int observationIndex)
        {
            var start = 41 + observationIndex * 3;
            return start + 3 > dataLine.Length ? string.Empty : dataLine.Substring(start, 3);
        }

        /// <summary>
        /// The count field gives the number of following lines, which are copied right-trimmed;
        /// copying stops quietly at end of input.
        /// </summary>
        private static void CopyDataBlock(TextReader reader, TextWriter writer, string dataLine)
        {
            writer.WriteLine(dataLine.TrimEnd());
            var observationCount = ReadSatelliteCount(dataLine);
            for (var i = 0; i < observationCount; i++)
            {
                var line = reader.ReadLine();
                if (line == null)
                    return;
                writer.WriteLine(line.TrimEnd());
            }
        }

        /// <summary>
        /// A state is made on a PRN's first appearance, sized by its system's header count, and
        /// lives until the next '&amp;' reset line.
        /// </summary>
        private static SatelliteState GetSatelliteState(IDictionary<string, SatelliteState> states, string prn, int observationCount)
        {
            if (!states.TryGetValue(prn, out var state))
            {
                state = new SatelliteState(observationCount);
                states[prn] = state;
            }
            return state;
        }

        /// <summary>
        /// Only spaces are trimmed, so blank slots at the end of a line disappear while inner ones
        /// keep the columns aligned.
        /// </summary>
        private static string TrimTrailingBlanks(StringBuilder value)
        {
            var endIndex = value.Length;
            while (endIndex > 0 && value[endIndex - 1] == ' ')
                endIndex--;

            return value.ToString(0, endIndex);
        }

        /// <summary>
        /// Memory carried between epochs for one satellite: one integrator per observation type,
        /// and two flag characters per observation, initially blank.
        /// </summary>
        private sealed class SatelliteState
        {
            public SatelliteState(int observationCount)
            {
                Observations = new ObservationSmoother[observationCount];
                for (var i = 0; i < observationCount; i++)
                    Observations[i] = new ObservationSmoother();
                Flags = new string(' ', observationCount * 2);
            }

            public ObservationSmoother[] Observations { get; }
            public string Flags { get; set; }
        }
        /// <summary>
        /// Turns integer differences back into values. An entry "n&amp;v" starts an arc of order n,
        /// capped at MaxDifferenceOrder, with v as its first value; later plain entries are order-n
        /// differences. A blank entry ends the arc, and plain entries outside an arc produce
        /// nothing.
        /// </summary>
        private sealed class ObservationSmoother
        {
            private readonly long[] values = new long[7];
            /// <summary>
            /// -1 means no arc is active. lastIndex counts how many difference levels are filled so
            /// far.
            /// </summary>
            private int lookbackCount = -1;
            private int lastIndex = -1;

            public bool TryAddSample(string rawValue, out long merged)
            {
                merged = 0;
                if (rawValue.Length == 0 || IsBlank(rawValue))
                {
                    lookbackCount = -1;
                    lastIndex = -1;
                    return false;
                }

                long value;
                var separator = rawValue.IndexOf('&');
                if (separator >= 0)
                {
                    // An unparsable order prefix leaves the state untouched. If only the value
                    // fails, the new order is kept but no level is filled yet.
                    if (!int.TryParse(rawValue.AsSpan(0, separator), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out var count))
                        return false;
                    lookbackCount = Math.Min(count, MaxDifferenceOrder);
                    lastIndex = -1;
                    if (!long.TryParse(rawValue.AsSpan((separator + 1)), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out value))
                        return false;
                }
                else if (lookbackCount < 0 ||
                         !long.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                {
                    return false;
                }

                // The order ramps up as samples arrive. With "2&100", "10", "3": the first yields
                // 100. The second sets values[1]=10 and yields 110. The third sets values[2]=3,
                // making values[1]=13 and the result 123.
                if (lastIndex < lookbackCount)
                    lastIndex++;
                values[lastIndex] = value;
                for (var i = lastIndex - 1; i >= 0; i--)
                    values[i] += values[i + 1];
                merged = values[0];

                return true;
            }

            private static bool IsBlank(string value)
            {
                foreach (var ch in value)
                {
                    if (ch != ' ')
                        return false;
                }

                return true;
            }
        }
    }
}
