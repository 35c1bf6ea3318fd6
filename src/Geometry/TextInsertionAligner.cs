using System;
using System.Collections.Generic;
using System.Linq;
using CadImport;
using GalriNor.App.CAD.Entities;

namespace Geometry;

public sealed class TextInsertionAligner
{
    /// <summary>
    /// 將每個 text 掛到最近的邊界線。
    /// </summary>
    public int AlignTextsToSegments(CadDrawing scope, IEnumerable<ScText> texts, IEnumerable<SegmentHit> lines)
    {
        var textList = texts.ToList();
        var lineList = lines.ToList();
        // Nothing to align against or move, so no undo checkpoint is recorded and zero is
        // returned.
        if (textList.Count == 0 || lineList.Count == 0) return 0;

        // The checkpoint is taken before any text moves so one undo restores every label.
        scope.RecordUndoCheckpoint();
        int count = 0;

        foreach (var text in textList)
        {
            // DistanceToSegment() finds the nearest line to the text
            SegmentHit targetLine = lineList.MinBy(line => DistanceToSegment(text.InsertionPoint, line.Start, line.End));

            // ProjectOntoSegment() gets the point on the nearest line that is closest to the text
            ScPoint intersection = ProjectOntoSegment(text.InsertionPoint, targetLine.Start, targetLine.End);

            // SignedDistanceToSegment() gets the signed distance from the text to the line
            float d = SignedDistanceToSegment(text.InsertionPoint, targetLine.Start, targetLine.End);

            // ComputeAngleDegrees() gets the readable angle of the line
            float angle = ComputeAngleDegrees(targetLine.Start, targetLine.End);

            // OffsetAlongNormal() gets the final anchor point by offsetting the intersection by the distance
            ScPoint finalPoint = OffsetAlongNormal(intersection, targetLine.Start, targetLine.End, d);

            // Apply values to text
            text.SetInsertionPoint(finalPoint); // Anchor point
            text.SetRotationDegrees(angle);     // Line angle

            count++;
        }

        scope.MarkDirty();
        return count;
    }

    public static float ComputeAngleDegrees(ScPoint start, ScPoint end)
    {
        float angle = MathF.Atan2(end.Y - start.Y, end.X - start.X) * (180f / MathF.PI);
        // Flipping angles outside -90..90 keeps labels from reading upside down; a segment drawn
        // right-to-left at 180 degrees becomes 0.
        if (angle > 90f || angle < -90f)
        {
            angle += 180f;
        }
        // After the flip the angle may reach 270 (from -90 exclusive) or stay negative, so it is
        // mapped into 0..360.
        return NormalizeAngle(angle);
    }

    public static float NormalizeAngle(float angle)
    {
        float normalized = angle % 360f;
        // C# % keeps the dividend's sign, so -30 % 360 is -30 and needs +360 to give 330.
        return normalized < 0f ? normalized + 360f : normalized;
    }

    public static ScPoint Midpoint(ScPoint p1, ScPoint p2)
    {
        return new ScPoint((p1.X + p2.X) / 2f, (p1.Y + p2.Y) / 2f, 0f);
    }

    public static float DistanceToSegment(ScPoint p0, ScPoint p1, ScPoint p2)
    {
        return ScPoint.Distance(p0, ProjectOntoSegment(p0, p1, p2));
    }

    /// <summary>
    /// 利用向投影找出點出線段最近的點
    /// </summary>
    public static ScPoint ProjectOntoSegment(ScPoint p0, ScPoint p1, ScPoint p2)
    {
        float dx = p2.X - p1.X;
        float dy = p2.Y - p1.Y;
        float lenSq = dx * dx + dy * dy;
        // A zero-length segment has no direction, so its start point is the nearest point.
        if (lenSq <= 0.000001f) return p1; // Degenerate segment

        float t = ((p0.X - p1.X) * dx + (p0.Y - p1.Y) * dy) / lenSq;
        // Clamping means a text beyond an end snaps to that endpoint rather than the infinite
        // line.
        t = Math.Clamp(t, 0f, 1f); // Clamp to segment endpoints

        return new ScPoint(p1.X + t * dx, p1.Y + t * dy, 0f);
    }

    /// <summary>
    /// 回傳 p0 到線段(p1, p2)最近點的有向距離 (左手邊為正 / 右手邊為負)
    /// </summary>
    private static float SignedDistanceToSegment(ScPoint p0, ScPoint p1, ScPoint p2)
    {
        float dx = p2.X - p1.X;
        float dy = p2.Y - p1.Y;
        float len = MathF.Sqrt(dx * dx + dy * dy);
        // Degenerate segments give zero so the later offset leaves the text on the projected
        // point.
        if (len <= 0.000001f) return 0f;

        // k 是最近點
        ScPoint k = ProjectOntoSegment(p0, p1, p2);

        // 法線向量 (垂直線段的向量)
        float nx = -dy / len;
        float ny = dx / len;

        // Positive means the text lies left of p1→p2; the same normal is used in
        // OffsetAlongNormal, so the text keeps its side and distance.
        return (p0.X - k.X) * nx + (p0.Y - k.Y) * ny;
    }

    /// <summary>
    /// 將 p0 沿線段法線方向偏移指定距離
    /// </summary>
    private static ScPoint OffsetAlongNormal(ScPoint p0, ScPoint p1, ScPoint p2, double distance)
    {
        double dx = p2.PreciseX - p1.PreciseX;
        double dy = p2.PreciseY - p1.PreciseY;
        double len = Math.Sqrt(dx * dx + dy * dy);
        // Matches the degenerate guard above; without a direction the point is returned unchanged.
        if (len <= 0.000000001) return p0;

        double nx = -dy / len;
        double ny = dx / len;

        return new ScPoint(p0.PreciseX + nx * distance, p0.PreciseY + ny * distance, p0.PreciseZ);
    }
}
