/*
 * Computes a circular fillet between two lines in the XY plane and provides helpers to apply it.
 * TryComputeFillet intersects the two lines and takes a unit direction along each, from the
 * intersection toward the user's pick. From the half-angle between those directions it derives the
 * tangent distance and the arc center. It returns the intersection, both tangent points and an
 * arc, or a reason string on failure. TrimLineToSide cuts a line back to a given point, and
 * SampleArcPoints turns an arc into a point list that runs from one given end to the other. Every
 * point built here has Z set to 0.
 */
using Collections;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Services;

namespace CadImport;

/// <summary>
/// 필렛 기하 계산기.
/// 교점 → 접점 T → 호 중심 → 호를 만든 뒤 두 선분을 T에서 잘라내는 과정을 한 곳에 모았다.
/// </summary>
internal static class FilletGeometry
{
    /// <summary>
    /// Shared tolerance for lengths and projections; ClosestPointOnSegment also compares it against
    /// a squared length.
    /// </summary>
    private const float Epsilon = 0.01f;

    /// <summary>
    /// Assigns result and failureReason on every path. A preserve flag skips the length check for
    /// that line, so the fillet may need more length than the line actually has.
    /// </summary>
    public static bool TryComputeFillet(
        ScLine selectedLine,
        ScLine otherLine,
        ScPoint selectedPick,
        ScPoint otherPick,
        float radius,
        bool preserveSelectedUnused,
        bool preserveOtherUnused,
        out FilletGeometryResult result,
        out string failureReason)
    {
        result = default!;
        failureReason = string.Empty;

        if (!GeometryOps.TryGetLineIntersection(
                selectedLine.Start, selectedLine.End,
                otherLine.Start, otherLine.End,
                out var intersection))
        {
            failureReason = RectangleFilletTerminology.ParallelCollinearCannotFillet;
            return false;
        }

        // Each direction points from the intersection toward the picked part of its line, so the
        // two picks decide which of the four corners around the intersection is filleted.
        if (!TryDirection(selectedLine, intersection, selectedPick, out var selectedDirectionX, out var selectedDirectionY)
            || !TryDirection(otherLine, intersection, otherPick, out var otherDirectionX, out var otherDirectionY))
        {
            failureReason = RectangleFilletTerminology.SelectionPathFailed;
            return false;
        }

        // A radius at or below the tolerance means a sharp corner: all three points are the
        // intersection and the arc is null, so callers must handle a null arc.
        if (radius <= Epsilon)
        {
            result = new FilletGeometryResult(
                intersection,
                intersection,
                intersection,
                null,
                selectedDirectionX,
                selectedDirectionY,
                otherDirectionX,
                otherDirectionY);
            return true;
        }

        // The dot product is the cosine of the angle between the two directions. The clamp keeps
        // Acos away from NaN caused by rounding just past ±1.
        var dot = Math.Clamp(
            selectedDirectionX * otherDirectionX + selectedDirectionY * otherDirectionY,
            -0.9999f,
            0.9999f);
        var halfInterior = MathF.Acos(dot) / 2f;
        if (halfInterior <= 0.0001f || MathF.Abs(MathF.Sin(halfInterior)) <= 0.0001f)
        {
            failureReason = "두 선분이 안쪽 필렛 조건을 만들기에 너무 평행합니다.";
            return false;
        }

        // Tangent distance is r / tan(θ/2). For example, with directions +X and +Y, dot is 0, θ is
        // 90°, the half-angle is 45°, and radius 5 gives a tangent distance of 5.
        var tangentDistance = radius / MathF.Tan(halfInterior);
        if (!float.IsFinite(tangentDistance) || tangentDistance <= Epsilon)
        {
            failureReason = "필렛 반경이 너무 커 접점을 계산할 수 없습니다.";
            return false;
        }

        // Checks that each line reaches far enough along its direction to contain the tangent
        // point.
        if (!CanConsumeToTangent(selectedLine, intersection, selectedDirectionX, selectedDirectionY, tangentDistance, preserveSelectedUnused)
            || !CanConsumeToTangent(otherLine, intersection, otherDirectionX, otherDirectionY, tangentDistance, preserveOtherUnused))
        {
            failureReason = RectangleFilletTerminology.RadiusExceedsTarget;
            return false;
        }

        var selectedTangent = new ScPoint(
            intersection.X + selectedDirectionX * tangentDistance,
            intersection.Y + selectedDirectionY * tangentDistance,
            0f);
        var otherTangent = new ScPoint(
            intersection.X + otherDirectionX * tangentDistance,
            intersection.Y + otherDirectionY * tangentDistance,
            0f);
        // The sum of the two unit directions points along the angle bisector, which is where the
        // center lies.
        var bisectorX = selectedDirectionX + otherDirectionX;
        var bisectorY = selectedDirectionY + otherDirectionY;
        var bisectorLength = MathF.Sqrt(bisectorX * bisectorX + bisectorY * bisectorY);
        if (bisectorLength <= Epsilon)
        {
            failureReason = "필렛 중심선을 계산할 수 없습니다.";
            return false;
        }

        // Center distance is r / sin(θ/2). In the 90° example it is 5 / 0.7071 ≈ 7.071, which puts
        // the center at (5, 5) relative to the intersection.
        var centerDistance = radius / MathF.Sin(halfInterior);
        var center = new ScPoint(
            intersection.X + (bisectorX / bisectorLength) * centerDistance,
            intersection.Y + (bisectorY / bisectorLength) * centerDistance,
            0f);
        // Angles are measured at the center with Atan2. The sweep from the selected tangent to the
        // other tangent is normalized into (-180, 180], so its sign carries the direction of the
        // arc.
        var selectedStartAngle = RadiansToDegrees(MathF.Atan2(selectedTangent.Y - center.Y, selectedTangent.X - center.X));
        var sweep = NormalizeAngleDegrees(
            RadiansToDegrees(MathF.Atan2(otherTangent.Y - center.Y, otherTangent.X - center.X))
            - selectedStartAngle);
        if (MathF.Abs(sweep) > 180f)
        {
            sweep = sweep > 0f ? sweep - 360f : sweep + 360f;
        }

        // The arc inherits layer, color, line type, weight and line type scale from the selected
        // line only.
        var arc = new ScArc(
            center,
            radius,
            selectedStartAngle,
            sweep,
            selectedLine.LayerName,
            selectedLine.ColorName,
            selectedLine.LineTypeName,
            selectedLine.LineWeight);
        ((ScEntity)arc).SetLineTypeScale(selectedLine.LineTypeScale);

        result = new FilletGeometryResult(
            intersection,
            selectedTangent,
            otherTangent,
            arc,
            selectedDirectionX,
            selectedDirectionY,
            otherDirectionX,
            otherDirectionY);
        return true;
    }

