/*
 * Converts between quadrant bearings and azimuths measured clockwise from north, and builds parcel
 * geometry from either. Parsed bearing text becomes an azimuth in [0, 360), and FormatBearingDms
 * rewrites it into one canonical DMS form. BuildBoundary walks bearing and distance courses
 * outward from a start point with ProjectPoint. BuildParcelRecord goes the other way, deriving
 * courses from a polyline's vertices with AzimuthBetween and DistanceBetween. Both report area
 * from the shoelace sum in ComputeSignedArea and a first-to-last closure gap, and the class keeps
 * no state between calls.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models.Parcel;

namespace ParcelImport;

public sealed partial class BearingMath
{
    /// <summary>
    /// Tries a plain number as a decimal azimuth first, then a compact quadrant form such as
    /// N45D30'15"E, then a dotted form such as N45.3015E for 45°30'15". Letterless text like
    /// 45.3015 is taken by the first test as 45.3015 degrees, not as DMS. On failure the azimuth is
    /// 0 and the text is empty.
    /// </summary>
    public bool TryParseBearing(string text, out double azimuthDegrees, out string normalized)
    {
        azimuthDegrees = 0;
        normalized = string.Empty;
        var value = text.Trim().ToUpperInvariant().Replace("°", string.Empty, StringComparison.Ordinal).Replace(",", ".", StringComparison.OrdinalIgnoreCase);

        // Any real number is accepted and wrapped, so -30 gives 330.
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var azimuth))
        {
            azimuthDegrees = NormalizeAzimuth(azimuth);
            normalized = FormatBearingDms(azimuthDegrees);
            return true;
        }

        var quadrant = QuadrantRegex().Match(value);
        if (!quadrant.Success)
        {
            var dot = DotQuadrantRegex().Match(value);
            if (!dot.Success)
            {
                return false;
            }

            var quadrantText = dot.Groups["ns"].Value;
            var dotDirection = dot.Groups["ew"].Value;
            var dotDegrees = double.Parse(dot.Groups["deg"].Value, CultureInfo.InvariantCulture);
            var dotMinutes = double.Parse(dot.Groups["min"].Value, CultureInfo.InvariantCulture);
            var dotSeconds = dot.Groups["sec"].Success ? double.Parse(dot.Groups["sec"].Value, CultureInfo.InvariantCulture) : 0;
            return TryNormalizeCompass(quadrantText, dotDirection, dotDegrees, dotMinutes, dotSeconds, out azimuthDegrees, out normalized);
        }

        var normalizedQuadrant = quadrant.Groups["ns"].Value;
        var normalizedDirection = quadrant.Groups["ew"].Value;
        var degrees = double.Parse(quadrant.Groups["deg"].Value, CultureInfo.InvariantCulture);
        var minutes = quadrant.Groups["min"].Success ? double.Parse(quadrant.Groups["min"].Value, CultureInfo.InvariantCulture) : 0;
        var seconds = quadrant.Groups["sec"].Success ? double.Parse(quadrant.Groups["sec"].Value, CultureInfo.InvariantCulture) : 0;
        return TryNormalizeCompass(normalizedQuadrant, normalizedDirection, degrees, minutes, seconds, out azimuthDegrees, out normalized);
    }

    /// <summary>
    /// Vertices start at startPoint and gain one projected point for each course whose bearing
    /// parses; a course whose bearing does not parse adds neither a vertex nor a record.
    /// </summary>
    public BoundaryBuildResult BuildBoundary(ScPoint startPoint, IReadOnlyList<BoundaryCourseInput> courses, bool closePolygon)
    {
        var vertices = new List<ScPoint> { startPoint };
        var records = new List<ParcelCourse>();
        var current = startPoint;

        for (var index = 0; index < courses.Count; index++)
        {
            var input = courses[index];
            if (!TryParseBearing(input.BearingOrAzimuth, out var azimuth, out var normalized))
            {
                continue;
            }

            var next = ProjectPoint(current, azimuth, input.Distance);
            vertices.Add(next);
            records.Add(new ParcelCourse(index + 1, index + 2, normalized, azimuth, input.Distance));
            current = next;
        }

        var closureError = vertices.Count > 1 ? DistanceBetween(vertices[0], vertices[vertices.Count - 1]) : 0;
        // A traverse ending within 0.001 of the start drops its repeated end vertex and points the
        // last course at corner 1. Four courses of 100 heading N, E, S and W give five vertices,
        // then four, with area 10000 and closure 0.
        if (closePolygon && vertices.Count > 2 && closureError <= 0.001)
        {
            vertices.RemoveAt(vertices.Count - 1);
            records[records.Count - 1] = records[records.Count - 1] with { ToCorner = 1 };
            closureError = 0;
        }

        // After such a snap, records and vertices match in count, so this branch only closes an
        // open traverse: it adds a computed course back to corner 1, and closureError keeps the
        // gap. Three sides of that square from (0,0) end at (100,0), which gives a closing course
        // at 270 for 100.
        if (closePolygon && records.Count == vertices.Count - 1 && vertices.Count > 2)
        {
            var closingDistance = DistanceBetween(vertices[vertices.Count - 1], vertices[0]);
            records.Add(new ParcelCourse(vertices.Count, 1, FormatBearingDms(AzimuthBetween(vertices[vertices.Count - 1], vertices[0])), AzimuthBetween(vertices[vertices.Count - 1], vertices[0]), closingDistance));
        }

        return new BoundaryBuildResult(vertices, records, Math.Abs(ComputeSignedArea(vertices)), closureError);
    }

    /// <summary>
    /// Clockwise from north means X grows with the sine and Y with the cosine: azimuth 90 and
    /// distance 10 move the point 10 along +X.
    /// </summary>
    public ScPoint ProjectPoint(ScPoint origin, double azimuthDegrees, double distance)
    {
        var radians = azimuthDegrees * Math.PI / 180;
        return new ScPoint(
            origin.PreciseX + distance * Math.Sin(radians),
            origin.PreciseY + distance * Math.Cos(radians),
            0);
    }

    /// <summary>
    /// The index wraps the last vertex back to the first, so no closing vertex is needed, and a
    /// repeated one adds a zero term. Coordinates are taken relative to the first vertex, which
    /// leaves the area unchanged but keeps the products small for large survey coordinates.
    /// </summary>
    public double ComputeSignedArea(IReadOnlyList<ScPoint> vertices)
    {
        if (vertices.Count < 3)
        {
            return 0.0;
        }

        var referenceX = vertices[0].PreciseX;
        var referenceY = vertices[0].PreciseY;
        var sum = 0.0;

        for (var index = 0; index < vertices.Count; index++)
        {
            var current = vertices[index];
            var next = vertices[(index + 1) % vertices.Count];
            sum += ((current.PreciseX - referenceX) * (next.PreciseY - referenceY)) - ((next.PreciseX - referenceX) * (current.PreciseY - referenceY));
        }

        return sum * 0.5;
    }

    public double DistanceBetween(ScPoint a, ScPoint b)
    {
        var dx = b.PreciseX - a.PreciseX;
        var dy = b.PreciseY - a.PreciseY;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }

    public double AzimuthBetween(ScPoint a, ScPoint b)
    {
        var dx = b.PreciseX - a.PreciseX;
        var dy = b.PreciseY - a.PreciseY;
        // Atan2 takes dx before dy, so the angle runs from +Y toward +X, matching ProjectPoint;
        // identical points give 0.
        return NormalizeAzimuth(Math.Atan2(dx, dy) * 180 / Math.PI);
    }

    /// <summary>
    /// Boundary azimuths read 90 as N90°00'00"E, 180 as S00°00'00"E and 270 as N90°00'00"W.
    /// Example: 150.5 gives a local angle of 29.5, written S29°30'00"E.
    /// </summary>
    public string FormatBearingDms(double azimuthDegrees)
    {
        var azimuth = NormalizeAzimuth(azimuthDegrees);
        var ns = azimuth <= 90 || azimuth >= 270 ? "N" : "S";
        var ew = azimuth <= 180 ? "E" : "W";
        double local;
        if (azimuth <= 90)
        {
            local = azimuth;
        }
        else if (azimuth <= 180)
        {
            local = 180 - azimuth;
        }
        else if (azimuth <= 270)
        {
            local = azimuth - 180;
        }
        else
        {
            local = 360 - azimuth;
        }

        var degrees = (int)Math.Floor(local);
        var minutesFull = (local - degrees) * 60;
        var minutes = (int)Math.Floor(minutesFull);
        var seconds = (int)Math.Round((minutesFull - minutes) * 60);
        // Rounding can reach 60 seconds; the carries turn a local 10.99999 from 10°59'60" into
        // 11°00'00".
        if (seconds == 60)
        {
            seconds = 0;
            minutes++;
        }
        if (minutes == 60)
        {
            minutes = 0;
            degrees++;
        }

        return $"{ns}{degrees:00}°{minutes:00}'{seconds:00}\"{ew}";
    }

    /// <summary>
    /// A closed polyline gets one course per vertex, the last wrapping to corner 1, and a closure
    /// of 0. An open one gets one course fewer, and its first-to-last gap becomes the closure.
    /// </summary>
    public ParcelRecord BuildParcelRecord(ScPolyline polyline, string lot = "", string survey = "", string claimant = "", string owner = "")
    {
        var vertices = polyline.Vertices.ToList();
        var corners = new List<ParcelCorner>();
        var courses = new List<ParcelCourse>();

        for (var index = 0; index < vertices.Count; index++)
        {
            corners.Add(new ParcelCorner(index + 1, vertices[index], "Boundary corner"));
        }

        var courseCount = polyline.IsClosed ? vertices.Count : Math.Max(0, vertices.Count - 1);
        for (var index = 0; index < courseCount; index++)
        {
            var current = vertices[index];
            var next = vertices[(index + 1) % vertices.Count];
            var azimuth = AzimuthBetween(current, next);
            courses.Add(new ParcelCourse(index + 1, (index + 1) % vertices.Count + 1, FormatBearingDms(azimuth), azimuth, DistanceBetween(current, next)));
        }

        var closure = vertices.Count > 1 && !polyline.IsClosed ? DistanceBetween(vertices[0], vertices[vertices.Count - 1]) : 0.0;
        return new ParcelRecord
        {
            EntityId = polyline.Id.ToString("N"),
            LotNumber = lot,
            SurveyNumber = survey,
            Claimant = claimant,
            Owner = owner,
            Corners = corners,
            Courses = courses,
            Area = Math.Abs(ComputeSignedArea(vertices)),
            ClosureError = closure
        };
    }

    /// <summary>
    /// Rejects degrees above 90, and minutes or seconds outside the range from 0 to below 60.
    /// Example: N45°30'W gives 360 - 45.5 = 314.5, and N0W gives 360, which wraps to 0.
    /// </summary>
    private static bool TryNormalizeCompass(string quadrant, string direction, double degrees, double minutes, double seconds, out double azimuthDegrees, out string normalized)
    {
        azimuthDegrees = 0;
        normalized = string.Empty;
        if (degrees > 90 || minutes >= 60 || seconds >= 60 || degrees < 0 || minutes < 0 || seconds < 0)
        {
            return false;
        }

        var local = degrees + minutes / 60.0 + seconds / 3600.0;
        var azimuth = (quadrant, direction) switch
        {
            ("N", "E") => local,
            ("N", "W") => 360 - local,
            ("S", "E") => 180 - local,
            ("S", "W") => 180 + local,
            _ => double.NaN
        };

        azimuthDegrees = azimuth;
        if (double.IsNaN(azimuthDegrees))
        {
            return false;
        }

        azimuthDegrees = NormalizeAzimuth(azimuthDegrees);
        normalized = new BearingMath().FormatBearingDms(azimuthDegrees);
        return true;
    }

    /// <summary>
    /// The C# remainder keeps the dividend's sign, so a negative result needs 360 added.
    /// </summary>
    private static double NormalizeAzimuth(double azimuth)
    {
        var value = azimuth % 360;
        return value < 0 ? value + 360 : value;
    }

    [GeneratedRegex(@"^(?<ns>[NS])(?<deg>0?\d{1,2})(?:D|°)?(?:(?<min>\d{1,2})(?:'|M)?)?(?:(?<sec>\d{1,2})(?:\""|S)?)?(?<ew>[EW])$")]
    private static partial Regex QuadrantRegex();

    [GeneratedRegex(@"^(?<ns>[NS])(?<deg>\d{1,3})\.(?<min>\d{2})(?<sec>\d{2})?(?<ew>[EW])$")]
    private static partial Regex DotQuadrantRegex();
}
