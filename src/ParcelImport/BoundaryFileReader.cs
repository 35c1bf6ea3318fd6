/*
 * Reads a boundary text file that lists either coordinate points or bearing and distance courses,
 * and turns it into a BoundaryBuildResult. Each nonblank line is tried as a point first and as a
 * course second; lines matching neither are ignored. Three or more points take precedence and are
 * ringed into a closed polygon here; otherwise BearingMath.BuildBoundary traverses the courses
 * from the origin.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models.Parcel;

namespace ParcelImport;

public sealed partial class BoundaryFileReader
{
    private readonly BearingMath _computationService = new();

    public BoundaryBuildResult LoadBoundary(string filePath)
    {
        var lines = File.ReadAllLines(filePath);
        var points = new List<ScPoint>();
        var courses = new List<BoundaryCourseInput>();

        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            if (TryParsePoint(line, out var point))
            {
                points.Add(point);
                continue;
            }

            if (TryParseRecord(line, out var input))
            {
                courses.Add(input);
            }
        }

        // With at least three points, any courses in the file are ignored, while one or two points
        // are dropped in favour of the courses.
        if (points.Count >= 3)
        {
            var closureError = Distance(points[0], points[points.Count - 1]);
            // A final point within 0.001 of the first is the repeated start and is removed, so the
            // ring below gets one course per corner, the last one returning to corner 1.
            if (closureError <= 0.001)
            {
                points.RemoveAt(points.Count - 1);
                closureError = 0.0;
            }

            var records = new List<ParcelCourse>();
            for (var index = 0; index < points.Count; index++)
            {
                var current = points[index];
                var next = points[(index + 1) % points.Count];
                var azimuth = _computationService.AzimuthBetween(current, next);
                records.Add(new ParcelCourse(index + 1, (index + 1) % points.Count + 1, _computationService.FormatBearingDms(azimuth), azimuth, _computationService.DistanceBetween(current, next)));
            }

            return new BoundaryBuildResult(points, records, Math.Abs(_computationService.ComputeSignedArea(points)), closureError);
        }

        if (courses.Count == 0)
        {
            return new BoundaryBuildResult(Array.Empty<ScPoint>(), Array.Empty<ParcelCourse>(), 0, 0);
        }

        // A course-only file has no coordinates, so the traverse starts at (0, 0) and is closed.
        return _computationService.BuildBoundary(new ScPoint(0, 0, 0), courses, closePolygon: true);
    }

    private static double Distance(ScPoint a, ScPoint b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    private static bool TryParsePoint(string line, out ScPoint point)
    {
        point = default;
        // Fields split on commas, tabs or spaces. Because point parsing runs first, any other line
        // whose fields read as numbers, such as an azimuth followed by a distance, becomes a
        // point.
        var parts = Regex.Split(line, @"[,\t ]+").Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
        // A course line whose bearing is written with spaces (N 45 30 E 100.5) would read as point
        // N at northing 45, easting 30, so a quadrant bearing course is left to the course reader.
        if (parts.Length < 2 || RecordRegex().Match(line) is { Success: true } course && char.IsLetter(course.Groups["bearing"].Value[0]))
        {
            return false;
        }

        // With three or more fields, the first is a point label and is skipped; the next two are
        // northing then easting, so "7, 5000, 2000" gives X 2000, Y 5000.
        var index = parts.Length >= 3 ? 1 : 0;
        if (!double.TryParse(parts[index], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
        {
            return false;
        }

        if (!double.TryParse(parts[index + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var x))
        {
            return false;
        }

        // The coordinates are passed at full double precision.
        point = new ScPoint(x, y, 0);
        return true;
    }

    private bool TryParseRecord(string line, out BoundaryCourseInput input)
    {
        input = new BoundaryCourseInput(string.Empty, 0);
        var match = RecordRegex().Match(line);
        if (!match.Success)
        {
            return false;
        }

        // Spaces between the degrees, minutes and seconds of a bearing stand for their marks, in
        // that order, as the bearing parser reads no spaces: N 45 30 15 E is N45D30'15"E.
        var marks = new Queue<string>(["D", "'", "\""]);
        // The bearing pattern allows at most three gaps between digit groups, so the queue of
        // three marks cannot run out; any remaining spaces, such as those around the letters, are
        // then removed.
        var bearing = Regex.Replace(Regex.Replace(match.Groups["bearing"].Value, @"(?<=\d)\s+(?=\d)", _ => marks.Dequeue()), @"\s+", string.Empty);
        if (!double.TryParse(match.Groups["distance"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var distance) || distance <= 0)
        {
            return false;
        }

        if (!_computationService.TryParseBearing(bearing, out _, out _))
        {
            return false;
        }

        input = new BoundaryCourseInput(bearing, distance);
        return true;
    }

    [GeneratedRegex(@"(?<bearing>[NS]\s*\d{1,3}(?:[D°'"".\s]?\d{1,2}){0,3}\s*[EW]|\d+(?:\.\d+)?)\D+(?<distance>\d+(?:\.\d+)?)", RegexOptions.IgnoreCase)]
    private static partial Regex RecordRegex();
}
