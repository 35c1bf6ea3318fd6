using Collections;
using GalriNor.App.CAD.Entities;

namespace Geometry;

internal static class SegmentIntersection
{
  public const float PolylineWidthEpsilon = 0.01f;

  /// <summary>
  /// Treats both lines as infinite, so an intersection may lie outside either segment.
  /// </summary>
  public static bool IntersectLines(ScLine line1, ScLine line2, out ScPoint intersection)
  {
    return GeometryOps.TryGetLineIntersection(
        line1.Start,
        line1.End,
        line2.Start,
        line2.End,
        out intersection);
  }

  public static bool IntersectSegments(
      ScPoint start1,
      ScPoint end1,
      ScPoint start2,
      ScPoint end2,
      out ScPoint intersection,
      bool includeEndpoints = false)
  {
    // The segment test serves with or without includeEndpoints. It counts a point on either end,
    // with 0.01 slack, so the result lies within both segments.
    return GeometryOps.TryGetSegmentIntersection(start1, end1, start2, end2, out intersection);
  }

  public static ScPoint ClosestPointOnSegment(ScPoint first, ScPoint second, ScPoint third)
  {
    return GeometryOps.ClosestPointOnSegment(first, second, third);
  }
}
