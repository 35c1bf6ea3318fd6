namespace GalriNor.App.Services.Survey;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using global::Alignment;
using global::App.Validation;
using global::CadImport;
using global::Platform;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

/// <summary>
/// Object types a field data import can draw its points as.
/// </summary>
public static class FieldDataPoint
{
    public static string PointObjectType => global::Localization.StringTable.VW();

    public static string CircleObjectType => global::Localization.StringTable.Vx();
}

/// <summary>
/// Reads survey field data files and draws their points: a marker per point (a point or a circle),
/// its number as text and, when asked, one polyline through the points in file order. SIMA (A01
/// coordinate records) and CSV (number, northing, easting, elevation, description) are read; the
/// dialog's last choices are kept in the user settings folder.
/// </summary>
public sealed class ImportFieldDataService
{
    private const string ImportFieldData = nameof(ImportFieldData);
    public const string SettingsFileName = "ImportFieldDataSettings.json";
    public const string PointLayerName = "FieldDataPoints";
    public const string LabelLayerName = "FieldDataPointNumbers";
    public const string LineworkLayerName = "FieldDataLinework";
    private const short DefaultColorIndex = 7;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    private readonly SupportFileLocator locator;

    public ImportFieldDataService(SupportFileLocator? locator)
    {
        this.locator = locator ?? SupportFileLocator.Shared;
    }

    /// <summary>
    /// The last saved choices; a missing or unreadable file gives the defaults.
    /// </summary>
    public ImportFieldDataSettings LoadSettings()
    {
        try
        {
            string path = locator.ResolveSettingsFile(SettingsFileName, false);
            if (File.Exists(path))
            {
                ImportFieldDataSettings? settings = JsonSerializer.Deserialize<ImportFieldDataSettings>(File.ReadAllText(path), JsonOptions);
                if (settings is not null)
                {
                    return settings.Normalize();
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }

        return new ImportFieldDataSettings().Normalize();
    }

    public void SaveSettings(ImportFieldDataSettings settings)
    {
        string path = locator.ResolveSettingsFile(SettingsFileName, false);
        string? folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(folder))
        {
            Directory.CreateDirectory(folder);
        }

        File.WriteAllText(path, JsonSerializer.Serialize(settings.Normalize(), JsonOptions));
    }

    /// <summary>
    /// Reads the points of a field data file. Lines that cannot be read are listed as errors with
    /// their line number; the points read from the other lines are kept.
    /// </summary>
    public ImportFieldDataParseResult ParseFile(string filePath, string format)
    {
        var points = new List<FieldSurveyPoint>();
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            errors.Add(filePath);
            return new ImportFieldDataParseResult(points, errors);
        }

        string normalizedFormat = (format ?? string.Empty).Trim().ToUpperInvariant();
        if (normalizedFormat is not ("SIMA" or "CSV"))
        {
            errors.Add(format);
            return new ImportFieldDataParseResult(points, errors);
        }

        string[] lines = File.ReadAllLines(filePath);
        for (int index = 0; index < lines.Length; index++)
        {
            string line = lines[index].Trim();
            if (line.Length == 0)
            {
                continue;
            }

            string[] fields = line.Split(',').Select(field => field.Trim()).ToArray();
            FieldSurveyPoint? point = normalizedFormat == "SIMA" ? ReadSimaRecord(fields) : ReadCsvRecord(fields);
            if (point is not null)
            {
                points.Add(point);
            }
            else if (normalizedFormat == "CSV" ? !(index == 0 && points.Count == 0) : IsSimaCoordinateRecord(fields))
            {
                // A CSV header line, and SIMA records other than coordinates, are skipped quietly.
                errors.Add($"{index + 1}: {line}");
            }
        }

        return new ImportFieldDataParseResult(points, errors);
    }

