/*
 * Reads comma-separated points and skips any line with fewer than three fields or unreadable
 * numbers, such as a header. The first field is ignored, and the second and third are northing
 * then easting, so "7,5000,2000" gives X 2000, Y 5000.
 */
using System.Globalization;
using GalriNor.App.CAD.Entities;

namespace ParcelImport;

public sealed class PointFileReader
{
    public IReadOnlyList<ScPoint> ReadPoints(string filePath)
    {
        var points = new List<ScPoint>();
        foreach (var line in File.ReadLines(filePath))
        {
            var parts = line.Split(',');
            if (parts.Length >= 3 && double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                && double.TryParse(parts[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
            {
                points.Add(new ScPoint(y, x, 0));
            }
        }

        return points;
    }
}