    /// <summary>
    /// Projects both endpoints onto the direction, measured from point, and moves the endpoint
    /// lying behind point to entityEnd. For example, a line from (-3,0) to (10,0) with point (0,0)
    /// and direction (1,0) has projections -3 and 10, so the start moves. If neither endpoint is
    /// clearly behind point, the endpoint nearer to point moves instead.
    /// </summary>
    public static void TrimLineToSide(ScLine line, ScPoint point, float directionX, float directionY, ScPoint entityEnd)
    {
        var startProjection = (line.Start.X - point.X) * directionX + (line.Start.Y - point.Y) * directionY;
        var endProjection = (line.End.X - point.X) * directionX + (line.End.Y - point.Y) * directionY;

        if (startProjection >= -Epsilon && endProjection < -Epsilon)
        {
            line.SetEnd(entityEnd);
            return;
        }

        if (endProjection >= -Epsilon && startProjection < -Epsilon)
        {
            line.SetStart(entityEnd);
            return;
        }

        if (ScPoint.Distance(line.Start, point) <= ScPoint.Distance(line.End, point))
        {
            line.SetStart(entityEnd);
        }
        else
        {
            line.SetEnd(entityEnd);
        }
    }

    /// <summary>
    /// Uses ceil(|sweep| / 10) segments, clamped to 6 through 24. A 90° sweep gives 9 segments and
    /// 10 points; a 30° sweep is raised to 6 segments and 7 points. The list is reversed when its
    /// ends fit the given points better the other way round. Its first and last entries are then
    /// replaced exactly, so the result meets the trimmed lines with no gap.
    /// </summary>
    public static IReadOnlyList<ScPoint> SampleArcPoints(ScArc arc, ScPoint startPoint, ScPoint endPoint)
    {
        var segments = Math.Clamp((int)MathF.Ceiling(MathF.Abs(arc.SweepAngleDegrees) / 10f), 6, 24);
        var points = new List<ScPoint>();
        for (var index = 0; index <= segments; index++)
        {
            var t = index / (float)segments;
            var angle = (arc.StartAngleDegrees + arc.SweepAngleDegrees * t) * MathF.PI / 180f;
            points.Add(new ScPoint(
                arc.Center.X + MathF.Cos(angle) * arc.Radius,
                arc.Center.Y + MathF.Sin(angle) * arc.Radius,
                0f));
        }

        var first = points[0];
        var last = points[^1];
        if (points.Count > 1
            && ScPoint.Distance(first, startPoint) + ScPoint.Distance(last, endPoint)
                > ScPoint.Distance(first, endPoint) + ScPoint.Distance(last, startPoint))
        {
            points.Reverse();
        }

        points[0] = startPoint;
        points[^1] = endPoint;
        return points;
    }