    /// <summary>
    /// Draws the points of the file into the drawing as one undoable step.
    /// </summary>
    public ImportFieldDataExecutionResult ImportPoints(CadDrawing drawing, ImportFieldDataOptions options)
    {
        ImportFieldDataParseResult parsed = ParseFile(options.FilePath, options.Format);
        if (parsed.Points.Count == 0)
        {
            return ImportFieldDataExecutionResult.FromWarnings(parsed.Errors);
        }

        string colorName = LayerStandards.ColorAciToName(ClampColorIndex(options.PointColorIndex));
        float textHeight = (float)(options.TextHeight > 0 ? options.TextHeight : 2d);
        var entities = new List<ScEntity>();
        var positions = new List<ScPoint>();
        foreach (FieldSurveyPoint point in parsed.Points)
        {
            double elevation = options.Is3D ? point.Elevation : 0d;
            var position = new ScPoint(point.Easting, point.Northing, elevation);
            positions.Add(position);
            entities.Add(options.ObjectType == FieldDataObjectType.Exported
                ? new ScCircle(position, textHeight / 2f, PointLayerName, colorName, "ByLayer")
                : new ScPointEntity(position, PointLayerName, colorName, "ByLayer", CadLineWeight.ByLayer, null, elevation));
            entities.Add(new ScDText(
                new ScPoint(point.Easting + textHeight / 2d, point.Northing + textHeight / 2d, elevation),
                point.PointNumber,
                textHeight,
                LabelLayerName,
                colorName,
                "ByLayer"));
        }

        int lineworkCount = 0;
        if (options.CreateLineworks && positions.Count >= 2)
        {
            entities.Add(new ScPolyline(positions, LineworkLayerName));
            lineworkCount = 1;
        }

        drawing.AddEntitiesWithUndo(entities, ImportFieldData);
        return new ImportFieldDataExecutionResult(
            parsed.Points.Count,
            entities.Count - lineworkCount,
            lineworkCount,
            options.ObjectType,
            options.Is3D,
            parsed.Errors,
            Path.GetFileName(options.FilePath));
    }

    /// <summary>
    /// The folder a path names: the path itself when it is a folder, the file's folder when it is
    /// a file; null when neither exists.
    /// </summary>
    public static string? NormalizeFolderPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        string trimmed = path.Trim();
        if (Directory.Exists(trimmed))
        {
            return Path.GetFullPath(trimmed);
        }

        string? folder = Path.GetDirectoryName(trimmed);
        return !string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder) ? Path.GetFullPath(folder) : null;
    }

    /// <summary>
    /// A drawing colour index from 1 to 255; anything else gives 7.
    /// </summary>
    public static short ClampColorIndex(short colorIndex)
        => colorIndex is >= 1 and <= 255 ? colorIndex : DefaultColorIndex;

    private static bool IsSimaCoordinateRecord(string[] fields)
        => fields.Length > 0 && fields[0].Equals("A01", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// SIMA A01: code, point number, point name, X (northing), Y (easting), Z.
    /// </summary>
    private static FieldSurveyPoint? ReadSimaRecord(string[] fields)
    {
        if (!IsSimaCoordinateRecord(fields) || fields.Length < 5
            || !TryParse(fields[3], out double northing) || !TryParse(fields[4], out double easting))
        {
            return null;
        }

        double elevation = fields.Length > 5 && TryParse(fields[5], out double z) ? z : 0d;
        return new FieldSurveyPoint
        {
            PointNumber = fields[1],
            Northing = northing,
            Easting = easting,
            Elevation = elevation,
            Description = fields[2]
        };
    }

    /// <summary>
    /// CSV: point number, northing, easting, then an optional elevation and description.
    /// </summary>
    private static FieldSurveyPoint? ReadCsvRecord(string[] fields)
    {
        if (fields.Length < 3 || !TryParse(fields[1], out double northing) || !TryParse(fields[2], out double easting))
        {
            return null;
        }

        double elevation = fields.Length > 3 && TryParse(fields[3], out double z) ? z : 0d;
        return new FieldSurveyPoint
        {
            PointNumber = fields[0],
            Northing = northing,
            Easting = easting,
            Elevation = elevation,
            Description = fields.Length > 4 ? fields[4] : string.Empty
        };
    }

    private static bool TryParse(string text, out double value)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
}
