using System.Globalization;
using System.Text;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models.Parcel;
using Localization;

namespace ParcelImport;

/// <summary>
/// Reads and writes the plain-text lot file: one block per lot, separated by a blank line, with
/// the lot number, survey plan and claimant on labelled lines (the same labels the OCR parser looks
/// for) and one "corner, northing, easting" row per corner.
/// </summary>
public sealed class LotFileImporter
{
    private static readonly char[] RowSeparators = [',', ';', '\t', ' '];

    public ImportFileParseResult ParseFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return ImportFileParseResult.Failure(path);
        }

        return ParseText(File.ReadAllText(path), path);
    }

    /// <summary>
    /// Lots with fewer than three corner rows are left out and reported as warnings; a text with
    /// no usable lot fails.
    /// </summary>
    public ImportFileParseResult ParseText(string text, string sourcePath)
    {
        var records = new List<ImportFileLotRecord>();
        var warnings = new List<string>();
        foreach (List<string> block in SplitBlocks(text ?? string.Empty))
        {
            ImportFileLotRecord record = ParseBlock(block, sourcePath);
            if (record.Coordinates.Count < 3)
            {
                if (record.Coordinates.Count > 0 || !string.IsNullOrWhiteSpace(record.LotNumber))
                {
                    warnings.Add(record.DisplayName);
                }

                continue;
            }

            record.Area = Math.Abs(ComputeArea(record.Coordinates));
            records.Add(record);
        }

        return records.Count == 0
            ? ImportFileParseResult.Failure(StringTable.cMD(), warnings)
            : ImportFileParseResult.FromRecords(records, warnings);
    }

    public void WriteFile(IEnumerable<ImportFileLotRecord> records, string path)
    {
        var builder = new StringBuilder();
        foreach (ImportFileLotRecord record in records)
        {
            if (builder.Length > 0)
            {
                builder.AppendLine();
            }

            builder.Append(StringTable.CNe()).Append(": ").AppendLine(record.LotNumber);
            builder.Append(StringTable.bzW()).Append(": ").AppendLine(record.SurveyPlan);
            builder.Append(StringTable.bVm()).Append(": ").AppendLine(record.Claimant);
            foreach (ImportFileCoordinateRow row in record.Coordinates.OrderBy(row => row.CornerNumber))
            {
                builder.Append(row.CornerNumber.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(row.Northing.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                    .AppendLine(row.Easting.ToString("R", CultureInfo.InvariantCulture));
            }
        }

        File.WriteAllText(path, builder.ToString(), Encoding.UTF8);
    }

    /// <summary>
    /// Throws when the lot cannot make a parcel: fewer than three corners, a corner number used
    /// twice, or a coordinate that is not a finite number.
    /// </summary>
    public void Validate(ImportFileLotRecord lot)
    {
        ArgumentNullException.ThrowIfNull(lot);
        if (lot.Coordinates.Count < 3)
        {
            throw new InvalidOperationException(lot.DisplayName);
        }

        int duplicate = lot.Coordinates.GroupBy(row => row.CornerNumber).Where(group => group.Count() > 1).Select(group => group.Key).FirstOrDefault();
        if (duplicate != 0)
        {
            throw new InvalidOperationException(lot.DisplayName + " " + duplicate.ToString(CultureInfo.InvariantCulture));
        }

        // The same message LotRecordBuilder gives for a northing or easting that is not a number.
        ImportFileCoordinateRow? invalid = lot.Coordinates.FirstOrDefault(row => !double.IsFinite(row.Northing) || !double.IsFinite(row.Easting));
        if (invalid is not null)
        {
            throw new InvalidOperationException((double.IsFinite(invalid.Northing) ? StringTable.InvalidEastingPrefix() : StringTable.InvalidNorthingPrefix())
                + invalid.CornerNumber.ToString(CultureInfo.InvariantCulture) + StringTable.InvalidValueSuffix());
        }
    }

    /// <summary>
    /// Signed shoelace area of the corners in the given order, with easting as x and northing as
    /// y; counter-clockwise corners give a positive area.
    /// </summary>
    public static double ComputeArea(IReadOnlyList<ImportFileCoordinateRow> coordinates)
    {
        double sum = 0;
        for (int i = 0; i < coordinates.Count; i++)
        {
            ImportFileCoordinateRow current = coordinates[i];
            ImportFileCoordinateRow next = coordinates[(i + 1) % coordinates.Count];
            sum += current.Easting * next.Northing - next.Easting * current.Northing;
        }

        return sum / 2.0;
    }

    /// <summary>
    /// Signed shoelace area of the vertices in drawing coordinates.
    /// </summary>
    public static double ComputeArea(IReadOnlyList<ScPoint> vertices)
    {
        double sum = 0;
        for (int i = 0; i < vertices.Count; i++)
        {
            ScPoint current = vertices[i];
            ScPoint next = vertices[(i + 1) % vertices.Count];
            sum += current.PreciseX * next.PreciseY - next.PreciseX * current.PreciseY;
        }

        return sum / 2.0;
    }

    private static IEnumerable<List<string>> SplitBlocks(string text)
    {
        var block = new List<string>();
        foreach (string rawLine in text.Replace("\r\n", "\n").Split('\n'))
        {
            string line = rawLine.Trim();
            if (line.Length == 0)
            {
                if (block.Count > 0)
                {
                    yield return block;
                    block = new List<string>();
                }

                continue;
            }

            block.Add(line);
        }

        if (block.Count > 0)
        {
            yield return block;
        }
    }

    private static ImportFileLotRecord ParseBlock(List<string> lines, string sourcePath)
    {
        var record = new ImportFileLotRecord { SourcePath = sourcePath ?? string.Empty };
        foreach (string line in lines)
        {
            if (TryReadField(line, StringTable.CNe(), out string lotNumber))
            {
                record.LotNumber = lotNumber;
            }
            else if (TryReadField(line, StringTable.bzW(), out string surveyPlan))
            {
                record.SurveyPlan = surveyPlan;
            }
            else if (TryReadField(line, StringTable.bVm(), out string claimant))
            {
                record.Claimant = claimant;
            }
            else if (TryReadRow(line, out ImportFileCoordinateRow? row) && row is not null)
            {
                record.Coordinates.Add(row);
            }
        }

        record.Coordinates = record.Coordinates
            .GroupBy(row => row.CornerNumber)
            .Select(group => group.First())
            .OrderBy(row => row.CornerNumber)
            .ToList();
        return record;
    }

    private static bool TryReadField(string line, string label, out string value)
    {
        value = string.Empty;
        if (string.IsNullOrEmpty(label) || !line.StartsWith(label, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        value = line[label.Length..].TrimStart(' ', '\t', ':', '=').Trim();
        return true;
    }

    private static bool TryReadRow(string line, out ImportFileCoordinateRow? row)
    {
        row = null;
        string[] parts = line.Split(RowSeparators, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 3 ||
            !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int corner) || corner <= 0 ||
            !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double northing) ||
            !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double easting))
        {
            return false;
        }

        row = new ImportFileCoordinateRow { CornerNumber = corner, Northing = northing, Easting = easting };
        return true;
    }
}
