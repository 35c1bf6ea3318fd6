using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using Localization;
namespace Subdivision;
public sealed partial class AdjoiningCleanup
{
  /// <summary>
  /// Normalizes end minus start, then forces the sign to match direction: a negative direction
  /// turns a positive delta into the clockwise equivalent. For example, start 350 and end 10 give
  /// 20, which stays 20 for direction +1 and becomes -340 for direction -1. A zero delta stays zero
  /// in both directions, so equal angles never become a full turn.
  /// </summary>
  private static double SweepAngleDelta(double startDegrees, double endDegrees, double direction)
  {
    double delta = NormalizeDegrees(endDegrees - startDegrees);
    if (direction < 0.0 && delta > 0.0)
    {
      delta -= 360.0;
    }
    if (direction >= 0.0 && delta < 0.0)
    {
      delta += 360.0;
    }
    return delta;
  }
  /// <summary>
  /// The C# remainder keeps the dividend's sign, so negative results are shifted up by 360: -30
  /// becomes 330, and 370 becomes 10.
  /// </summary>
  private static double NormalizeDegrees(double degrees)
  {
    degrees %= 360.0;
    if (degrees < 0.0)
    {
      return degrees + 360.0;
    }
    return degrees;
  }
  /// <summary>
  /// Parametric clipping: it collects t values 0 and 1 plus every edge crossing, sorts them and
  /// tests the midpoint of each interval. The first interval whose midpoint is inside becomes the
  /// output, so a segment that enters the polygon twice yields only its first inside piece. For
  /// example, on square (0,0)-(10,10), segment (-5,5)-(5,5) crosses at t 0.5; the midpoint 0.25
  /// lies outside and 0.75 inside, giving (0,5)-(5,5).
  /// </summary>
  private static bool ClipSegmentToPolygon(ScPoint start, ScPoint end, IReadOnlyList<ScPoint> polygon, out ScPoint clippedStart, out ScPoint clippedEnd)
  {
    clippedStart = start;
    clippedEnd = end;
    List<double> parameters = [0.0, 1.0];
    bool startInside = IsPointInPolygon(start, polygon);
    bool endInside = IsPointInPolygon(end, polygon);
    // The points are wrapped in a closed polyline only so that GetPolylineSegments can supply the
    // polygon's edges.
    IReadOnlyList<LineSegment> edges = GetPolylineSegments(new ScPolyline(polygon, StringTable.Cge(), StringTable.bHx(), StringTable.bHv(), -1f, true, 0f, null, null));
    LineSegment segment = new(start, end);
    foreach (LineSegment edge in edges)
    {
      // TryIntersectSegments accepts t slightly past the ends (tolerance 1e-4), so clamping keeps
      // every parameter on the segment.
      if (TryIntersectSegments(segment, edge, out double intersection))
      {
        parameters.Add(Math.Clamp(intersection, 0.0, 1.0));
      }
    }
    // Rounding to 10 digits merges near-equal parameters, such as one crossing reported by two
    // edges at a shared vertex.
    parameters = parameters.DistinctBy((double value) => Math.Round(value, 10)).OrderBy((double value) => value).ToList();
    for (int index = 0; index < parameters.Count - 1; index++)
    {
      double lower = parameters[index];
      double upper = parameters[index + 1];
      // Intervals of 1e-6 or less are skipped so that near-duplicate parameters never produce a
      // degenerate piece.
      if (upper - lower > 0.000001)
      {
        double middle = (lower + upper) / 2.0;
        if (IsPointInPolygon(InterpolatePoint(start, end, middle), polygon))
        {
          clippedStart = InterpolatePoint(start, end, lower);
          clippedEnd = InterpolatePoint(start, end, upper);
          return ScPoint.PreciseDistance(clippedStart, clippedEnd) > 0.000001;
        }
      }
    }
    // Reached when no interval midpoint lies inside, and the outputs still hold the original
    // endpoints.
    if (startInside && endInside)
    {
      return true;
    }
    return false;
  }
  /// <summary>
  /// Solves the two line equations with a 2x2 determinant: firstParameter is t along the first
  /// segment and secondParameter is u along the second. Parallel or collinear pairs return false.
  /// For example, (0,0)-(2,0) against (1,-1)-(1,1) gives a denominator of 4, t 0.5 and u 0.5. The
  /// out value is written even when the result is false.
  /// </summary>
  private static bool TryIntersectSegments(LineSegment first, LineSegment second, out double firstParameter)
  {
    firstParameter = 0.0;
    double x1 = first.Start.PreciseX;
    double y1 = first.Start.PreciseY;
    double x2 = first.End.PreciseX;
    double y2 = first.End.PreciseY;
    double x3 = second.Start.PreciseX;
    double y3 = second.Start.PreciseY;
    double x4 = second.End.PreciseX;
    double y4 = second.End.PreciseY;
    double denominator = (x1 - x2) * (y3 - y4) - (y1 - y2) * (x3 - x4);
    if (Math.Abs(denominator) < 0.0000000001)
    {
      return false;
    }
    firstParameter = ((x1 - x3) * (y3 - y4) - (y1 - y3) * (x3 - x4)) / denominator;
    double secondParameter = 0.0 - ((x1 - x2) * (y1 - y3) - (y1 - y2) * (x1 - x3)) / denominator;
    return firstParameter >= -0.0001 && firstParameter <= 1.0001 && secondParameter >= -0.0001 && secondParameter <= 1.0001;
  }
  /// <summary>
  /// Same determinant test as TryIntersectSegments, but parallel segments count when they are
  /// collinear and overlap. The cross product of the first direction with (second start minus first
  /// start) measures collinearity, and it is not divided by length.
  /// </summary>
  private static bool SegmentsIntersect(LineSegment first, LineSegment second)
  {
    double x1 = first.Start.PreciseX;
    double y1 = first.Start.PreciseY;
    double x2 = first.End.PreciseX;
    double y2 = first.End.PreciseY;
    double x3 = second.Start.PreciseX;
    double y3 = second.Start.PreciseY;
    double x4 = second.End.PreciseX;
    double y4 = second.End.PreciseY;
    double denominator = (x1 - x2) * (y3 - y4) - (y1 - y2) * (x3 - x4);
    if (Math.Abs(denominator) < 0.0000000001)
    {
      return Math.Abs((x2 - x1) * (y3 - y1) - (y2 - y1) * (x3 - x1)) < 0.0001 && BoundingBoxesOverlap(first, second);
    }
    double firstParameter = ((x1 - x3) * (y3 - y4) - (y1 - y3) * (x3 - x4)) / denominator;
    double secondParameter = 0.0 - ((x1 - x2) * (y1 - y3) - (y1 - y2) * (x1 - x3)) / denominator;
    return firstParameter >= -0.0001 && firstParameter <= 1.0001 && secondParameter >= -0.0001 && secondParameter <= 1.0001;
  }
  /// <summary>
  /// Projects both segments onto one axis, chosen by the first segment's larger extent, and
  /// compares the intervals with a 1e-4 tolerance. It is only used after SegmentsIntersect has
  /// found the segments collinear. For example, (0,0)-(5,1) uses x, so a second segment spanning x
  /// 4 to 8 overlaps.
  /// </summary>
  private static bool BoundingBoxesOverlap(LineSegment first, LineSegment second)
  {
    bool useX = Math.Abs(first.End.PreciseX - first.Start.PreciseX) > Math.Abs(first.End.PreciseY - first.Start.PreciseY);
    double firstMin = (useX ? Math.Min(first.Start.PreciseX, first.End.PreciseX) : Math.Min(first.Start.PreciseY, first.End.PreciseY));
    double firstMax = (useX ? Math.Max(first.Start.PreciseX, first.End.PreciseX) : Math.Max(first.Start.PreciseY, first.End.PreciseY));
    double secondMin = (useX ? Math.Min(second.Start.PreciseX, second.End.PreciseX) : Math.Min(second.Start.PreciseY, second.End.PreciseY));
    double secondMax = (useX ? Math.Max(second.Start.PreciseX, second.End.PreciseX) : Math.Max(second.Start.PreciseY, second.End.PreciseY));
    return !(firstMax < secondMin - 0.0001) && !(secondMax < firstMin - 0.0001);
  }
  /// <summary>
  /// Even-odd ray casting toward +x, but any point within 1e-4 of an edge returns true first, so
  /// boundary points count as inside. Fewer than three vertices never contain anything. The edge
  /// pairs wrap from the last vertex to the first because previous starts at Count - 1.
  /// </summary>
  private static bool IsPointInPolygon(ScPoint point, IReadOnlyList<ScPoint> polygon)
  {
    if (polygon.Count < 3)
    {
      return false;
    }
    bool inside = false;
    int current = 0;
    int previous = polygon.Count - 1;
    while (current < polygon.Count)
    {
      ScPoint currentPoint = polygon[current];
      ScPoint previousPoint = polygon[previous];
      if (DistanceToSegment(point, currentPoint, previousPoint) <= 0.0001)
      {
        return true;
      }
      // The edge must straddle the point's horizontal line (one end strictly above, the other not)
      // and cross it to the right of the point.
      if (currentPoint.PreciseY > point.PreciseY != previousPoint.PreciseY > point.PreciseY && point.PreciseX < (previousPoint.PreciseX - currentPoint.PreciseX) * (point.PreciseY - currentPoint.PreciseY) / ((previousPoint.PreciseY - currentPoint.PreciseY == 0.0) ? double.Epsilon : (previousPoint.PreciseY - currentPoint.PreciseY)) + currentPoint.PreciseX)
      {
        inside = !inside;
      }
      // Moves the edge pair forward: previous takes the old current, and current then increments.
      previous = current++;
    }
    return inside;
  }
  /// <summary>
  /// Projects the point onto the segment's line and clamps t to [0,1], so points beyond an end
  /// measure to that endpoint. A zero-length segment measures to its start. For example, point
  /// (3,4) against (0,0)-(2,0) gives t 1.5, clamped to 1, so the distance is taken to (2,0), about
  /// 4.12.
  /// </summary>
  private static double DistanceToSegment(ScPoint point, ScPoint segmentStart, ScPoint segmentEnd)
  {
    double dx = segmentEnd.PreciseX - segmentStart.PreciseX;
    double dy = segmentEnd.PreciseY - segmentStart.PreciseY;
    double lengthSquared = dx * dx + dy * dy;
    if (lengthSquared == 0.0)
    {
      return ScPoint.PreciseDistance(point, segmentStart);
    }
    double t = ((point.PreciseX - segmentStart.PreciseX) * dx + (point.PreciseY - segmentStart.PreciseY) * dy) / lengthSquared;
    t = Math.Clamp(t, 0.0, 1.0);
    ScPoint projection = new(segmentStart.PreciseX + t * dx, segmentStart.PreciseY + t * dy, 0.0);
    return ScPoint.PreciseDistance(point, projection);
  }
  /// <summary>
  /// Linear interpolation that includes Z; t is not clamped, so values outside [0,1] extrapolate.
  /// </summary>
  private static ScPoint InterpolatePoint(ScPoint start, ScPoint end, double t)
  {
    return new ScPoint(start.PreciseX + (end.PreciseX - start.PreciseX) * t, start.PreciseY + (end.PreciseY - start.PreciseY) * t, start.PreciseZ + (end.PreciseZ - start.PreciseZ) * t);
  }
  /// <summary>
  /// Places count points evenly counterclockwise from angle 0 without repeating the first, with Z
  /// 0; a count of 0 yields an empty list. Count 4 with radius 1 at the origin gives about (1,0),
  /// (0,1), (-1,0) and (0,-1).
  /// </summary>
  private static IReadOnlyList<ScPoint> CreateCirclePoints(ScPoint center, float radius, int count)
  {
    List<ScPoint> points = new();
    for (int index = 0; index < count; index++)
    {
      double angle = (Math.PI * 2.0) * (double)index / (double)count;
      points.Add(new ScPoint(center.PreciseX + Math.Cos(angle) * (double)radius, center.PreciseY + Math.Sin(angle) * (double)radius, 0.0));
    }
    return points;
  }
  /// <summary>
  /// Uses at least 2 segments and emits segmentCount + 1 points, so both arc ends are included; a
  /// negative sweep runs clockwise. Start 0, sweep 90 and 2 segments give angles 0, 45 and 90.
  /// </summary>
  private static IReadOnlyList<ScPoint> CreateArcPoints(ScPoint center, float radius, float startAngle, float sweepAngle, int segments)
  {
    int segmentCount = Math.Max(segments, 2);
    List<ScPoint> points = new();
    double startRadians = (double)startAngle * Math.PI / 180.0;
    double sweepRadians = (double)sweepAngle * Math.PI / 180.0;
    for (int index = 0; index <= segmentCount; index++)
    {
      double angle = startRadians + sweepRadians * (double)index / (double)segmentCount;
      points.Add(new ScPoint(center.PreciseX + Math.Cos(angle) * (double)radius, center.PreciseY + Math.Sin(angle) * (double)radius, 0.0));
    }
    return points;
  }
  /// <summary>
  /// The closing edge is added only for more than two points, so two points yield a single edge
  /// rather than a doubled-back pair.
  /// </summary>
  private static void AddClosedPolylineEdges(List<LineSegment> segments, IReadOnlyList<ScPoint> points)
  {
    AddPolylineEdges(segments, points);
    if (points.Count > 2)
    {
      segments.Add(new LineSegment(points[points.Count - 1], points[0]));
    }
  }
  /// <summary>
  /// n points give n - 1 edges, and fewer than two points give none.
  /// </summary>
  private static void AddPolylineEdges(List<LineSegment> segments, IReadOnlyList<ScPoint> points)
  {
    for (int index = 0; index < points.Count - 1; index++)
    {
      segments.Add(new LineSegment(points[index], points[index + 1]));
    }
  }
  /// <summary>
  /// Returns the centre of the axis-aligned bounds, not the mean: (0,0), (0,0), (3,0) gives
  /// (1.5,0), whereas GetAveragePoint gives (1,0). LINQ Min throws on an empty list.
  /// </summary>
  private static ScPoint GetBoundsCenter(IReadOnlyList<ScPoint> points)
  {
    return new ScPoint((points.Min((ScPoint point) => point.PreciseX) + points.Max((ScPoint point) => point.PreciseX)) / 2.0, (points.Min((ScPoint point) => point.PreciseY) + points.Max((ScPoint point) => point.PreciseY)) / 2.0, 0.0);
  }
  /// <summary>
  /// An empty list returns the origin instead of throwing.
  /// </summary>
  private static ScPoint GetAveragePoint(IReadOnlyList<ScPoint> points)
  {
    if (points.Count != 0)
    {
      return new ScPoint(points.Average((ScPoint point) => point.PreciseX), points.Average((ScPoint point) => point.PreciseY), 0.0);
    }
    return new ScPoint(0.0, 0.0, 0.0);
  }
  /// <summary>
  /// The arguments are min X, min Y, max X, max Y; an empty list yields BoundingBox.Invalid.
  /// </summary>
  private static BoundingBox GetBoundingBox(IReadOnlyList<ScPoint> points)
  {
    if (points.Count != 0)
    {
      return new BoundingBox(points.Min((ScPoint point) => point.PreciseX), points.Min((ScPoint point) => point.PreciseY), points.Max((ScPoint point) => point.PreciseX), points.Max((ScPoint point) => point.PreciseY));
    }
    return BoundingBox.Invalid;
  }
  /// <summary>
  /// Only line type scale and XData are carried over; every other property of target is left as it
  /// was.
  /// </summary>
  private static void CopyEntityProperties(ScEntity source, ScEntity target)
  {
    target.SetLineTypeScale(source.LineTypeScale);
    target.SetXData(source.XData);
  }
  /// <summary>
  /// Builds a separate layer with the same name, style and state flags, so changing flags on the
  /// copy leaves the source object unchanged.
  /// </summary>
  private static CadLayer CloneLayer(CadLayer layer)
  {
    return new CadLayer(layer.Name, layer.ColorName, layer.LineTypeName, layer.LineWeight)
    {
      IsOn = layer.IsOn,
      IsFrozen = layer.IsFrozen,
      IsLocked = layer.IsLocked,
      IsPlotEnabled = layer.IsPlotEnabled,
      IsCurrent = layer.IsCurrent
    };
  }
  /// <summary>
  /// A field-by-field copy; any setting not listed here keeps the default of a new GridSettings.
  /// </summary>
  private static GridSettings CloneGridSettings(GridSettings settings)
  {
    return new GridSettings
    {
      GridEnabled = settings.GridEnabled,
      GridXSpacing = settings.GridXSpacing,
      GridYSpacing = settings.GridYSpacing,
      SnapToGridEnabled = settings.SnapToGridEnabled,
      SnapXSpacing = settings.SnapXSpacing,
      SnapYSpacing = settings.SnapYSpacing,
      EqualSnapSpacing = settings.EqualSnapSpacing,
      ShowMinorGrid = settings.ShowMinorGrid,
      MajorGridEvery = settings.MajorGridEvery
    };
  }
  /// <summary>
  /// A field-by-field copy; any snap option not listed here keeps the default of a new
  /// OsnapSettings.
  /// </summary>
  private static OsnapSettings CloneOsnapSettings(OsnapSettings settings)
  {
    return new OsnapSettings
    {
      Enabled = settings.Enabled,
      Endpoint = settings.Endpoint,
      Midpoint = settings.Midpoint,
      Center = settings.Center,
      Intersection = settings.Intersection,
      Perpendicular = settings.Perpendicular,
      Node = settings.Node,
      Insertion = settings.Insertion,
      Nearest = settings.Nearest,
      SnapToleranceScreenPixels = settings.SnapToleranceScreenPixels
    };
  }
  /// <summary>
  /// Null or blank names take a fallback from StringTable; other names are trimmed. Each character
  /// that Path.GetInvalidFileNameChars reports for the running platform becomes '_', so "a/b"
  /// becomes "a_b".
  /// </summary>
  private static string SanitizeFileName(string name)
  {
    string result = (string.IsNullOrWhiteSpace(name) ? StringTable.ug() : name.Trim());
    char[] invalidChars = Path.GetInvalidFileNameChars();
    foreach (char invalidChar in invalidChars)
    {
      result = result.Replace(invalidChar, '_');
    }
    return result;
  }
  /// <summary>
  /// Layer names are compared with OrdinalIgnoreCase, so lookups match regardless of letter case.
  /// </summary>
  private static readonly HashSet<string> ReservedLayerNames = new(StringComparer.OrdinalIgnoreCase)
  {
    StringTable.CKW(),
    StringTable.Cgj(),
    StringTable.CgJ(),
    StringTable.CgK(),
    StringTable.jF(),
    StringTable.jH(),
    StringTable.jI(),
    StringTable.jJ(),
    StringTable.BZW(),
    StringTable.bbI(),
    StringTable.bnZ(),
    StringTable.bvy(),
    StringTable.Cge(),
    StringTable.hT(),
    StringTable.WJ(),
    StringTable.CgM(),
    StringTable.Wz(),
    StringTable.aIR(),
    StringTable.bhL()
  };
  /// <summary>
  /// ObjectsToExport is created empty for each instance and has no setter, so callers add to the
  /// list rather than replace it.
  /// </summary>
  private sealed record SheetBoundary(int SheetNumber, ScPolyline SectionGuide)
  {
    public List<ScEntity> ObjectsToExport { get; } = new();
  }
  /// <summary>
  /// Value equality compares both endpoints, so reversed segments are not equal.
  /// </summary>
  private readonly record struct LineSegment(ScPoint Start, ScPoint End);
  private readonly partial record struct SegmentWithNormal(ScPoint Start, ScPoint End, double NormalX, double NormalY);
}
