/*
 * Models an ellipse as a center, two radii and a rotation, and derives every point from
 * PointOnEllipse. Drawing, hit testing and bounds all use a polygon sampled from that function, so
 * they share the same approximation. Grips sit at the center and at the four axis endpoints.
 * MoveGrip and the transform methods edit the stored fields, then call NotifyGeometryChanged.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using Collections;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Entities;

public sealed class ScEllipse : ScEntity
{
    /// <summary>
    /// Default sample count for the outline polygon; SampleOutline clamps any request to the range
    /// 12 to 384.
    /// </summary>
    private const int TessellationSegments = 96;
    public ScPoint Center { get; private set; }
    public float MajorRadius { get; private set; }
    public float MinorRadius { get; private set; }
    public float RotationDegrees { get; private set; }

    public ScEllipse(ScPoint center, float majorRadius, float minorRadius, float rotationDegrees,
                     string layerName, string colorName, string lineTypeName, float lineWeight)
        : base(layerName, colorName, lineTypeName, lineWeight)
    {
        Center = center;
        // Radii below 0.01 are raised to 0.01, so the ellipse never collapses to zero size;
        // MoveGrip and ScaleAbout keep the same floor.
        MajorRadius = MathF.Max(majorRadius, 0.01f);
        MinorRadius = MathF.Max(minorRadius, 0.01f);
        RotationDegrees = rotationDegrees;
    }

    public override void Draw(SKCanvas canvas, Func<ScPoint, SKPoint> worldToScreen,
                               float devicePixelScale, bool isHighlighted)
    {
        var paint = CreatePaint(isHighlighted, devicePixelScale);
        using var path = BuildPath(worldToScreen);
        canvas.DrawPath(path, paint);
    }

    public override bool HitTest(ScPoint pt, float tolerance)
    {
        // Measures against each chord of the sampled polygon, so a point on the true curve between
        // two samples can sit slightly farther away than tolerance.
        var outline = SampleOutline(TessellationSegments);
        for (int i = 0; i < outline.Count; i++)
        {
            ScPoint a = outline[i];
            // The modulo wraps the last index back to 0, which adds the closing chord.
            ScPoint b = outline[(i + 1) % outline.Count];
            if (GeometryOps.DistanceToSegment(pt, a, b) <= tolerance)
                return true;
        }

        return false;
    }

    public override IEnumerable<ScPoint> GetPoints()
    {
        yield return Center;
        yield return PointOnEllipse(0);
        yield return PointOnEllipse(90);
        yield return PointOnEllipse(180);
        yield return PointOnEllipse(270);
    }

    public override IEnumerable<CadGripPoint> GetGripPoints()
    {
        // Grips follow the same order as GetPoints: center, then parameters 0, 90, 180 and 270.
        yield return new CadGripPoint(Id, this, CadGripKind.Copy, 0, Center);
        yield return new CadGripPoint(Id, this, CadGripKind.Cut, 0, PointOnEllipse(0));
        yield return new CadGripPoint(Id, this, CadGripKind.Undo, 0, PointOnEllipse(90));
        yield return new CadGripPoint(Id, this, CadGripKind.Paste, 0, PointOnEllipse(180));
        yield return new CadGripPoint(Id, this, CadGripKind.Redo, 0, PointOnEllipse(270));
    }

    public override void MoveGrip(CadGripPoint grip, ScPoint newWorldPos)
    {
        if (grip.GripType == CadGripKind.Copy)
        {
            Center = newWorldPos;
            NotifyGeometryChanged();
            return;
        }

        float dx = newWorldPos.X - Center.X;
        float dy = newWorldPos.Y - Center.Y;
        // Angle from the center to the dragged point in degrees; Atan2 gives a value from -180 to
        // 180.
        float angle = MathF.Atan2(dy, dx) * 180f / MathF.PI;
        float newRadius = ScPoint.Distance(Center, newWorldPos);

        if (grip.GripType is CadGripKind.Cut or CadGripKind.Paste)
        {
            // Major-axis endpoint.
            MajorRadius = MathF.Max(newRadius, 0.01f);
            // Dragging a major endpoint also turns the ellipse so that its major axis points at
            // the cursor. For example, a drag to 5 units straight above the center gives radius 5
            // and rotation 90. From the 180 grip, the parameter-0 end then lies at the cursor,
            // which traces the same ellipse.
            RotationDegrees = angle;
        }
        else
        {
            // Minor-axis endpoint.
            MinorRadius = MathF.Max(newRadius, 0.01f);
        }

        NotifyGeometryChanged();
    }

    /// <summary>
    /// Bounds come from the sampled polygon, so they can fall slightly inside the true curve's
    /// extent.
    /// </summary>
    public override SKRect GetBounds() => GetBoundingRect(SampleOutline(TessellationSegments).ToArray());

    public IReadOnlyList<ScPoint> SampleOutline(int segments = TessellationSegments)
    {
        // For example, 500 becomes 384 and 4 becomes 12.
        int count = Math.Clamp(segments, 12, 384);
        var points = new List<ScPoint>(count);
        for (int i = 0; i < count; i++)
        {
            // Samples are evenly spaced in parameter degrees; 96 segments gives steps of 3.75. The
            // last sample stops short of 360 because the path is closed separately.
            float parameter = 360f * i / count;
            points.Add(PointOnEllipse(parameter));
        }

        return points;
    }

    public override ScEntity Clone()
    {
        var clone = new ScEllipse(Center, MajorRadius, MinorRadius, RotationDegrees,
                                 LayerName, ColorName, LineTypeName, LineWeight);
        CopyStateTo(clone);
        return clone;
    }

    public override void Translate(float dx, float dy) => Translate((double)dx, (double)dy);
    public override void Translate(double dx, double dy)
    {
        Center = Center.Translate(dx, dy);
        NotifyGeometryChanged();
    }

    public override void RotateAbout(ScPoint center, float angleDeg)
    {
        Center = Center.RotateAround(center, angleDeg);
        // The angle is added without normalizing, so it can grow past 360.
        RotationDegrees += angleDeg;
        NotifyGeometryChanged();
    }

    public override void ScaleAbout(ScPoint origin, float factor)
        => ScaleAbout(origin, (double)factor);

    public override void ScaleAbout(ScPoint origin, double factor)
    {
        Center = Center.ScaleAround(origin, factor);
        // The absolute value keeps the radii positive for negative factors, while the center still
        // moves through the origin.
        double absFactor = Math.Abs(factor);
        MajorRadius = (float)Math.Max((double)MajorRadius * absFactor, 0.01f);
        MinorRadius = (float)Math.Max((double)MinorRadius * absFactor, 0.01f);
        NotifyGeometryChanged();
    }

    public override void Mirror(ScPoint a, ScPoint b)
    {
        Center = ReflectPoint(Center, a, b);
        // Mirroring reflects the rotation angle about the mirror axis.
        float axisDeg = MathF.Atan2(b.Y - a.Y, b.X - a.X) * 180f / MathF.PI;
        // Reflects the angle about the axis direction; for an axis at 45 and a rotation of 10, the
        // result is 80.
        RotationDegrees = 2f * axisDeg - RotationDegrees;
        NotifyGeometryChanged();
    }

    private SKPath BuildPath(Func<ScPoint, SKPoint> toScreen)
    {
        var path = new SKPath();
        var outline = SampleOutline();
        if (outline.Count == 0)
            return path;

        path.MoveTo(toScreen(outline[0]));
        for (int i = 1; i < outline.Count; i++)
            path.LineTo(toScreen(outline[i]));
        // Close joins the last sample back to the first.
        path.Close();
        return path;
    }

    private ScPoint PointOnEllipse(float parameterDeg)
    {
        float t = parameterDeg * MathF.PI / 180f;
        float rotRad = RotationDegrees * MathF.PI / 180f;

        // Computes the point on unrotated axes first, then rotates it by RotationDegrees and
        // offsets it by Center. A parameter of 0 gives the major endpoint and 90 gives the minor
        // endpoint.
        float lx = MathF.Cos(t) * MajorRadius;
        float ly = MathF.Sin(t) * MinorRadius;

        float cos = MathF.Cos(rotRad);
        float sin = MathF.Sin(rotRad);

        return new ScPoint(
            Center.X + lx * cos - ly * sin,
            Center.Y + lx * sin + ly * cos,
            0f);
    }
}
