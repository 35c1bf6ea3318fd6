/*
 * Turns drawing polylines into a JSON export package and writes it to disk. Only polylines with at
 * least two vertices are kept. Each one becomes an entry with its handle, layer, visibility, line
 * style, colour, vertices and extended data. The package also records the drawing path and the
 * distinct layer names. ExportPolyJsonAsync builds and serializes the package, then checks that
 * the target directory exists before writing the file.
 */
using CadImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Survey;
using System.Text.Json;

namespace App.Validation;

public sealed class PolylineExporter
{
    private static readonly JsonSerializerOptions s_jsonOptions = new()
    {
        WriteIndented = true
    };

    public PolylineExportPackage BuildPackage(
        CadDrawing db,
        IEnumerable<ScPolyline> polylines,
        string drawingPath,
        DateTime? exportedAt = null)
    {
        // The filtered list is materialized once so that the layer list and the entry list are
        // drawn from the same polylines.
        var polylineSnapshot = polylines
            .Where(IsExportablePolyline)
            .ToList();

        // Layer names are de-duplicated case-insensitively, keeping the first spelling seen; blank
        // names are dropped. ExportedAt falls back to local time when no time is passed.
        var package = new PolylineExportPackage
        {
            DrawingPath = drawingPath ?? string.Empty,
            DrawingName = string.IsNullOrWhiteSpace(drawingPath)
                ? string.Empty
                : Path.GetFileName(drawingPath),
            ExportedAt = exportedAt ?? DateTime.Now,
            Layers = polylineSnapshot
                .Select(item => item.LayerName)
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList(),
            Polylines = polylineSnapshot
                .Select(item => BuildPolylineEntry(db, item))
                .ToList()
        };

        return package;
    }

    public async Task<ExportPolyJsonResult> ExportPolyJsonAsync(
        CadDrawing db,
        IEnumerable<ScPolyline> polylines,
        string outputPath,
        string drawingPath,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            return ExportPolyJsonResult.InvalidPath;
        }

        var package = BuildPackage(db, polylines, drawingPath);
        var json = JsonSerializer.Serialize(package, s_jsonOptions);
        // A bare file name yields an empty directory, which skips the existence check and writes
        // relative to the current directory.
        var directoryPath = Path.GetDirectoryName(outputPath);
        // A missing directory is reported as InvalidPath rather than being created, but only after
        // the package has already been built and serialized.
        if (!string.IsNullOrWhiteSpace(directoryPath) && !Directory.Exists(directoryPath))
        {
            return ExportPolyJsonResult.InvalidPath;
        }

        // Any existing file at the path is overwritten.
        await File.WriteAllTextAsync(outputPath, json, cancellationToken);

