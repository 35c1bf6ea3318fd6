/*
 * Computes a chamfer between two lines by first finding their intersection corner. It then takes,
 * for each line, a unit direction from that corner toward the side the user picked, and checks
 * that each line reaches the requested distance unless extending is allowed. The chamfer points
 * are placed that far along each direction. TryChamfer drives the private helpers and returns the
 * corner and both directions so that TrimLineToPoint can later cut each line back to its chamfer
 * point. No state is kept between calls.
 */
using GalriNor.App.CAD.Entities;
using System;

namespace CadImport;

internal static class ChamferCalculator
{
    public static bool TryChamfer(GalriNor.App.CAD.Entities.ScLine firstLine, GalriNor.App.CAD.Entities.ScLine secondLine, GalriNor.App.CAD.Entities.ScPoint firstPick, GalriNor.App.CAD.Entities.ScPoint secondPick, float firstDistance, float secondDistance, bool allowFirstExtend, bool allowSecondExtend, out GalriNor.App.CAD.Services.ChamferGeometryResult result, out string error)
    {
        result = default(GalriNor.App.CAD.Services.ChamferGeometryResult);
        error = string.Empty;
        // Only negative distances are rejected; a zero distance is allowed and places that chamfer
        // point on the corner itself.
        if (firstDistance < 0f || secondDistance < 0f)
        {
            error = Localization.StringTable.dEW();
            return false;
        }

        GalriNor.App.CAD.Entities.ScPoint corner;
        // The corner comes from both lines' endpoints; if no intersection is reported, the chamfer
        // fails with an error from the string table.
        if (!global::Collections.GeometryOps.TryGetLineIntersection(firstLine.Start, firstLine.End, secondLine.Start, secondLine.End, out corner))
        {
            error = Localization.StringTable.dEw();
            return false;
        }

        float firstUx;
        float firstUy;
        float secondUx;
        float secondUy;
        // A direction fails only when both the projected pick and the endpoint nearest the pick
        // lie within 0.01 of the corner.
        if (!TryGetDirection(firstLine, corner, firstPick, out firstUx, out firstUy) || !TryGetDirection(secondLine, corner, secondPick, out secondUx, out secondUy))
        {
            error = Localization.StringTable.dEX();
            return false;
        }

        if (!HasEnoughLength(firstLine, corner, firstUx, firstUy, firstDistance, allowFirstExtend) || !HasEnoughLength(secondLine, corner, secondUx, secondUy, secondDistance, allowSecondExtend))
        {
            error = Localization.StringTable.dEx();
            return false;
        }

        // Each point is the corner moved along its unit direction, with Z forced to 0; for
        // example, corner (2,3), direction (0,1) and distance 4 give (2,7).
        GalriNor.App.CAD.Entities.ScPoint firstPoint = new GalriNor.App.CAD.Entities.ScPoint(corner.X + firstUx * firstDistance, corner.Y + firstUy * firstDistance, 0f);
        GalriNor.App.CAD.Entities.ScPoint secondPoint = new GalriNor.App.CAD.Entities.ScPoint(corner.X + secondUx * secondDistance, corner.Y + secondUy * secondDistance, 0f);
        GalriNor.App.CAD.Entities.ScLine chamferLine = null;
        // When the two points are 0.01 apart or closer, as when both distances are zero,
        // ChamferLine stays null but the call still succeeds, so callers must handle a null line.
        if (GalriNor.App.CAD.Entities.ScPoint.Distance(firstPoint, secondPoint) > 0.01f)
        {
            // The new line takes layer, color, line type, weight and line type scale from the
            // first line only.
            chamferLine = new GalriNor.App.CAD.Entities.ScLine(firstPoint, secondPoint, firstLine.LayerName, firstLine.ColorName, firstLine.LineTypeName, firstLine.LineWeight);
            chamferLine.SetLineTypeScale(firstLine.LineTypeScale);
        }

        result = new GalriNor.App.CAD.Services.ChamferGeometryResult(corner, firstPoint, secondPoint, chamferLine, firstUx, firstUy, secondUx, secondUy);
        return true;
    }

