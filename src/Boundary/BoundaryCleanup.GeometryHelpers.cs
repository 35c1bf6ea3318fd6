/*
 * Static geometry and text helpers for BoundaryCleanup. They sample CAD entities into points or
 * straight segments, clip lines and polylines to a polygon boundary, and test points, segments and
 * directions against each other. Clipping runs from ClipPolylineToPolygon or ClipLineToPolygon
 * into ClipSegmentToPolygon, which calls IntersectSegments, IsPointInPolygon and
 * IsPointOnPolygonEdge, and those rest on IsPointOnSegment. Every method is static and shares no
 * state; polygons are treated as closed by wrapping the last vertex back to index 0. Regex
 * patterns, separators and reserved layer names come from Localization.StringTable.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using GalriNor.App.CAD.Entities;

namespace Boundary;

public sealed partial class BoundaryCleanup
{
    /// <summary>
    /// Returns sample points for an entity: a line gives start, end and midpoint (midpoint Z forced
    /// to 0), a circle gives its center plus 24 perimeter points, and an arc gives its center plus
    /// 21 points (20 divisions, both ends included). Types not matched here fall to GetAnchorPoint,
    /// so a point entity yields its position and anything else the origin.
    /// </summary>
    private static List<ScPoint> KeyPoints(ScEntity entity)
    {
        return entity switch
        {
            ScLine line
                => [line.Start, line.End, new ScPoint((line.Start.PreciseX + line.End.PreciseX) * 0.5, (line.Start.PreciseY + line.End.PreciseY) * 0.5, 0.0)],
            ScPolyline polyline
                => polyline.Vertices.ToList(),
            ScCircle circle
                => [.. new List<ScPoint> { circle.Center }, .. EnumerateCirclePoints(circle.Center, (double)circle.Radius, 24)],
            ScArc arc
                => [.. new List<ScPoint> { arc.Center }, .. EnumerateArcPoints(arc, 20)],
            ScWipeout wipeout
                => wipeout.BoundaryVertices.ToList(),
            ScText text
                => [text.InsertionPoint],
            ScBlockReference blockReference
                => [blockReference.InsertionPoint],
            _
                => [GetAnchorPoint(entity)],
        };
    }

    /// <summary>
    /// Breaks an entity into straight (start, end) pairs; entity types not listed below produce an
    /// empty list rather than an error.
    /// </summary>
    private static List<(ScPoint First, ScPoint Second)> GetSegments(ScEntity entity)
    {
        List<(ScPoint, ScPoint)> segments = new();
        switch(entity)
        {
            case ScLine line:
                segments.Add((line.Start, line.End));
                break;

            // The points of each polyline segment are chained pairwise, so a segment that returns
            // n points adds n-1 pairs and one with fewer than two points adds nothing.
            case ScPolyline polyline:
                for(int segmentIndex = 0; segmentIndex < polyline.SegmentCount; segmentIndex++)
                {
                    IReadOnlyList<ScPoint> segmentPoints = polyline.GetSegmentPoints(segmentIndex);

                    for(int pointIndex = 0; pointIndex < segmentPoints.Count - 1; pointIndex++)
                    {
                        segments.Add((segmentPoints[pointIndex], segmentPoints[pointIndex + 1]));
                    }
                }
                break;

            // The modulo closes the wipeout back to its first vertex; a single-vertex wipeout
            // therefore gives one zero-length pair, and an empty one gives none.
            case ScWipeout wipeout:
                for(int vertexIndex = 0; vertexIndex < wipeout.BoundaryVertices.Count; vertexIndex++)
                {
                    segments.Add((wipeout.BoundaryVertices[vertexIndex], wipeout.BoundaryVertices[(vertexIndex + 1) % wipeout.BoundaryVertices.Count]));
                }
                break;

            // 20 divisions yield 21 points, so an arc becomes 20 open segments.
            case ScArc arc:
                List<ScPoint> arcPoints = EnumerateArcPoints(arc, 20).ToList();

                for(int arcIndex = 0; arcIndex < arcPoints.Count - 1; arcIndex++)
                {
                    segments.Add((arcPoints[arcIndex], arcPoints[arcIndex + 1]));
                }
                break;

            // Circle sampling here uses 20 points (KeyPoints uses 24), and the wrap-around pairing
            // closes the ring into 20 segments.
            case ScCircle circle:
                List<ScPoint> circlePoints = EnumerateCirclePoints(circle.Center, (double)circle.Radius, 20).ToList();

                for(int circleIndex = 0; circleIndex < circlePoints.Count; circleIndex++)
                {
                    segments.Add((circlePoints[circleIndex], circlePoints[(circleIndex + 1) % circlePoints.Count]));
                }
                break;
        }

        return segments;
    }

    // 弧を近似点列へ変換する
    // 円弧を短い線分へ分割する
    private static IEnumerable<ScPoint> EnumerateArcPoints(ScArc arc, int pointCount)
    {
        // Angles are in degrees and run counter-clockwise from the start angle by the sweep.
        double startAngle = arc.StartAngleDegrees;
        double endAngle = arc.StartAngleDegrees + arc.SweepAngleDegrees;

        // A sweep at or below 0.000001 degrees is lifted by a full turn: a zero sweep becomes a
        // full 360-degree circle, and a sweep of -90 becomes an end at start + 270.
        if ((endAngle - startAngle) < 0.000001) endAngle += 360.0;
        // At least 6 divisions are used; for example, start 30, sweep 90 and pointCount 20 give 21
        // points every 4.5 degrees from 30 to 120.
        int divisions = Math.Max(6, pointCount);

        // The loop includes index == divisions, so both arc endpoints are returned; every point
        // takes the center's Z.
        for ( int index = 0; index <= divisions; index++ )
        {
            double angleDegrees = startAngle + (endAngle - startAngle) * index / divisions;
            double angleRadians = angleDegrees * (Math.PI / 180.0);
            yield return new ScPoint(arc.Center.PreciseX + (Math.Cos(angleRadians) * arc.Radius), arc.Center.PreciseY + (Math.Sin(angleRadians) * arc.Radius), arc.Center.PreciseZ);
        }
    }

    // 円周を等間隔の点列として生成する
    private static IEnumerable<ScPoint> EnumerateCirclePoints(ScPoint center, double radius, int pointCount)
    {
        // At least 12 points are produced; pointCount 24 gives steps of 15 degrees.
        int divisions = Math.Max(12, pointCount);

        // The loop stops before divisions, so the start point is not repeated at the end; callers
        // close the ring themselves.
        for ( int index = 0; index < divisions; index++ )
        {
            double angle = 2.0 * Math.PI * index / divisions;
            yield return new ScPoint(center.PreciseX + (Math.Cos(angle) * radius), center.PreciseY + (Math.Sin(angle) * radius), center.PreciseZ);
        }
    }

    /// <summary>
    /// When clipping fails, the out values still hold the original line endpoints, because
    /// ClipSegmentToPolygon assigns them first.
    /// </summary>
    private static bool ClipLineToPolygon(ScLine line, IReadOnlyList<ScPoint> polygon, out ScPoint clippedStart, out ScPoint clippedEnd)
    {
        return ClipSegmentToPolygon(line.Start, line.End, polygon, out clippedStart, out clippedEnd);
    }

    /// <summary>
    /// Clips each polyline segment on its own and turns each surviving piece into a separate ScLine
    /// that carries the polyline's layer, color, line type, weight, line-type scale and XData.
    /// </summary>
    private static bool ClipPolylineToPolygon(ScPolyline polyline, IReadOnlyList<ScPoint> polygon, out List<ScLine> clippedLines)
    {
        List<ScLine> lines = new();

        for(int segmentIndex = 0; segmentIndex < polyline.SegmentCount; segmentIndex++)
        {
            // Segments that TryGetSegment cannot supply are skipped, not treated as failures.
            if ( !polyline.TryGetSegment(segmentIndex, out ScPoint segmentStart, out ScPoint segmentEnd) )
            {
                continue;
            }

            if (!ClipSegmentToPolygon(segmentStart, segmentEnd, polygon, out ScPoint clippedStart, out ScPoint clippedEnd))
            {
                continue;
            }

            // Pieces 0.001 units long or shorter are dropped, so a segment that only grazes the
            // boundary adds no line.
            if (ScPoint.PreciseDistance(clippedStart, clippedEnd) <= 0.001)
            {
                continue;
            }

            ScLine clippedLine = new ScLine(clippedStart, clippedEnd, polyline.LayerName, polyline.ColorName, polyline.LineTypeName, polyline.LineWeight);
            clippedLine.SetLineTypeScale(polyline.LineTypeScale);
            clippedLine.SetXData(polyline.XData);
            lines.Add(clippedLine);
        }

        // The out list is always assigned, even when empty; the return value tells whether any
        // piece survived.
        clippedLines = lines;

        return lines.Count > 0;
    }

    // 線分が境界内、または境界と交差する範囲を返す
    private static bool ClipSegmentToPolygon(ScPoint start, ScPoint end, IReadOnlyList<ScPoint> polygon, out ScPoint clippedStart, out ScPoint clippedEnd)
    {
        // The out values default to the unclipped endpoints and stay that way on the fallback
        // paths below.
        clippedStart = start;
        clippedEnd = end;

        // Parameters are fractions along start→end; 0 and 1 are always present so that the end
        // pieces of the segment are also tested.
        List<double> parameters = new() { 0.0, 1.0 };

        // 多角形境界との交点で区間を分割する
        for(int edgeIndex = 0; edgeIndex < polygon.Count; edgeIndex++)
        {
            ScPoint edgeStart = polygon[edgeIndex];
            ScPoint edgeEnd = polygon[(edgeIndex + 1) % polygon.Count];

            if (IntersectSegments(start, end, edgeStart, edgeEnd, out double parameter))
            {
                // Hits up to 0.001 past either end are kept and clamped to 0 or 1.
                if ( parameter >= -0.001 && parameter <= 1.001 )
                {
                    parameters.Add(Math.Clamp(parameter, 0.0, 1.0));
                }
            }
        }

        // Rounding to 9 decimals before DistinctBy merges a crossing at a polygon vertex, which is
        // found on both adjacent edges, into one parameter.
        parameters = parameters.DistinctBy(value => Math.Round(value, 9)).OrderBy(value => value).ToList();

        // 境界内に入る最も長い区間を元の線分へ対応付ける
        double bestStart = 0.0;
        double bestEnd = 0.0;
        // -1 marks that no inside interval has been found yet.
        double bestLength = -1.0;

        for(int index = 0; index < parameters.Count - 1; index++)
        {
            double intervalStart = parameters[index];
            double intervalEnd = parameters[index + 1];
            // Intervals of 0.000000001 or less are skipped as empty.
            if (intervalEnd - intervalStart <= 0.000000001) continue;

            double midParameter = (intervalStart + intervalEnd) * 0.5;
            ScPoint midPoint = InterpolatePoint(start, end, midParameter);

            // The midpoint decides the whole interval; counting points within 0.001 of an edge
            // means a piece running along the boundary is kept. Example: segment (0,0)-(10,0) and
            // square (2,-1),(8,-1),(8,1),(2,1) give parameters {0, 0.2, 0.8, 1}; only the middle
            // interval has an inside midpoint (5,0), so the result is (2,0)-(8,0).
            if ( !( IsPointInPolygon(midPoint, polygon) || IsPointOnPolygonEdge(midPoint, polygon, 0.001) ) )
            {
                continue;
            }

            double intervalLength = intervalEnd - intervalStart;

            if (intervalLength > bestLength)
            {
                bestLength = intervalLength;
                bestStart = intervalStart;
                bestEnd = intervalEnd;
            }
        }

        // When no interval passed, the result is true only if both endpoints lie inside or on the
        // polygon, and the endpoints are then left unchanged.
        if (bestLength <= 0.0)
        {
            if ( IsPointInPolygon(start, polygon) && IsPointInPolygon(end, polygon) )
            {
                return true;
            }

            return false;
        }

        // Only the single longest inside interval is returned; when a segment enters and leaves
        // several times, the shorter inside pieces are not returned.
        clippedStart = InterpolatePoint(start, end, bestStart);
        clippedEnd = InterpolatePoint(start, end, bestEnd);
        return true;
    }

    // 線分同士の交点割合を返す
    private static bool IntersectSegments(ScPoint firstStart, ScPoint firstEnd, ScPoint secondStart, ScPoint secondEnd, out double parameter)
    {
        // Returns the crossing as a fraction along the first segment, found by solving start1 +
        // t·d1 = start2 + u·d2 with 2x2 determinants.
        parameter = 0.0;
        double firstDx = firstEnd.PreciseX - firstStart.PreciseX;
        double firstDy = firstEnd.PreciseY - firstStart.PreciseY;
        double secondDx = secondEnd.PreciseX - secondStart.PreciseX;
        double secondDy = secondEnd.PreciseY - secondStart.PreciseY;
        double denominator = Determinant2x2(firstDx, firstDy, secondDx, secondDy);

        // A near-zero determinant means parallel or collinear segments; these report no
        // intersection, even when they overlap.
        if (Math.Abs(denominator) <= 0.000000000001)
        {
            return false;
        }

        double offsetX = secondStart.PreciseX - firstStart.PreciseX;
        double offsetY = secondStart.PreciseY - firstStart.PreciseY;

        // Example: first (0,0)-(2,0), second (1,-1)-(1,1) give denominator 4, offset (1,-1), t =
        // 2/4 = 0.5 and u = 2/4 = 0.5, so the crossing is at (1,0).
        parameter = Determinant2x2(offsetX, offsetY, secondDx, secondDy) / denominator;
        double secondParameter = Determinant2x2(offsetX, offsetY, firstDx, firstDy) / denominator;

        // Both fractions must lie within [-0.001, 1.001], so a crossing just past a segment end
        // still counts.
        return parameter >= -0.001 && parameter <= 1.001 && secondParameter >= -0.001 && secondParameter <= 1.001;
    }

    // 二つの線分が交差または接触しているかを判定する
    private static bool SegmentsTouch(ScPoint firstStart, ScPoint firstEnd, ScPoint secondStart, ScPoint secondEnd, double tolerance)
    {
        // Each value gives which side of the other segment a point lies on; a point to the left of
        // origin→direction gives a negative value, one to the right a positive value.
        double firstStartSide = CrossProduct2D(secondStart, secondEnd, firstStart);
        double firstEndSide = CrossProduct2D(secondStart, secondEnd, firstEnd);
        double secondStartSide = CrossProduct2D(firstStart, firstEnd, secondStart);
        double secondEndSide = CrossProduct2D(firstStart, firstEnd, secondEnd);

        // A proper crossing needs both pairs of endpoints strictly on opposite sides, beyond the
        // tolerance.
        if ( (firstStartSide > tolerance && firstEndSide < -tolerance) || (firstStartSide < -tolerance && firstEndSide > tolerance) )
        {
            if ((secondStartSide > tolerance && secondEndSide < -tolerance) || (secondStartSide < -tolerance && secondEndSide > tolerance))
            {
                return true;
            }
        }

        // The remaining checks catch touching cases: an endpoint collinear within tolerance that
        // also lies on the other segment counts as contact.
        if ( Math.Abs( firstStartSide ) <= tolerance && IsPointOnSegment( firstStart, secondStart, secondEnd, tolerance ) )
        {
            return true;
        }

        if ( Math.Abs( firstEndSide ) <= tolerance && IsPointOnSegment( firstEnd, secondStart, secondEnd, tolerance ) )
        {
            return true;
        }

        if ( Math.Abs( secondStartSide ) <= tolerance && IsPointOnSegment( secondStart, firstStart, firstEnd, tolerance ) )
        {
            return true;
        }

        if ( Math.Abs( secondEndSide ) <= tolerance && IsPointOnSegment( secondEnd, firstStart, firstEnd, tolerance ) )
        {
            return true;
        }

        return false;
    }

    // 点が多角形内か境界上にあるかを判定する
    private static bool IsPointInPolygon(ScPoint point, IReadOnlyList<ScPoint> polygon)
    {
        // Fewer than three vertices cannot enclose an area, so no point is inside.
        if ( polygon.Count < 3 )
        {
            return false;
        }

        bool inside = false;

        // Even-odd ray casting: a horizontal ray runs from the point toward +X, and each edge it
        // crosses flips the result. previous starts at the last vertex so the closing edge is
        // tested.
        for ( int current = 0, previous = polygon.Count - 1; current < polygon.Count; previous = current++ )
        {
            ScPoint currentPoint = polygon[current];
            ScPoint previousPoint = polygon[previous];

            if ( IsPointOnSegment(point, previousPoint, currentPoint, 0.000000001) ) return true;

            // The strict > on both ends counts an edge whose vertex sits exactly at the point's Y
            // only once across the two edges that share that vertex.
            bool crossesY = ( currentPoint.PreciseY > point.PreciseY ) != ( previousPoint.PreciseY > point.PreciseY );

            // Computes the X where the edge meets the point's horizontal line and flips only when
            // the point lies left of it.
            if (crossesY && (point.PreciseX < ((previousPoint.PreciseX - currentPoint.PreciseX) * (point.PreciseY - currentPoint.PreciseY) / ((previousPoint.PreciseY - currentPoint.PreciseY) + 0.000000000001)) + currentPoint.PreciseX))
            {
                inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>
    /// Tests every edge, including the closing edge from the last vertex back to the first, against
    /// the given tolerance.
    /// </summary>
    private static bool IsPointOnPolygonEdge(ScPoint point, IReadOnlyList<ScPoint> polygon, double tolerance)
    {
        for(int index = 0; index < polygon.Count; index++)
        {
            if (IsPointOnSegment(point, polygon[index], polygon[(index + 1) % polygon.Count], tolerance))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Projects the point onto the segment and accepts it when the projection lies within the
    /// segment's parameter range and the distance to it is within tolerance.
    /// </summary>
    private static bool IsPointOnSegment(ScPoint point, ScPoint segmentStart, ScPoint segmentEnd, double tolerance)
    {
        double dx = segmentEnd.PreciseX - segmentStart.PreciseX;
        double dy = segmentEnd.PreciseY - segmentStart.PreciseY;

        // 線分長が0の場合
        if ( (dx * dx) + (dy * dy) <= 0.000001 )
        {
            // Segments whose squared length is 0.000001 or less (length 0.001 or less) never
            // contain a point.
            return false;
        }

        // Fraction of the projection along the segment; 0 is the start and 1 is the end.
        double parameter = ( ( ( point.PreciseX - segmentStart.PreciseX ) * dx ) + ( ( point.PreciseY - segmentStart.PreciseY ) * dy ) ) / ( (dx * dx) + (dy * dy) );

        // The same tolerance value also widens the fraction range, so a point slightly past an end
        // can still match.
        if ( parameter < -tolerance || parameter > 1.0 + tolerance )
        {
            return false;
        }

        // The projection is built in the XY plane with Z set to 0.
        ScPoint projection = new ScPoint(segmentStart.PreciseX + (dx * parameter), segmentStart.PreciseY + (dy * parameter), 0.0);

        return ScPoint.PreciseDistance(point, projection) <= tolerance;
    }

    // 二つの線分が平行かを判定する
    private static bool AreLinesParallel(ScLine first, ScLine second)
    {
        // Uses an angle tolerance of 0.01 radians, about 0.57 degrees.
        return AreDirectionsParallel(first.Start, first.End, second.Start, second.End, 0.01);
    }

    /// <summary>
    /// Compares the cross product of the two unit directions, which is the sine of the angle
    /// between them, with the sine of the tolerance; because the absolute value is used, opposite
    /// directions also count as parallel.
    /// </summary>
    private static bool AreDirectionsParallel(ScPoint firstStart, ScPoint firstEnd, ScPoint secondStart, ScPoint secondEnd, double angleTolerance)
    {
        double firstDx = firstEnd.PreciseX - firstStart.PreciseX;
        double firstDy = firstEnd.PreciseY - firstStart.PreciseY;
        double secondDx = secondEnd.PreciseX - secondStart.PreciseX;
        double secondDy = secondEnd.PreciseY - secondStart.PreciseY;

        double firstLength = Math.Sqrt(firstDx * firstDx + firstDy * firstDy);
        double secondLength = Math.Sqrt(secondDx * secondDx + secondDy * secondDy);

        // Directions shorter than 0.001 have no reliable angle and never count as parallel.
        if (firstLength <= 0.001 || secondLength <= 0.001)
        {
            return false;
        }

        return Math.Abs((firstDx / firstLength * (secondDy / secondLength)) - (firstDy / firstLength * (secondDx / secondLength))) <= Math.Sin(angleTolerance);
    }

    private static ScPoint InterpolatePoint(ScPoint start, ScPoint end, double parameter)
    {
        return new ScPoint(start.PreciseX + ((end.PreciseX - start.PreciseX) * parameter),
            start.PreciseY + ((end.PreciseY - start.PreciseY) * parameter),
            start.PreciseZ + ((end.PreciseZ - start.PreciseZ) * parameter));
    }

    /// <summary>
    /// Sign gives the side of point relative to the line origin→direction; zero means collinear.
    /// Example: origin (0,0), direction (1,0), point (0,1) gives -1.
    /// </summary>
    private static double CrossProduct2D(ScPoint origin, ScPoint direction, ScPoint point)
    {
        return ( ( point.PreciseX - origin.PreciseX ) * (direction.PreciseY - origin.PreciseY) ) - ( ( point.PreciseY - origin.PreciseY ) * (direction.PreciseX - origin.PreciseX) );
    }

    private static double Determinant2x2(double a11, double a12, double a21, double a22)
    {
        return (a11 * a22) - (a12 * a21);
    }

    // 図形の代表点を求める
    private static ScPoint GetAnchorPoint(ScEntity entity)
    {
        switch(entity)
        {
            case ScText text:
                return text.InsertionPoint;

            case ScBlockReference blockReference:
                return blockReference.InsertionPoint;

            case ScCircle circle:
                return circle.Center;

            case ScPointEntity pointEntity:
                return pointEntity.Position;

            // The line midpoint averages X and Y but sets Z to 0.
            case ScLine line:
                return new ScPoint((line.Start.PreciseX + line.End.PreciseX) * 0.5, (line.Start.PreciseY + line.End.PreciseY) * 0.5, 0.0);

            // Polylines and wipeouts use the plain vertex average from Centroid.
            case ScPolyline polyline:
                return Centroid(polyline.Vertices);

            case ScWipeout wipeout:
                return Centroid(wipeout.BoundaryVertices);

            // Any other type, arcs included, anchors at the origin.
            default:
                return new ScPoint(0.0, 0.0, 0.0);
        }
    }

    /// <summary>
    /// Approximates a circle with exactly 20 vertices at 18-degree steps, whatever the radius;
    /// every vertex takes the center's Z.
    /// </summary>
    private static ScPolyline CreateCircleOutline(ScPoint center, double radius, string layerName, string colorName)
    {
        List<ScPoint> points = new();

        for(int index = 0; index < 20; index++)
        {
            double angle = ( 2.0 * Math.PI * index) / 20.0;
            points.Add(new ScPoint(center.PreciseX + (Math.Cos(angle) * radius), center.PreciseY + (Math.Sin(angle) * radius), center.PreciseZ));
        }

        return new ScPolyline(points, layerName, colorName, Localization.StringTable.bHv(), -1f, true, 0f, null, null);
    }

    /// <summary>
    /// Plain average of the vertices, not an area centroid, so repeated vertices pull the result
    /// toward them; an empty list gives the origin.
    /// </summary>
    private static ScPoint Centroid(IReadOnlyList<ScPoint> points)
    {
        if ( points.Count == 0 )
        {
            return new ScPoint(0.0, 0.0, 0.0);
        }

        return new ScPoint(points.Average(point => point.PreciseX), points.Average(point => point.PreciseY), points.Average(point => point.PreciseZ));
    }

    // 文字高さの中央値を求める
    private static double GetMedianTextHeight(global::CadImport.CadDrawing drawing)
    {
        // Only text with a positive height on a layer accepted by IsSurveyLayerName is counted.
        List<double> heights = drawing.Entities.OfType<ScText>().Where(text => text.Height > 0 && IsSurveyLayerName(text.LayerName)).Select(text => (double)text.Height).ToList();

        if (heights.Count == 0)
        {
            // 2.5 is returned when no text qualifies.
            return 2.5;
        }

        // After sorting, index Count/2 picks the upper middle for even counts: heights [2, 3, 4,
        // 5] give 4.
        heights.Sort();

        return heights[heights.Count / 2];
    }

    /// <summary>
    /// Applies a table regex to the file name alone, without the directory, and parses capture
    /// group 1 as an invariant-culture integer; 0 is returned for blank input, no match or a failed
    /// parse.
    /// </summary>
    private static int ExtractFileNumber(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return 0;
        }

        Match match = Regex.Match( Path.GetFileName(filePath), Localization.StringTable.Cgs(), RegexOptions.IgnoreCase);

        if ( !match.Success || !int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number) )
        {
            return 0;
        }

        return number;
    }

    private static string FormatIndexedLabel(int index)
    {
        return Localization.StringTable.CgT() + index.ToString(CultureInfo.InvariantCulture);
    }

    private static bool TryParsePositiveNumber(string text, out int number)
    {
        number = 0;
        // Null text is matched as an empty string.
        Match match = Regex.Match(text ?? string.Empty, Localization.StringTable.Cgt(), RegexOptions.IgnoreCase);
        // Only values above zero succeed; a parsed 0 or negative value returns false while number
        // keeps that parsed value.
        return match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) && number > 0;
    }

    /// <summary>
    /// Builds a key that ignores direction: both endpoints are snapped to the precision grid, and
    /// the smaller string in ordinal order goes first, so (a, b) and (b, a) give the same key.
    /// </summary>
    private static string MakeSegmentKey(ScPoint start, ScPoint end, double precision)
    {
        string startKey = FormatRoundedPoint(start, precision);
        string endKey = FormatRoundedPoint(end, precision);

        if (string.CompareOrdinal(startKey, endKey) > 0)
        {
            return endKey + Localization.StringTable.Bbd() + startKey;
        }

        return startKey + Localization.StringTable.Bbd() + endKey;
    }

    private static string FormatRoundedPoint(ScPoint point, double precision)
    {
        // Snaps each coordinate to the nearest multiple of precision: with precision 0.01, an X of
        // 1.234 becomes 123 × 0.01.
        double roundedX = Math.Round( point.PreciseX / precision ) * precision;
        double roundedY = Math.Round( point.PreciseY / precision ) * precision;
        double roundedZ = Math.Round( point.PreciseZ / precision ) * precision;

        return $"{roundedX.ToString()}{Localization.StringTable.BBj()}{roundedY.ToString()}{Localization.StringTable.BBj()}{roundedZ.ToString()}";
    }

    /// <summary>
    /// A bulge within 0.000001 of zero counts as a straight segment.
    /// </summary>
    private static bool IsSegmentStraight(ScPolyline polyline, int segmentIndex)
    {
        return Math.Abs(polyline.GetBulge(segmentIndex)) <= 0.000001;
    }

    /// <summary>
    /// Reserved names are the three layer kinds plus three exact names from the string table, all
    /// compared case-insensitively.
    /// </summary>
    private static bool IsReservedLayerName(string layerName)
    {
        return MatchesAnyLayerKind(layerName)
        || layerName.Equals(Localization.StringTable.jI(), StringComparison.OrdinalIgnoreCase)
        || layerName.Equals(Localization.StringTable.jH(), StringComparison.OrdinalIgnoreCase)
        || layerName.Equals(Localization.StringTable.jJ(), StringComparison.OrdinalIgnoreCase);
    }

    private static bool MatchesAnyLayerKind(string layerName)
    {
        return MatchesPrefixedKind(layerName) || MatchesExactKindA(layerName) || MatchesExactKindB(layerName);
    }

    /// <summary>
    /// Matches a table name as an exact name or as a prefix; blank names never match.
    /// </summary>
    private static bool MatchesPrefixedKind(string layerName)
    {
        return !string.IsNullOrWhiteSpace(layerName)
            && (layerName.Equals(Localization.StringTable.jF(), StringComparison.OrdinalIgnoreCase) || layerName.StartsWith(Localization.StringTable.jF(), StringComparison.OrdinalIgnoreCase));
    }

    private static bool MatchesExactKindA(string layerName)
    {
        return !string.IsNullOrWhiteSpace(layerName)
               && layerName.Equals(Localization.StringTable.jq(), StringComparison.OrdinalIgnoreCase);
    }

    private static bool MatchesExactKindB(string layerName)
    {
        return !string.IsNullOrWhiteSpace(layerName)
               && layerName.Equals(Localization.StringTable.jG(), StringComparison.OrdinalIgnoreCase);
    }
}
