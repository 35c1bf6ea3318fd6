/*
 * Reads a JSON array of setout records from a file and adds one line per usable record to the
 * drawing, as one undoable addition on the SetoutLines layer. Parsing turns each array element
 * into a record of four optional coordinates. A record becomes a line only when all four
 * coordinates are finite, and every other record is counted as skipped. An empty path, a missing
 * file, or a file with no valid record returns a failure without touching the drawing. Malformed
 * JSON or a non-array root throws out of parsing.
 */
using System.Text.Json;
using CadImport;
using GalriNor.App.CAD;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;

namespace App.LotAdjustment;

public sealed class SetoutLinesImporter
{
    public const string SetoutLinesLabel = "SetoutLines";

    public SetoutLinesResult Import(CadDrawing document, string jsonPath)
    {
        ArgumentNullException.ThrowIfNull(document);

        if (string.IsNullOrWhiteSpace(jsonPath))
        {
            return SetoutLinesResult.CreateFailure("Call path is empty.", string.Empty, 0);
        }

        if (!File.Exists(jsonPath))
        {
            return SetoutLinesResult.CreateFailure("Call file was not found.", jsonPath, 0);
        }

        // Exceptions from reading the file or parsing the JSON are not caught here and reach the
        // caller.
        var records = ParseRecords(File.ReadAllText(jsonPath));
        var importedLines = new List<ScLine>();
        var skippedRecords = 0;
        foreach (var record in records)
        {
            if (!record.TryToLine(out var importedLine) || importedLine is null)
            {
                skippedRecords++;
                continue;
            }

            importedLines.Add(importedLine);
        }

        // For example, three bad records and no good ones give "Call file contained 3 invalid
        // record(s).", while an empty array gives the "no valid setout lines" message.
        if (importedLines.Count == 0)
        {
            return SetoutLinesResult.CreateFailure(
                skippedRecords > 0
                    ? $"Call file contained {skippedRecords} invalid record(s)."
                    : "Call file contained no valid setout lines.",
                jsonPath,
                skippedRecords);
        }

        // The layer is created only once at least one line is valid, so a failed import leaves the
        // layers unchanged.
        document.Layers.Ensure(new CadLayer(SetoutLinesLabel, "0", "White", 0f));
        document.AddEntitiesWithUndo(importedLines, "SetoutLines");

        return new SetoutLinesResult(
            true,
            "Setout lines imported from Call file.",
            jsonPath,
            importedLines.Count,
            skippedRecords);
    }

    private static List<SetoutLineRecord> ParseRecords(string json)
    {
        // The records keep only copied double values, so nothing refers to the document after it
        // is disposed.
        using var document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Array)
        {
            throw new JsonException("Call payload root must be an array.");
        }

        var records = new List<SetoutLineRecord>();
        foreach (var element in document.RootElement.EnumerateArray())
        {
            // A non-object element still yields a record, with all four values null, and TryToLine
            // later counts it as skipped. The T coordinates form the start point and the pt
            // coordinates form the end point.
            records.Add(new SetoutLineRecord(
                ReadDouble(element, "TEasting"),
                ReadDouble(element, "TNorthing"),
                ReadDouble(element, "ptEasting"),
                ReadDouble(element, "ptNorthing")));
        }

        return records;
    }

    private static double? ReadDouble(JsonElement element, string propertyName)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // Names match regardless of case. The first matching property decides the result, so if
        // its value is unusable, null is returned without looking at any later property of the
        // same name.
        foreach (var property in element.EnumerateObject())
        {
            if (!property.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Strings are parsed with the invariant culture and may contain thousands separators,
            // so "1,234.5" reads as 1234.5.
            if (property.Value.ValueKind == JsonValueKind.String
                && double.TryParse(property.Value.GetString(), System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out var parsed))
            {
                return parsed;
            }

            if (property.Value.ValueKind == JsonValueKind.Number
                && property.Value.TryGetDouble(out var numericValue))
            {
                return numericValue;
            }

            return null;
        }

        return null;
    }

    private sealed record SetoutLineRecord(double? TEasting, double? TNorthing, double? PtEasting, double? PtNorthing)
    {
        public bool TryToLine(out ScLine? importedLine)
        {
            importedLine = null;
            // A string such as "NaN" or "Infinity" can parse successfully, so this check rejects
            // those values as well as missing ones.
            if (!IsFinite(TEasting) || !IsFinite(TNorthing) || !IsFinite(PtEasting) || !IsFinite(PtNorthing))
            {
                return false;
            }

            // Both points are placed at zero elevation.
            importedLine = new ScLine(
                new ScPoint(TEasting!.Value, TNorthing!.Value, 0),
                new ScPoint(PtEasting!.Value, PtNorthing!.Value, 0),
                SetoutLinesLabel,
                "ByLayer",
                "White",
                -1f);
            return true;
        }

        private static bool IsFinite(double? value)
        {
            return value.HasValue && double.IsFinite(value.Value);
        }
    }
}
