/*
 * Reads survey points from a delimited text file and turns them into drawing entities: one circle
 * marker per point plus stacked text labels. ReadPoints splits each line and hands the fields to
 * TryParsePoint, which maps columns by a format code. BuildEntities then sizes and places markers
 * and labels from a PointStyleManager, and every marker and label carries the same point XData
 * from CreatePointsService.
 */
using GalriNor.App.CAD.Entities;
using System.Globalization;
using System.IO;

namespace GalriNor.App.Services.Terrain;

public sealed class PointImportService
{
    public List<SurveyPoint> ReadPoints(string filePath, string format = "PNEZD", string groupName = "Default")
    {
        var points = new List<SurveyPoint>();
        var lines = File.ReadLines(filePath);
        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            // Blank lines and lines starting with # are ignored, and lines that fail to parse are
            // dropped without stopping the read.
            if (string.IsNullOrWhiteSpace(trimmed) || trimmed.StartsWith('#'))
            {
                continue;
            }
            // Commas, tabs and spaces all separate fields and runs of them collapse, so a
            // description containing spaces is rejoined later from the remaining fields.
            var parts = trimmed.Split(new[] { ',', '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (TryParsePoint(parts, format, groupName, out var point) && point is not null) points.Add(point);
        }
        return points;
    }

    public IReadOnlyList<ScEntity> BuildEntities(IEnumerable<SurveyPoint> points, PointStyleManager style)
    {
        var entities = new List<ScEntity>();
        foreach (var point in points)
        {
            // A point's own layer wins; the style's point layer is used only when it is blank.
            var layerName = string.IsNullOrWhiteSpace(point.LayerName) ? style.PointLayerName : point.LayerName;
            var marker = new ScCircle(new ScPoint((float)point.Easting, (float)point.Northing, 0), (float)Math.Max(style.BlockScale, 0.2), layerName, point.ColorName, "BYLAYER", -1);
            marker.SetXData(CreatePointsService.BuildXData(point, "CreatePoints"));
            entities.Add(marker);
            // This is the label text height: TextScale times 1.8, at least 0.5. The marker radius
            // is BlockScale, at least 0.2, and labels start BlockScale times 2, at least 1.5, to
            // the east; with both scales at 1 that gives radius 1, height 1.8 and offset 2.
            var pointEntities = Math.Max(style.TextScale * 1.8, 0.5);
            var offset = Math.Max(style.BlockScale * 2.0, 1.5);
            var lines = new List<string>();
            if (style.ShowPointNumber && !string.IsNullOrWhiteSpace(point.PointNumber)) lines.Add(point.PointNumber);
            if (style.ShowElevation) lines.Add(point.Elevation.ToString("0.###", CultureInfo.InvariantCulture));
            if (style.ShowDescription && !string.IsNullOrWhiteSpace(point.Description)) lines.Add(point.Description);
            // Each label line drops 1.35 text heights below the one before, so with height 1.8 the
            // second line sits 2.43 below the point's northing.
            for (var i = 0; i < lines.Count; i++)
            {
                var label = new ScDText(new ScPoint((float)(point.Easting + offset), (float)(point.Northing - i * pointEntities * 1.35), 0), lines[i], (float)pointEntities, style.LabelLayerName, "BYLAYER", "BYLAYER", -1, null);
                label.SetXData(CreatePointsService.BuildXData(point, "CreatePoints"));
                entities.Add(label);
            }
        }
        return entities;
    }

    private static bool TryParsePoint(string[] parts, string format, string groupName, out SurveyPoint? point)
    {
        point = null;
        // A blank format falls back to PENDZ, which reads the same columns as PNEZD, and an
        // unknown code lands in that same branch.
        format = string.IsNullOrWhiteSpace(format) ? "PENDZ" : format.ToUpperInvariant();
        // A number that fails to parse throws, and the catch turns that into a rejected line.
        try
        {
            string number = string.Empty;
            double northing, easting, elevation = 0d;
            var description = string.Empty;
            switch (format)
            {
                case "PNEZD":
                    if (parts.Length < 4) return false;
                    number = parts[0]; northing = Parse(parts[1]); easting = Parse(parts[2]); elevation = Parse(parts[3]);
                    description = parts.Length > 4 ? string.Join(" ", parts.Skip(4)) : string.Empty;
                    break;
                case "PNEZ":
                    if (parts.Length < 4) return false;
                    // PNEZ has no description column, so it stays empty.
                    number = parts[0]; northing = Parse(parts[1]); easting = Parse(parts[2]); elevation = Parse(parts[3]); description = string.Empty;
                    break;
                case "PNE":
                    // PNE has no elevation column, so elevation stays 0.
                    if (parts.Length < 3) return false;
                    number = parts[0]; northing = Parse(parts[1]); easting = Parse(parts[2]); description = string.Empty;
                    break;
                case "PENDZ":
                default:
                    if (parts.Length < 4) return false;
                    number = parts[0]; northing = Parse(parts[1]); easting = Parse(parts[2]); elevation = Parse(parts[3]);
                    description = parts.Length > 4 ? string.Join(" ", parts.Skip(4)) : string.Empty;
                    break;
            }
            // Every parsed point goes to the CreatePoints layer and is TIN-able, whatever format
            // was read.
            point = new SurveyPoint { PointNumber = number, Northing = northing, Easting = easting, Elevation = elevation, Description = description, PointGroup = groupName, LayerName = "CreatePoints", Tinable = true };
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// NumberStyles.Float allows signs, a decimal point and exponents but no thousands separators.
    /// </summary>
    private static double Parse(string value) => double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
}
