/*
 * Keeps survey tie-point records in a JSON file shaped as an object with a "records" array, and
 * offers lookup, add, replace and remove over it. Every read goes through LoadForUpdate, which
 * first calls EnsureJsonFileExists to seed the file if needed, then parses the records and clones
 * them. Every write rebuilds the whole file from a list of cloned records through
 * SerializeRecords. Records are matched on survey number, municipality/city and monument name,
 * trimmed and compared without case. Before an add or replace, latitude and longitude are
 * rewritten as invariant decimal-degree strings.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Alignment;
using CloudSyncDialogs;
using Subdivision;
using GalriNor.App.Models.Survey;

namespace TiePoints;

public sealed class TiePointStore
{
    /// <summary>
    /// Shared by every save so the file is written indented.
    /// </summary>
    private static readonly JsonWriterOptions JsonWriterOptions = new() { Indented = true };
    /// <summary>
    /// The same name is used for the default path and for the lookups through SurveyTextLoader.
    /// </summary>
    private const string JsonFileName = "Tp.json";

    /// <summary>
    /// A null, empty or whitespace path falls back to the platform default from
    /// GetDefaultJsonFilePath.
    /// </summary>
    public TiePointStore(string? jsonFilePath = null)
    {
        JsonFilePath = string.IsNullOrWhiteSpace(jsonFilePath) ? GetDefaultJsonFilePath() : jsonFilePath!;
    }

    public string JsonFilePath { get; }

    /// <summary>
    /// The file is read again on each call, and the records are clones, so changing them has no
    /// effect until they are passed to Save.
    /// </summary>
    public IReadOnlyList<SurveyTiePointSelection> Load()
    {
        // A file that cannot be read gives an empty list here.
        return LoadForUpdate() ?? (IReadOnlyList<SurveyTiePointSelection>)Array.Empty<SurveyTiePointSelection>();
    }

    /// <summary>
    /// Overwrites the whole file. Each record is cloned first, and a null entry is written as an
    /// empty record.
    /// </summary>
    public void Save(IEnumerable<SurveyTiePointSelection> records)
    {
        var directory = Path.GetDirectoryName(JsonFilePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(JsonFilePath, SerializeRecords(records.Select(CloneRecord)));
    }

    /// <summary>
    /// Groups on trimmed values but with case-sensitive keys, so "A1" and "a1" become two entries.
    /// Each entry keeps the untrimmed text of the first record in its group; for example "  12 "
    /// and "12" with the same city give one entry showing "  12 ".
    /// </summary>
    public IReadOnlyList<SurveyEntry> GetSurveyEntries()
    {
        var result = new List<SurveyEntry>();
        result.AddRange(
            Load()
                .GroupBy(x => new { SurveyProjectNo = Normalize(x.SurveyProjectNo), MunCity = Normalize(x.MunCity) })
                .Select(group => new SurveyEntry(group.First().SurveyProjectNo, group.First().MunCity))
                .OrderBy(x => x.SurveyProjectNo, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.MunCity, StringComparer.OrdinalIgnoreCase));

        return result;
    }

    /// <summary>
    /// Blank names are dropped. Duplicates that differ only in case collapse to the first spelling
    /// met. The result is sorted without regard to case.
    /// </summary>
    public IReadOnlyList<string> GetMonumentNames(SurveyEntry surveyEntry)
    {
        if (surveyEntry is null)
        {
            return Array.Empty<string>();
        }

        var result = new List<string>();
        result.AddRange(
            Load()
                .Where(x =>
                    SameText(x.SurveyProjectNo, surveyEntry.SurveyProjectNo) &&
                    SameText(x.MunCity, surveyEntry.MunCity))
                .Select(x => x.MonumentName)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase));

        return result;
    }

    /// <summary>
    /// A null monumentName trims to empty, so it matches a record whose monument is blank. Only the
    /// first match is returned, as a fresh clone.
    /// </summary>
    public SurveyTiePointSelection? FindRecord(SurveyEntry? surveyEntry, string monumentName)
    {
        if (surveyEntry is null)
        {
            return null;
        }

        var found = Load().FirstOrDefault(x =>
            SameText(x.SurveyProjectNo, surveyEntry.SurveyProjectNo) &&
            SameText(x.MunCity, surveyEntry.MunCity) &&
            SameText(x.MonumentName, monumentName));

        return found?.Clone();
    }

    /// <summary>
    /// Latitude and longitude are required here. Coordinate text that passes the blank check but
    /// cannot be parsed throws FormatException from the normalizing step, and that exception is not
    /// caught. The duplicate test compares only survey number, municipality/city and monument name.
    /// </summary>
    public bool TryAdd(SurveyTiePointSelection record, out string message)
    {
        message = ValidateSelection(record, requireBothCoordinateSets: true);
        if (!string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        var normalized = NormalizeSelectionForCalculation(record, requireBothCoordinateSets: true);
        // A null list means the file could not be read or parsed. It is kept apart from an empty
        // list so that an unreadable file is never overwritten.
        var records = LoadForUpdate();
        if (records is null)
        {
            message = "Tie point file could not be read.";
            return false;
        }
        if (records.Any(x => IsSameSurveyMonument(x, normalized)))
        {
            message = "Survey No., Monument, Northing, and Easting already exist.";
            return false;
        }

        records.Add(normalized);
        Save(records);
        return true;
    }

    /// <summary>
    /// When the key has no value, the record to replace is found by the replacement's own survey,
    /// city and monument. Coordinates may be left blank here.
    /// </summary>
    public bool TryReplace(TiePointKey original, SurveyTiePointSelection replacement, out string message)
    {
        message = ValidateSelection(replacement, requireBothCoordinateSets: false);
        if (!string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        var normalized = NormalizeSelectionForCalculation(replacement, requireBothCoordinateSets: false);
        var records = LoadForUpdate();
        if (records is null)
        {
            message = "Tie point file could not be read.";
            return false;
        }
        var index = records.FindIndex(x => original.HasValue ? original.Matches(x) : IsSameSurveyMonument(x, normalized));
        if (index < 0)
        {
            message = "Updated selection cannot run the legacy Visual Basic duplicate check.";
            return false;
        }

        // If a different record already carries the replacement's keys, that record takes the new
        // values and the original is removed. For example, replacing A in [A, B] with data keyed
        // like B leaves one record. The two indices differ, so the RemoveAt is still correct after
        // the assignment.
        var duplicateIndex = records.FindIndex(x => IsSameSurveyMonument(x, normalized));
        if (duplicateIndex >= 0 && duplicateIndex != index)
        {
            records[duplicateIndex] = normalized;
            records.RemoveAt(index);
        }
        else
        {
            records[index] = normalized;
        }

        Save(records);
        return true;
    }

    /// <summary>
    /// Removes only the first match. It returns false when the file is unreadable or nothing
    /// matches.
    /// </summary>
    public bool TryRemove(TiePointKey key, SurveyTiePointSelection selected)
    {
        var records = LoadForUpdate();
        if (records is null)
        {
            return false;
        }
        var index = records.FindIndex(x => key.HasValue ? key.Matches(x) : IsSameSurveyMonument(x, selected));
        if (index < 0)
        {
            return false;
        }

        records.RemoveAt(index);
        Save(records);
        return true;
    }

    /// <summary>
    /// Only latitude and longitude change, and both may be blank. Unparseable coordinate text
    /// throws FormatException.
    /// </summary>
    public SurveyTiePointSelection Normalize(SurveyTiePointSelection record)
    {
        return NormalizeSelectionForCalculation(record, requireBothCoordinateSets: false);
    }

    /// <summary>
    /// EnsureJsonFileExists runs outside the try, so errors while seeding reach the caller. If
    /// seeding still left no file, an empty list is returned.
    /// </summary>
    private List<SurveyTiePointSelection>? LoadForUpdate()
    {
        EnsureJsonFileExists();
        if (!File.Exists(JsonFilePath))
        {
            return new List<SurveyTiePointSelection>();
        }

        try
        {
            return ParseJsonRecords(File.ReadAllText(JsonFilePath)).Select(CloneRecord).ToList();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Null, empty and whitespace compare equal. For example "  A1 " and "a1" give true.
    /// </summary>
    public static bool AreEqualNormalized(string? left, string? right)
    {
        return string.Equals(Normalize(left), Normalize(right), StringComparison.OrdinalIgnoreCase);
    }

    private static bool SameText(string? left, string? right)
    {
        return AreEqualNormalized(left, right);
    }

    private static bool IsSameSurveyMonument(SurveyTiePointSelection left, SurveyTiePointSelection right)
    {
        return SameText(left.SurveyProjectNo, right.SurveyProjectNo) &&
               SameText(left.MunCity, right.MunCity) &&
               SameText(left.MonumentName, right.MonumentName);
    }

    /// <summary>
    /// Checks only that fields are not blank, not their format. It returns empty when nothing is
    /// missing; otherwise it lists fields in a fixed order, for example "Please complete: Monument,
    /// Bearing".
    /// </summary>
    private static string ValidateSelection(SurveyTiePointSelection record, bool requireBothCoordinateSets)
    {
        var missing = new List<string>();
        if (string.IsNullOrWhiteSpace(record.SurveyProjectNo)) missing.Add("Survey No.");
        if (string.IsNullOrWhiteSpace(record.MonumentName)) missing.Add("Monument");
        if (string.IsNullOrWhiteSpace(record.Northing)) missing.Add("Northing");
        if (string.IsNullOrWhiteSpace(record.Easting)) missing.Add("Easting");
        if (requireBothCoordinateSets && string.IsNullOrWhiteSpace(record.Latitude)) missing.Add("Latitude");
        if (requireBothCoordinateSets && string.IsNullOrWhiteSpace(record.Longitude)) missing.Add("Longitude");
        if (string.IsNullOrWhiteSpace(record.Province)) missing.Add("Province");
        if (string.IsNullOrWhiteSpace(record.MunCity)) missing.Add("Municipality/City");
        if (string.IsNullOrWhiteSpace(record.Projection)) missing.Add("TM System");
        if (string.IsNullOrWhiteSpace(record.Bearing)) missing.Add("Bearing");

        return missing.Count == 0
            ? string.Empty
            : "Please complete: " + string.Join(", ", missing);
    }

    /// <summary>
    /// Works on a clone, so the caller's object is left unchanged.
    /// </summary>
    private static SurveyTiePointSelection NormalizeSelectionForCalculation(SurveyTiePointSelection record, bool requireBothCoordinateSets)
    {
        var normalized = CloneRecord(record);
        normalized.Latitude = ParseCoordinateOrEmpty(normalized.Latitude, "Latitude", requireBothCoordinateSets);
        normalized.Longitude = ParseCoordinateOrEmpty(normalized.Longitude, "Longitude", requireBothCoordinateSets);
        return normalized;
    }

    /// <summary>
    /// Blank text gives an empty string, or a FormatException when the value is required.
    /// </summary>
    private static string ParseCoordinateOrEmpty(string value, string label, bool required)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            if (required)
            {
                throw new FormatException(label + " is required.");
            }

            return string.Empty;
        }

        return ParseCoordinate(value.Trim(), label);
    }

    /// <summary>
    /// Plain decimal text is tried first and is written back in invariant form, so "14.5" stays
    /// "14.5".
    /// </summary>
    private static string ParseCoordinate(string value, string label)
    {
        if (decimal.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var decimalValue))
        {
            return decimalValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // The patterns are tried in order, and the first accepts any non-digit separators. For
        // example, "14-30-15.5" gives 14 + 30/60 + 15.5/3600, written as 14.5043055556 with at
        // most ten decimals.
        var patterns = new[]
        {
            @"^\s*([+-]?\d+)\D+([0-5]?\d)\D+([+-]?\d+(?:\.\d+)?)\D*$",
            @"^\s*([+-]?\d+)\s+([0-5]?\d)\s+([+-]?\d+(?:\.\d+)?)\s*$",
            @"^\s*([+-]?\d+)\s*[dDoO°]\s*([0-5]?\d(?:\.\d+)?)\s*[’'′]\s*([+-]?\d+(?:\.\d+)?)\s*”?\s*$"
        };

        Match? match = null;
        foreach (var pattern in patterns)
        {
            match = Regex.Match(value, pattern, RegexOptions.IgnoreCase);
            if (match.Success)
            {
                break;
            }
        }

        if (match is null || !match.Success)
        {
            throw new FormatException(label + " must be decimal degrees or DD-MM-SS.SSSS.");
        }

        var degrees = int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        var minutes = int.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
        var seconds = double.Parse(match.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);
        // The regex lets a sign through on seconds, so a negative value is rejected here. Minutes
        // must be 0 to 59 and seconds from 0 up to, but not including, 60.
        if (minutes < 0 || minutes >= 60 || seconds < 0 || seconds >= 60)
        {
            throw new FormatException(label + " minutes and seconds are invalid.");
        }

        // The sign of the degrees does not carry to the minutes and seconds, which are always
        // added. For example, "-14 30 0" gives -13.5.
        var total = degrees + minutes / 60.0 + seconds / 3600.0;
        return total.ToString("0.##########", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// An existing file is kept unless, on Android, it fails the tie-point check while the embedded
    /// copy passes it. Sources are then tried in order: the embedded text on Android, a file path
    /// from SurveyTextLoader.ReadTextOrNull (copied unless it is the target itself), and finally an
    /// empty record list.
    /// </summary>
    private void EnsureJsonFileExists()
    {
        var currentFileLooksLikeCaptureFixture = File.Exists(JsonFilePath) && ShouldMigrateCaptureFixture(JsonFilePath);
        if (File.Exists(JsonFilePath) && !currentFileLooksLikeCaptureFixture)
        {
            return;
        }

        var directory = Path.GetDirectoryName(JsonFilePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var embedded = OperatingSystem.IsAndroid() ? SurveyTextLoader.ReadFallback(JsonFileName) : null;
        if (!string.IsNullOrWhiteSpace(embedded) && LooksLikeTiePointJson(embedded))
        {
            File.WriteAllText(JsonFilePath, embedded);
            return;
        }

        var bundledPath = SurveyTextLoader.ReadTextOrNull(JsonFileName);
        if (!string.IsNullOrWhiteSpace(bundledPath))
        {
            if (!Path.GetFullPath(bundledPath).Equals(Path.GetFullPath(JsonFilePath), StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(bundledPath, JsonFilePath, overwrite: false);
            }

            return;
        }

        Save(Array.Empty<SurveyTiePointSelection>());
    }

    /// <summary>
    /// On Android the file sits under the data folder's inputs and source-files folders. Elsewhere
    /// the path comes from SupportFileLocator.
    /// </summary>
    private static string GetDefaultJsonFilePath()
    {
        if (OperatingSystem.IsAndroid())
        {
            var appp = new DataFolderLocator();
            return Path.Combine(appp.GetPath(), InputFileHelper.InputsFolderName, InputFileHelper.SourceFilesFolderName, JsonFileName);
        }

        return SupportFileLocator.Shared.CreateUserDataPath(JsonFileName);
    }

    /// <summary>
    /// Returns true only on Android, when the current file holds no tie-point-like record but the
    /// embedded copy does. Any read or parse error gives false.
    /// </summary>
    private static bool ShouldMigrateCaptureFixture(string path)
    {
        if (!OperatingSystem.IsAndroid())
        {
            return false;
        }

        try
        {
            var currentJson = File.ReadAllText(path);
            if (LooksLikeTiePointJson(currentJson))
            {
                return false;
            }

            var embedded = SurveyTextLoader.ReadFallback(JsonFileName);
            return LooksLikeTiePointJson(embedded);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A file with an empty "records" array counts as not tie-point data. Unparseable text gives
    /// false instead of throwing.
    /// </summary>
    private static bool LooksLikeTiePointJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        try
        {
            return ParseJsonRecords(json).Any(LooksLikeTiePointRecord);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// One non-blank identifying or grid field is enough; coordinates, province and the other
    /// fields are not checked.
    /// </summary>
    private static bool LooksLikeTiePointRecord(SurveyTiePointSelection record)
    {
        return !string.IsNullOrWhiteSpace(record.SurveyProjectNo) ||
               !string.IsNullOrWhiteSpace(record.MonumentName) ||
               !string.IsNullOrWhiteSpace(record.Northing) ||
               !string.IsNullOrWhiteSpace(record.Easting);
    }

    /// <summary>
    /// Lets callers pass null and still get an independent empty record.
    /// </summary>
    private static SurveyTiePointSelection CloneRecord(SurveyTiePointSelection? record)
    {
        return (record ?? new SurveyTiePointSelection()).Clone();
    }

    private static string Normalize(string? value)
    {
        return (value ?? string.Empty).Trim();
    }

    /// <summary>
    /// Malformed JSON, or a root that is not an object, throws. Callers catch this. A missing or
    /// non-array "records" gives an empty list, and non-object items are skipped.
    /// </summary>
    private static List<SurveyTiePointSelection> ParseJsonRecords(string json)
    {
        using var document = JsonDocument.Parse(json);
        if (!document.RootElement.TryGetProperty("records", out var recordsElement) || recordsElement.ValueKind != JsonValueKind.Array)
        {
            return new List<SurveyTiePointSelection>();
        }

        var records = new List<SurveyTiePointSelection>();
        foreach (var item in recordsElement.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            records.Add(new SurveyTiePointSelection
            {
                SurveyProjectNo = ReadString(item, "surveyProjectNo"),
                MonumentName = ReadString(item, "monumentName"),
                Northing = ReadString(item, "northing"),
                Easting = ReadString(item, "easting"),
                Latitude = ReadString(item, "latitude"),
                Longitude = ReadString(item, "longitude"),
                Province = ReadString(item, "province"),
                MunCity = ReadString(item, "munCity"),
                Projection = ReadString(item, "projection"),
                Bearing = ReadString(item, "bearing")
            });
        }

        return records;
    }

    /// <summary>
    /// Numbers keep their raw JSON text, so 123.40 stays "123.40". Null, objects, arrays and
    /// missing properties all become empty.
    /// </summary>
    private static string ReadString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value))
        {
            return string.Empty;
        }

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Number => value.ToString(),
            JsonValueKind.True or JsonValueKind.False => value.ToString(),
            _ => string.Empty
        };
    }

    private static string SerializeRecords(IEnumerable<SurveyTiePointSelection> records)
    {
        using var stream = new MemoryStream();
        // The writer must be disposed, which flushes it, before the stream is read. Otherwise the
        // returned text could be incomplete.
        using (var writer = new Utf8JsonWriter(stream, JsonWriterOptions))
        {
            writer.WriteStartObject();
            writer.WritePropertyName("records");
            writer.WriteStartArray();
            foreach (var record in records)
            {
                writer.WriteStartObject();
                WriteString(writer, "surveyProjectNo", record.SurveyProjectNo);
                WriteString(writer, "monumentName", record.MonumentName);
                WriteString(writer, "northing", record.Northing);
                WriteString(writer, "easting", record.Easting);
                WriteString(writer, "latitude", record.Latitude);
                WriteString(writer, "longitude", record.Longitude);
                WriteString(writer, "province", record.Province);
                WriteString(writer, "munCity", record.MunCity);
                WriteString(writer, "projection", record.Projection);
                WriteString(writer, "bearing", record.Bearing);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Every field is written as a JSON string, with null stored as "".
    /// </summary>
    private static void WriteString(Utf8JsonWriter writer, string propertyName, string? value)
    {
        writer.WriteString(propertyName, value ?? string.Empty);
    }
}