    /// <summary>
    /// Projects the pick onto the line through the segment (t is not clamped) and takes the vector
    /// from the intersection to that projection. If the projection sits on the intersection, it
    /// falls back to the endpoint nearer the pick. It fails only if that endpoint also coincides
    /// with the intersection.
    /// </summary>
    private static bool TryDirection(ScLine line, ScPoint point, ScPoint pick, out float directionX, out float directionY)
    {
        var closestPoint = ClosestPointOnSegment(pick, line.Start, line.End);
        var dirX = closestPoint.X - point.X;
        var dirY = closestPoint.Y - point.Y;
        var length = MathF.Sqrt(dirX * dirX + dirY * dirY);
        if (length <= Epsilon)
        {
            var farther = ScPoint.Distance(pick, line.Start) <= ScPoint.Distance(pick, line.End)
                ? line.Start
                : line.End;
            dirX = farther.X - point.X;
            dirY = farther.Y - point.Y;
            length = MathF.Sqrt(dirX * dirX + dirY * dirY);
        }

        if (length <= Epsilon)
        {
            directionX = 0f;
            directionY = 0f;
            return false;
        }

        directionX = dirX / length;
        directionY = dirY / length;
        return true;
    }

    /// <summary>
    /// Requires the farther endpoint's projection along the direction, plus the tolerance, to reach
    /// the tangent distance. For example, projections of -2 and 4 with a tangent distance of 5
    /// fail, because 4.01 &lt; 5.
    /// </summary>
    private static bool CanConsumeToTangent(
        ScLine line,
        ScPoint intersection,
        float directionX,
        float directionY,
        float tangentDistance,
        bool preserveWhenUnused)
    {
        if (preserveWhenUnused)
        {
            return true;
        }

        var startProjection = (line.Start.X - intersection.X) * directionX + (line.Start.Y - intersection.Y) * directionY;
        var endProjection = (line.End.X - intersection.X) * directionX + (line.End.Y - intersection.Y) * directionY;
        return MathF.Max(startProjection, endProjection) + Epsilon >= tangentDistance;
    }

    /// <summary>
    /// A segment whose squared length is at most 0.01 (length about 0.1 or less) is treated as a
    /// single point, and its start is returned.
    /// </summary>
    private static ScPoint ClosestPointOnSegment(ScPoint point, ScPoint start, ScPoint end)
    {
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var lengthSquared = dx * dx + dy * dy;
        if (lengthSquared <= Epsilon)
        {
            return start;
        }

        var t = ((point.X - start.X) * dx + (point.Y - start.Y) * dy) / lengthSquared;
        return new ScPoint(start.X + dx * t, start.Y + dy * t, 0f);
    }

    private static float RadiansToDegrees(float value)
    {
        return value * 180f / MathF.PI;
    }

    /// <summary>
    /// Maps any angle into (-180, 180]; for example, 270 becomes -90 and -180 becomes 180.
    /// </summary>
    private static float NormalizeAngleDegrees(float value)
    {
        while (value <= -180f)
        {
            value += 360f;
        }

        while (value > 180f)
        {
            value -= 360f;
        }

        return value;
    }
}