        return ExportPolyJsonResult.CreateSuccess(package.Polylines.Count, outputPath);
    }

    /// <summary>
    /// Applies the same two-vertex rule that BuildPackage uses, so entities accepted here are the
    /// ones that get exported.
    /// </summary>
    public static bool IsPolyline(ScEntity entity)
    {
        return entity is ScPolyline polyline
            && IsExportablePolyline(polyline);
    }

    private static bool IsExportablePolyline(ScPolyline polyline)
    {
        return polyline.Vertices.Count >= 2;
    }

    private static PolylineExportEntry BuildPolylineEntry(CadDrawing db, ScPolyline polyline)
    {
        // Visible needs both the polyline not to be render-suppressed and the drawing to report it
        // visible. Elevation, thickness and the +Z normal are fixed and do not come from the
        // polyline.
        var entry = new PolylineExportEntry
        {
            Handle = polyline.EnsureHandle(),
            Layer = polyline.LayerName,
            Closed = polyline.IsClosed,
            Visible = !polyline.IsRenderSuppressed && db.IsEntityVisible(polyline),
            Linetype = polyline.LineTypeName,
            LinetypeScale = polyline.LineTypeScale,
            LineWeight = CadLineWeight.Normalize(polyline.LineWeight),
            Color = BuildColorData(polyline.ColorName),
            Elevation = 0,
            Thickness = 0,
            Normal = new Vector3dData
            {
                X = 0,
                Y = 0,
                Z = 1
            },
            ConstantWidth = polyline.ConstantWidth,
            Vertices = new List<VertexData>(),
            XData = BuildXData(polyline.XData)
        };

        for (var i = 0; i < polyline.Vertices.Count; i++)
        {
            var vertex = polyline.Vertices[i];
            // Widths and bulges may be shorter than the vertex list, and missing slots become 0.
            // For example, 3 vertices with widths [0.5, 1] give the third vertex width 0. The same
            // width is used for start and end.
            var width = i < polyline.SegmentWidths.Count ? polyline.SegmentWidths[i] : 0;
            entry.Vertices.Add(new VertexData
            {
                X = vertex.PreciseX,
                Y = vertex.PreciseY,
                Bulge = i < polyline.Bulges.Count ? polyline.Bulges[i] : 0,
                StartWidth = width,
                EndWidth = width
            });
        }

        return entry;
    }

    private static ColorData? BuildColorData(string? colorName)
    {
        if (string.IsNullOrWhiteSpace(colorName))
        {
            return null;
        }

        var normalized = colorName.Trim();
        if (normalized.Equals(ExportPolyContract.ColorMethodByLayer, StringComparison.OrdinalIgnoreCase)
            || normalized.Equals(ExportPolyContract.ColorMethodByLayerAlias, StringComparison.OrdinalIgnoreCase))
        {
            return new ColorData
            {
                Method = ExportPolyContract.ColorMethodByLayer
            };
        }

        if (normalized.Equals(ExportPolyContract.ColorMethodByBlock, StringComparison.OrdinalIgnoreCase)
            || normalized.Equals(ExportPolyContract.ColorMethodByBlockAlias, StringComparison.OrdinalIgnoreCase))
        {
            return new ColorData
            {
                Method = ExportPolyContract.ColorMethodByBlock
            };
        }

        // Only the text before the first space is tried as an index, so "12 x" is read as 12.
        var colorNumberPart = normalized;
        var separatorIndex = normalized.IndexOf(' ');
        if (separatorIndex > 0)
        {
            colorNumberPart = normalized[..separatorIndex];
        }

        // Numbers outside 1 to 255, such as 0 or 256, fall through to the true-colour branch,
        // which parses the whole trimmed string and not just the number part.
        if (short.TryParse(colorNumberPart, out var colorIndex) && colorIndex >= 1 && colorIndex <= 255)
        {
            return new ColorData
            {
                Method = ExportPolyContract.ColorMethodIndex,
                ColorIndex = colorIndex
            };
        }

        var rgb = ScEntity.ParseColorSpec(normalized, true);
        return new ColorData
        {
            Method = ExportPolyContract.ColorMethodTrueColor,
            Red = rgb.Red,
            Green = rgb.Green,
            Blue = rgb.Blue
        };
    }

    private static List<XDataItem> BuildXData(CadXData xData)
    {
        // With no items, no application-name record is written either.
        if (xData.Items.Count == 0)
        {
            return [];
        }

        var items = new List<XDataItem>(1 + xData.Items.Count);
        // The first record, with code 1001, carries the application name, or the contract default
        // when that name is blank.
        items.Add(new XDataItem
        {
            TypeCode = 1001,
            StringValue = string.IsNullOrWhiteSpace(xData.ApplicationName)
                ? ExportPolyContract.DefaultXDataApplicationName
                : xData.ApplicationName
        });

        // Each code fills only its matching typed field: 1000 and 1005 use the string, 1040 the
        // double, 1070 the short and 1071 the int. Any other code stores Value as text. A 1070
        // value outside the short range makes Convert.ToInt16 throw OverflowException.
        items.AddRange(xData.Items.Select(item => new XDataItem
        {
            TypeCode = item.Code,
            StringValue = item.Code switch
            {
                1000 or 1005 => item.StringValue,
                1040 or 1070 or 1071 => null,
                _ => item.Value is null ? null : item.Value.ToString()
            },
            DoubleValue = item.Code is 1040 ? item.DoubleValue : null,
            ShortValue = item.Code is 1070 && item.IntegerValue.HasValue ? (short?)Convert.ToInt16(item.IntegerValue.Value) : null,
            IntValue = item.Code is 1071 ? item.IntegerValue : null
        }));

        return items;
    }
}