    /// <summary>
    /// The result is |distance·tan(angle)|; for example, distance 10 at 45° gives about 10, and
    /// angles near 90° make it grow without bound.
    /// </summary>
    public static float TangentOffset(float distance, float angleDegrees)
    {
        float radians = angleDegrees * (float)Math.PI / 180f;
        return MathF.Abs(distance * MathF.Tan(radians));
    }

    public static void TrimLineToPoint(ScLine line, ScPoint corner, float ux, float uy, ScPoint point)
    {
        // Each projection gives the signed distance of an endpoint along the chamfer direction; a
        // negative value means that endpoint lies behind the corner.
        float startProjection = ((line.Start.X - corner.X) * ux + (line.Start.Y - corner.Y) * uy);
        float endProjection = ((line.End.X - corner.X) * ux + (line.End.Y - corner.Y) * uy);
        // If only the end lies behind the corner, the end is moved to the point; for example, line
        // (10,0)–(-5,0), corner (0,0), direction (1,0) and point (3,0) become (10,0)–(3,0).
        if (startProjection >= -0.01f && endProjection < -0.01f)
        {
            line.SetEnd(point);
        }
        else if (endProjection >= -0.01f && startProjection < -0.01f)
        {
            line.SetStart(point);
        }
        else if (ScPoint.Distance(line.Start, corner) <= ScPoint.Distance(line.End, corner))
        {
            line.SetStart(point);
        }
        else
        {
            line.SetEnd(point);
        }
    }

    private static bool TryGetDirection(ScLine line, ScPoint corner, ScPoint pick, out float ux, out float uy)
    {
        // The pick is projected onto the infinite line, so a pick past the segment's ends still
        // gives a direction.
        ScPoint projected = ProjectOntoLine(pick, line.Start, line.End);
        float dx = projected.X - corner.X;
        float dy = projected.Y - corner.Y;
        float length = (float)Math.Sqrt(dx * dx + dy * dy);
        if (length <= 0.01f)
        {
            // A pick that lands on the corner falls back to the endpoint nearer the pick, which
            // decides the side.
            ScPoint endpoint = ((ScPoint.Distance(pick, line.Start) <= ScPoint.Distance(pick, line.End)) ? line.Start : line.End);
            dx = endpoint.X - corner.X;
            dy = endpoint.Y - corner.Y;
            length = (float)Math.Sqrt(dx * dx + dy * dy);
        }

        if (length <= 0.01f)
        {
            ux = 0f;
            uy = 0f;
            return false;
        }

        ux = dx / length;
        uy = dy / length;
        return true;
    }

    private static bool HasEnoughLength(ScLine line, ScPoint corner, float ux, float uy, float distance, bool allowExtend)
    {
        if (allowExtend)
        {
            return true;
        }

        float startProjection = ((line.Start.X - corner.X) * ux + (line.Start.Y - corner.Y) * uy);
        float endProjection = ((line.End.X - corner.X) * ux + (line.End.Y - corner.Y) * uy);
        // The farther endpoint's projection must reach the distance within 0.01; for example, a
        // reach of 4.995 still allows a distance of 5.
        return Math.Max(startProjection, endProjection) + 0.01f >= distance;
    }

    private static ScPoint ProjectOntoLine(ScPoint point, ScPoint start, ScPoint end)
    {
        float dx = end.X - start.X;
        float dy = end.Y - start.Y;
        float lengthSquared = dx * dx + dy * dy;
        // The limit applies to the squared length, so segments up to 0.1 long count as degenerate
        // and return their start.
        if (lengthSquared <= 0.01f)
        {
            return start;
        }

        // t is not clamped, so the projected point may lie beyond either end of the segment.
        float t = (((point.X - start.X) * dx + (point.Y - start.Y) * dy) / lengthSquared);
        return new ScPoint(start.X + dx * t, start.Y + dy * t, 0f);
    }
}
